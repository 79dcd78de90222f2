/*
 * Identifies TV library entries that are not yet identified by parsing each folder name into a
 * search name and optional year, then querying TVDB or TMDB first depending on the preferred
 * provider and falling back to the other. Each show identified in the pass is persisted, its
 * episode details are backfilled, and its artwork is downloaded. A separate backfill refreshes
 * cast/crew and art for a show already stored in the database. The operations share the settings,
 * both provider clients, the enrichment service and the log owned by the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using TmdbClient = CylaVan.TmdbClient;

// Aliases for types in the CylaVan.Models / Services.Data namespaces.
using TvLibraryEntry   = CylaVan.Models.TvLibraryEntry;
using TvdbTvMatch      = CylaVan.Models.TvdbTvMatch;
using TvdbTvDetails    = CylaVan.Models.TvdbTvDetails;
using MetadataProvider = CylaVan.Models.MetadataProvider;
using DbTvShow         = CylaVan.Services.Data.DbTvShow;
using DbTvSeason       = CylaVan.Services.Data.DbTvSeason;
using DbTvEpisode      = CylaVan.Services.Data.DbTvEpisode;

namespace CylaVan.Services;
public partial class TvLibraryOperations : IDisposable
{
    /// <summary>
    /// Returns how many shows were newly identified; zero when every entry already was. Without an
    /// owner window nobody is asked to pick among uncertain matches.
    /// </summary>
    public Task<int> IdentifyAsync(
        IEnumerable<TvLibraryEntry> entries,
        IProgress<string> status,
        Window? owner,
        CancellationToken ct)
        => IdentifyWithPromptAsync(entries, status, owner == null ? null : PickerPrompt(owner), ct);

    /// <summary>
    /// IdentifyAsync's work without a window: owner is the prompt that asks the user to pick a
    /// series when no candidate is certain (null: nobody is asked).
    /// </summary>
    internal async Task<int> IdentifyWithPromptAsync(
        IEnumerable<TvLibraryEntry> entries,
        IProgress<string> status,
        SeriesPrompt? owner,
        CancellationToken ct)
    {
        // Materialised into a list so the count and one-based index can appear in every progress
        // message, such as "(3/10)".
        var unidentified = entries.Where(t => !t.IsIdentified).ToList();
        if (unidentified.Count == 0) { status.Report("All series already identified."); return 0; }

        // TVDB leads only when it is both preferred and configured; otherwise TMDB leads.
        // tvdbConfigured ignores the preference and gates only the TMDB→TVDB fallback.
        bool primaryIsTvdb = _settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true;
        bool tvdbConfigured = _tvdb?.IsConfigured == true;

        int done = 0;
        for (int i = 0; i < unidentified.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var show = unidentified[i];
            // When no usable search name comes out of the folder name, no provider is queried; the
            // entry stays unidentified and still incurs the delay below.
            LibraryCacheService.ParseFolderName(show.FolderName, out string? searchName, out int? year);

            if (!string.IsNullOrWhiteSpace(searchName))
            {
                searchName = RestorePrefixFromEnd(searchName);

                // The fallback runs only when the first provider left the show unidentified.
                // TVDB→TMDB needs no extra check, while TMDB→TVDB also requires TVDB to be
                // configured.
                if (primaryIsTvdb)
                {
                    status.Report($"({i+1}/{unidentified.Count}) [TVDB] {show.FolderName}…");
                    await IdentifyTvViaTvdbAsync(show, searchName, year, owner, status);
                    if (!show.IsIdentified)
                    {
                        status.Report($"({i+1}/{unidentified.Count}) [TVDB→TMDB] {show.FolderName}…");
                        await IdentifyTvViaTmdbAsync(show, searchName, year, owner, status);
                    }
                }
                else
                {
                    status.Report($"({i+1}/{unidentified.Count}) [TMDB] {show.FolderName}…");
                    await IdentifyTvViaTmdbAsync(show, searchName, year, owner, status);
                    if (!show.IsIdentified && tvdbConfigured)
                    {
                        status.Report($"({i+1}/{unidentified.Count}) [TMDB→TVDB] {show.FolderName}…");
                        await IdentifyTvViaTvdbAsync(show, searchName, year, owner, status);
                    }
                }
            }

            // Only shows identified in this pass are persisted, backfilled and given art, and only
            // these are counted in done.
            if (show.IsIdentified)
            {
                await PersistTvShowToDbAsync(show);
                await BackfillEpisodeDetailAsync(show);
                // Download all artwork for this show.
                await DownloadAllArtAsync(show);
                done++;
            }

            // This pause runs after every entry, including failures. It throws if ct is cancelled
            // during the wait.
            await Task.Delay(150, ct);
        }

        status.Report(done == 0 ? "No new series identified." : $"Identified {done} series.");
        return done;
    }
    public async Task BackfillCastCrewAsync(DbTvShow show)
    {
        // Unlike the flag of the same name in IdentifyWithPromptAsync, this one also requires TVDB
        // to be the preferred provider.
        bool tvdbConfigured = _settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true;
        try
        {
            // Source priority: TVDB when preferred, configured and the show has a TvdbId; else
            // TMDB when a TmdbId exists; else TVDB by id if configured. For example, with TMDB
            // preferred, no TmdbId and a TvdbId present, the third branch runs.
            if (tvdbConfigured && show.TvdbId.HasValue)
            {
                var series = await _tvdb!.GetSeriesDetailsAsync(show.TvdbId.Value);
                if (series is not null)
                    await _enrichment.SaveSeriesCastCrewFromTvdbAsync(show.Id, series.Characters);
            }
            else if (show.TmdbId.HasValue)
            {
                var full = await _tmdb.GetSeriesDetailsAsync(show.TmdbId.Value);
                if (full is not null)
                    await _enrichment.SaveSeriesCastCrewAsync(show.Id, full.Credits);
            }
            else if (show.TvdbId.HasValue && _tvdb?.IsConfigured == true)
            {
                var series = await _tvdb.GetSeriesDetailsAsync(show.TvdbId.Value);
                if (series is not null)
                    await _enrichment.SaveSeriesCastCrewFromTvdbAsync(show.Id, series.Characters);
            }
        }
        catch (Exception ex) { _log($"[ERROR] [TvLibrary] Cast/crew backfill failed for '{show.Title}': {ex.Message}"); }

        // Art backfill — separate so cast/crew errors don't skip art check
        if (!string.IsNullOrEmpty(show.FolderPath))
        {
            // The database row is converted to a library entry because DownloadAllArtAsync takes
            // that type; failures are logged and not rethrown.
            try { await DownloadAllArtAsync(TvLibraryEntry.FromDb(show)); }
            catch (Exception ex) { _log($"[ERROR] [TvLibrary] Art backfill failed for '{show.Title}': {ex.Message}"); }
        }
    }
}
