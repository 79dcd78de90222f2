/*
 * Turns a movie file path into a scored ParsedMovieMedia. It first reads title, year and edition
 * from the filename. It then tries the local movie cache and falls back to a search across the
 * active metadata providers. Casing is fixed, quality signals are computed, and FFprobe technical
 * details are optionally attached. The order matters: the signals compare the final, enriched
 * title against the cleaned filename, and BuildDebugInfo and ScoreConfidence only read signals
 * that were already set, so they run last.
 */
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace CylaVan.Services.Parsers;

// ─────────────────────────────────────────────────────────────────────────────
// MovieParser
// ─────────────────────────────────────────────────────────────────────────────
public sealed class MovieParser : IContentTypeParser
{
    private readonly AppSettings _settings;
    private readonly MetadataService _metadata;
    /// <summary>
    /// Optional; when it is null, the technical probe step is skipped and VideoInfo stays unset.
    /// </summary>
    private readonly FfprobeService? _ffprobe;
    private readonly Action<string> _log;

    public ContentType ContentType => ContentType.Movie;

    /// <summary>
    /// Both thresholds are read from settings on every access rather than copied at construction.
    /// </summary>
    private double HybridThreshold => _settings.FuzzyMatchThreshold;
    private double CacheMatchThreshold => _settings.CacheHitThreshold;

    public MovieParser(AppSettings settings, MetadataService metadata, Action<string> log,
                       FfprobeService? ffprobe = null)
    {
        _settings = settings;
        _metadata = metadata;
        _log = log;
        _ffprobe = ffprobe;
    }

    /// <summary>
    /// Interface entry point; it returns the same object as ParseMovieAsync, typed as the base
    /// class.
    /// </summary>
    public async Task<ParsedMediaBase> ParseAsync(string filePath)
        => await ParseMovieAsync(filePath);

    // ────────────────── Main entry ──────────────────────
    public async Task<ParsedMovieMedia> ParseMovieAsync(string filePath)
    {
        var result = ParseFilename(filePath);

        // OriginalName: full path of the source file.
        result.OriginalName = filePath;

        // Enrich from metadata providers (TMDB/TVDB)
        await EnrichAsync(result);

        // Apply sub-title and initial caps lowercase rules
        result.Title = MediaParser.FixTitleCasing(result.Title);

        // Runs after enrichment and casing, so a provider-renamed title shows up as lower
        // similarity to the filename.
        result.TitleSimilarity = ComputeTitleSimilarity(result);
        // This is true whenever any year is known, whether it came from the filename, the cache or
        // a provider; it is not a comparison between two years.
        result.YearMatched = result.Year.HasValue;
        result.HadSuspiciousTags = DetectSuspiciousTags(result.Title);
        result.HadLeftoverJunk = DetectLeftoverJunk(result.Title);

        // FFprobe enrichment — sets VideoResolution, HasHdr, Is3D, AudioTracks
        // If FFprobe returns nothing the parse continues without it.
        if (_settings.TechnicalRoutingEnabled && _ffprobe is not null
                                              && File.Exists(filePath))
        {
            // May return null; nothing later in this method depends on VideoInfo, so a failed
            // probe changes neither the debug text nor the score.
            result.VideoInfo = await _ffprobe.ProbeAsync(filePath);
            if (result.VideoInfo is not null)
                _log($"[FFprobe] {Path.GetFileName(filePath)}: {result.VideoInfo.ResolutionLabel} | {result.VideoInfo.VideoCodec} | " +
                     $"HDR={result.VideoInfo.HasHdr} | 3D={result.VideoInfo.Is3D} | " +
                     $"Audio=[{string.Join(",", result.VideoInfo.AudioLanguages)}]");
        }

        // Both of these read the signal fields set above, so they must stay after them.
        result.DebugInfo = BuildDebugInfo(result);
        result.Confidence = ScoreConfidence(result);

        return result;
    }

    // ────────────────── Filename pre-parse ──────────────
    private ParsedMovieMedia ParseFilename(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath);

        // The edition is taken from the raw filename before cleaning, since cleaning may remove
        // it.
        var edition = MediaParser.ExtractEdition(fileName);
        var cleaned = MediaParser.CleanMovieTitle(fileName, _settings.SceneTags);
        var yearMatch = MediaParser.MovieYearPattern.Match(fileName);
        int? year = null;
        // If the pattern fails or its "year" group is not an integer, the year stays null, which
        // later disables the year checks in matching.
        if (yearMatch.Success && int.TryParse(yearMatch.Groups["year"].Value, out var y)) year = y;

        _log($"[MovieParser] Detected: {cleaned} ({year?.ToString() ?? "n/a"})"
           + (edition is not null ? $" Edition: {edition}" : ""));

