/*
 * Turns one TV episode file into series and episode metadata. The file name is read first for
 * series, year, season, episode numbers and an episode title. The series ids then come from a
 * close title match in the library database or, failing that, from a provider search scored by
 * PickBest. When either source gives a provider, each episode in the file is looked up for its
 * title and air date. The score then combines how far the final title drifted from the file-name
 * title, whether a series matched, whether an episode title exists, and popularity; a media probe
 * is added when technical routing is on.
 */
using System.Text.RegularExpressions;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;

namespace CylaVan.Services.Parsers;

/// <summary>
/// Parses a TV episode file: series, year, season, episode(s) and episode title from the name,
/// then the series from the library database or the metadata providers, and the episode titles
/// and air dates from the provider that matched.
/// </summary>
public sealed class TvParser : IContentTypeParser
{
    /// <summary>
    /// Matches "S01E02", "s1.e2" and multi-episode forms such as "S01E02E03" or "S01E01-E03", where
    /// the extra marks land in "more". The lookbehind stops a match that starts inside a word or
    /// number.
    /// </summary>
    private static readonly Regex SxxEyy = new(
        @"(?<![a-z0-9])s(?<s>\d{1,2})[ ._-]?e(?<e>\d{1,3})(?<more>(?:[ ._-]?-?[ ._]?e\d{1,3})*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches "1x02", "1x02-03" and "1x02-1x03". An episode needs two or three digits, and no
    /// digit may follow the match.
    /// </summary>
    private static readonly Regex NxNN = new(
        @"(?<![a-z0-9])(?<s>\d{1,2})x(?<e>\d{2,3})(?<more>(?:-(?:\d{1,2}x)?\d{2,3})*)(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Reads spelled-out marks such as "Season 1 Episode 2". The empty "more" group lets later code
    /// read Groups["more"] the same way for all three patterns.
    /// </summary>
    private static readonly Regex Spelled = new(
        @"season[ ._-]?(?<s>\d{1,2})[ ._-]*episode[ ._-]?(?<e>\d{1,3})(?<more>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Splits a trailing year, bare or in brackets, from the title: "Show Name (2005)" gives "Show
    /// Name" and 2005.
    /// </summary>
    private static readonly Regex TrailingYear = new(@"^(?<t>.+?)[ ._\-]*[\(\[]?(?<y>(?:19|20)\d{2})[\)\]]?$", RegexOptions.Compiled);

    private readonly AppSettings _settings;
    private readonly MetadataService _metadata;
    private readonly FfprobeService? _ffprobe;
    private readonly Action<string> _log;

    public ContentType ContentType => ContentType.TV;

    public TvParser(AppSettings settings, MetadataService metadata, Action<string> log, FfprobeService? ffprobe = null)
    {
        _settings = settings;
        _metadata = metadata;
        _log = log;
        _ffprobe = ffprobe;
    }

    public async Task<ParsedMediaBase> ParseAsync(string filePath) => await ParseTvAsync(filePath);

    public async Task<ParsedTvMedia> ParseTvAsync(string filePath)
    {
        var result = ParseFileName(filePath, _settings.SceneTags);
        _log($"[TvParser] Detected: {result.Title} ({result.Year?.ToString() ?? "n/a"}) {MediaParser.FormatEpisodeCode(result.Season, result.Episode, result.AdditionalEpisodes)}");

        // This keeps the file-name title before a cache or provider hit replaces it; the
        // similarity score below compares the two.
        var cleanedTitle = result.Title;
        string? providerKey = null;
        int providerId = 0;
        if (TryApplyCachedShow(result))
        {
            // When a cached show has both ids, TMDB is used for the episode look-ups. The cache
            // only loads shows with at least one id, so the TVDB fallback below has a value.
            providerKey = result.TmdbSeriesId.HasValue ? "tmdb" : "tvdb";
            providerId = result.TmdbSeriesId ?? result.TvdbSeriesId!.Value;
        }
        else
        {
            var candidates = await _metadata.SearchSeriesAsync(result.Title, result.Year, _settings.PreferredTvProvider);
            var best = PickBest(result.Title, result.Year, candidates);
            if (best != null)
            {
                providerKey = best.ProviderKey;
                providerId = best.ProviderId;
                if (best.ProviderKey == "tmdb") result.TmdbSeriesId = best.ProviderId;
                else if (best.ProviderKey == "tvdb") result.TvdbSeriesId = best.ProviderId;
                // A year suffix such as "(2005)" is removed from the provider's title, since the
                // year is kept separately.
                result.Title = Regex.Replace(best.Title ?? result.Title, @"\s*\((?:19|20)\d{2}\)\s*$", "");
                result.Year = best.Year ?? result.Year;
                result.TmdbPopularity = best.Popularity;
                // This flag is set for any chosen candidate, even when the file name gave no year
                // to compare with.
                result.YearMatched = true;
            }
        }

        if (providerKey != null)
        {
            // Episode data comes from the same provider and series id that matched. A null or
            // blank episode title leaves the file-name title in place.
            var ep = await _metadata.GetEpisodeAsync(providerKey, providerId, result.Season, result.Episode);
            if (!string.IsNullOrWhiteSpace(ep?.Title))
            {
                result.EpisodeTitle = ep.Title;
                result.PrimaryEpisodeTitle = ep.Title;
            }
            result.AirDate = ep?.AirDate ?? result.AirDate;
            // Titles and air dates are added once per additional episode, with "" and null
            // standing in for misses, so the lists stay aligned with AdditionalEpisodes by index.
            foreach (var extra in result.AdditionalEpisodes)
            {
                var more = await _metadata.GetEpisodeAsync(providerKey, providerId, result.Season, extra);
                result.AdditionalEpisodeTitles.Add(more?.Title ?? "");
                result.AdditionalEpisodeAirDates.Add(more?.AirDate);
            }
        }

        result.Title = MediaParser.FixTitleCasing(result.Title);
        // The similarity is 1.0 when no match changed the title, and lower when the provider or
        // library renamed the series.
        result.TitleSimilarity = string.IsNullOrWhiteSpace(cleanedTitle) ? 0
            : ParserUtilities.JaroWinkler(ParserUtilities.NormalizeTitle(cleanedTitle), ParserUtilities.NormalizeTitle(result.Title));

        // The probe runs only when technical routing is enabled, a probe service was supplied and
        // the file exists.
        if (_settings.TechnicalRoutingEnabled && _ffprobe != null && File.Exists(filePath))
            result.VideoInfo = await _ffprobe.ProbeAsync(filePath);

        result.Confidence = ScoreConfidence(result, providerKey != null);
        result.DebugInfo = $"Sim={result.TitleSimilarity:F2}; Matched={(providerKey ?? "none")}; Pop={result.TmdbPopularity:F1}; EpTitle={!string.IsNullOrEmpty(result.EpisodeTitle)}";
        _log($"[TvParser] {Path.GetFileName(filePath)} → {result.Title} {MediaParser.FormatEpisodeCode(result.Season, result.Episode, result.AdditionalEpisodes)} \"{result.EpisodeTitle}\" confidence={result.Confidence}");
        return result;
    }

    /// <summary>
    /// The name's own reading: "Show.Name.2005.S01E02E03.Episode.Title.720p" gives series "Show
    /// Name", year 2005, season 1, episodes 2 and 3 and episode title "Episode Title". A name that
    /// starts with its episode mark takes the series from its folder (or the folder above a
    /// "Season N" folder).
    /// </summary>
    internal static ParsedTvMedia ParseFileName(string filePath, IEnumerable<string> sceneTags)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        var result = new ParsedTvMedia { OriginalName = filePath };
        var m = SxxEyy.Match(name);
        if (!m.Success) m = NxNN.Match(name);
        if (!m.Success) m = Spelled.Match(name);
        if (!m.Success)
        {
            result.Title = MediaParser.CleanTvTitle(name);
            return result;
        }

        result.Season = int.Parse(m.Groups["s"].Value);
        result.Episode = int.Parse(m.Groups["e"].Value);
        // Only digit runs not followed by another digit or "x" are taken, so in "-1x03" the season
        // "1" is skipped and "03" is read.
        foreach (Match extra in Regex.Matches(m.Groups["more"].Value, @"(\d{1,3})(?![0-9x])"))
        {
            var n = int.Parse(extra.Groups[1].Value);
            // Only numbers above the first episode count, once each, so "S01E03E02" keeps only
            // episode 3.
            if (n > result.Episode && !result.AdditionalEpisodes.Contains(n)) result.AdditionalEpisodes.Add(n);
        }
        // "S01E01-E03" names a range: every episode up to the last is in the file.
        if (result.AdditionalEpisodes.Count == 1 && result.AdditionalEpisodes[0] > result.Episode + 1 && m.Groups["more"].Value.Contains('-'))
            result.AdditionalEpisodes = Enumerable.Range(result.Episode + 1, result.AdditionalEpisodes[0] - result.Episode).ToList();

        var raw = name[..m.Index];
        // A name that starts with its mark, such as "S01E02.mkv", leaves no title text, so the
        // folder name is used instead.
        if (string.IsNullOrWhiteSpace(MediaParser.CleanTvTitle(raw)))
            raw = SeriesFolderName(filePath);
        var y = TrailingYear.Match(MediaParser.CleanTvTitle(raw));
        // The year is taken only when some title text remains beside it, so a series whose name is
        // only a year keeps that name as its title.
        if (y.Success && MediaParser.CleanTvTitle(y.Groups["t"].Value).Length > 0)
        {
            result.Year = int.Parse(y.Groups["y"].Value);
            raw = y.Groups["t"].Value;
        }
        result.Title = MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(raw));

        var after = name[(m.Index + m.Length)..];
        // Scene tags from the settings are stripped from whatever follows the episode mark, and
        // the rest becomes the episode title.
        var episodeTitle = MediaParser.CleanMovieTitle(after, sceneTags);
        result.EpisodeTitle = MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(episodeTitle));
        return result;
    }

