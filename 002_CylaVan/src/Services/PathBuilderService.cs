using System.IO;
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Turns parsed media into full destination paths. Each builder first picks a library root through
/// SelectLibrary, then uses the naming convention when one is set and a hardcoded layout otherwise.
/// An empty string means no path could be built.
/// </summary>
public class PathBuilderService
{
    private readonly AppSettings _settings;
    private readonly MediaParser _parser;
    private readonly DirectoryCacheService _dirCache;
    private readonly INamingConventionService _namingConvention;
    private readonly Action<string> _log;

    public PathBuilderService(
        AppSettings settings,
        MediaParser parser,
        DirectoryCacheService dirCache,
        INamingConventionService? namingConvention = null,
        Action<string>? log = null)
    {
        _settings = settings;
        _parser = parser;
        _dirCache = dirCache;
        _namingConvention = namingConvention;
        // A no-op logger lets every method call _log without a null check.
        _log = log ?? (_ => { });
    }

    public string BuildTvPath(ParsedMediaBase parsed)
    {
        var media = parsed as ParsedMedia;
        var tv    = parsed as ParsedTvMedia;

        var lib  = SelectLibrary(parsed, "TV");
        var root = lib.Path;
        if (string.IsNullOrEmpty(root))
        {
            _log("[PathBuilder] No library configured for TV — cannot build path");
            return "";
        }

        if (_namingConvention != null)
        {
            var meta    = BuildTvMetadata(parsed);
            var subPath = _namingConvention.BuildSubfolderStructure("TV", meta);
            // The database ID lookup is not applied on this branch. Only the fuzzy match on the
            // first folder reuses an existing show.
            return ResolveConventionPath(root, subPath, parsed.OriginalName, fuzzyMatchFirst: true);
        }

        // Fallback: hardcoded Plex-style path
        var cleanTitle  = MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(parsed.Title));
        var titleFolder = PathHelper.SanitizeFileName(_parser.FormatTitleForStorage(cleanTitle, parsed.Year));
        var epTitle     = tv?.EpisodeTitle ?? media?.EpisodeTitle ?? "";
        var season      = tv?.Season ?? media?.Season ?? 0;
        var episode     = tv?.Episode ?? media?.Episode ?? 0;
        var additional  = tv?.AdditionalEpisodes ?? new List<int>();
        var cleanEpTitle   = MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(epTitle));
        var episodeCode    = MediaParser.FormatEpisodeCode(season, episode, additional);
        // Season 3 gives "Season 03". A season missing from both parsed shapes gives "Season 00".
        var seasonFolder   = PathHelper.SanitizeFileName($"Season {season:00}");

        // An empty string is the "no path" result for every builder here; nothing is thrown.
        if (string.IsNullOrWhiteSpace(titleFolder))
        {
            _log($"[PathBuilder] TV path skipped for '{parsed.OriginalName}' — series title is empty; use Fix Match first");
            return "";
        }

        // ── ID-match override ──────────────────────────────────────────────
        var matchedFolder = TryFindSeriesFolderById(parsed, root);
        // Only the folder name from the database is reused. It is joined to the root chosen by
        // SelectLibrary, not to the stored full path.
        var useFolder = matchedFolder ?? titleFolder;
        var showDir    = Path.Combine(root, useFolder);
        var seasonDir  = Path.Combine(showDir, seasonFolder);
        var epFilename = PathHelper.SanitizeFileName(
            $"{episodeCode} - {cleanEpTitle}{Path.GetExtension(parsed.OriginalName)}");
        return Path.Combine(seasonDir, epFilename);
    }

    /// <summary>
    /// Queries the cached tv_shows table by TMDB/TVDB ID and returns the existing folder
    /// name if a folder was already established for this show (regardless of its
    /// Plex {tmdb-X} / {tvdb-N} suffix), so the next episode lands in the same tree instead
    /// of spawning a sibling because the new match resolved to a different ID provider.
    /// Returns null when there's no in-DB folder or the folder doesn't exist on disk.
    /// </summary>
    private string? TryFindSeriesFolderById(ParsedMediaBase parsed, string root)
    {
        var media = parsed as ParsedMedia;
        var tv    = parsed as ParsedTvMedia;
        var tmdbId = tv?.TmdbSeriesId ?? media?.TmdbSeriesId;
        var tvdbId = tv?.TvdbSeriesId ?? media?.TvdbSeriesId;
        // When neither ID is known, this returns without opening a database context.
        if (tmdbId == null && tvdbId == null) return null;

        try
        {
            using var db = App.DbFactory.Create();
            DbTvShow? show = null;

            if (_settings.PreferredTvProvider == MetadataProvider.TVDB)
            {
                // TVDB-preferring library falls back to TMDB only when TVDB has no match
                if (tvdbId != null) show = db.TvShows.FirstOrDefault(s => s.TvdbId == tvdbId && s.FolderPath != null);
                // Only rows with a stored folder are considered, so a row without one never hides
                // a later row that has one.
                if (show == null && tmdbId != null) show = db.TvShows.FirstOrDefault(s => s.TmdbId == tmdbId && s.FolderPath != null);
            }
            else
            {
                if (tmdbId != null) show = db.TvShows.FirstOrDefault(s => s.TmdbId == tmdbId && s.FolderPath != null);
                if (show == null && tvdbId != null) show = db.TvShows.FirstOrDefault(s => s.TvdbId == tvdbId && s.FolderPath != null);
            }

            // A row whose folder no longer exists on disk is ignored, and the episode falls back
            // to the title folder.
            if (show?.FolderPath == null || !Directory.Exists(show.FolderPath)) return null;

            // Separators are trimmed first because Path.GetFileName returns an empty string for a
            // path that ends in a separator. For example, "D:\TV\Show\" would give "" instead of
            // "Show".
            var folderName = Path.GetFileName(show.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(folderName)) return null;
            _log($"[PathBuilder] TV ID match (TMDB={tmdbId}, TVDB={tvdbId}) → existing folder '{folderName}'");
            return folderName;
        }
        catch (Exception ex)
        {
            // Any database error is only logged, and the caller then uses the title-based folder.
            _log("[PathBuilder] TV ID lookup failed: " + ex.Message);
            return null;
        }
    }

    public string BuildMoviePath(ParsedMediaBase parsed)
    {
        var lib  = SelectLibrary(parsed, "Movie");
        var root = lib.Path;
        if (string.IsNullOrEmpty(root))
        {
            _log("[PathBuilder] No library configured for Movies — cannot build path");
            return "";
        }

        if (_namingConvention != null)
        {
            var meta      = BuildMovieMetadata(parsed);
            var subPath   = ConventionMetadata.MovieConvention(_namingConvention, meta);
            return ResolveConventionPath(root, subPath, parsed.OriginalName, false);
        }

        // Fallback: hardcoded Plex-style path
        var cleanTitle  = MediaParser.FixTitleCasing(parsed.Title);
        var folder      = PathHelper.SanitizeFileName(_parser.FormatTitleForStorage(cleanTitle, parsed.Year));
        var ext         = Path.GetExtension(parsed.OriginalName);
        if (string.IsNullOrWhiteSpace(folder))
        {
            _log($"[PathBuilder] Movie path skipped for '{parsed.OriginalName}' — title is empty; use Fix Match first");
            return "";
        }

        // ── Edition tag (Pass 8) ───────────────────────────────────────────
        var media    = parsed as ParsedMedia;
        var movie    = parsed as ParsedMovieMedia;
        var edition  = movie?.Edition ?? media?.Edition;
        var editionTag = MovieEditionTag(edition);
        // Parent folder stays "Movie (Year)" — only the playable filename carries the
        // {edition-X} tag. Plex groups all editions of one movie inside one folder and
        // treats differently-tagged filenames as separate versions of the same work.
        var parentFolder = folder;
        // Example: folder "Heat (1995)" with edition " Director's Cut " gives the file "Heat
        // (1995) {edition-Director's Cut}.mkv" inside the folder "Heat (1995)".
        var fileStem = editionTag.Length > 0 ? PathHelper.SanitizeFileName(folder + " " + editionTag) : folder;

        var movieDir = Path.Combine(root, parentFolder);
        var filename = PathHelper.SanitizeFileName(fileStem + ext);
        return Path.Combine(movieDir, filename);
    }

    /// <summary>
    /// Builds a relative subfolder + final filename from a convention string and prepends
    /// the library root. Used by the movie, TV and generic convention paths.
    /// fuzzyMatchFirst=true: try fuzzy directory match for the first folder before falling
    /// back to the sanitized name (desirable for TV where typos in folder names should resolve to existing shows).
    /// fuzzyMatchFirst=false: sanitized name is used as-is
    /// (desirable for movies where edition tags like {edition-4K} should be preserved).
    /// </summary>
    private string ResolveConventionPath(string root, string convention, string originalName, bool fuzzyMatchFirst)
    {
        var ext   = Path.GetExtension(originalName);
        // Convention segments are always separated by '/', whatever the platform separator is.
        // Example: "Show/Season 01/S01E02" with ".mkv" gives root/Show/Season 01/S01E02.mkv, where
        // "Show" may be replaced by an existing folder found by fuzzy matching.
        var parts = convention.Split('/');

        // A single segment is the file name itself, placed directly in root.
        if (parts.Length == 1)
            return Path.Combine(root, PathHelper.SanitizeFileName(parts[0] + ext));

        var folder = fuzzyMatchFirst
            ? _dirCache.FindBestMatchingDirectory(root, parts[0]) ?? PathHelper.SanitizeFileName(parts[0])
            : PathHelper.SanitizeFileName(parts[0]);

        var filename = PathHelper.SanitizeFileName(parts[^1]);

        if (parts.Length == 2)
            return Path.Combine(root, folder, filename + ext);

        // Intermediate dirs are sanitized and used as-is.
        var subDirs = parts[1..^1].Select(PathHelper.SanitizeFileName);
        return Path.Combine([root, folder, ..subDirs, filename + ext]);
    }

    private Dictionary<string, string> BuildTvMetadata(ParsedMediaBase parsed)
    {
        var media  = parsed as ParsedMedia;
        var tv     = parsed as ParsedTvMedia;
        var title  = tv?.EpisodeTitle ?? media?.EpisodeTitle ?? "";
        var season = tv?.Season ?? media?.Season ?? 0;
        var ep     = tv?.Episode ?? media?.Episode ?? 0;
        var additional = tv?.AdditionalEpisodes ?? new List<int>();
        var video  = tv?.VideoInfo ?? media?.VideoInfo;

        var rawTitle      = MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(title));
        // This holds the episode code from FormatEpisodeCode, while rawTitle holds the cleaned
        // episode name. Both are passed to TvEpisode positionally, so argument order matters.
        var episodeTitle  = MediaParser.FormatEpisodeCode(season, ep, additional);
        var tmdbId        = tv?.TmdbSeriesId ?? media?.TmdbSeriesId;
        var tvdbId        = tv?.TvdbSeriesId ?? media?.TvdbSeriesId;

        return ConventionMetadata.TvEpisode(_parser.FormatTitleForStorage, parsed.Title, parsed.Year,
            tmdbId, tvdbId, season, ep, episodeTitle, rawTitle, video?.VideoCodec, video?.Height);
    }

    // ── Edition helpers (Pass 8) ───────────────────────────────────────────
    //
    // Plex's "edition" system: filename suffix {edition-X} where X names an edition
    // ("Director's Cut", "Theatrical", "4K", "Extended", …). When multiple files
    // share the same movie title, Plex treats them as versions of that movie. We
    // preserve the title folder ("Movie (Year)") and only tag the filename.

    internal static string MovieEditionTag(string? edition)
    {
        // Null or whitespace editions give no tag. Other editions are trimmed, so " Extended "
        // becomes "{edition-Extended}".
        if (!string.IsNullOrWhiteSpace(edition)) return "{edition-" + edition!.Trim() + "}";
        return "";
    }

    private Dictionary<string, string> BuildMovieMetadata(ParsedMediaBase parsed)
    {
        var movie = parsed as ParsedMovieMedia;
        var media = parsed as ParsedMedia;
        var video = movie?.VideoInfo ?? media?.VideoInfo;
        return ConventionMetadata.Movie(_parser.FormatTitleForStorage, parsed.Title, parsed.Year,
            parsed.Genres.FirstOrDefault(), video?.VideoCodec, video?.Height,
            movie?.TmdbMovieId ?? media?.TmdbMovieId, movie?.TvdbMovieId ?? media?.TvdbMovieId,
            movie?.Edition ?? media?.Edition);
    }

    // ── Generic / Comics path builders ────────────────────────────────────

    public string BuildGenericPath(ParsedMediaBase parsed, string contentType)
    {
        // Series-aware comic routing — has its own nested shape
        if (contentType == "Comic" || contentType == "Comics") return BuildComicPath(parsed);

        // Comics return before this point and choose their own library in BuildComicPath.
        var lib  = SelectLibrary(parsed, contentType);
        var root = lib.Path;
        if (string.IsNullOrEmpty(root))
        {
            _log("[PathBuilder] No library configured for " + contentType + " — cannot build path");
            return "";
        }

        if (_namingConvention != null)
        {
            var meta   = BuildGenericMetadata(parsed, contentType);
            var subPath = _namingConvention.BuildSubfolderStructure(contentType, meta);
            // An empty convention result falls through to the title-based path below.
            if (!string.IsNullOrEmpty(subPath))
                return contentType is "Book" or "Books" or "Audiobook" or "Audiobooks"
                    ? BookConventionPath(root, subPath, parsed)
                    : ResolveConventionPath(root, subPath, parsed.OriginalName, fuzzyMatchFirst: false);
        }

        // Fallback: title-based path
        var ext   = Path.GetExtension(parsed.OriginalName);
        // A blank title falls back to the file name without its extension.
        var title = PathHelper.SanitizeFileName(string.IsNullOrWhiteSpace(parsed.Title)
            ? Path.GetFileNameWithoutExtension(parsed.OriginalName)
            : MediaParser.FixTitleCasing(parsed.Title));

        // Audiobooks / Ebooks: nest under Author folder when known
        if (contentType == "Audiobook" || contentType == "Audiobooks"
         || contentType == "Book"      || contentType == "Books")
        {
            var media  = parsed as ParsedMedia;
            var author = (parsed as ParsedAudiobookMedia)?.Author
                      ?? (parsed as ParsedBookMedia)?.Author
                      ?? media?.Author;
            if (!string.IsNullOrWhiteSpace(author))
            {
                var authorFolder = PathHelper.SanitizeFileName(MediaParser.FixTitleCasing(author));
                // With an author the layout has three levels, Author/Title/Title.ext. Without one
                // it is Title/Title.ext.
                return Path.Combine(root, authorFolder, title, title + ext);
            }
            return Path.Combine(root, title, title + ext);
        }

        // Every other content type is filed flat in the library root.
        return Path.Combine(root, title + ext);
    }

    /// <summary>
    /// A book's convention path in the layout Reorganize gives: the rendered template is the book's folder;
    /// an e-book is named after its last level, and an audiobook part "NN - last level" when it is a numbered
    /// part of several (the last level alone for a single part).
    /// </summary>
    private static string BookConventionPath(string root, string convention, ParsedMediaBase parsed)
    {
        var folder = BookFolderFiles.FolderFor(root, convention);
        if (folder == null) return "";
        var leaf = Path.GetFileName(folder);
        var part = parsed as ParsedAudiobookMedia;
        var name = part?.TrackNumber > 0 && part.TrackCount != 1 ? $"{part.TrackNumber:00} - {leaf}" : leaf;
        return Path.Combine(folder, name + Path.GetExtension(parsed.OriginalName));
    }

    /// <summary>
    /// Builds the destination path for a comic.
    /// Structure: {comics_root}/{publisher}/{series}[ v{vol}]{ (year)}/{Series #NNN}.{ext}
    /// Example:   Comics/Marvel/A-Force (2015)/A-Force #001.cbz
    /// </summary>
    public string BuildComicPath(ParsedMediaBase parsed)
    {
        var comic = parsed as ParsedComicMedia;

        var lib  = SelectLibrary(parsed, "Comic");
        var root = lib.Path;

        if (string.IsNullOrEmpty(root))
        {
            _log("[PathBuilder] No library configured for Comics — cannot build path");
            return "";
        }

        var ext         = Path.GetExtension(parsed.OriginalName);
        var seriesTitle = PathHelper.SanitizeFileName(
            MediaParser.FixTitleCasing(string.IsNullOrWhiteSpace(parsed.Title)
                ? Path.GetFileNameWithoutExtension(parsed.OriginalName)
                : parsed.Title));
        // A blank publisher becomes the "Unknown Publisher" folder.
        var publisher = PathHelper.SanitizeFileName(
            string.IsNullOrWhiteSpace(comic?.Publisher) ? "Unknown Publisher" : MediaParser.FixTitleCasing(comic!.Publisher!));
        var yearSuffix  = parsed.Year.HasValue ? $" ({parsed.Year})" : "";
        var volSuffix   = comic?.ComicVolume.HasValue == true ? $" v{comic.ComicVolume}" : "";
        // PadLeft pads to a total width of three characters of any kind: "7" becomes "007" and
        // "5a" becomes "05a", while "1234" and "1.5" stay as they are.
        var issueLabel  = !string.IsNullOrWhiteSpace(comic?.IssueNumber)
            ? " #" + comic.IssueNumber!.PadLeft(3, '0')   // zero-pad to 3 digits (001, 010, 100)
            : "";

        // Search for an existing series folder *across all publishers* — comic series
        // frequently cross publisher lines (DC editions of Marvel characters, Image
        // imprints under Top Cow, etc.). Without this scan, a Marvel reprint of a DC
        // character's run would spawn a duplicate series folder.
        var seriesQuery = seriesTitle + volSuffix + yearSuffix;

        var (existingPublisherFolder, existingSeriesFolder) =
            FindComicSeriesAcrossPublishers(root, seriesQuery, publisher, comic?.ComicVolume);

        // Match-first policy: if any scanned publisher already had the series folder, route
        // into THAT publisher's tree regardless of what the metadata source said it was.
        if (existingPublisherFolder is not null && existingSeriesFolder is not null)
        {
            // Still run the convention builder if available so the filename follows the
            // convention inside the matched publisher/series folders.
            if (_namingConvention != null)
            {
                var meta  = BuildGenericMetadata(parsed, "Comics");
                var convSub = _namingConvention.BuildSubfolderStructure("Comics", meta);
                // Split always returns at least one element, so whenever the convention returns a
                // string with a non-empty last segment only that segment is used here. Otherwise
                // the fallback filename below runs.
                var parts = convSub?.Split('/');
                if (parts != null && parts.Length > 0 && !string.IsNullOrEmpty(parts[^1]))
                {
                    // Only the convention's last segment (filename) is kept — the matched
                    // publisher and series folders replace its folder segments.
                    var filename = PathHelper.SanitizeFileName(parts[^1]);
                    _log($"[PathBuilder] Comic matched existing — publisher=\"{existingPublisherFolder}\" series=\"{existingSeriesFolder}\"");
                    return Path.Combine(root, existingPublisherFolder, existingSeriesFolder, filename + ext);
                }
            }
            var fallbackFilename = PathHelper.SanitizeFileName(seriesTitle + issueLabel);
            _log($"[PathBuilder] Comic matched existing — publisher=\"{existingPublisherFolder}\" series=\"{existingSeriesFolder}\"");
            return Path.Combine(root, existingPublisherFolder, existingSeriesFolder, fallbackFilename + ext);
        }

        // No matching series anywhere — fall through to the standard new-folder path.
        // The convention's first segment (typically the publisher derived from lookups)
        // becomes the publisher folder; remaining segments become the series/volume
        // structure. Without a convention, hardcoded {Publisher}/{Series}{Volume}{Year}/.
        if (_namingConvention != null)
        {
            var meta   = BuildGenericMetadata(parsed, "Comics");
            if (string.IsNullOrWhiteSpace(comic?.Publisher)) meta["Publisher"] = publisher;
            var convSub = _namingConvention.BuildSubfolderStructure("Comics", meta);
            if (!string.IsNullOrEmpty(convSub))
            {
                // Each folder segment is fuzzy-matched against existing directories,
                // level by level; the matched (or raw) name becomes the next parent.
                var convParts = convSub.Split('/');
                if (convParts.Length >= 2)
                {
                    var walked = root;
                    // Each folder segment is matched inside the directory resolved for the segment
                    // before it. A fuzzy-matched publisher folder therefore becomes the parent in
                    // which the series is searched.
                    foreach (var seg in convParts[..^1])
                    {
                        var sanitized = PathHelper.SanitizeFileName(seg);
                        var matched = _dirCache.FindBestMatchingDirectory(walked, sanitized);
                        walked = Path.Combine(walked, matched ?? sanitized);
                    }
                    var convFile = PathHelper.SanitizeFileName(convParts[^1] + ext);
                    _log($"[PathBuilder] Comic convention new path: {Path.Combine(walked, convFile)}");
                    return Path.Combine(walked, convFile);
                }
                // A single-segment convention puts the file directly in the comics root.
                return ResolveConventionPath(root, convSub, parsed.OriginalName, fuzzyMatchFirst: false);
            }
        }

        var pubFolder = _dirCache.FindBestMatchingDirectory(root, publisher) ?? publisher;
        // The volume suffix goes before the year suffix, in the same order seriesQuery uses. This
        // lets the cross-publisher scan find a folder created here when the next issue arrives,
        // e.g. "Saga v2 (2015)".
        var seriesScan = seriesTitle + volSuffix + yearSuffix;
        // Only the directory cache is told about the planned series folder. Nothing is created on
        // disk here.
        _dirCache.RegisterDirectory(Path.Combine(root, pubFolder), seriesScan);
        var fallbackPath = Path.Combine(root, pubFolder, seriesScan, seriesTitle + issueLabel + ext);
        _log($"[PathBuilder] Comic new path — publisher=\"{pubFolder}\" series=\"{seriesScan}\"");
        return fallbackPath;
    }

    /// <summary>
    /// Scans every existing publisher folder under <paramref name="root"/> for a series
    /// folder matching <paramref name="seriesQuery"/>. The publisher hint
    /// (<paramref name="expectedPublisher"/>) is checked first since it's likely correct,
    /// then the rest of the library is sampled. Match-then-fallback policy: an actual
    /// series folder match anywhere in the library wins over the metadata-derived
    /// publisher, so a comic that's already on disk under any publisher gets routed
    /// alongside its existing volumes regardless of what the new file's source says.
    /// Returns (publisherFolder, seriesFolder); both null if nothing matched.
    ///
    /// Match threshold of 0.80 is looser than the per-root 0.85 because we want
    /// "Why The Sun Rises Setting" to find "Why the Sun Rises" (Image) when DC's
    /// new file would otherwise produce a fresh search for "Why the Sun Rises?".
    /// </summary>
    private (string? publisher, string? series) FindComicSeriesAcrossPublishers(
        string root, string seriesQuery, string expectedPublisher, int? volume = null)
    {
        const double threshold = 0.80;
        // Publisher names use a looser threshold than series names, so a slightly different
        // publisher spelling still finds its folder before the series check runs.
        const double publisherThreshold = 0.75;

        List<string> publishers;
        try
        {
            publishers = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();
        }
        catch { return (null, null); }

        _log($"[PathBuilder] Comic library scan — query=\"{seriesQuery}\" expected-publisher=\"{expectedPublisher}\" volume={volume?.ToString() ?? "?"} scanning {publishers.Count} publisher folder(s)");

        // Try the expected publisher first — most comics really do live there. A match
        // also has to pass the prefix and volume conflict guards, otherwise the rest of
        // the library is scanned.
        var preferred = _dirCache.FindBestMatchingDirectory(root, expectedPublisher, publisherThreshold);
        if (preferred is not null)
        {
            var s = _dirCache.FindBestMatchingDirectory(Path.Combine(root, preferred), seriesQuery, threshold);
            _log($"[PathBuilder] Comic preferred publisher \"{preferred}\" → series match: {s ?? "none"}");
            if (s is not null && !IsComicPrefixConflict(seriesQuery, s) && !IsComicVolumeConflict(volume, s))
                return (preferred, s);
            if (s is not null)
                _log($"[PathBuilder] Comic rejected match: query=\"{seriesQuery}\" matched=\"{s}\" (prefix or volume conflict)");
        }

        // Then sweep the rest of the library — a hit here re-routes the file to the
        // existing series even when the new metadata says a different publisher.
        foreach (var pub in publishers)
        {
            var s = _dirCache.FindBestMatchingDirectory(Path.Combine(root, pub), seriesQuery, threshold);
            _log($"[PathBuilder] Comic scan \"{pub}\"{Suffix(s)}");
            if (s is not null && !IsComicPrefixConflict(seriesQuery, s) && !IsComicVolumeConflict(volume, s))
                return (pub, s);
            if (s is not null)
                _log($"[PathBuilder] Comic rejected match: query=\"{seriesQuery}\" matched=\"{s}\" (prefix or volume conflict)");
        }

        return (null, null);

        static string Suffix(string? match) => match is null ? " → no match" : $" → {match}";
    }

    /// <summary>
    /// Volume-safety guard for comic series matching. If the incoming query has an explicit
    /// " vN" volume marker, and a candidate folder also has a " vN" marker with a DIFFERENT
    /// N, the candidate is stamped with the wrong volume and must not be reused — the real
    /// volume likely belongs in a folder that already exists under another publisher, and
    /// reusing the stamped one would cement the wrong association.
    ///
    /// Treated as conflicts (NOT free reuse):
    ///   • both have vN with different N           (v1 query vs v2 folder)
    /// Treated as OK to reuse:
    ///   • query has vN, candidate has no marker    (legitimate when a candidate that already
    ///                                              routed to v2's publisher gets a v1 file in
    ///                                              its folder — the file is the only known v1
    ///                                              and shouldn't deep-nest into v1/)
    ///   • candidate has vN, query has no volume
    ///   • query has no volumes at all (don't use any)
    ///   • both match exactly (re-reuse, no conflict)
    /// </summary>
    private static bool IsComicVolumeConflict(int? queryVolume, string candidateFolder)
    {
        if (queryVolume is null) return false;          // no volume marker to compare against
        // Only the first " vN" marker counts. It is matched case-insensitively on word boundaries,
        // so "Saga V3 (2012)" gives 3 while "Xv2" has no marker.
        var m = _volumeInFolderName.Match(candidateFolder);
        if (!m.Success) return false;                    // candidate has no marker — fine
        // Example: query volume 1 against "A-Force v2 (2015)" is a conflict, but against "A-Force
        // (2015)" it is not.
        return int.Parse(m.Groups[1].Value) != queryVolume.Value;
    }

    /// <summary>
    /// Cheap prefix-token check to keep
    /// "Why The Sun Rises Setting" separate from "Why the Sun Rises" even though the
    /// fuzzy threshold accepts it at 0.80. If one set of title tokens is a strict prefix
    /// of the other (and neither is empty), the candidate is a different series — should
    /// never have been merged. Punctuation and the (YYYY) year suffix are stripped before
    /// comparison so "Why the Sun Rises: Setting (2026)" still folds with "Why the Sun
    /// Rises: Setting" for variant-cover matching.
    /// </summary>
    private static bool IsComicPrefixConflict(string query, string candidate)
    {
        var qTokens = SplitComicTitle(query);
        var cTokens = SplitComicTitle(candidate);
        // If either title has no tokens left after stripping, nothing can be compared, so the
        // match is allowed.
        if (qTokens.Length == 0 || cTokens.Length == 0) return false;
        if (qTokens.Length == cTokens.Length) return false;        // not a prefix situation
        var shorter = qTokens.Length < cTokens.Length ? qTokens : cTokens;
        var longer  = qTokens.Length < cTokens.Length ? cTokens : qTokens;
        // Example: "Why The Sun Rises Setting" (5 tokens) against "Why the Sun Rises" (4 tokens)
        // compares the first 4 tokens, finds them equal and reports a conflict. Equal token counts
        // never conflict, even when the words differ; that case is left to the fuzzy threshold.
        return longer.Take(shorter.Length).SequenceEqual(shorter, StringComparer.OrdinalIgnoreCase);
    }

    private static string[] SplitComicTitle(string name)
    {
        // Only a year group at the very end is removed, such as "(2015)" or "(2015-2019)",
        // together with its surrounding spaces.
        var stripped = _yearSuffix.Replace(name, "");
        stripped = _punctuation.Replace(stripped, " ");
        // Hyphens are already spaces by the time tokens are filtered, so the issue-range filter
        // drops any token made only of digits or '+'. For example, "1-66" arrives as "1" and "66".
        // The " vN" marker stays a token, so a query with a volume against an otherwise equal
        // candidate without one counts as a prefix conflict.
        return stripped.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            // Issue-range tokens ("1-66") and "Extras" / "Finals" qualifiers don't
            // participate in the prefix comparison — "Why the Sun Rises (2015)" stays
            // distinguishable from "Why the Sun Rises 1-66 Extras" via the issue-range
            // bare number check itself, not by treating "1-66" as a series-discriminator.
            .Where(w => !_issueRangeToken.IsMatch(w)
                     && !w.Equals("Extras", StringComparison.OrdinalIgnoreCase)
                     && !w.Equals("Finals", StringComparison.OrdinalIgnoreCase))
            .Select(w => w.ToLowerInvariant())
            .ToArray();
    }

    private static readonly Regex _volumeInFolderName = new(@"\bv(\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _yearSuffix = new(@"\s*\((19|20)\d{2}(-\d{4})?\)\s*$", RegexOptions.Compiled);
    private static readonly Regex _punctuation = new(@"[:\-–—,\.!?]", RegexOptions.Compiled);
    private static readonly Regex _issueRangeToken = new(@"^[\d+\-]+$", RegexOptions.Compiled);

    // ── Library selection ──────────────────────────────────────────────────

    /// <summary>
    /// Central library selector used by ALL extension and fallback path builders.
    /// Priority:
    ///   1. Evaluate routing rules (priority order, first enabled match wins) — any
    ///      metadata field (genre, keyword, resolution, year, title, country, network, cast…).
    ///   2. Existing folder anywhere — if the media already exists in any library of this
    ///      type (not just the built-in default), use that location rather than creating a duplicate.
    ///   3. Built-in default (TvRootFolder / MovieRootFolder) — last resort only.
    ///   4. First library of the right type with a path, by array order — final fallback.
    /// </summary>
    private LibrarySetting SelectLibrary(ParsedMediaBase parsed, string type)
    {
        // Audio language diagnostic — the #1 reason a multi-language rule misses (the scene
        // tag didn't parse, or the file genuinely has no language tags) is invisible otherwise.
        var video = (parsed as ParsedMovieMedia)?.VideoInfo
                    ?? (parsed as ParsedMedia)?.VideoInfo
                    ?? (parsed as ParsedTvMedia)?.VideoInfo;
        // This is built once per call but only written out at Verbose logging.
        var audioDiag = video == null ? "no VideoInfo"
            : video.AudioLanguages.Count == 0 ? "no language tags"
            : string.Join(",", video.AudioLanguages);

        // OrderBy is stable, so rules that share a Priority are tried in list order. A rule that
        // matches but names a library that is missing or has no path does not end the search; the
        // next rule is tried.
        foreach (var rule in _settings.RoutingRules.OrderBy(r => r.Priority))
        {
            var looseMatch = rule.Matches(parsed, type);
            if (_settings.LoggingLevel >= LoggingLevel.Full)
                _log($"[Route] '{parsed.OriginalName}' | rule '{rule.Name}' ({rule.CriteriaSummary}) → {(looseMatch ? "MATCH" : "skip")} | audio=[{audioDiag}]");

            if (!looseMatch) continue;

            var library = _settings.Libraries.FirstOrDefault(l =>
                string.Equals(l.Name, rule.TargetLibrary, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(l.Path));

            if (library != null) return library;

            _log($"[PathBuilder] Routing rule '{rule.Name}' matched but target library '{rule.TargetLibrary}' not found — falling through");
        }

        // Existing folder anywhere in a library of this type beats creating a new folder at the default location
        var existingLibrary = FindLibraryWithExistingFolder(parsed, type);
        if (existingLibrary != null) return existingLibrary;

        // Built-in default in storage
        var defaultId = type switch { "TV" => "built-in-tv", "Movie" => "built-in-movies", _ => null };
        if (defaultId != null)
        {
            var builtIn = _settings.Libraries.FirstOrDefault(l => l.Id == defaultId);
            if (builtIn != null) return builtIn;
            // No built-in library (those added in the settings or the library manager get new ids): the
            // root-folder setting when it is set, otherwise the first library of the type below.
            var rootSetting = type == "TV" ? _settings.TvRootFolder : _settings.MovieRootFolder;
            if (!string.IsNullOrEmpty(rootSetting)) return new LibrarySetting { Type = type, Path = rootSetting };
        }

        // First existing library of the type for extension extras (preserves old first-found behaviour)
        return _settings.Libraries.FirstOrDefault(l => l.Type == type && !string.IsNullOrEmpty(l.Path))
               ?? new LibrarySetting { Type = type, Path = "" };
    }

    /// <summary>
    /// Scans all non-default libraries of the same content type for an existing folder
    /// matching the base title. If found, returns that library so the file lands next to
    /// other media instead of spawning a new folder at the default path.
    /// </summary>
    private LibrarySetting? FindLibraryWithExistingFolder(ParsedMediaBase parsed, string type)
    {
        // The title is cleaned the same way as in the fallback TV and movie paths, so the folder
        // searched for is the one those paths would create.
        var cleanTitle  = MediaParser.FixTitleCasing(type == "TV" ? MediaParser.CleanTvTitle(parsed.Title) : parsed.Title);
        var titleFolder = PathHelper.SanitizeFileName(_parser.FormatTitleForStorage(cleanTitle, parsed.Year));
        // The built-in library is excluded because step 3 falls back to it anyway. Only other
        // libraries of this type can win here, in Libraries order, on their first fuzzy folder
        // match.
        var defaultId = type switch { "TV" => "built-in-tv", "Movie" => "built-in-movies", _ => (string?)null };

        var candidates = _settings.Libraries.Where(l =>
            string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(l.Path)
            && l.Id != defaultId);

        foreach (var lib in candidates)
        {
            var match = _dirCache.FindBestMatchingDirectory(lib.Path, titleFolder);
            if (match != null)
            {
                _log($"[PathBuilder] Found existing folder '{match}' in library '{lib.Name}' ({lib.Path}) — using instead of default");
                return lib;
            }
        }

        return null;
    }

    // ── Generic metadata builder ───────────────────────────────────────────
    // This is a PASSTHROUGH layer — parsed metadata goes straight to convention.
    // No content detection, no fallbacks. What data does the extension have?

    private static Dictionary<string, string> BuildGenericMetadata(ParsedMediaBase parsed, string contentType)
    {
        var media  = parsed as ParsedMedia;
        var comic  = parsed as ParsedComicMedia;
        var music  = parsed as ParsedMusicMedia;
        var audio  = parsed as ParsedAudiobookMedia;
        var book   = parsed as ParsedBookMedia;

        var title = string.IsNullOrWhiteSpace(parsed.Title)
            ? Path.GetFileNameWithoutExtension(parsed.OriginalName)
            : parsed.Title;
        var year    = parsed.Year?.ToString() ?? "";
        // ".cbz" becomes "CBZ", and a file with no extension gives "".
        var format  = Path.GetExtension(parsed.OriginalName).TrimStart('.').ToUpperInvariant();
        var genre   = parsed.Genres.Count > 0 ? parsed.Genres[0] : "";
        var trackTitle = audio?.TrackTitle ?? media?.TrackTitle;

        return contentType switch
        {
            "Music"                                 => ConventionMetadata.Music(
                artist: music?.Artist ?? media?.Artist,
                album: music?.Album ?? media?.Album,
                albumArtist: music?.AlbumArtist ?? music?.Artist ?? media?.AlbumArtist ?? media?.Artist,
                title: title, year: year, trackNumber: music?.TrackNumber ?? media?.TrackNumber,
                discNumber: music?.DiscNumber, totalTracks: music?.TotalTracks, totalDiscs: music?.TotalDiscs),

            "Audiobook" or "Audiobooks" => ConventionMetadata.Audiobook(
                author: audio?.Author ?? media?.Author,
                narrator: audio?.Narrator ?? media?.Narrator,
                series: null, seriesPosition: null, title: title, chapter: null, year: year,
                diskNumber: media?.TrackNumber,
                chapterTitle: string.IsNullOrWhiteSpace(trackTitle) ? Path.GetFileNameWithoutExtension(parsed.OriginalName) : trackTitle,
                format: format, language: null, bitrate: null, asin: audio?.Asin ?? media?.Asin),

            "Book" or "Books"                       => ConventionMetadata.Book(
                author: book?.Author ?? media?.Author,
                title: title, subtitle: null,
                series: book?.Series, seriesPosition: book?.SeriesPosition, year: year, format: format, language: null,
                isbn: book?.Isbn, genre: genre, publisher: null),

            "Comic" or "Comics"                     => ConventionMetadata.Comic(
                publisher: comic?.Publisher, title: title,
                volume: comic?.ComicVolume, issueNumber: comic?.IssueNumber, issueTitle: comic?.IssueTitle,
                year: year, coverDate: comic?.CoverDate, startYear: comic?.SeriesFirstYear,
                format: format, genre: genre,
                writer: comic?.Writer, storyArc: comic?.StoryArc,
                comicFormat: comic?.ComicFormat, comicVariant: comic?.ComicVariant,
                scanVersion: comic?.ScanVersion, limitedSeriesTotal: comic?.LimitedSeriesTotal),

            _ => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Title"] = title, ["Year"] = year,
            }
        };
    }
}