        return new ParsedMovieMedia
        {
            OriginalName = filePath,
            Title = cleaned,
            Year = year,
            Edition = edition,
        };
    }

    // ────────────────── Cache shortcut ──────────────────
    private bool TryApplyCachedMovie(ParsedMovieMedia parsed)
    {
        try
        {
            // A fresh context is created per call and disposed when the try block ends.
            using var db = App.DbFactory.Create();
            // Every cached movie that has both a TMDB id and a title is loaded into memory and
            // scanned there, so the cost grows with the cache size.
            var candidates = db.Movies
                .Where(m => m.TmdbId != null && m.Title != null)
                .ToList();

            var parsedLower = parsed.Title.ToLowerInvariant();
            DbMovie? best = null;
            double bestScore = 0;
            double bestRaw = 0;

            foreach (var m in candidates)
            {
                // A candidate is skipped only when both years are known and differ; a missing year
                // on either side lets it through.
                if (parsed.Year != null && m.ReleaseYear != null && parsed.Year != m.ReleaseYear)
                    continue;

                // This gate filters candidates; the Jaro-Winkler score below only ranks those that
                // pass it.
                if (!ParserUtilities.IsCacheTitleMatch(parsedLower, m.Title!, CacheMatchThreshold))
                    continue;

                var cachedLower = m.Title!.ToLowerInvariant();
                double jw = ParserUtilities.JaroWinkler(parsedLower, cachedLower);

                // Year bonus: breaks ties between remakes (e.g. "Predators 1987" vs "Predators 2010")
                double yearBonus = (parsed.Year != null && m.ReleaseYear != null && parsed.Year == m.ReleaseYear)
                    ? 0.05 : 0.0;

                // For example, a cache entry scoring 0.93 with the same year ranks at 0.98 and
                // beats an entry scoring 0.95 with no year.
                double combined = jw + yearBonus;

                if (combined > bestScore)
                {
                    bestScore = combined;
                    bestRaw = jw;
                    best = m;
                }
            }

            // Acceptance uses the raw score, not the combined one, so the year bonus can only
            // reorder. With a threshold of 0.90, an entry at 0.88 plus 0.05 is still rejected.
            if (best is not null && bestRaw >= CacheMatchThreshold)
            {
                _log($"[DB][Movie] Hit: '{best.Title}' (tmdb={best.TmdbId?.ToString() ?? "-"}) score={bestRaw:F3}");
                parsed.TmdbMovieId = best.TmdbId;
                parsed.Title = best.Title!;
                if (best.ReleaseYear is not null) parsed.Year = best.ReleaseYear;
                // A fixed popularity of 10.0 earns the +5 band in ScoreConfidence (above 5, not
                // above 20).
                parsed.TmdbPopularity = 10.0;

                // Restore genres from the DB cache so genre-based destinations
                // work even without a live TMDB API call.
                if (!string.IsNullOrWhiteSpace(best.Genre))
                {
                    parsed.Genres = best.Genre
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToList();
                    _log($"[DB][Movie] Loaded genres from cache: {best.Genre}");
                }

                return true;
            }
        }
        catch { }
        // Reached when no entry qualifies or when anything in the try block throws; the caller
        // then falls back to a provider search.
        return false;
    }

    // ────────────────── Enrichment ──────────────────────
    private async Task EnrichAsync(ParsedMovieMedia parsed)
    {
        _log($"[MovieParser] Enriching: {parsed.Title}");

        // 1. Cache hit: any provider with a cached ID for this title+year
        if (TryApplyCachedMovie(parsed))
        {
            // A cache hit has already overwritten the title and year. The search is skipped only
            // if an active provider's key maps to an id that is set, and the cache sets only the
            // TMDB id.
            foreach (var provider in _metadata.GetActiveMovieProviders())
            {
                var cachedId = provider.ProviderKey switch
                {
                    "tmdb" => parsed.TmdbMovieId,
                    "tvdb" => parsed.TvdbMovieId,
                    _ => (int?)null
                };
                if (cachedId != null)
                {
                    _log($"[MovieParser] Cache hit via {provider.DisplayName} — skipping search.");
                    return;
                }
            }
        }

        // 2. Search across all active movie providers (TMDB and/or TVDB)
        var candidates = await _metadata.SearchMovieAsync(parsed.Title, parsed.Year,
                                                          _settings.PreferredMovieProvider);
        // With no results, the parsed values from the filename or the cache are kept unchanged.
        if (candidates.Count == 0)
        {
            _log("[MovieParser] No results from any provider.");
            return;
        }

        var best = PickBestMovieMatch(parsed.Title, parsed.Year, candidates);
        if (best is null)
        {
            _log("[MovieParser] No suitable match (threshold not met).");
            return;
        }

        // Map the winning candidate back to the parsed model
        if (best.ProviderKey == "tmdb") parsed.TmdbMovieId = best.ProviderId;
        else if (best.ProviderKey == "tvdb") parsed.TvdbMovieId = best.ProviderId;

        // The winner's popularity is stored here whichever provider supplied it.
        parsed.TmdbPopularity = best.Popularity;
        // The trailing-year strip below runs only when the TVDB title ends in the candidate's own
        // year. It then removes any trailing 19xx or 20xx, bracketed or not.
        var newTitle = best.Title ?? parsed.Title;
        // Strip trailing year that TVDB appends to titles (e.g. "Who Killed Bambi 1972")
        if (best.ProviderKey == "tvdb" && best.Year is not null
            && Regex.IsMatch(newTitle, $@"\S\s*[\(\[]?{best.Year}[\)\]]?\s*$"))
            newTitle = Regex.Replace(newTitle, @"\s*[\(\[]?(19\d{2}|20\d{2})[\)\]]?\s*$", "",
                                     RegexOptions.IgnoreCase).Trim();
        parsed.Title = newTitle;
        // A provider year replaces the filename year, and YearMatched later reflects it.
        if (best.Year is not null) parsed.Year = best.Year;

        // 3. For TMDB+Genre or TVDB: fetch full details (to get genres for TMDB, or full metadata for TVDB)
        if (_settings.GenreBasedDestinationsEnabled || best.ProviderKey == "tvdb")
        {
            // Details are fetched only when genre routing is on or the winner came from TVDB. A
            // null response leaves the search-based title and year in place.
            var details = await _metadata.GetMovieDetailsAsync(best.ProviderKey, best.ProviderId);
            if (details is not null)
            {
                // For TVDB, apply canonical title and year from the detail response
                if (best.ProviderKey == "tvdb")
                {
                    if (!string.IsNullOrWhiteSpace(details.Title)) parsed.Title = details.Title;
                    if (details.Year is not null) parsed.Year = details.Year.Value;
                }
                // Genre data used for routing
                if (_settings.GenreBasedDestinationsEnabled && details.Genres.Count > 0)
                    parsed.Genres = details.Genres;
            }
        }

        _log($"[MovieParser] Enriched: {parsed.Title} ({parsed.Year?.ToString() ?? "n/a"}) via {best.ProviderKey}");
    }

    /// <summary>
    /// Picks the best-matching candidate from a combined, sorted candidate list.
    /// Strategy:
    ///   1. Exact title match — wins unless both it and the query carry a year and the years differ.
    ///   2. Fuzzy match across ALL candidates — year bonus/penalty is additive, not a gate,
    ///      so cross-provider candidates are scored fairly.
    ///   3. Return null if nothing meets the minimum threshold.
    /// </summary>
    private MovieCandidate? PickBestMovieMatch(
        string queryTitle, int? year, List<MovieCandidate> candidates)
    {
        // Only the fuzzy step uses this lowercase form; the exact step compares with
        // OrdinalIgnoreCase instead.
        var queryLower = queryTitle.Trim().ToLowerInvariant();

        // Step 1 — exact title: accepted when either year is missing or the years agree
        var exactMatch = candidates.FirstOrDefault(
            c => (c.Title ?? "").Trim().Equals(queryTitle.Trim(), StringComparison.OrdinalIgnoreCase));

        // The first exact match in list order is used, so the caller's ordering decides between
        // providers that return the same title.
        if (exactMatch is not null)
        {
            // A conflicting year does not reject the exact match. It only sends the choice to
            // fuzzy scoring, where that candidate takes the year penalty.
            if (year is not null && exactMatch.Year is not null && exactMatch.Year != year)
            {
                _log($"[Match] Exact title '{exactMatch.Title}' has wrong year — scoring all candidates.");
            }
            else
            {
                _log($"[Match] Exact movie: '{exactMatch.Title}' ({exactMatch.ProviderKey} id={exactMatch.ProviderId})");
                return exactMatch;
            }
        }

        // Step 2 — fuzzy scoring across all candidates
        MovieCandidate? best = null;
        // Starting at zero means a candidate whose adjusted score is zero or below can never be
        // chosen.
        double bestScore = 0.0;

        foreach (var c in candidates)
        {
            var candidateLower = (c.Title ?? "").Trim().ToLowerInvariant();
            double jw = ParserUtilities.JaroWinkler(queryLower, candidateLower);

            // The year adjusts the score only when the query has one. For example, a score of 0.85
            // becomes 1.05 for the same year, 0.50 for a different year, and stays 0.85 when the
            // candidate has no year.
            if (year is not null)
            {
                if (c.Year is not null && c.Year == year) jw += 0.20;
                else if (c.Year is not null) jw -= 0.35;
            }

            _log($"[Match] Movie candidate: '{c.Title}' ({c.ProviderKey}) year={c.Year?.ToString()??"?"} score={jw:F3}");

            // Strict comparison keeps the earlier candidate on ties.
            if (jw > bestScore) { bestScore = jw; best = c; }
        }

        // With adjustments, a weak title with the right year can pass; for example, 0.72 plus 0.20
        // clears a threshold of 0.85.
        if (best is not null && bestScore >= HybridThreshold)
        {
            _log($"[Match] Movie match: '{best.Title}' ({best.ProviderKey}) score={bestScore:F3}");
            return best;
        }

        _log($"[Match] No movie candidate passed threshold {HybridThreshold:F2}. " +
             $"Best={best?.Title ?? "n/a"} score={bestScore:F3}");
        return null;
    }

    // ────────────────── Quality signals ──────────────────
    private double ComputeTitleSimilarity(ParsedMovieMedia p)
    {
        if (string.IsNullOrWhiteSpace(p.Title)) return 0;

        // This recomputes the same cleaned filename ParseFilename used. Both sides are lowercased,
        // so an unchanged title scores 1.0 regardless of casing fixes.
        var originalClean = MediaParser.CleanMovieTitle(
            Path.GetFileNameWithoutExtension(p.OriginalName) ?? string.Empty,
            _settings.SceneTags).ToLowerInvariant();

        var final = p.Title.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(originalClean) || string.IsNullOrWhiteSpace(final))
            return 0;

        return ParserUtilities.JaroWinkler(originalClean, final);
    }

    /// <summary>
    /// Tokens are ASCII letters and digits only, so accented letters act as separators. A tag
    /// counts only when it equals a whole token.
    /// </summary>
    private bool DetectSuspiciousTags(string title)
    {
        // Split on any non-alphanumeric char so "Movie.1080p.Remux" → tokens:
        // ["movie", "1080p", "remux"], then compare each token against the scene tags.
        var tokens = Regex.Split(title.ToLowerInvariant(), @"[^a-z0-9]+")
                          .Where(t => !string.IsNullOrWhiteSpace(t))
                          .ToArray();
        foreach (var tag in _settings.SceneTags)
        {
            if (!string.IsNullOrWhiteSpace(tag) && tokens.Contains(tag.ToLowerInvariant()))
                return true;
        }
        return false;
    }

    private static bool DetectLeftoverJunk(string title)
    {
        // Splits on whitespace only, so punctuation stays attached to each word for the check
        // below.
        var tokens = Regex.Split(title.ToLowerInvariant(), @"\s+")
                          .Where(t => !string.IsNullOrWhiteSpace(t))
                          .ToArray();
        foreach (var token in tokens)
        {
            // A token is junk if it holds anything besides letters, digits and the listed
            // punctuation. For example, "(1995)" or "[Remux]" flags the title, while "Don't" and
            // "Part-2" do not.
            if (!Regex.IsMatch(token, @"^[\p{L}\p{N}'’&:,.!?-]+$")) return true;
        }
        return false;
    }

    /// <summary>
    /// A compact summary of the same signals ScoreConfidence uses.
    /// </summary>
    private static string BuildDebugInfo(ParsedMovieMedia p)
        => $"Sim={p.TitleSimilarity:F2}; " +
           $"Year={p.YearMatched}; " +
           $"Pop={p.TmdbPopularity:F1}; " +
           $"Susp={p.HadSuspiciousTags}; " +
           $"Junk={p.HadLeftoverJunk}";

    /// <summary>
    /// The maximum is 100 (40 + 30 + 15 + 10 + 5). For example, similarity 0.95 with a year, a
    /// cache popularity of 10, and no tags or junk gives 40 + 30 + 5 + 10 + 5 = 90.
    /// </summary>
    internal static int ScoreConfidence(ParsedMovieMedia p)
    {
        int score = 0;
        if (p.TitleSimilarity >= 0.90) score += 40;
        else if (p.TitleSimilarity >= 0.80) score += 25;
        else if (p.TitleSimilarity >= 0.70) score += 10;

        if (p.YearMatched) score += 30;

        if (p.TmdbPopularity > 50.0) score += 15;
        else if (p.TmdbPopularity > 20.0) score += 10;
        else if (p.TmdbPopularity > 5.0) score += 5;

        if (!p.HadSuspiciousTags) score += 10;
        if (!p.HadLeftoverJunk) score += 5;
        return score;
    }
}
