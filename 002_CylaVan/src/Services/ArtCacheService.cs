/*
 * Fetches artwork for movies, series, seasons and episodes from TMDB and fanart.tv and writes it
 * into the media's own folders. Each Download method first picks one image path or URL: TMDB first
 * with a language-ranked choice and fanart.tv as the fallback, fanart.tv alone for banners and
 * clearart, or the preferred TV provider first for season posters. The download then goes through
 * DownloadImageAsync and DownloadUrlAsync, or through the static DownloadToFileAsync, which fetch
 * with one shared HttpClient and hand the bytes to ImageResizeHelper to be resized or validated
 * and written. The Get…CandidatesAsync methods instead gather every image both sources offer into
 * ArtCandidate lists for a picker, and they keep whatever was gathered before an exception.
 * Disk-full failures raise at most one toast per 60 seconds, shared by all instances through a
 * static, lock-guarded timestamp.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Downloads poster, fanart, logo, banner, clearart, season and episode images from
/// TMDB and fanart.tv, resizes them where requested and saves them next to the media.
/// </summary>
public sealed class ArtCacheService
{
    /// <summary>
    /// TMDB client used for image lists, for the title-search fallback of posters, and for season
    /// images.
    /// </summary>
    private readonly TmdbClient _tmdb;
    /// <summary>
    /// fanart.tv client built in the constructor from the settings' API key. Every fanart.tv lookup
    /// below first checks its IsConfigured flag.
    /// </summary>
    private readonly FanartTvClient _fanart;
    private readonly AppSettings _settings;
    /// <summary>
    /// Log sink that every step writes "[Art]"-prefixed lines to, including failures that are
    /// otherwise swallowed.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Optional; when it is null, disk-full failures are only logged and no toast is shown.
    /// </summary>
    private readonly ToastService? _toast;
    // TMDB image sizes under the base address from the settings (AppSettings.TmdbImageBaseUrl).
    private string TmdbImageBase => _settings.TmdbImageBaseUrl.TrimEnd('/');
    /// <summary>
    /// Small size path used only for picker thumbnails of TMDB posters, backdrops and season
    /// posters; logo candidates use the full-size path for both URLs.
    /// </summary>
    private string TmdbThumbBase => TmdbImageBase + "/w300";
    /// <summary>
    /// Full-size path, used for logos, episode stills, the 2160p poster limit and every TMDB
    /// candidate URL.
    /// </summary>
    private string TmdbOriginalBase => TmdbImageBase + "/original";

    // ── Construction ──────────────────────────────────────────────────────────

    private static HttpClient CreateHttpClient()
    {
        var h = new HttpClient();
        h.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0");
        return h;
    }

    /// <summary>
    /// One static client shared by every instance and by the static DownloadToFileAsync. Its
    /// User-Agent header is set once when it is created, so every request carries it.
    /// </summary>
    private static readonly HttpClient _http = CreateHttpClient();

    // Rate-limit the "disk full" toast so a queue of failing downloads doesn't
    // spam the user with one toast per file.
    private static DateTime _lastDiskFullToastUtc = DateTime.MinValue;
    /// <summary>
    /// Guards the read-compare-write of _lastDiskFullToastUtc, so two downloads failing at the same
    /// moment cannot both pass the 60-second check.
    /// </summary>
    private static readonly object _diskFullToastLock = new();

    public ArtCacheService(TmdbClient tmdb, AppSettings settings, Action<string> log,
        ToastService? toast = null)
    {
        _tmdb = tmdb;
        _settings = settings;
        _log = log;
        _toast = toast;
        _fanart = new FanartTvClient(settings.FanartTvApiKey, settings, log);
    }

    /// <summary>
    /// Returns without doing anything unless a toast service was supplied and the exception is a
    /// disk-full one. Worked example: a toast shown at t=0 suppresses a failure at t=30 s (30 &lt;
    /// 60), while a failure at t=65 s shows a new toast and resets the timestamp.
    /// </summary>
    private static void NotifyIfDiskFull(Exception ex, string destPath, ToastService? toast)
    {
        if (toast is null || !ImageResizeHelper.IsDiskFullException(ex)) return;
        lock (_diskFullToastLock)
        {
            // The timestamp is updated inside the lock, before the toast is shown, so concurrent
            // callers already see the new value.
            if ((DateTime.UtcNow - _lastDiskFullToastUtc).TotalSeconds < 60) return;
            _lastDiskFullToastUtc = DateTime.UtcNow;
        }
        // For a rooted path such as "D:\Movies\X\fanart.jpg" this yields "D:\" and the message
        // names the drive. A relative path gives an empty or null root, which selects the generic
        // message.
        var drive = Path.GetPathRoot(destPath);
        toast.Show("Disk Full", string.IsNullOrEmpty(drive)
            ? "Art download failed — the destination disk is out of space."
            : $"Art download failed — {drive} is out of disk space.");
    }

    // ── Download methods ──────────────────────────────────────────────────────

    public async Task<string?> DownloadPosterAsync(int? tmdbId, bool isMovie,
        int dbOwnerId, string ownerType, string? folderPath,
        string? title = null, int? year = null)
    {
        // Returns the saved poster path, or null. When local caching is turned off in the art
        // export settings, it returns before any lookup or download is made.
        if (!_settings.ArtExport.DownloadAndCacheLocally) return null;
        if (string.IsNullOrEmpty(folderPath)) return null;

        // A missing TMDB id is logged as "none".
        _log($"[Art] Downloading poster for {ownerType} dbId={dbOwnerId} tmdb={tmdbId?.ToString() ?? "none"} \"{title}\"");
        try
        {
            // Try TMDB first if we have an ID
            string? posterPath = null;
            if (tmdbId is not null)
            {
                // Step 1: best TMDB poster by preferred language
                if (isMovie)
                {
                    var movieImages = await _tmdb.GetMovieImagesAsync(tmdbId.Value);
                    // SelectBestPoster ranks the posters by language (preferred, then "en", then
                    // language-less) before falling back to the highest vote.
                    posterPath = SelectBestPoster(movieImages?.Posters, _settings.PreferredLanguageCode);
                }
                else
                {
                    var tvImages = await _tmdb.GetSeriesImagesAsync(tmdbId.Value);
                    posterPath = SelectBestPoster(tvImages?.Posters, _settings.PreferredLanguageCode);
                }
            }

            // Step 2: title search fallback (covers missing TMDB ID or no images)
            if (posterPath is null && !string.IsNullOrWhiteSpace(title))
            {
                // Runs when there is no TMDB id, or when the id-based lookup produced no poster.
                // The first search result's poster path is taken as is, with no vote or language
                // ranking.
                _log($"[Art] Falling back to title search for \"{title}\"");
                if (isMovie)
                {
                    var results = await _tmdb.SearchMovieAsync(title, year: year);
                    posterPath = results?.Results?.FirstOrDefault()?.PosterPath;
                }
                else
                {
                    var results = await _tmdb.SearchSeriesAsync(title, year: year);
                    posterPath = results?.Results?.FirstOrDefault()?.PosterPath;
                }
            }

            // Reached when neither the id lookup nor the title search produced a path; a missing
            // title also ends here.
            if (posterPath is null)
            {
                _log($"[Art] No poster found for \"{title}\"");
                return null;
            }

            // The size segment follows MaxResolution: 720p gives w500, 2160p gives the original
            // size, and anything else gives w780.
            var imageBase = GetPosterImageBase();
            var url = imageBase + posterPath;
            _log($"[Art] Downloading: {url}");

            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                _log($"[Art] Download failed HTTP {(int)response.StatusCode} for {url}");
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The file name comes from ArtFileNames.VideoPosterPath and is saved resized with 600,
            // the same value the season posters pass as resizeHeight.
            var destPath = ArtFileNames.VideoPosterPath(folderPath);
            ImageResizeHelper.SaveResized(bytes, destPath, 600);
            _log($"[Art] Saved poster: {destPath} ({bytes.Length:N0} bytes)");

            // If the configured poster name isn't the canonical poster.jpg / folder.jpg, copy to the
            // user's chosen filename so the saved art actually uses their setting.
            foreach (var name in _settings.PosterFileNamesToWrite())
            {
                var target = Path.Combine(folderPath, name);
                // The comparison ignores case, so a configured name that resolves to the file just
                // written (for example "Poster.jpg" against "poster.jpg") is not copied onto
                // itself.
                if (string.Equals(target, destPath, StringComparison.OrdinalIgnoreCase)) continue;
                // A failed copy is only logged; the poster still counts as saved and its path is
                // returned.
                try { File.Copy(destPath, target, overwrite: true); _log($"[Art] {name} written in {Path.GetFileName(folderPath)}"); }
                catch (Exception copyEx) { _log($"[WARN][Art] {name} copy failed: {copyEx.Message}"); }
            }

            // The database record is started but not awaited, so the path is returned without
            // waiting for it. The stored URL is the one actually downloaded, including when it
            // came from the title search.
            _ = RecordArtAsync(dbOwnerId, ownerType, "poster", url, destPath, lang: null);
            return destPath;
        }
        catch (Exception ex)
        {
            // Any exception from lookups, HTTP or resizing ends here, so callers receive null both
            // for "nothing found" and for "failed".
            _log($"[Art] ERROR: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Saves one backdrop as fanart.jpg and returns its path or null. TMDB's highest-voted backdrop
    /// is taken regardless of language and resized to 720. Otherwise the fanart.tv background is
    /// chosen by BestUrl using the preferred language.
    /// </summary>
    public async Task<string?> DownloadFanartAsync(int? tmdbId, bool isMovie, string? folderPath, int? tvdbId = null)
    {
        if (string.IsNullOrEmpty(folderPath)) return null;
        _log("[Art] Downloading fanart");
        var destPath = Path.Combine(folderPath, "fanart.jpg");

        try
        {
            // Step 1: try TMDB
            if (tmdbId is not null)
            {
                string? backdropPath;
                if (isMovie)
                {
                    var movieImages = await _tmdb.GetMovieImagesAsync(tmdbId.Value);
                    // A null Backdrops list becomes an empty one, so FirstOrDefault yields null
                    // instead of throwing.
                    backdropPath = (movieImages?.Backdrops ?? [])
                        .OrderByDescending(b => b.VoteAverage)
                        .FirstOrDefault()?.FilePath;
                }
                else
                {
                    var tvImages = await _tmdb.GetSeriesImagesAsync(tmdbId.Value);
                    backdropPath = (tvImages?.Backdrops ?? [])
                        .OrderByDescending(b => b.VoteAverage)
                        .FirstOrDefault()?.FilePath;
                }

                // When TMDB offered a backdrop, its download result is returned directly. A
                // non-success HTTP status therefore yields null without fanart.tv being tried.
                if (backdropPath is not null)
                    return await DownloadImageAsync(backdropPath, destPath, "backdrop", resizeHeight: 720);
            }

            // Step 2: fanart.tv fallback
            if (_fanart?.IsConfigured ?? false)
            {
                string? url = null;

                // fanart.tv looks movies up by TMDB id and series by TVDB id. A series known only
                // by its TMDB id skips this fallback.
                if (isMovie && tmdbId.HasValue)
                {
                    var fanartArt = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    url = FanartTvClient.BestUrl(fanartArt?.MovieBackground, _settings.PreferredLanguageCode);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanartArt = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    url = FanartTvClient.BestUrl(fanartArt?.ShowBackground, _settings.PreferredLanguageCode);
                }

                if (url != null)
                    return await DownloadUrlAsync(url, destPath, "fanart (fanart.tv)");
            }

            _log("[Art] No backdrop found");
            return null;
        }
        catch (Exception ex)
        {
            _log($"[Art] ERROR fanart: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Saves a clear logo and returns its path or null. TMDB is tried first, ranked by language and
    /// then by vote, and fanart.tv is the fallback. After a successful save, copies are written
    /// under the extra logo names from the settings.
    /// </summary>
    public async Task<string?> DownloadLogoAsync(int? tmdbId, bool isMovie, string? folderPath, int? tvdbId = null)
    {
        if (string.IsNullOrEmpty(folderPath)) return null;
        _log("[Art] Downloading logo");

        try
        {
            // Step 1: try TMDB
            string? logoPath = null;
            if (tmdbId is not null)
            {
                TmdbImagesResult? images = isMovie
                    ? await _tmdb.GetMovieImagesAsync(tmdbId.Value)
                    : await _tmdb.GetSeriesImagesAsync(tmdbId.Value);

                logoPath = SelectBestPoster(images?.Logos, _settings.PreferredLanguageCode)
                        ?? (images?.Logos ?? []).OrderByDescending(l => l.VoteAverage).FirstOrDefault()?.FilePath;
            }

            if (logoPath is not null)
            {
                // The extension of the TMDB file path is kept; for example "/abc.png" is saved as
                // "clearlogo.png".
                var ext = Path.GetExtension(logoPath).ToLowerInvariant();
                var destPath = Path.Combine(folderPath, $"clearlogo{ext}");
                // The full-size image is fetched so the poster resolution setting does not cap
                // logos; the 300 resize is then applied locally.
                var result = await DownloadImageAsync(logoPath, destPath, "logo", useOriginalSize: true, resizeHeight: 300);
                // Copy the logo under any extra names configured in settings.
                if (result is not null)
                    foreach (var name in _settings.ExtraLogoFileNames())
                    {
                        // Copies the saved file under each extra name. A failed copy is only
                        // logged and does not change the returned result.
                        try { File.Copy(destPath, Path.Combine(folderPath, name), overwrite: true); _log($"[Art] {name} written in {Path.GetFileName(folderPath)}"); }
                        catch (Exception extraEx) { _log($"[WARN][Art] {name} copy failed: {extraEx.Message}"); }
                    }
                return result;
            }

            // Step 2: fanart.tv fallback — prefer HD logos
            if (_fanart?.IsConfigured ?? false)
            {
                string? url = null;
                if (isMovie && tmdbId.HasValue)
                {
                    var fanartArt = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    // HD logos are tried first, and the standard logos only when BestUrl finds no
                    // HD one.
                    url = FanartTvClient.BestUrl(fanartArt?.HdMovieLogo, _settings.PreferredLanguageCode)
                       ?? FanartTvClient.BestUrl(fanartArt?.MovieLogo,   _settings.PreferredLanguageCode);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanartArt = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    url = FanartTvClient.BestUrl(fanartArt?.HdTvLogo, _settings.PreferredLanguageCode)
                       ?? FanartTvClient.BestUrl(fanartArt?.TvLogo,   _settings.PreferredLanguageCode);
                }

                if (url != null)
                {
                    // fanart.tv logos are PNG — keep as single clearlogo.png
                    var destPath = Path.Combine(folderPath, "clearlogo.png");
                    // Saved without resizing, so the bytes are validated as an image and written
                    // unchanged.
                    var result   = await DownloadUrlAsync(url, destPath, "logo (fanart.tv)");
                    // Copy the logo under any extra names configured in settings.
                    if (result is not null)
                        foreach (var name in _settings.ExtraLogoFileNames())
                        {
                            try { File.Copy(destPath, Path.Combine(folderPath, name), overwrite: true); _log($"[Art] {name} written in {Path.GetFileName(folderPath)}"); }
                            catch (Exception extraEx) { _log($"[WARN][Art] {name} copy failed: {extraEx.Message}"); }
                        }
                    return result;
                }
            }

            _log("[Art] No logo found");
            return null;
        }
        catch (Exception ex)
        {
            _log($"[Art] ERROR logo: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Saves banner.jpg, resized to 200, with fanart.tv as the only source. Movies need a TMDB id
    /// and series a TVDB id. Returns null when none is found or the download fails.
    /// </summary>
    public async Task<string?> DownloadBannerAsync(int? tmdbId, bool isMovie, string? folderPath, int? tvdbId = null)
    {
        if (string.IsNullOrEmpty(folderPath)) return null;
        _log("[Art] Downloading banner");
        var destPath = Path.Combine(folderPath, "banner.jpg");
        try
        {
            // FanArt.tv is the only source for banners.
            if (_fanart?.IsConfigured ?? false)
            {
                string? url = null;
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    url = FanartTvClient.BestUrl(fanart?.MovieBanner, _settings.PreferredLanguageCode);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    url = FanartTvClient.BestUrl(fanart?.TvBanner, _settings.PreferredLanguageCode);
                }
                if (url != null)
                    return await DownloadUrlAsync(url, destPath, "banner (fanart.tv)", resizeHeight: 200);
            }

            _log("[Art] No banner found (FanArt.tv required)");
            return null;
        }
        catch (Exception ex) { _log($"[Art] ERROR banner: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Saves clearart.png, resized to 500, from fanart.tv only. Movies try HD ClearArt and then the
    /// movie art; series use HD ClearArt alone.
    /// </summary>
    public async Task<string?> DownloadClearArtAsync(int? tmdbId, bool isMovie, string? folderPath, int? tvdbId = null)
    {
        if (string.IsNullOrEmpty(folderPath)) return null;
        _log("[Art] Downloading clearart");
        var destPath = Path.Combine(folderPath, "clearart.png");
        try
        {
            // FanArt.tv is the only source — HD ClearArt, falling back to ClearArt for movies.
            if (_fanart?.IsConfigured ?? false)
            {
                string? url = null;
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    url = FanartTvClient.BestUrl(fanart?.HdClearArt, _settings.PreferredLanguageCode)
                       ?? FanartTvClient.BestUrl(fanart?.MovieArt,   _settings.PreferredLanguageCode);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    url = FanartTvClient.BestUrl(fanart?.HdClearArt, _settings.PreferredLanguageCode);
                }
                if (url != null)
                    return await DownloadUrlAsync(url, destPath, "clearart (fanart.tv)", resizeHeight: 500);
            }

            _log("[Art] No clearart found (FanArt.tv required)");
            return null;
        }
        catch (Exception ex) { _log($"[Art] ERROR clearart: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Saves poster.jpg inside the season's own folder and returns its path or null. The preferred
    /// TV provider is tried first and the other provider second.
    /// </summary>
    public async Task<string?> DownloadSeasonPosterAsync(
        int? tmdbSeriesId, int seasonNumber, string? seriesFolderPath, int? tvdbSeriesId = null)
    {
        if (string.IsNullOrEmpty(seriesFolderPath)) return null;
        // At least one series id is required, because each provider looks the season up by its own
        // id.
        if (tmdbSeriesId is null && tvdbSeriesId is null) return null;

        _log($"[Art] Downloading season {seasonNumber} poster");

        // One folder per season, inside the series: "Season 01" / "Specials" for season 0.
        // Kodi/Plex/Jellyfin all read poster.jpg from inside that folder, so each season
        // gets its own poster rather than sharing one "folder.jpg" at the series root.
        var seasonFolderName = seasonNumber == 0 ? "Specials" : $"Season {seasonNumber:D2}";
        // For example, season 3 gives "Season 03", season 12 gives "Season 12" and season 0 gives
        // "Specials".
        var seasonFolder     = Path.Combine(seriesFolderPath, seasonFolderName);
        // The folder is created even when no poster is found later. It sits outside the try block,
        // so an IO error here reaches the caller.
        Directory.CreateDirectory(seasonFolder);
        var dest = Path.Combine(seasonFolder, "poster.jpg");
        // TVDB as the preferred TV provider means the fanart.tv lookup, keyed by TVDB id, goes
        // first.
        bool tvdb = _settings.PreferredTvProvider == MetadataProvider.TVDB;

        // Each local function returns null when its id or configuration is missing or nothing
        // matches, which lets the ?? chain move on to the other provider.
        async Task<string?> TmdbFirst()
        {
            if (tmdbSeriesId is null) return null;
            var tmdbImages = await _tmdb.GetSeasonImagesAsync(tmdbSeriesId.Value, seasonNumber);
            var tmdbUrl = SelectBestPoster(tmdbImages?.Posters, _settings.PreferredLanguageCode);
            // TMDB season posters are resized to 600, while the fanart.tv season poster is written
            // without resizing.
            return tmdbUrl is null ? null : await DownloadImageAsync(tmdbUrl, dest, $"season{seasonNumber}-poster", resizeHeight: 600);
        }
        async Task<string?> TvdbFirst()
        {
            if (tvdbSeriesId is null || _fanart?.IsConfigured != true) return null;
            var fe = await _fanart.GetSeriesArtAsync(tvdbSeriesId.Value);
            // BestSeasonPosterUrl chooses among fanart.tv's season posters for this season number
            // and the preferred language.
            var url = FanartTvClient.BestSeasonPosterUrl(fe?.SeasonPoster, seasonNumber, _settings.PreferredLanguageCode);
            return url is null ? null : await DownloadUrlAsync(url, dest, $"season{seasonNumber}-poster (fanart.tv)");
        }

        // With ??, the second provider runs only when the first returned null. An exception in the
        // first provider jumps straight to the catch and skips the second.
        try
        {
            // First choice: the preferred TV provider, then the other one.
            var resultUrl = tvdb ? await TvdbFirst() ?? await TmdbFirst()
                                 : await TmdbFirst() ?? await TvdbFirst();
            if (resultUrl is null) _log($"[Art] No season {seasonNumber} poster found");
            return resultUrl;
        }
        catch (Exception ex)
        {
            _log($"[Art] ERROR season poster: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Saves an episode still as "&lt;episodeBaseName&gt;-thumb.jpg" next to the episode. It
    /// returns null when the still path or the folder is missing.
    /// </summary>
    public async Task<string?> DownloadEpisodeThumbAsync(string? stillPath, string? episodeFolderPath, string episodeBaseName)
    {
        if (string.IsNullOrEmpty(stillPath) || string.IsNullOrEmpty(episodeFolderPath)) return null;
        // For example, the base name "Show S01E02" gives "Show S01E02-thumb.jpg".
        var destPath = Path.Combine(episodeFolderPath, $"{episodeBaseName}-thumb.jpg");
        // stillPath may be a full URL (TheTVDB) or a TMDB-relative path starting with "/"
        var fullUrl = stillPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? stillPath
            : TmdbOriginalBase + stillPath;

        // No resize is passed, so the bytes are validated and written atomically, with retries
        // while the file is locked.
        return await DownloadToFileAsync(fullUrl, destPath, log: _log, toast: _toast);
    }

    // ── Candidate gathering (for the art picker) ───────────────────────────────

    public async Task<List<ArtCandidate>> GetPosterCandidatesAsync(
        int? tmdbId, bool isMovie, int? tvdbId = null)
    {
        // Failures are swallowed and the list built so far is returned. For example, a fanart.tv
        // error after the TMDB step still returns the TMDB candidates.
        var list = new List<ArtCandidate>();

        try
        {
            if (tmdbId is not null)
            {
                var images = isMovie
                    ? await _tmdb.GetMovieImagesAsync(tmdbId.Value)
                    : await _tmdb.GetSeriesImagesAsync(tmdbId.Value);

                // TMDB entries carry a vote average, stored as Rating with Votes 0. fanart.tv
                // entries carry likes, stored as Votes with Rating 0.
                if (images?.Posters is not null)
                    list.AddRange(images.Posters.Select(p => new ArtCandidate(
                        Url:      TmdbOriginalBase + p.FilePath,
                        ThumbUrl: TmdbThumbBase + p.FilePath,
                        Source:   "TMDB",
                        Language: p.Iso6391,
                        Votes:    0,
                        Rating:   p.VoteAverage)));
            }

            if (_fanart?.IsConfigured ?? false)
            {
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    AddFanartCandidates(list, fanart?.MoviePoster);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    AddFanartCandidates(list, fanart?.TvPoster);
                }
            }
        }
        catch { }

        return list;
    }

    public async Task<List<ArtCandidate>> GetFanartCandidatesAsync(
        int? tmdbId, bool isMovie, int? tvdbId = null)
    {
        var list = new List<ArtCandidate>();

        try
        {
            if (tmdbId is not null)
            {
                var images = isMovie
                    ? await _tmdb.GetMovieImagesAsync(tmdbId.Value)
                    : await _tmdb.GetSeriesImagesAsync(tmdbId.Value);

                if (images?.Backdrops is not null)
                    list.AddRange(images.Backdrops.Select(p => new ArtCandidate(
                        Url:      TmdbOriginalBase + p.FilePath,
                        ThumbUrl: TmdbThumbBase + p.FilePath,
                        Source:   "TMDB",
                        Language: p.Iso6391,
                        Votes:    0,
                        Rating:   p.VoteAverage)));
            }

            if (_fanart?.IsConfigured ?? false)
            {
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    AddFanartCandidates(list, fanart?.MovieBackground);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    AddFanartCandidates(list, fanart?.ShowBackground);
                }
            }
        }
        catch { }

        return list;
    }

    public async Task<List<ArtCandidate>> GetLogoCandidatesAsync(
        int? tmdbId, bool isMovie, int? tvdbId = null)
    {
        var list = new List<ArtCandidate>();

        try
        {
            if (tmdbId is not null)
            {
                var images = isMovie
                    ? await _tmdb.GetMovieImagesAsync(tmdbId.Value)
                    : await _tmdb.GetSeriesImagesAsync(tmdbId.Value);

                // TMDB logos use the full-size URL for the thumbnail as well.
                if (images?.Logos is not null)
                    list.AddRange(images.Logos.Select(p => new ArtCandidate(
                        Url:      TmdbOriginalBase + p.FilePath,
                        ThumbUrl: TmdbOriginalBase + p.FilePath,
                        Source:   "TMDB",
                        Language: p.Iso6391,
                        Votes:    0,
                        Rating:   p.VoteAverage)));
            }

            if (_fanart?.IsConfigured ?? false)
            {
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    // HD logos are added before the standard ones, so they appear first in the
                    // picker.
                    AddFanartCandidates(list, fanart?.HdMovieLogo);
                    AddFanartCandidates(list, fanart?.MovieLogo);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    AddFanartCandidates(list, fanart?.HdTvLogo);
                    AddFanartCandidates(list, fanart?.TvLogo);
                }
            }
        }
        catch { }

        return list;
    }

    public async Task<List<ArtCandidate>> GetBannerCandidatesAsync(
        int? tmdbId, bool isMovie, int? tvdbId = null)
    {
        var list = new List<ArtCandidate>();

        try
        {
            // Banners come only from fanart.tv, so without a configured client the list is empty.
            if (_fanart?.IsConfigured ?? false)
            {
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    AddFanartCandidates(list, fanart?.MovieBanner);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    AddFanartCandidates(list, fanart?.TvBanner);
                }
            }
        }
        catch { }

        return list;
    }

    public async Task<List<ArtCandidate>> GetClearArtCandidatesAsync(
        int? tmdbId, bool isMovie, int? tvdbId = null)
    {
        var list = new List<ArtCandidate>();

        try
        {
            if (_fanart?.IsConfigured ?? false)
            {
                if (isMovie && tmdbId.HasValue)
                {
                    var fanart = await _fanart.GetMovieArtAsync(tmdbId.Value);
                    // For movies, HD ClearArt is listed before the plain movie art.
                    AddFanartCandidates(list, fanart?.HdClearArt);
                    AddFanartCandidates(list, fanart?.MovieArt);
                }
                else if (!isMovie && tvdbId.HasValue)
                {
                    var fanart = await _fanart.GetSeriesArtAsync(tvdbId.Value);
                    AddFanartCandidates(list, fanart?.HdClearArt);
                }
            }
        }
        catch { }

        return list;
    }

    public async Task<List<ArtCandidate>> GetSeasonPosterCandidatesAsync(
        int? tmdbSeriesId, int seasonNumber, int? tvdbSeriesId = null)
    {
        var list = new List<ArtCandidate>();
        // Decides which provider's candidates come first in the list.
        bool tvdb = _settings.PreferredTvProvider == MetadataProvider.TVDB;

        // Appends straight to the shared list, so the order of the awaits sets the order of the
        // candidates.
        async Task AddTmdb()
        {
            if (tmdbSeriesId is null) return;
            var tmdbImages = await _tmdb.GetSeasonImagesAsync(tmdbSeriesId.Value, seasonNumber);
            if (tmdbImages?.Posters is not null)
                list.AddRange(tmdbImages.Posters.Select(p => new ArtCandidate(
                    TmdbOriginalBase + p.FilePath, TmdbThumbBase + p.FilePath,
                    "TMDB", p.Iso6391, 0, p.VoteAverage)));
        }
        async Task AddTvdb()
        {
            if (tvdbSeriesId is null || _fanart?.IsConfigured != true) return;
            var fe = await _fanart.GetSeriesArtAsync(tvdbSeriesId.Value);
            // Season is matched as text against the number's decimal form, so season 1 matches
            // "1". Entries without a URL are dropped here and again in AddFanartCandidates.
            var seasonPosters = fe?.SeasonPoster?
                .Where(i => i.Season == seasonNumber.ToString() && !string.IsNullOrEmpty(i.Url))
                .ToList();
            AddFanartCandidates(list, seasonPosters);
        }

        try
        {
            // Preferred provider's candidates come first so the picker defaults to it.
            if (tvdb) { await AddTvdb(); await AddTmdb(); }
            else      { await AddTmdb(); await AddTvdb(); }
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Returns without change on a null collection and skips entries without a URL, so every
    /// candidate has a non-empty Url.
    /// </summary>
    private static void AddFanartCandidates(List<ArtCandidate> list, IEnumerable<FanartTvImage>? images)
    {
        if (images is null) return;
        list.AddRange(images
            .Where(i => !string.IsNullOrEmpty(i.Url))
            .Select(i => new ArtCandidate(
                Url:      i.Url!,
                ThumbUrl: i.Url,       // fanart.tv has no separate thumbnail API
                Source:   "Fanart.tv",
                Language: i.Lang,
                Votes:    i.Likes,
                Rating:   0)));
    }

    // ── Static utility ─────────────────────────────────────────────────────────

    /// General-purpose async download+resize.
    public static async Task<string?> DownloadToFileAsync(
        string url, string destPath, int? resizeHeight = null,
        Action<string>? log = null, ToastService? toast = null)
    {
        // Static download-and-save used for episode thumbs and available to other callers. It
        // returns destPath on success, and null on HTTP failure, invalid content or a write error
        // that the retries cannot get past.
        try
        {
            log?.Invoke($"[Art] Downloading: {url}");
            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                log?.Invoke($"[Art] Download failed HTTP {(int)response.StatusCode} for {url}");
                return null;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync();
            log?.Invoke($"[Art] Got {bytes.Length:N0} bytes, saving to {destPath}");

            // Image files (art.jpg, folder.jpg, clearart.png …) get held open by other
            // apps — Kodi/Jellyfin scanners, FastStone, the Windows Photo Viewer
            // thumbnailer — so a single attempt frequently dies with "being used by
            // another process". Retry the sharing violation a few times before giving up.
            var attempt = 0;
            // Attempts 0 to 3 retry after IO or access errors, waiting 300, 600, 900 and 1200 ms
            // (3 s in total). On the fifth attempt the error reaches the outer catch. Disk-full
            // errors and invalid content are not retried.
            while (true)
            {
                try
                {
                    if (resizeHeight is not null)
                        ImageResizeHelper.SaveResized(bytes, destPath, resizeHeight.Value);
                    else if (ImageResizeHelper.IsValidImage(bytes))
                        await ImageResizeHelper.WriteAllBytesAtomicAsync(destPath, bytes);
                    else
                        throw new InvalidDataException(
                            $"Downloaded content for {destPath} is not a valid image ({bytes.Length:N0} bytes)");
                    // Success on any attempt returns the path immediately.
                    return destPath;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    && attempt < 4 && !ImageResizeHelper.IsDiskFullException(ex))
                {
                    log?.Invoke($"[Art] File locked (attempt {attempt + 1}/5), retrying…");
                    await Task.Delay(300 * (attempt + 1));
                    attempt++;
                }
            }
        }
        catch (Exception ex)
        {
            // Toasts only for disk-full errors and within the rate limit; the error is always
            // logged.
            NotifyIfDiskFull(ex, destPath, toast);
            log?.Invoke($"[Art] DownloadToFileAsync FAILED: {ex.Message}");
            return null;
        }
    }

    // ── Core helpers ──────────────────────────────────────────────────────────

    private async Task<string?> DownloadImageAsync(
        string tmdbFilePath, string destPath, string label, bool useOriginalSize = false, int? resizeHeight = null)
    {
        // Full size for logos, otherwise the size chosen by the resolution setting.
        var imageBase  = useOriginalSize ? TmdbOriginalBase : GetPosterImageBase();
        var url        = imageBase + tmdbFilePath;
        return await DownloadUrlAsync(url, destPath, label, resizeHeight);
    }

    /// <summary>
    /// Unlike DownloadToFileAsync, there is no retry. A non-success status returns null, while HTTP
    /// exceptions and write errors propagate to the calling method's catch.
    /// </summary>
    private async Task<string?> DownloadUrlAsync(
        string url, string destPath, string label, int? resizeHeight = null)
    {
        _log($"[Art] Downloading {label}: {url}");
        var response = await _http.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            _log($"[Art] HTTP {(int)response.StatusCode} for {label}");
            return null;
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        try
        {
            // With a resize height the helper re-encodes the image. Without one, the bytes must
            // pass IsValidImage before they are written atomically.
            if (resizeHeight is not null)
                ImageResizeHelper.SaveResized(bytes, destPath, resizeHeight.Value);
            else if (ImageResizeHelper.IsValidImage(bytes))
                await ImageResizeHelper.WriteAllBytesAtomicAsync(destPath, bytes);
            else
                throw new InvalidDataException(
                    $"Downloaded content for {label} is not a valid image ({bytes.Length:N0} bytes)");
        }
        catch (Exception ex)
        {
            // Rethrows after the possible toast, so the caller logs the error and returns null.
            NotifyIfDiskFull(ex, destPath, _toast);
            throw;
        }
        _log($"[Art] Saved {label}: {destPath} ({bytes.Length:N0} bytes)");
        return destPath;
    }

    /// <summary>
    /// Ranks by the preferred language, then "en", then language-less images, then the highest vote
    /// overall. Example: [de 5.5, en 6.0, none 7.0] with "fr" preferred picks the en 6.0 poster.
    /// With a null preferred language the first step already picks the language-less 7.0 poster.
    /// </summary>
    private string? SelectBestPoster(List<TmdbImageItem>? posters, string? preferredLang)
    {
        if (posters is null || posters.Count == 0) return null;
        var best = TryPick(posters, preferredLang)
                ?? TryPick(posters, "en")
                ?? TryPick(posters, null)
                ?? posters.OrderByDescending(p => p.VoteAverage).FirstOrDefault();
        if (best is not null)
            _log($"[Art] Selected poster lang={best.Iso6391 ?? "null"} vote={best.VoteAverage:F1}");
        return best?.FilePath;
    }

    /// <summary>
    /// Highest-voted image whose language equals lang ignoring case, or the highest-voted
    /// language-less image when lang is null; null when nothing matches.
    /// </summary>
    private static TmdbImageItem? TryPick(List<TmdbImageItem> posters, string? lang)
        => (lang is null
            ? posters.Where(p => p.Iso6391 is null)
            : posters.Where(p => string.Equals(p.Iso6391, lang, StringComparison.OrdinalIgnoreCase)))
           .OrderByDescending(p => p.VoteAverage)
           .FirstOrDefault();

    /// <summary>
    /// Maps the resolution limit to a TMDB size path, with w780 for every value other than 720p and
    /// 2160p.
    /// </summary>
    private string GetPosterImageBase() => _settings.ArtExport.MaxResolution switch
    {
        ImageResolutionLimit.Resolution720p  => TmdbImageBase + "/w500",
        ImageResolutionLimit.Resolution2160p => TmdbOriginalBase,
        _                                    => TmdbImageBase + "/w780"
    };

    /// <summary>
    /// Keeps one cache row per owner, owner type and art type. Existing matching rows are removed
    /// and the new row is added, and a single SaveChangesAsync commits both. Every error is
    /// swallowed.
    /// </summary>
    private static async Task RecordArtAsync(int ownerId, string ownerType, string artType,
        string tmdbUrl, string localPath, string? lang)
    {
        try
        {
            // Each call opens its own context from App.DbFactory and disposes it at the end of the
            // method.
            using var ctx = App.DbFactory.Create();
            var existing = await ctx.ArtworkCache
                .Where(a => a.OwnerId == ownerId && a.OwnerType == ownerType && a.ArtworkType == artType)
                .ToListAsync();
            ctx.ArtworkCache.RemoveRange(existing);
            ctx.ArtworkCache.Add(new DbArtworkCache
            {
                OwnerId       = ownerId,
                OwnerType     = ownerType,
                ArtworkType   = artType,
                TmdbUrl       = tmdbUrl,
                LocalCachePath = localPath,
                ImageLanguage = lang,
                DownloadedDate = DateTime.UtcNow
            });
            await ctx.SaveChangesAsync();
        }
        catch { }
    }
}
