/*
 * Keeps the library database in step with a file that has just been renamed, then fills in
 * metadata, artwork and sidecar files around it. UpdateAfterRenameAsync routes by content type: TV
 * files take the series/episode path, comics go to the comic operations, several other types are
 * left to their own pipelines, and anything else is treated as a movie. The movie and TV paths
 * both probe the file and upsert rows inside short-lived database contexts. They copy the IDs and
 * fields they need out before each context is disposed, and only then call the enrichment, art,
 * WMC and NFO services. Optional services passed as null, together with several settings flags,
 * switch individual steps off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Data;
using CylaVan.Services.Transcode;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Called after a successful rename to update the SQLite library cache and enrich metadata.
/// </summary>
public sealed class LibraryCacheUpdateService
{
    private readonly AppSettings            _settings;
    private readonly Action<string>         _log;
    private readonly MetadataEnrichmentService _enrichment;
    private readonly ComicLibraryOperations _comicOps;
    /// <summary>
    /// Optional collaborators: when any of these three is null, the matching art, NFO or WMC step
    /// is skipped instead of failing.
    /// </summary>
    private readonly ArtCacheService?       _artCache;
    private readonly NfoWriterService?      _nfoWriter;
    private readonly WmcMetadataWriter?     _wmcWriter;

    /// <summary>
    /// Set after construction through SetShowMerge; while it stays null, TV updates skip
    /// folder-owner resolution and go straight to the show lookup.
    /// </summary>
    private TvShowMergeService?             _showMerge;
    public void SetShowMerge(TvShowMergeService merge) => _showMerge = merge;

    public LibraryCacheUpdateService(
        AppSettings            settings,
        Action<string>         log,
        MetadataEnrichmentService enrichment,
        ComicLibraryOperations comicOps,
        ArtCacheService?       artCache   = null,
        NfoWriterService?      nfoWriter  = null,
        WmcMetadataWriter?     wmcWriter  = null)
    {
        _settings   = settings;
        _log        = log;
        _enrichment = enrichment;
        _comicOps   = comicOps;
        _artCache   = artCache;
        _nfoWriter  = nfoWriter;
        _wmcWriter  = wmcWriter;
    }

    /// <summary>
    /// Main entry point. Fire-and-forget safe — catches all exceptions internally.
    /// </summary>
    public async Task UpdateAfterRenameAsync(ParsedMediaBase parsed, string newPath)
    {
        // Only the exception message is logged, not its type or stack, and the returned task still
        // completes without a fault.
        try
        {
            // IsTv is tested before ContentType, so a TV-flagged item takes the series path
            // whatever its content type; a Comic item reaches the comic upsert only when it is
            // also a ParsedComicMedia instance.
            if (parsed.IsTv)
                await UpdateTvAsync(parsed, newPath);
            else if (parsed.ContentType == ContentType.Comic &&
                     parsed is ParsedComicMedia comic)
                await _comicOps.UpsertAsync(comic, newPath);
            else if (parsed.ContentType is ContentType.Book or ContentType.Music or ContentType.Audiobook ||
                     parsed.ContentType == ContentType.Manga ||
                     parsed.ContentType == ContentType.Bluray)
            {
                // Handled by their own pipelines — skip silent DB update
                return;
            }
            else
                await UpdateMovieAsync(parsed, newPath);
        }
        catch (Exception ex)
        {
            _log($"[ERROR][DB] Library cache update failed: {ex.Message}");
        }
    }

    // ── Movie path ────────────────────────────────────────────────────────────

    private async Task UpdateMovieAsync(ParsedMediaBase parsed, string newPath)
    {
        // Movies are keyed by the directory holding the file, e.g. /lib/Film (2010)/Film.mkv gives
        // /lib/Film (2010); a path with no directory part ends the update with nothing written.
        var movieFolder = Path.GetDirectoryName(newPath);
        if (movieFolder == null) return;

        var pm = parsed as ParsedMedia;
        var pmv = parsed as ParsedMovieMedia;
        // Either the movie-specific or the generic parsed type can carry provider IDs; the
        // movie-specific value wins when both are non-null.
        int? tmdbId = pmv?.TmdbMovieId ?? pm?.TmdbMovieId;
        int? tvdbId = pmv?.TvdbMovieId ?? pm?.TvdbMovieId;

        // Probe codec/resolution/size
        var probeSvc = new ProbeService(_settings.TranscodeSettings, _ => { });
        // The probe logger is a no-op, so probe output is not surfaced; a null result leaves
        // codec, resolution and size on the row unchanged.
        var probed   = await probeSvc.ProbeAsync(newPath);

        var origFn   = Path.GetFileName(parsed.OriginalName);
        // Genres are stored as one comma-joined string, e.g. [Drama, Crime] becomes "Drama,
        // Crime"; an empty list yields null so an existing genre is not overwritten.
        var genres   = parsed.Genres.Count > 0 ? string.Join(", ", parsed.Genres) : null;

        // These locals carry values out of the database context so the enrichment and art calls
        // below can run after it is disposed.
        int movieId;
        bool needsFullDetails;
        int? savedTmdbId;
        string? savedTitle;
        int? savedYear;

        using (var db = App.DbFactory.Create())
        {
            var existing = db.Movies.FirstOrDefault(m => m.FolderPath == movieFolder);
            // Decided before any edits: a new row, or one with no description, needs the full
            // provider details fetch afterwards.
            needsFullDetails = existing == null || string.IsNullOrEmpty(existing.Description);

            if (existing == null)
            {
                existing = new DbMovie
                {
                    Title      = parsed.Title,
                    TmdbId     = tmdbId,
                    TvdbId     = tvdbId,
                    FolderPath = movieFolder,
                    Genre      = genres,
                    ReleaseYear = parsed.Year,
                    LastUpdated = DateTime.UtcNow
                };
                db.Movies.Add(existing);
            }
            else
            {
                // Provider IDs are only overwritten with non-null values, so a rename without IDs
                // keeps the ones already stored.
                if (tmdbId.HasValue) existing.TmdbId  = tmdbId;
                if (tvdbId.HasValue) existing.TvdbId  = tvdbId;
                // Always update the title from the latest rename; the year only when empty
                if (!string.IsNullOrWhiteSpace(parsed.Title)) existing.Title = parsed.Title;
                if (genres != null) existing.Genre = genres;
                if (parsed.Year.HasValue && existing.ReleaseYear == null) existing.ReleaseYear = parsed.Year;
                existing.LastUpdated = DateTime.UtcNow;
            }

            existing.OriginalFilename   = origFn;
            // Every rename pushes the upgrade block forward from now, e.g. a cooldown of 14 days
            // blocks upgrades until two weeks after this rename.
            existing.UpgradeBlockedUntil = DateTime.UtcNow.AddDays(_settings.DownloaderSettings.UpgradeCooldownDays);

            if (probed != null)
            {
                existing.VideoCodec   = probed.VideoCodec;
                existing.Resolution   = HeightToResolution(probed.VideoHeightPx);
                existing.FileSizeBytes = probed.FileSizeBytes;
            }

            // Saving assigns the database Id to a new row, which is why movieId is read only after
            // this call.
            await db.SaveChangesAsync();
            movieId      = existing.Id;
            savedTmdbId  = existing.TmdbId;
            savedTitle   = existing.Title;
            savedYear    = existing.ReleaseYear;
        }

        if (needsFullDetails)
        {
            // Respect PreferredMovieProvider — prefer TVDB ID first if configured, else TMDB
            bool preferTvdb = _settings.PreferredMovieProvider == MetadataProvider.TVDB;
            string? providerKey = null;
            int providerId      = 0;
            // Example: with TMDB preferred, tmdbId null and tvdbId 123, the last branch picks
            // ("tvdb", 123); with neither ID present no details fetch happens.
            if (preferTvdb && tvdbId.HasValue)     { providerKey = "tvdb"; providerId = tvdbId.Value; }
            else if (tmdbId.HasValue)              { providerKey = "tmdb"; providerId = tmdbId.Value; }
            else if (tvdbId.HasValue)              { providerKey = "tvdb"; providerId = tvdbId.Value; }
            if (providerKey != null)
                await _enrichment.ApplyMovieFullDetailsAsync(movieId, providerKey, providerId);
        }

        // Art runs whether or not details were fetched, using the ID, title and year as saved,
        // which come from the existing row when this rename carried none.
        await DownloadMovieArtAsync(movieId, movieFolder, savedTmdbId, savedTitle, savedYear);

        // WMC metadata writer
        if (_wmcWriter != null)
            await _wmcWriter.WriteFromParsedAsync(parsed, newPath);

        // NFO writer
        if (_nfoWriter != null)
            await _nfoWriter.WriteFromParsedAsync(parsed, newPath);
    }

    private async Task DownloadMovieArtAsync(int movieId, string folderPath,
        int? tmdbId, string? title, int? year)
    {
        // Both this null check and the settings flag return silently; because there is one try
        // block, an exception from any download skips the downloads after it and is only logged.
        if (_artCache == null) return;
        if (!_settings.AutoDownloadArtDuringAutoRename) return;  // honour the auto-download setting
        try
        {
            var poster = await _artCache.DownloadPosterAsync(tmdbId, true, movieId, "Movie", folderPath, title, year);
            if (poster != null) _log($"[Art] Poster saved: {poster}");
            await _artCache.DownloadFanartAsync(tmdbId, true, folderPath);
            await _artCache.DownloadLogoAsync(tmdbId, true, folderPath);
            await _artCache.DownloadBannerAsync(tmdbId, true, folderPath);
            await _artCache.DownloadClearArtAsync(tmdbId, true, folderPath);
        }
        catch (Exception ex) { _log($"[ERROR][Art] Auto-download failed: {ex.Message}"); }
    }

    // ── TV path ───────────────────────────────────────────────────────────────

    private async Task UpdateTvAsync(ParsedMediaBase parsed, string newPath)
    {
        // The file lives at: ContentRoot/Series Folder/Season XX/file.mkv
        // We need to walk up one more level to get the actual series root folder.
        var seasonFolder = Path.GetDirectoryName(newPath);
        // Two directory levels up from the file: /lib/Show/Season 01/ep.mkv gives /lib/Show; a
        // file too close to the root yields null and the update stops.
        var seriesFolder = seasonFolder != null ? Path.GetDirectoryName(seasonFolder) : null;
        if (seriesFolder == null) return;

        var pm        = parsed as ParsedMedia;
        var ptv       = parsed as ParsedTvMedia;
        int? tmdbSeriesId = ptv?.TmdbSeriesId ?? pm?.TmdbSeriesId;
        int? tvdbSeriesId = ptv?.TvdbSeriesId ?? pm?.TvdbSeriesId;
        // PrimaryEpisodeTitle wins only when non-empty; otherwise the TV-specific EpisodeTitle is
        // used, then the generic one.
        string? epTitle   = !string.IsNullOrEmpty(ptv?.PrimaryEpisodeTitle)
            ? ptv!.PrimaryEpisodeTitle
            : ptv?.EpisodeTitle ?? pm?.EpisodeTitle;
        DateTime? epDate  = ptv?.AirDate ?? pm?.AirDate;
        // Missing season or episode numbers fall back to 0.
        int season    = ptv?.Season  ?? pm?.Season  ?? 0;
        int episode   = ptv?.Episode ?? pm?.Episode ?? 0;

        // Build list of all episodes covered by this file (primary + multi-ep extras)
        var coveredEpisodes = new List<(int Episode, string? Title, DateTime? AirDate)>
        {
            (episode, epTitle, epDate)
        };
        if (ptv != null)
        {
            // Titles and air dates are matched to extra episodes by index, and when either list is
            // shorter the unmatched entries get null; e.g. extras [3, 4] with titles ["B"] give
            // (3, "B") and (4, null).
            for (int idx = 0; idx < ptv.AdditionalEpisodes.Count; idx++)
            {
                var addepTitle = idx < ptv.AdditionalEpisodeTitles.Count   ? ptv.AdditionalEpisodeTitles[idx]   : null;
                var addepDate  = idx < ptv.AdditionalEpisodeAirDates.Count ? ptv.AdditionalEpisodeAirDates[idx] : null;
                coveredEpisodes.Add((ptv.AdditionalEpisodes[idx], addepTitle, addepDate));
            }
        }

        // Probe codec/resolution/size
        var probeSvc = new ProbeService(_settings.TranscodeSettings, _ => { });
        var probed   = await probeSvc.ProbeAsync(newPath);

        var origFn = Path.GetFileName(parsed.OriginalName);
        var genres = parsed.Genres.Count > 0 ? string.Join(", ", parsed.Genres) : null;

        // If the metadata carries provider IDs, let the merge service resolve the owner of this folder
        if (_showMerge != null && (tmdbSeriesId.HasValue || tvdbSeriesId.HasValue))
            await _showMerge.ResolveFolderOwnerAsync(tmdbSeriesId, tvdbSeriesId, seriesFolder);

        // Pre-compute fetch key before using (preferred TVDB order)
        string? seriesProviderKey = null;
        // Stays 0 when no provider key is chosen; every later use checks seriesProviderKey first.
        int seriesProviderId      = 0;

        int showId;
        int? showTmdbId;
        int? showTvdbId;
        string? showTitle;
        string seasonOrderType;
        DbTvEpisode? primaryEp = null;
        bool isNewPrimaryEpisode = false;
        bool needsSeriesDetails;

        using (var db = App.DbFactory.Create())
        {
            // The ID lookup runs first in the preferred provider order; only when it finds
            // nothing, including when neither ID is present, does an exact folder-path match
            // decide.
            var show = FindExistingShow(db, tmdbSeriesId, tvdbSeriesId, seriesFolder,
                _settings.PreferredTvProvider == MetadataProvider.TVDB);
            show ??= db.TvShows.FirstOrDefault(s => s.FolderPath == seriesFolder);
            // As for movies, this is decided before edits: a new show, or one without a
            // description, triggers the series details fetch.
            needsSeriesDetails = show == null || string.IsNullOrEmpty(show.Description);

            // Pre-compute fetch key before using (preferred TVDB order)
            if (_settings.PreferredTvProvider == MetadataProvider.TVDB && tvdbSeriesId.HasValue)
            { seriesProviderKey = "tvdb"; seriesProviderId = tvdbSeriesId.Value; }
            else if (tmdbSeriesId.HasValue)
            { seriesProviderKey = "tmdb"; seriesProviderId = tmdbSeriesId.Value; }
            else if (tvdbSeriesId.HasValue)
            { seriesProviderKey = "tvdb"; seriesProviderId = tvdbSeriesId.Value; }
            // Only a year is known here, so it is stored as 1 January of that year, e.g. 2009
            // becomes "2009-01-01"; an existing show gets it only when its FirstAirDate is empty.
            var yearStr = parsed.Year.HasValue ? $"{parsed.Year:0000}-01-01" : null;

            if (show == null)
            {
                show = new DbTvShow
                {
                    Title        = parsed.Title,
                    TmdbId       = tmdbSeriesId,
                    TvdbId       = tvdbSeriesId,
                    FolderPath   = seriesFolder,
                    Genre        = genres,
                    FirstAirDate = yearStr,
                    LastUpdated  = DateTime.UtcNow
                };
                db.TvShows.Add(show);
            }
            else
            {
                if (tmdbSeriesId.HasValue) show.TmdbId = tmdbSeriesId;
                if (tvdbSeriesId.HasValue) show.TvdbId = tvdbSeriesId;
                // Fix title — always update from latest rename so wrong titles from older renames are corrected
                if (!string.IsNullOrWhiteSpace(parsed.Title)) show.Title = parsed.Title;
                if (genres != null)                        show.Genre        = genres;
                if (yearStr != null && string.IsNullOrEmpty(show.FirstAirDate))
                    show.FirstAirDate = yearStr;
                // Always update folder path — the series may have been moved to a new root
                show.FolderPath  = seriesFolder;
                show.LastUpdated = DateTime.UtcNow;
            }
            await db.SaveChangesAsync();
            showId       = show.Id;
            showTmdbId   = show.TmdbId;
            showTvdbId   = show.TvdbId;
            showTitle    = show.Title;
            // SeasonOrderType is read from the saved row and later handed to the cast/crew fetch
            // for the primary episode.
            seasonOrderType = show.SeasonOrderType;
        }

        if (needsSeriesDetails && seriesProviderKey != null)
            await _enrichment.ApplySeriesFullDetailsAsync(showId, seriesProviderKey,
                seriesProviderId);

        // Art pipeline — run BEFORE the NFO write so the series "folder" thumb (and fanart)
        // is already on disk when WriteSeriesNfoAsync looks for the local poster source.
        await DownloadSeriesArtAsync(showId, seriesFolder, showTmdbId, showTvdbId, showTitle, parsed.Year);

        // WMC metadata writer
        if (_wmcWriter != null)
            await _wmcWriter.WriteFromParsedAsync(parsed, newPath);

        // NFO writer
        if (_nfoWriter != null)
            await _nfoWriter.WriteFromParsedAsync(parsed, newPath);

        // Episodes are upserted in a second context, after the series enrichment, art and sidecar
        // writers have run.
        using (var db = App.DbFactory.Create())
        {
            // Upsert every covered episode (primary + any multi-ep extras from this file)
            foreach (var (coveredEpisode, coveredTitle, coveredAirDate) in coveredEpisodes)
            {
                // All covered episodes are looked up under the file's single season number.
                var ep = db.TvEpisodes.FirstOrDefault(e =>
                    e.ShowId == showId && e.Season == season && e.Episode == coveredEpisode);
                // A row that exists but has no file path counts as new, which makes it eligible
                // for the cast/crew fetch below.
                bool isNewThisFile = ep == null || string.IsNullOrEmpty(ep.FilePath);

                ep ??= new DbTvEpisode
                {
                    ShowId  = showId,
                    Season  = season,
                    Episode = coveredEpisode,
                    Title   = !string.IsNullOrWhiteSpace(coveredTitle) ? coveredTitle : $"Episode {coveredEpisode}",
                    AirDate = coveredAirDate?.ToString("yyyy-MM-dd")
                };
                // Id 0 marks the row just created above; an existing row has its title replaced
                // only while it still holds the placeholder, e.g. "Episode 7" becomes the parsed
                // title, and a real stored title is kept.
                if (ep.Id == 0)
                {
                    db.TvEpisodes.Add(ep);
                }
                else if (!string.IsNullOrWhiteSpace(coveredTitle) &&
                         System.Text.RegularExpressions.Regex.IsMatch(ep.Title ?? "", @"^Episode \d+$"))
                {
                    ep.Title = coveredTitle;  // upgrade "Episode 01" → actual title
                }

                // File path, original name and upgrade cooldown are refreshed on new and existing
                // rows alike, so the latest rename always wins.
                ep.FilePath           = newPath;
                ep.OriginalFilename   = origFn;
                ep.UpgradeBlockedUntil = DateTime.UtcNow.AddDays(_settings.DownloaderSettings.UpgradeCooldownDays);

                if (probed != null)
                {
                    ep.VideoCodec    = probed.VideoCodec;
                    ep.Resolution    = HeightToResolution(probed.VideoHeightPx);
                    ep.FileSizeBytes = probed.FileSizeBytes;
                }

                // Track the primary episode for cast/crew fetch
                if (coveredEpisode == episode)
                {
                    // The first list entry is always the primary episode, so primaryEp is set by
                    // the time the loop ends; a later entry with the same number would replace it.
                    primaryEp           = ep;
                    isNewPrimaryEpisode = isNewThisFile;
                }
            }

            await db.SaveChangesAsync();
        }

        // ── Fetch episode cast/crew (only for the primary: new episodes) ──
        if (isNewPrimaryEpisode && seriesProviderKey != null && _settings.FetchEpisodeCastCrew)
            await _enrichment.FetchSingleEpisodeCastCrewAsync(
                primaryEp!, seriesProviderKey, seriesProviderId, season, seasonOrderType,
                CancellationToken.None);

        // ── Write per-episode NFO after cast/crew fetch (episodeBaseName derived from newPath) ──
        var episodeBaseName = Path.GetFileNameWithoutExtension(newPath);
        // The episode NFO is written after the cast/crew fetch and rereads cast and crew by
        // episode Id, so rows added by that fetch are included; the base name is the new file name
        // without its extension, e.g. Show - S01E02.mkv gives Show - S01E02.
        if (_nfoWriter != null && _settings.WriteEpisodeNfoDuringAutoRename)
        {
            List<DbEpisodeCastMember>? castList = null;
            List<DbEpisodeCrewMember>? crewList = null;
            using var db = App.DbFactory.Create();
            var epId    = primaryEp!.Id;
            castList    = db.EpisodeCastMembers.Where(c => c.EpisodeId == epId).ToList();
            crewList    = db.EpisodeCrewMembers.Where(c => c.EpisodeId == epId).ToList();
            await _nfoWriter.WriteEpisodeNfoAsync(primaryEp!, episodeBaseName, castList, crewList);
        }

        // Also save episode thumbnail when enabled
        if (_settings.SaveEpisodeThumbnails && _artCache != null
            && !string.IsNullOrEmpty(primaryEp!.StillPath))
        {
            // The thumbnail is saved in the season folder beside the video, under the same base
            // name as the episode NFO.
            await _artCache.DownloadEpisodeThumbAsync(primaryEp.StillPath, seasonFolder, episodeBaseName);
        }
    }

    private async Task DownloadSeriesArtAsync(int showId, string folderPath,
        int? tmdbId, int? tvdbId, string? title, int? year)
    {
        // Gated the same way as the movie variant; series calls pass false where movie calls pass
        // true, and they add the TVDB ID to every call after the poster.
        if (_artCache == null) return;
        if (!_settings.AutoDownloadArtDuringAutoRename) return;  // honour the auto-download setting
        try
        {
            var poster = await _artCache.DownloadPosterAsync(tmdbId, false, showId, "TvShow", folderPath, title, year);
            if (poster != null) _log($"[Art] Poster saved: {poster}");
            await _artCache.DownloadFanartAsync(tmdbId, false, folderPath, tvdbId);
            await _artCache.DownloadLogoAsync(tmdbId, false, folderPath, tvdbId);
            await _artCache.DownloadBannerAsync(tmdbId, false, folderPath, tvdbId);
            await _artCache.DownloadClearArtAsync(tmdbId, false, folderPath, tvdbId);
        }
        catch (Exception ex) { _log($"[ERROR][Art] Auto-download failed: {ex.Message}"); }
    }

    /// <summary>
    /// Looks up a show by provider ID in the preferred order and falls back to the other ID only
    /// when the first finds no row; it returns null when neither ID is given, so the caller can
    /// match by folder instead.
    /// </summary>
    internal static DbTvShow? FindExistingShow(MediaDbContext db, int? tmdbId, int? tvdbId,
        string seriesFolder, bool preferTvdb)
    {
        if (!tmdbId.HasValue && !tvdbId.HasValue) return null;

        DbTvShow? ChooseLegacyMatch(IQueryable<DbTvShow> matches)
        {
            // Rows are ordered by Id, so the fallback rows[0] is the oldest row.
            var rows = matches.OrderBy(s => s.Id).ToList();
            if (rows.Count == 0) return null;

            // A dataset can already contain old split rows for the same external
            // ID. Prefer the row whose folder matches this series folder, and only
            // fall back to the oldest row when none does.
            var target = seriesFolder?.TrimEnd('\\', '/');
            // The folder comparison ignores case and trailing slashes, e.g. a stored D:\TV\Show\
            // matches D:\tv\show.
            return rows.FirstOrDefault(s =>
                       string.Equals(s.FolderPath?.TrimEnd('\\', '/'), target,
                           StringComparison.OrdinalIgnoreCase))
                   ?? rows[0];
        }

        if (preferTvdb)
        {
            if (tvdbId.HasValue)
            {
                var match = ChooseLegacyMatch(db.TvShows.Where(s => s.TvdbId == tvdbId.Value));
                if (match != null) return match;
            }
            // With TVDB preferred but no TVDB ID or match, the TMDB ID is tried next.
            return tmdbId.HasValue
                ? ChooseLegacyMatch(db.TvShows.Where(s => s.TmdbId == tmdbId.Value))
                : null;
        }

        if (tmdbId.HasValue)
        {
            var match = ChooseLegacyMatch(db.TvShows.Where(s => s.TmdbId == tmdbId.Value));
            if (match != null) return match;
        }

        return tvdbId.HasValue
            ? ChooseLegacyMatch(db.TvShows.Where(s => s.TvdbId == tvdbId.Value))
            : null;
    }

    /// <summary>
    /// A height maps to the highest standard label at or below it, e.g. 1606 gives "1080p" and 719
    /// gives "576p"; heights under 480 keep their own number, e.g. 360 gives "360p", and 0 or a
    /// negative height gives null.
    /// </summary>
    internal static string? HeightToResolution(int height) => height switch
    {
        >= 2160 => "2160p",
        >= 1080 => "1080p",
        >= 720  => "720p",
        >= 576  => "576p",
        >= 480  => "480p",
        > 0     => $"{height}p",
        _       => null
    };
}
