using System.IO;

using CylaVan.Models;
using CylaVan.Services.Data;

using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
///     Reads and writes the per-file movie edition links: a filename → Library Edition overrides
///     (#179), and the excluded filenames that feed the export's extra-files list (#206).
/// </summary>
public static class MovieEditionLinks
{
    /// <summary>
    ///     The filename → Library Edition overrides linked for the movie, leaving out the filenames
    ///     kept as extras.
    /// </summary>
    public static Dictionary<string, string> Load(MediaDbContextFactory factory, int movieId)
    {
        using var db = factory.Create();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Excluded rows are filtered out, so an extra never appears as an edition link. If two
        // rows differ only in case, the later one overwrites the earlier.
        foreach (var row in db.MovieEditionLinks.Where(l => l.MovieId == movieId && !l.Excluded).AsEnumerable())
        {
            map[row.FileName] = row.Edition;
        }
        return map;
    }

    /// <summary>
    ///     The filenames kept as extras — excluded from movie detection — for the movie (#206),
    ///     alphabetically.
    /// </summary>
    public static List<string> LoadExcluded(MediaDbContextFactory factory, int movieId)
    {
        using var db = factory.Create();
        return db.MovieEditionLinks
            .Where(l => l.MovieId == movieId && l.Excluded)
            .Select(l => l.FileName)
            .AsEnumerable()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    ///     Keeps (<paramref name="excluded"/>) or restores a video as a movie extra by filename.
    ///     Any link stored for that filename is replaced (#206). Saved at once.
    /// </summary>
    public static void SetExcluded(MediaDbContextFactory factory, int movieId, string fileName, bool excluded)
    {
        using var db = factory.Create();
        // Names are matched in memory without regard to case, so "A.mkv" replaces a stored
        // "a.mkv".
        var existing = db.MovieEditionLinks.Where(l => l.MovieId == movieId)
            .AsEnumerable().Where(l => string.Equals(l.FileName, fileName, StringComparison.OrdinalIgnoreCase)).ToList();
        db.MovieEditionLinks.RemoveRange(existing);
        if (excluded)
        {
            db.MovieEditionLinks.Add(new DbMovieEditionLink { MovieId = movieId, FileName = fileName, Excluded = true });
        }
        db.SaveChanges();
    }

    /// <summary>
    ///     Replaces the selected (non-excluded) links for the movie in one transaction, preserving
    ///     any filename already kept as an extra (#206). An empty value records an edition-less file.
    /// </summary>
    public static void Save(MediaDbContextFactory factory, int movieId, IReadOnlyDictionary<string, string> byFile)
    {
        using var db = factory.Create();
        using var tx = db.Database.BeginTransaction();
        // Only selected rows are deleted, so extras survive. The first SaveChanges applies the
        // deletes inside the transaction before new rows with the same filenames are added.
        db.MovieEditionLinks.RemoveRange(db.MovieEditionLinks.Where(l => l.MovieId == movieId && !l.Excluded));
        db.SaveChanges();

        // Filenames kept as extras win over a same-name write.
        var preserved = new HashSet<string>(db.MovieEditionLinks.Where(l => l.MovieId == movieId && l.Excluded)
            .Select(l => l.FileName).AsEnumerable(), StringComparer.OrdinalIgnoreCase);
        foreach (var (file, edition) in byFile)
        {
            // HashSet.Add returns false for a name already kept as an extra, so that file keeps
            // its excluded row and gets no edition row. Its true result also blocks a second key
            // differing only by case, so the first one in enumeration order wins.
            if (preserved.Add(file))
            {
                // Blank or whitespace values are stored as null and others are trimmed, so a value
                // read back by Load can differ from the value passed in.
                db.MovieEditionLinks.Add(new DbMovieEditionLink { MovieId = movieId, FileName = file, Edition = string.IsNullOrWhiteSpace(edition) ? null : edition.Trim() });
            }
        }
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    ///     Re-aligns the movie's links with its edition files actually on disk, and returns the
    ///     result (#179).
    ///     <list type="bullet">
    ///       <item><description>Drive offline or no files found: the stored links are returned unchanged.</description></item>
    ///       <item><description>Exactly one file: its linked value, if any, moves to the movie row and
    ///         the links are cleared.</description></item>
    ///       <item><description>A link whose file is still there is kept with its value.</description></item>
    ///       <item><description>A link whose file is gone moves to the one new file whose parsed
    ///         edition matches its value, if exactly one does (#162).</description></item>
    ///       <item><description>Any other new file is parsed from its filename.</description></item>
    ///     </list>
    ///     The links are saved only when the result differs from what was stored.
    /// </summary>
    public static Dictionary<string, string> Reconcile(
        MediaDbContextFactory factory, int movieId,
        IReadOnlyList<EditionFile> filesOnDisk, bool driveOnline,
        Func<string, string> parseEdition)
    {
        var links = Load(factory, movieId);
        // An offline drive or an empty listing cannot tell a missing file from a deleted one, so
        // nothing is rewritten.
        if (!driveOnline || filesOnDisk.Count == 0)
        {
            return links;
        }

        // Exactly one edition file: its stored value, if any, goes to the movie row and the
        // per-file links are dropped (#175).
        if (filesOnDisk.Count == 1)
        {
            if (links.Count > 0)
            {
                // When the single file on disk has no link, the movie row is left alone and only
                // the stale links of the vanished files are dropped.
                if (links.TryGetValue(filesOnDisk[0].FileName, out var keptValue))
                {
                    using var db = factory.Create();
                    var movie = db.Movies.FirstOrDefault(m => m.Id == movieId);
                    if (movie != null)
                    {
                        movie.Edition = keptValue;
                        db.SaveChanges();
                    }
                }
                // All selected links are cleared, even when the remaining file had no stored
                // value, while extras stay. The movie row is updated in a separate context before
                // this runs, so the two writes do not share a transaction.
                Save(factory, movieId, new Dictionary<string, string>());
            }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var onDisk = filesOnDisk.Select(f => f.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gone = new List<KeyValuePair<string, string>>();
        foreach (var link in links)
        {
            if (onDisk.Contains(link.Key))
            {
                result[link.Key] = link.Value;
            }
            else
            {
                gone.Add(link);
            }
        }

        // A gone link whose own value still names exactly one new file names its file (#162).
        var added = onDisk.Where(n => !result.ContainsKey(n)).ToList();
        foreach (var relink in gone.Where(m => !string.IsNullOrWhiteSpace(m.Value)))
        {
            var match = added.Where(n => string.Equals(parseEdition(n)?.Trim(),
                relink.Value.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 1)
            {
                // The gone link's value moves over untrimmed, and the matched file leaves the
                // added list so a later gone link or the filename parser cannot claim it. When two
                // or more new files parse to the same value, none is relinked and each falls
                // through to parsing.
                result[match[0]] = relink.Value;
                added.Remove(match[0]);
            }
        }

        // Remaining new files are parsed from their filenames.
        foreach (var name in added)
        {
            result[name] = parseEdition(name);
        }

        // SameLinks compares values case-sensitively while keys compare case-insensitively, so an
        // edition that differs only in case still triggers a save.
        if (!SameLinks(links, result))
        {
            Save(factory, movieId, result);
        }

        return result;
    }

    /// <summary>
    ///     Background library check (#205): re-aligns every movie known to have several edition
    ///     files. Only movies that already carry links or whose folder has two or more videos are
    ///     visited — the common single-file movie costs nothing.
    /// </summary>
    public static void ReconcileAll(MediaDbContextFactory factory, Action<int>? onChecked = null)
    {
        // Snapshot ids and folder paths, then close the database before the per-movie file work.
        List<(int id, string path)> movies;
        HashSet<int> linked;
        using (var db = factory.Create())
        {
            movies = db.Movies.AsNoTracking()
                .Where(m => m.FolderPath != null)
                .Select(m => new { m.Id, m.FolderPath })
                .AsEnumerable()
                .Select(m => (m.Id, m.FolderPath!))
                .ToList();
            // Every movie with any row counts as linked, including movies whose only rows are
            // extras.
            linked = db.MovieEditionLinks.AsNoTracking()
                .Select(l => l.MovieId).Distinct().ToHashSet();
        }

        foreach (var (id, folder) in movies)
        {
            try
            {
                // Movies without links and with fewer than two videos are skipped before any
                // edition lookup. HasSeveralVideos returns false for an unreadable folder, so such
                // a movie is skipped unless it already has links.
                if (!linked.Contains(id) && !HasSeveralVideos(folder))
                {
                    continue;
                }
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                if (!MovieEditions.TryFindEditionFilesFor(factory, id, folder, out var files))
                {
                    continue;
                }
                // This is reported before reconciling, so a movie whose reconcile then throws
                // still counts as checked.
                onChecked?.Invoke(id);
                // Only the name without its extension is parsed, so the extension never feeds the
                // edition.
                Reconcile(factory, id, files, driveOnline: true,
                    n => MediaParser.ExtractEdition(Path.GetFileNameWithoutExtension(n)));
            }
            catch
            {
                // Background work must never take the application down.
            }
        }
    }

    private static bool HasSeveralVideos(string folder)
    {
        try
        {
            // Extensions are lowercased before lookup, so ".MKV" and ".mkv" match the same entry.
            // Two or more matches count as several.
            return Directory.EnumerateFiles(folder)
                .Count(f => AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())) >= 2;
        }
        catch
        {
            return false;
        }
    }

    private static bool SameLinks(Dictionary<string, string> a, Dictionary<string, string> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && string.Equals(v, kv.Value, StringComparison.Ordinal));
}
