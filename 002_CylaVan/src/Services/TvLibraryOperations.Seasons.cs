/*
 * Part of TvLibraryOperations that handles season-level data. One method compares the seasons that
 * have episodes in the database against existing season rows, and creates any missing rows with
 * optional TVDB or TMDB metadata, a season NFO and a poster. The other looks up one episode's
 * title, air date and overview, trying providers in turn. Both log failures and return a neutral
 * result (0 or null), except that cancellation in the backfill is rethrown.
 */
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Net.Http;

namespace CylaVan.Services;

public partial class TvLibraryOperations : IDisposable
{
    /// <summary>
    /// Ensures every season number that has at least one episode in the DB also has a
    /// DbTvSeason row. Idempotent: only synthesises rows that are missing.
    /// Best-effort metadata + NFO + season-poster fetch per synthesised season.
    /// Returns the number of season rows synthesised.
    /// </summary>
    private async Task<int> BackfillMissingSeasonsAsync(Data.DbTvShow show, TvLibraryEntry entry, CancellationToken ct)
    {
        // Without a folder path no season folder or poster can be placed, so the method returns 0
        // before touching the database.
        if (string.IsNullOrEmpty(entry.FolderPath)) return 0;
        try
        {
            List<int> episodeSeasons;
            HashSet<int> existingSeasonRows;
            // Both reads share one short-lived context, which is disposed before any network
            // calls, so it is not held open during slow metadata fetches.
            using (var db = App.DbFactory.Create())
            {
                episodeSeasons = await db.TvEpisodes
                    .Where(e => e.ShowId == show.Id)
                    .Select(e => e.Season)
                    .Distinct()
                    .ToListAsync(ct);
                existingSeasonRows = (await db.TvSeasons
                    .Where(s => s.ShowId == show.Id)
                    .Select(s => s.SeasonNumber)
                    .ToListAsync(ct)).ToHashSet();
            }

            // For example, episodes in seasons 0, 1, 2 and 3 with rows for 1 and 2 give missing =
            // [0, 3].
            var missing = episodeSeasons.Where(n => !existingSeasonRows.Contains(n)).ToList();
            if (missing.Count == 0) return 0;

            // Evaluated once for the whole loop; if TVDB is not both preferred and configured, the
            // TMDB branch is used when the show has a TmdbId.
            bool canTvdbTest = _settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true;
            int added = 0;

            foreach (var seasonNum in missing)
            {
                ct.ThrowIfCancellationRequested();

                var db = new DbTvSeason { ShowId = show.Id, SeasonNumber = seasonNum };

                // Best-effort external metadata (name, ids, overview, air date).
                if (canTvdbTest && show.TvdbId.HasValue)
                {
                    // Series details are requested again for each missing season. Only the season
                    // id is taken from them, and the name is generated locally, so overview and
                    // air date stay unset.
                    var el = await _tvdb.GetSeriesDetailsAsync(show.TvdbId.Value);
                    var sInfo = el?.Seasons?.FirstOrDefault(s => s.Number == seasonNum);
                    if (sInfo != null)
                    {
                        db.TvdbId = sInfo.Id;
                        db.Name = seasonNum == 0 ? "Specials" : $"Season {seasonNum}";
                    }
                }
                else if (show.TmdbId.HasValue)
                {
                    var stInfo = await _tmdb.GetSeasonWithEpisodesAsync(show.TmdbId.Value, seasonNum);
                    if (stInfo != null)
                    {
                        db.TmdbId = stInfo.Id;
                        db.Name = stInfo.Name;
                        db.Overview = stInfo.Overview;
                        db.AirDate = stInfo.AirDate;
                    }
                }

                // Each season is saved in its own context, so seasons saved before a later error
                // stay in the database even though the catch then returns 0.
                using (var wdb = App.DbFactory.Create())
                {
                    wdb.TvSeasons.Add(db);
                    await wdb.SaveChangesAsync(ct);
                }
                added++;

                if (_nfoWriter != null)
                {
                    // Season 3 maps to "Season 03" and season 0 to "Specials"; the directory is
                    // created if absent before the NFO is written into it.
                    var folder = seasonNum == 0 ? "Specials" : $"Season {seasonNum:D2}";
                    var abs = Path.Combine(entry.FolderPath, folder);
                    Directory.CreateDirectory(abs);
                    await _nfoWriter.WriteSeasonNfoAsync(db, abs);
                }

                // Best-effort poster fetch.
                if (_artCache != null) await _artCache.DownloadSeasonPosterAsync(show.TmdbId, seasonNum, entry.FolderPath, show.TvdbId);
                // The cancellable 150 ms pause spaces out external requests between seasons.
                await Task.Delay(150, ct);
            }

            return added;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any non-cancellation failure ends the whole loop and is only logged.
            _log($"[ERROR] [TvLibrary] Season backfill failed for '{show.Title}': {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Fetch episode title + air date + overview for the "Pick next episode" dialog.
    /// TVDB first when it is the preferred TV provider, then TMDB, then TVDB as fallback.
    /// </summary>
    public async Task<EpisodeProposal?> GetEpisodeProposalAsync(
        CylaVan.Models.TvLibraryEntry entry, int season, int episode)
    {
        try
        {
            // TVDB is tried first only when it is preferred, configured and the entry has a TVDB
            // id.
            if (_settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true && entry.TvdbId is int tvdbId)
            {
                var ep = await _tvdb.GetEpisodeAsync(tvdbId, season, episode);
                if (ep != null)
                    return new EpisodeProposal { Title = ep.Name, AirDate = ep.Aired, Overview = ep.Overview, Source = "TVDB" };
            }

            if (entry.TmdbId is int tmdbId)
            {
                // Reached when TVDB is not preferred or returned nothing. A VoteAverage of 0
                // becomes a null Rating.
                var ep = await _tmdb.GetEpisodeAsync(tmdbId, season, episode);
                if (ep != null)
                    return new EpisodeProposal
                    {
                        Title = ep.Name, AirDate = ep.AirDate, Overview = ep.Overview,
                        Rating = ep.VoteAverage > 0 ? ep.VoteAverage : null, Source = "TMDB"
                    };
            }

            // TMDB missing/failed: TVDB fallback.
            if (entry.TvdbId is int tvdbId2 && _tvdb?.IsConfigured == true)
            {
                // If TVDB was preferred and already returned nothing, it is queried a second time
                // here.
                var ep = await _tvdb.GetEpisodeAsync(tvdbId2, season, episode);
                if (ep != null)
                    return new EpisodeProposal { Title = ep.Name, AirDate = ep.Aired, Overview = ep.Overview, Source = "TVDB" };
            }
        }
        catch (Exception ex)
        {
            // Formats as, for example, S01E05, then falls through to return null.
            _log($"[TvLibrary] Episode fetch failed S{season:00}E{episode:00}: {ex.Message}");
        }
        return null;
    }
}
