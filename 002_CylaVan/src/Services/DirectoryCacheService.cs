using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CylaVan.Services.Parsers;

namespace CylaVan.Services;

/// <summary>
/// Thread-safe cache of directory/file names per root for existence and fuzzy matching.
/// Directory entries can be registered directly when they are known to exist.
/// File entries are populated by RefreshAsync; existence checks on a cache miss fall back to the filesystem.
/// </summary>
public sealed class DirectoryCacheService
{
    /// <summary>
    /// Keys are root strings compared case-insensitively but not normalized as paths, so "C:\Media"
    /// and "C:\Media\" are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _dirCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, HashSet<string>> _fileCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Record a single directory name as confirmed-existing in the cache.
    /// Updates the cache directly when we already know the entry exists — avoids a disk round-trip.
    /// </summary>
    public void RegisterDirectory(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(name)) return;

        _dirCache.AddOrUpdate(root,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name },
            (_, existing) =>
            {
                // HashSet is not thread-safe and AddOrUpdate can run this delegate on several
                // threads at once, so writes to a shared set are serialized on the set itself.
                lock (existing) { existing.Add(name); }
                return existing;
            });
    }

    /// <summary>
    /// Re-enumerate the cache for <paramref name="root"/> from the filesystem.
    /// </summary>
    public Task RefreshAsync(string root) =>
        Task.Run(() =>
        {
            try
            {
                // A missing root returns early and leaves any existing entry for it unchanged.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;

                var dirNames = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var fileNames = Directory.GetFiles(root, "*.*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Each set is replaced whole rather than mutated, so names added by
                // RegisterDirectory before the refresh are dropped unless they are on disk.
                _dirCache[root] = dirNames;
                _fileCache[root] = fileNames;
            }
            catch
            {
                // Best-effort — cache entry remains empty / stale on failure
            }
        });

    /// <summary>
    /// Returns true when <paramref name="name"/> exists as a direct child of <paramref name="root"/>.
    /// If no cache has been populated for <paramref name="root"/>, falls back to a live filesystem check.
    /// </summary>
    public bool DirectoryExists(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(name)) return false;

        // Once a set exists for the root, a name absent from it is reported missing without a disk
        // check.
        if (_dirCache.TryGetValue(root, out var set))
            return set.Contains(name);

        // Cache miss: fall back to the filesystem rather than guessing false.
        return Directory.Exists(Path.Combine(root, name));
    }

    /// <summary>
    /// Returns true when <paramref name="name"/> exists as a direct child file of <paramref name="root"/>.
    /// Falls back to a live filesystem check on cache miss.
    /// </summary>
    public bool FileExists(string root, string name)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(name)) return false;

        if (_fileCache.TryGetValue(root, out var set))
            return set.Contains(name);

        // Cache miss: fall back to filesystem rather than guessing false.
        return File.Exists(Path.Combine(root, name));
    }

    /// <summary>
    /// Returns the best matching folder name under <paramref name="root"/> for the given query
    /// using word-overlap and character-similarity scoring. Returns null if no match meets the threshold.
    /// </summary>
    public string? FindBestMatchingDirectory(string root, string query, double threshold = 0.8)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(query)) return null;

        if (!_dirCache.TryGetValue(root, out var entries))
        {
            try
            {
                var dirNames = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)
                    .Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                entries = dirNames;
                // Only the directory cache is filled here, so later FileExists calls for this root
                // still go to disk.
                _dirCache[root] = dirNames;
            }
            catch { return null; }
        }

        var normalizedQuery = NormalizeForComparison(query);

        // extract 4-digit year if present in query
        int? queryYear = null;
        try
        {
            // Takes the first year-like run in the raw query, before normalization. The pattern
            // has no word boundaries, so "12000" also yields 2000.
            var yMatch = Regex.Match(query, @"(19\d{2}|20\d{2})");
            if (yMatch.Success && int.TryParse(yMatch.Value, out var y)) queryYear = y;
        }
        catch { }

        IEnumerable<string> candidateEnumerable = entries;
        if (queryYear.HasValue)
        {
            // prefer candidates that contain the same year
            var withYear = entries.Where(d => {
                try { var m = Regex.Match(d, @"(19\d{2}|20\d{2})"); return m.Success && int.TryParse(m.Value, out var yy) && yy == queryYear.Value; } catch { return false; }
            }).ToList();
            // With no same-year folder, only folders without any year are kept, so a folder with a
            // different year is never returned.
            if (withYear.Any()) candidateEnumerable = withYear;
            else candidateEnumerable = entries.Where(d => { try { return !Regex.Match(d, @"(19\d{2}|20\d{2})").Success; } catch { return true; } }).ToList();
        }

        // Starting at 0 with a strict comparison means a zero-score candidate never becomes the
        // best match, and on a tie the first one enumerated wins.
        double bestScore = 0;
        string? bestMatch = null;

        foreach (var dirName in candidateEnumerable)
        {
            var normalizedDir = NormalizeForComparison(dirName);
            double score = ComputeMatchScore(normalizedQuery, normalizedDir);
            if (score > bestScore)
            {
                bestScore = score;
                bestMatch = dirName;
            }
        }

        return bestMatch != null && bestScore >= threshold ? bestMatch : null;
    }

    internal static double ComputeMatchScore(string normalizedQuery, string normalizedCandidate)
    {
        if (string.IsNullOrWhiteSpace(normalizedQuery) || string.IsNullOrWhiteSpace(normalizedCandidate))
            return 0.0;

        var qWords = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cWords = normalizedCandidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (qWords.Length == 0 || cWords.Length == 0) return 0.0;

        var querySet = new HashSet<string>(qWords, StringComparer.OrdinalIgnoreCase);
        var candidateSet = new HashSet<string>(cWords, StringComparer.OrdinalIgnoreCase);
        var intersection = querySet.Count(qw => candidateSet.Contains(qw));
        // With no shared whole word the score is 0 whatever the character similarity, so a
        // misspelled single-word title never matches.
        if (intersection == 0) return 0.0;

        double precision = (double)intersection / querySet.Count;
        double recall = (double)candidateSet.Count(cw => querySet.Contains(cw)) / candidateSet.Count;
        // F1 of the two word sets. Query "star wars" against "star wars rebels" gives precision
        // 2/2 = 1 and recall 2/3, so F1 = 2·1·0.667/1.667 = 0.8.
        double wordOverlap = precision + recall > 0 ? 2 * precision * recall / (precision + recall) : 0.0;
        var charSimilarity = ParserUtilities.JaroWinkler(normalizedQuery, normalizedCandidate);
        // The weights sum to 1, so the result is a weighted mean of the two measures.
        return (wordOverlap * 0.55) + (charSimilarity * 0.45);
    }

    internal static string NormalizeForComparison(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // A trailing "(1999)" is removed so the year does not count as a word, because year
        // matching is done separately.
        var stripped = Regex.Replace(name, @"\s*\((19\d{2}|20\d{2})\)\s*$", "", RegexOptions.IgnoreCase);
        string cleaned;
        try { cleaned = MediaParser.CleanTvTitle(stripped).ToLowerInvariant(); }
        catch { cleaned = stripped.ToLowerInvariant().Trim(); }
        // This must run before commas become spaces, or ", The" in "Office, The" could not be told
        // apart from an ordinary comma.
        cleaned = Regex.Replace(cleaned, @",\s*(?:the|a|an)\b", "", RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"[,:\-]", " ");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        cleaned = Regex.Replace(cleaned, @"^(?:the|a|an)\s+", "", RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"\s+(?:the|a|an)$", "", RegexOptions.IgnoreCase);
        return cleaned.Trim();
    }
}
