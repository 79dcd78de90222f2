using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

public partial class TvLibraryOperations : IDisposable
{
    /// <summary>
    /// Full metadata fill for a single show. Uses PreferredTvProvider to pick
    /// the primary, then fills cast/crew/art and any missing seasons.
    /// </summary>
    private async Task FillSeriesMetadataAsync(DbTvShow show, CancellationToken ct)
    {
        try
        {
            // TVDB counts as primary only when it is both preferred and configured; otherwise TMDB
            // leads and TVDB is the fallback.
            bool primaryIsTvdb = _settings.PreferredTvProvider == MetadataProvider.TVDB
                              && (_tvdb?.IsConfigured ?? false);

            // Step 1: establish the primary record (TVDB or TMDB as preferred; fall back if the preferred one isn't available)
            bool isAiring = IsAiringStatus(show.Status);

            // Fetch the primary record if show metadata is missing OR status indicates it's airing (so we can pick
            // up the latest NextAiring/LastAiring dates).
            bool needsPrimaryFetch = string.IsNullOrEmpty(show.Description)
                                  || show.NumberOfSeasons == null
                                  || string.IsNullOrEmpty(show.Status)
                                  || string.IsNullOrEmpty(show.Genre)
                                  || isAiring; // refresh airing shows every time (cheap — a couple of API calls)

            if (needsPrimaryFetch)
            {
                if (primaryIsTvdb && show.TvdbId is not null) await FillSeriesFromTvdb(show);
                else if (show.TmdbId is not null) await FillSeriesFromTmdb(show);
                else if (show.TvdbId is not null && _tvdb?.IsConfigured == true) await FillSeriesFromTvdb(show);
                // Recompute isAiring in case the freshly-filled status changed
                isAiring = IsAiringStatus(show.Status);
            }

            // Step 2: fill cast, crew and art when cast or crew is still missing
            bool missingCastOrCrew;
            using (var db = App.DbFactory.Create())
                missingCastOrCrew = !db.CastMembers.Any(c => c.ShowId == show.Id)
                                 || !db.CrewMembers.Any(c => c.ShowId == show.Id);
            if (missingCastOrCrew) await FillSeriesCastCrewAndArt(show);

            // Null or zero seasons means there is nothing to loop over, so cast, crew and art are
            // the only work done for such a show.
            if (show.NumberOfSeasons is null or < 1) return;

            // Pull all seasons + their episodes for this show once.
            HashSet<int> knownSeasons;
            using (var db = App.DbFactory.Create())
                knownSeasons = db.TvEpisodes.Where(e => e.ShowId == show.Id).Select(e => e.Season).Distinct().ToHashSet();

            bool anyEpisodesAdded = false;

            // Seasons are 1-based and season 0 is never fetched; with NumberOfSeasons = 5 this
            // visits seasons 1 through 5, and only season 5 is re-pulled when the show is airing.
            for (int s = 1; s <= show.NumberOfSeasons; s++)
            {
                ct.ThrowIfCancellationRequested();
                bool isLatestSeason = s == show.NumberOfSeasons;

                // For latest season of a still-airing show, always pull episodes so new ones surface.
                // For older seasons (or shows not currently airing), skip if we already have rows.
                if (knownSeasons.Contains(s) && !(isAiring && isLatestSeason)) continue;

                // Snapshot existing episode numbers BEFORE pulling, so we can decide whether the provider's season was actually new.
                HashSet<int>? existingBefore = null;
                // Only a known latest season of an airing show needs the snapshot; for a season
                // with no rows, every episode the provider returns is new, so null is passed.
                if (isAiring && isLatestSeason && knownSeasons.Contains(s))
                {
                    using var db = App.DbFactory.Create();
                    existingBefore = db.TvEpisodes.Where(e => e.ShowId == show.Id && e.Season == s).Select(e => e.Episode).ToHashSet();
                }

                bool seasonAdded = false;
                if (primaryIsTvdb && show.TvdbId is not null)
                    seasonAdded = await AddTvdbSeason(show, s, existingBefore, ct);
                else if (show.TmdbId is not null)
                    seasonAdded = await AddTmdbSeason(show, s, existingBefore, ct);
                else if (show.TvdbId is not null && _tvdb?.IsConfigured == true)
                    seasonAdded = await AddTvdbSeason(show, s, existingBefore, ct);
                else
                    continue;
                anyEpisodesAdded |= seasonAdded;

                // This short pause spaces out per-season provider calls, and it throws if
                // cancellation is requested.
                await Task.Delay(150, ct);
            }

            // Shows that got new episodes get a "last updated" bump so the details view can reflect the change.
            if (anyEpisodesAdded)
            {
                // The in-memory show and the stored row both get the same timestamp, so the
                // caller's copy matches the database.
                show.LastUpdated = DateTime.UtcNow;
                using var db = App.DbFactory.Create();
                var tracked = await db.TvShows.FirstOrDefaultAsync(x => x.Id == show.Id);
                // If the row was removed meanwhile, nothing is saved and no error is raised.
                if (tracked is not null) { tracked.LastUpdated = show.LastUpdated; await db.SaveChangesAsync(); }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller stops the whole run; every other failure is
            // only logged so one bad show doesn't halt the rest.
            throw;
        }
        catch (Exception ex)
        {
            _log($"[WARN] Data fill failed for '{show.Title ?? show.FolderPath}': {ex.Message}");
        }
    }
}