    private static string SeriesFolderName(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        var folder = Path.GetFileName(dir) ?? "";
        // Folders such as "Season 2", "Staffel 2", "Saison 2", "S02" or "Specials" hold episodes,
        // not a series name, so the folder above them is used.
        if (Regex.IsMatch(folder, @"^(?:season|series|staffel|saison)[ ._-]*\d+$|^s\d{1,2}$|^specials$", RegexOptions.IgnoreCase))
            folder = Path.GetFileName(Path.GetDirectoryName(dir)) ?? "";
        // A season-pack folder ("Show.Name.S01.1080p.WEB") ends its series name at the season mark.
        var pack = Regex.Match(folder, @"^(?<t>.+?)[ ._-]+(?:s\d{1,2}(?![0-9e])|season[ ._-]?\d)", RegexOptions.IgnoreCase);
        return pack.Success ? pack.Groups["t"].Value : folder;
    }

    /// <summary>A library series whose title matches closely enough gives its ids without a search.</summary>
    private bool TryApplyCachedShow(ParsedTvMedia parsed)
    {
        try
        {
            using var db = App.DbFactory.Create();
            // Every show with an id is loaded, and the title matching below runs in memory against
            // all of them.
            var shows = db.TvShows.Where(s => s.TmdbId != null || s.TvdbId != null).ToList();
            var best = shows
                .Where(s => ParserUtilities.IsCacheTitleMatch(parsed.Title, s.Title, _settings.CacheHitThreshold))
                .Where(s => parsed.Year == null || s.FirstAirDate == null || s.FirstAirDate.StartsWith(parsed.Year.Value.ToString()))
                .OrderByDescending(s => ParserUtilities.JaroWinkler(ParserUtilities.NormalizeTitle(parsed.Title), ParserUtilities.NormalizeTitle(s.Title)))
                .FirstOrDefault();
            if (best == null) return false;

            parsed.TmdbSeriesId = best.TmdbId;
            parsed.TvdbSeriesId = best.TvdbId;
            parsed.Title = best.Title;
            if (best.FirstAirDate?.Length >= 4 && int.TryParse(best.FirstAirDate[..4], out var year)) parsed.Year = year;
            // This fixed popularity gives a cache hit 5 of the 15 popularity points in
            // ScoreConfidence.
            parsed.TmdbPopularity = 10.0;
            parsed.YearMatched = true;
            if (!string.IsNullOrWhiteSpace(best.Genre))
                parsed.Genres = best.Genre.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _log($"[DB][TV] Hit: '{best.Title}' (tmdb={best.TmdbId?.ToString() ?? "-"}, tvdb={best.TvdbId?.ToString() ?? "-"})");
            return true;
        }
        catch (Exception ex)
        {
            // A failed lookup is reported as a miss, so the provider search still runs.
            _log($"[DB][TV] Cache lookup failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The exact title wins unless both years are known and differ; otherwise the best
    /// Jaro-Winkler score, +0.2 for the same year and -0.35 for another, if it reaches
    /// FuzzyMatchThreshold.
    /// </summary>
    private TvSeriesCandidate? PickBest(string title, int? year, List<TvSeriesCandidate> candidates)
    {
        var query = ParserUtilities.NormalizeTitle(title);
        var exact = candidates.FirstOrDefault(c => ParserUtilities.NormalizeTitle(c.Title ?? "") == query);
        // An exact title whose year conflicts falls through to the fuzzy loop. There it scores 1.0
        // - 0.35 = 0.65 and can lose to a near title with the right year, for example 0.9 + 0.2 =
        // 1.1.
        if (exact != null && (year == null || exact.Year == null || exact.Year == year)) return exact;

        TvSeriesCandidate? best = null;
        double bestScore = 0;
        foreach (var c in candidates)
        {
            var score = ParserUtilities.JaroWinkler(query, ParserUtilities.NormalizeTitle(c.Title ?? ""));
            if (year != null && c.Year != null) score += c.Year == year ? 0.20 : -0.35;
            // Scores start against 0, so a candidate that scores 0 or less is never picked. On a
            // tie, the earlier candidate is kept.
            if (score > bestScore) { bestScore = score; best = c; }
        }
        if (best != null && bestScore >= _settings.FuzzyMatchThreshold) return best;
        _log($"[TvParser] No series candidate passed {_settings.FuzzyMatchThreshold:F2} for '{title}'");
        return null;
    }

    /// <summary>
    /// 40 for title similarity (25 from 0.8, 10 from 0.7), 30 for a matched series, 15 for an
    /// episode title, and up to 15 for the provider's popularity.
    /// </summary>
    internal static int ScoreConfidence(ParsedTvMedia p, bool matched)
    {
        // For example, a similarity of 1.0 (40) plus a matched series (30) plus an episode title
        // (15) plus the cache's popularity of 10 (5) gives 90. The most any file can score is 100.
        int score = p.TitleSimilarity >= 0.90 ? 40 : p.TitleSimilarity >= 0.80 ? 25 : p.TitleSimilarity >= 0.70 ? 10 : 0;
        if (matched) score += 30;
        if (!string.IsNullOrWhiteSpace(p.EpisodeTitle)) score += 15;
        score += p.TmdbPopularity > 50 ? 15 : p.TmdbPopularity > 20 ? 10 : p.TmdbPopularity > 5 ? 5 : 0;
        return score;
    }
}
