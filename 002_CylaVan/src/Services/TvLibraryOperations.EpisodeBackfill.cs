/*
 * Fills in missing episode descriptions, ratings, still images and air dates for one TV show by
 * querying TVDB and then TMDB one season at a time, and writes the values it finds back to the
 * database. It then fetches guest cast/crew for episodes that have none, and finally rewrites
 * episode NFO files and thumbnails. The database read, the write-back and the file-output pass
 * each open their own short-lived context, and every one of them is disposed before network or
 * file work begins. The return value adds the number of filled fields to the number of episodes
 * sent for cast fetching; it is 0 if the show is missing or anything throws.
 */
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

public partial class TvLibraryOperations : IDisposable
{
    /// <summary>
    /// Backfills missing episode overview/rating/still/air-date values from TVDB/TMDB
    /// for a single show, along with missing guest cast/crew.
    /// </summary>
    private async Task<int> BackfillEpisodeDetailAsync(TvLibraryEntry entry)
    {
        // Any exception in the body ends up in the outer catch, which returns 0 even if some
        // writes have already been saved.
        try
        {
            using var db = App.DbFactory.Create();
            // The show is found by folder path. If no row matches, nothing is backfilled.
            var show = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
            if (show == null) return 0;
            // The show's values are copied into locals so later code can still use them after this
            // context is disposed below.
            var showId = show.Id;
            var showTitle = show.Title;
            var showTmdbId = show.TmdbId;
            var showTvdbId = show.TvdbId;
            var showSeasonOrderType = show.SeasonOrderType;

            // SELECT only id + which optional columns are null, so the fix-up list
            // doesn't drag every episode row's large EpisodeCastJson/Notes/
            // FilePropertiesJson blobs along with it.
            var need = (await db.TvEpisodes
                .Where(e => e.ShowId == showId &&
                            (e.Description == null || e.Rating == null || e.StillPath == null ||
                             e.AirDate == null || e.AirDate == ""))
                .Select(e => new { Id = e.Id, e.Season, e.Episode, HasDescription = e.Description != null, HasRating = e.Rating != null, HasStill = e.StillPath != null, HasAirDate = e.AirDate != null && e.AirDate != "" })
                .ToListAsync())
                .ToDictionary(e => e.Id, e => new EpisodeBackfill
                {
                    Season = e.Season, Episode = e.Episode,
                    NeedsDescription = !e.HasDescription, NeedsRating = !e.HasRating,
                    NeedsStill = !e.HasStill, NeedsAirDate = !e.HasAirDate,
                });

            // Selects whole episode rows that have no cast-member rows at all, because the
            // enrichment calls take entity lists. This runs only when episode cast/crew fetching
            // is turned on in settings.
            List<DbTvEpisode> guestCastNeeded = _settings.FetchEpisodeCastCrew
                ? await db.TvEpisodes.Where(e => e.ShowId == showId && !db.EpisodeCastMembers.Any(c => c.EpisodeId == e.Id)).ToListAsync()
                : new List<DbTvEpisode>();

            // The context is disposed here rather than at the end of the method, so it is not held
            // open during the slow API calls that follow.
            db.Dispose();

            // TVDB is used only when it is the preferred provider and is configured. A null _tvdb
            // counts as unavailable.
            var tvdbAvailable = _settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true;
            var enriched = 0;
            if (need.Count > 0)
            {
                _log($"[TvLibrary] Backfilling {need.Count} episode(s) missing overview/rating/air date for '{showTitle}'");
                // Grouping by season keeps it to one request per provider per season. For example,
                // five episodes spread over seasons 1 and 2 make at most two TVDB and two TMDB
                // requests.
                foreach (var seasonGroup in need.GroupBy(kv => kv.Value.Season))
                {
                    var seasonEps = seasonGroup.ToList();
                    if (tvdbAvailable && showTvdbId.HasValue)
                    {
                        // If the show has no season order type stored, "official" is used.
                        var tvdbEps = await _tvdb.GetSeasonWithEpisodesAsync(showTvdbId.Value, seasonGroup.Key, showSeasonOrderType ?? "official");
                        foreach (var (_, b) in seasonEps)
                        {
                            var tvdb = tvdbEps.FirstOrDefault(e => e.Number == b.Episode);
                            if (tvdb == null) continue;
                            // TVDB runs before TMDB, so its overview and air date win. The null
                            // checks let TMDB fill only what TVDB left empty. enriched counts
                            // fields, so one episode can add up to four.
                            if (b.NeedsDescription && b.Description == null && !string.IsNullOrEmpty(tvdb.Overview)) { b.Description = tvdb.Overview; enriched++; }
                            if (b.NeedsAirDate && b.AirDate == null && !string.IsNullOrEmpty(tvdb.Aired)) { b.AirDate = tvdb.Aired; enriched++; }
                        }
                    }
                    if (showTmdbId.HasValue)
                    {
                        var season = await _tmdb.GetSeasonWithEpisodesAsync(showTmdbId.Value, seasonGroup.Key);
                        if (season?.Episodes != null)
                        {
                            foreach (var (_, b) in seasonEps)
                            {
                                var tmdb = season.Episodes.FirstOrDefault(e => e.EpisodeNumber == b.Episode);
                                if (tmdb == null) continue;
                                if (b.NeedsDescription && b.Description == null && !string.IsNullOrEmpty(tmdb.Overview)) { b.Description = tmdb.Overview; enriched++; }
                                // Ratings come only from TMDB. A VoteAverage of 0 is treated as no
                                // rating.
                                if (b.NeedsRating && b.Rating == null && tmdb.VoteAverage > 0) { b.Rating = tmdb.VoteAverage; enriched++; }
                                if (b.NeedsAirDate && b.AirDate == null && !string.IsNullOrEmpty(tmdb.AirDate)) { b.AirDate = tmdb.AirDate; enriched++; }
                                if (b.NeedsStill && b.StillPath == null && !string.IsNullOrEmpty(tmdb.StillPath)) { b.StillPath = tmdb.StillPath; enriched++; }
                            }
                        }
                    }
                    // Waits 150 ms after each season to space out the API requests.
                    await Task.Delay(150);
                }
                if (enriched > 0)
                {
                    using var wdb = App.DbFactory.Create();
                    foreach (var (episodeId, detail) in need)
                    {
                        // Episodes that gained nothing are skipped, which avoids a pointless row
                        // lookup.
                        if (detail.Description == null && detail.Rating == null && detail.StillPath == null && detail.AirDate == null) continue;
                        // Each row is loaded one at a time and tracked. Only non-null gathered
                        // values overwrite columns, and everything is committed in a single
                        // SaveChangesAsync.
                        var entity = await wdb.TvEpisodes.FirstOrDefaultAsync(e => e.Id == episodeId);
                        if (entity == null) continue;
                        if (detail.Description != null) entity.Description = detail.Description;
                        if (detail.Rating is double r) entity.Rating = r;
                        if (detail.StillPath != null) entity.StillPath = detail.StillPath;
                        if (detail.AirDate != null) entity.AirDate = detail.AirDate;
                    }
                    await wdb.SaveChangesAsync();
                    _log($"[TvLibrary] Backfilled {enriched} episode detail(s) for '{showTitle}'");
                }
            }

            if (guestCastNeeded.Count > 0)
            {
                _log($"[TvLibrary] Backfilling guest cast/crew for {guestCastNeeded.Count} episode(s) of '{showTitle}'");
                // A failure here is only logged, so the NFO and thumbnail pass below still runs.
                try
                {
                    // Only one provider is tried. When TVDB is chosen, episodes without a TvdbId
                    // are left out and TMDB is not used as a fallback for them.
                    if (tvdbAvailable && showTvdbId.HasValue)
                    {
                        var tvdbFetched = guestCastNeeded.Where(e => e.TvdbId.HasValue).ToList();
                        if (tvdbFetched.Count > 0)
                        {
                            await _enrichment.FetchEpisodeCastFromTvdbAsync(tvdbFetched, CancellationToken.None);
                            // Counts the episodes sent for fetching, not the cast rows actually
                            // stored.
                            enriched += tvdbFetched.Count;
                        }
                    }
                    else if (showTmdbId.HasValue)
                    {
                        foreach (var seasonGroup in guestCastNeeded.GroupBy(e => e.Season))
                        {
                            await _enrichment.FetchEpisodeCastCrewAsync(showTmdbId.Value, seasonGroup.Key, seasonGroup.ToList(), CancellationToken.None);
                            enriched += seasonGroup.Count();
                        }
                    }
                }
                catch (Exception ex) { _log($"[TvLibrary] Guest cast backfill failed for '{showTitle}': {ex.Message}"); }
            }

            // NFO/thumbnail writing is opt-in — skip the whole DB read/write round-trip
            // when neither is enabled, since there's nothing to do with the resulting ops list.
            if (_nfoWriter == null && !_settings.SaveEpisodeThumbnails) return enriched;

            using var fdb = App.DbFactory.Create();
            var allEps = await fdb.TvEpisodes
                .Where(e => e.ShowId == showId && e.FilePath != null)
                .ToListAsync();
            // Files that hold several episodes are handled once per file path, using the episode
            // with the lowest number in that file.
            var ops = allEps
                .GroupBy(e => e.FilePath!)
                .Select(g => g.OrderBy(e => e.Episode).First())
                .Select(ep =>
                {
                    // These queries run synchronously for each file while building the list. Cast
                    // is ordered by billing order for the NFO.
                    var dbCast = fdb.EpisodeCastMembers.Where(c => c.EpisodeId == ep.Id).OrderBy(c => c.BillingOrder).ToList();
                    var dbCrew = fdb.EpisodeCrewMembers.Where(c => c.EpisodeId == ep.Id).ToList();
                    return (ep, dbCast, dbCrew);
                }).ToList();
            fdb.Dispose();

            foreach (var (ep, dbCast, dbCrew) in ops)
            {
                // The video file's name without its extension becomes the base name for both the
                // NFO and the thumbnail.
                var baseName = Path.GetFileNameWithoutExtension(ep.FilePath!);
                if (_nfoWriter != null)
                    await _nfoWriter.WriteEpisodeNfoAsync(ep, baseName, dbCast, dbCrew);
                // A thumbnail is downloaded only when the setting is on, an art cache exists, the
                // episode has a still path and its file path yields a directory.
                if (_settings.SaveEpisodeThumbnails && _artCache != null &&
                    !string.IsNullOrEmpty(ep.StillPath) && Path.GetDirectoryName(ep.FilePath!) is { } epFolder)
                    await _artCache.DownloadEpisodeThumbAsync(ep.StillPath, epFolder, baseName);
            }
            // File writing does not change the count, so the returned number reflects only the
            // database backfill and cast fetching.
            return enriched;
        }
        catch (Exception ex)
        {
            _log($"[TvLibrary] Episode backfill failed: {ex.Message}");
            return 0;
        }
    }
}
