/*
 * Brings one series folder's local database rows in line with cached provider data. SyncAsync
 * works in a fixed order. It ensures a series row and issue rows exist for the folder, then
 * optionally pulls an Indicia volume, which can supply Metron and ComicVine IDs. Next it decides
 * per provider whether to refresh that cache. Finally, in one context, it gathers series-level
 * fields, updates the series row and hands each matching local comic row to ApplyIssue. Every
 * inline database step opens its own short-lived context on a background thread, and SyncResult
 * carries counts and gathered fields into BuildSummary.
 */
using System.IO;
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Syncs comic issue rows against a resolved series, preferring provider series data.
///
/// When one series has been resolved from Indicia, Metron, and/or ComicVine, this service
/// fetches any provider series cache that is missing or incomplete, updates the local
/// series row, and applies the merged per-issue metadata to each matching local issue row.
/// </summary>
public sealed class ComicSeriesSyncService
{
    private readonly MetadataService _meta;
    private readonly Action<string> _log;
    private readonly ComicSeriesResolver? _resolver;
    private readonly MediaDbContextFactory? _factory;

    public ComicSeriesSyncService(MetadataService meta, Action<string> log,
        ComicSeriesResolver? resolver = null, MediaDbContextFactory? factory = null)
    {
        _meta = meta;
        _log = log;
        // The resolver falls back to the one held by the metadata service; with neither, the whole
        // Indicia step is skipped.
        _resolver = resolver ?? meta?.ComicResolver;
        _factory = factory;
    }

    /// <summary>
    /// Falls back to the app-wide factory when none was injected.
    /// </summary>
    private MediaDbContextFactory Factory => _factory ?? App.DbFactory;

    /// <summary>
    /// Fetch missing provider data for <paramref name="series"/>, then fill issue-level
    /// metadata from the fetched series caches. Safe to call repeatedly — provider fetches
    /// are skipped once a series cache is fully populated.
    /// </summary>
    public async Task<SyncResult?> SyncAsync(ComicLibraryEntry series, bool forceMetron, bool forceCv,
        CancellationToken ct = default, bool forceIndicia = false)
    {
        var result = new SyncResult();
        // IDs are stored as strings, so a null, blank or non-numeric ID leaves its flag false and
        // that provider is skipped everywhere below.
        var metronOk = int.TryParse(series.MetronSeriesId, out var metronId);
        var cvOk = int.TryParse(series.ComicVineSeriesId, out var cvId);
        // Starts from the entry's flag and is OR-ed with the database row's flag further down, so
        // either one pins the series.
        var pinned = series.IsManagedManually;

        // ── Ensure a DB series row exists for this folder (the per-issue FK) ──────
        if (!string.IsNullOrWhiteSpace(series.FolderPath))
        {
            await Task.Run(() =>
            {
                using var db = Factory.Create();
                // When no row exists, one is built; the name falls back to the folder's last
                // segment, e.g. "C:\Comics\Saga\" trims to "C:\Comics\Saga" and yields "Saga",
                // whereas the untrimmed path would give an empty name.
                var row = ComicSeriesResolver.FindSeriesRow(db, series);
                if (row == null)
                {
                    row = new DbComicSeries
                    {
                        SeriesName = series.SeriesName
                            ?? Path.GetFileName(series.FolderPath.TrimEnd('\\', '/')),
                        Publisher = series.Publisher,
                        StartYear = series.CoverYear,
                        FolderPath = series.FolderPath,
                        LastUpdated = DateTime.UtcNow
                    };
                    db.ComicSeries.Add(row);
                    // Saving here assigns row.Id, which is copied into the entry just after and
                    // used as the foreign key for issue rows.
                    db.SaveChanges();
                }
                series.ComicSeriesId = row.Id;
                pinned |= row.IsManagedManually;
            }, ct);

            // Runs only after ComicSeriesId is set, so the issue rows it creates can point at the
            // series row.
            await ComicIssueRowService.EnsureRowsAsync(Factory, series.FolderPath, series.SeriesName,
                series.Publisher, series.ComicSeriesId, _log, ct);
        }

        // ── Indicia ──────────────────────────────────────────────────────────────
        // Pinned series still fetch, but their Indicia series data is not used below.
        Models.Metadata.ComicSeriesDetails? indicia = null;
        var indiciaId = string.IsNullOrWhiteSpace(series.IndiciaSeriesId)
            ? null : series.IndiciaSeriesId!.Trim();
        if (indiciaId != null && _resolver != null)
        {
            var hasIndiciaIssues = await Task.Run(() =>
            {
                using var db = Factory.Create();
                // Stored Indicia issues for this volume mean it was already imported, so it is
                // re-pulled only when forced.
                return db.IndiciaIssues.Any(i => i.VolumeId == indiciaId);
            }, ct);
            if (forceIndicia || !hasIndiciaIssues)
            {
                _log($"[SeriesSync] Pulling Indicia volume {indiciaId}…");
                indicia = await _resolver.ApplyVolumeAsync(series, indiciaId, overwrite: false, ct);
                // Applying the volume may have filled in the partner provider IDs.
                result.IndiciaFetched = indicia != null;
                // The fetch flag is recorded first, so a pinned series still reports the pull
                // while contributing no Indicia series fields.
                if (pinned) indicia = null;
                // Reparsed only when still missing, picking up IDs that ApplyVolumeAsync may have
                // written onto the entry.
                if (!metronOk) metronOk = int.TryParse(series.MetronSeriesId, out metronId);
                if (!cvOk) cvOk = int.TryParse(series.ComicVineSeriesId, out cvId);
            }
        }

        // ── Per-provider fetch decisions (skip providers whose cache is full) ─────
        bool doMetron = false, doCv = false;
        // All fetch decisions are read in one context before any network refresh starts.
        await Task.Run(() =>
        {
            using var db = Factory.Create();
            if (metronOk)
            {
                var row = db.MetronSeries.FirstOrDefault(s => s.MetronSeriesId == metronId);
                // Refresh when forced, when no cache row exists, or when the cached row is not
                // marked fully fetched.
                doMetron = forceMetron || row == null || !row.FullyFetched;
            }
            if (cvOk)
            {
                var row = db.ComicVineSeries.FirstOrDefault(s => s.VolumeId == cvId);
                doCv = forceCv || row == null || !row.FullyFetched;
            }
        }, ct);

        if (metronOk && doMetron)
        {
            _log($"[SeriesSync] Pulling Metron series {metronId}…");
            result.MetronFetched = await _meta.RefreshMetronSeriesAsync(metronId, ct);
        }
        if (cvOk && doCv)
        {
            _log($"[SeriesSync] Pulling ComicVine volume {cvId}…");
            result.CvFetched = await _meta.RefreshComicVineVolumeAsync(cvId, ct);
        }

        // ── Fill local rows from the series cache (+ indicia-imported rows) ───────
        await Task.Run(() =>
        {
            using var db = Factory.Create();

            // Each ??= keeps the first non-null value, so precedence is Indicia, then Metron, then
            // ComicVine. For example, a blank Indicia publisher becomes null and lets Metron's
            // publisher through.
            if (indicia != null)
            {
                result.SeriesName ??= NullIfEmpty(indicia.SeriesName);
                result.Publisher ??= NullIfEmpty(indicia.Publisher);
                result.StartYear ??= indicia.StartYear;
                result.SeriesDescription ??= NullIfEmpty(indicia.Description);
            }
            if (metronOk)
            {
                var row = db.MetronSeries.FirstOrDefault(s => s.MetronSeriesId == metronId);
                if (row != null)
                {
                    result.SeriesName ??= NullIfEmpty(row.SeriesName);
                    result.Publisher ??= row.Publisher;
                    result.StartYear ??= row.YearBegan;
                    // Genres come only from Metron; ComicVine contributes name, publisher and
                    // start year only.
                    result.Genres ??= row.Genres;
                    result.SeriesDescription ??= NullIfEmpty(row.Description);
                }
            }
            if (cvOk)
            {
                var row = db.ComicVineSeries.FirstOrDefault(s => s.VolumeId == cvId);
                if (row != null)
                {
                    result.SeriesName ??= NullIfEmpty(row.SeriesName);
                    result.Publisher ??= row.Publisher;
                    result.StartYear ??= row.StartYear;
                }
            }

            // Merged issue list from whichever provider caches exist.
            var issueList = ComicSeriesIssueList.Load(db,
                string.IsNullOrWhiteSpace(series.IndiciaSeriesId) ? null : series.IndiciaSeriesId,
                metronOk ? metronId : null, cvOk ? cvId : null);
            // Variants are left out of the count, so it reflects distinct issues.
            result.IssuesInList = issueList.Count(i => !i.IsVariant);

            // Indicia-assigned series, or lists holding Indicia issues, count as Indicia-owned.
            var indiciaOwned = !string.IsNullOrWhiteSpace(series.IndiciaSeriesId)
                || issueList.Any(i => i.Source == "Indicia");

            // With no folder there are no local rows to touch, so only the gathered fields and
            // counts are reported and nothing is saved.
            if (string.IsNullOrWhiteSpace(series.FolderPath))
            {
                result.Summary = BuildSummary(result);
                return;
            }
            if (series.ComicSeriesId != null)
            {
                var seriesRow = db.ComicSeries.Find(series.ComicSeriesId.Value);
                if (seriesRow != null)
                {
                    // An Indicia-owned series keeps its existing publisher unless that is blank;
                    // other series always take the gathered publisher. Year, genre and description
                    // below only fill blanks.
                    if (!string.IsNullOrWhiteSpace(result.Publisher)
                        && (!indiciaOwned || string.IsNullOrWhiteSpace(seriesRow.Publisher)))
                        seriesRow.Publisher = result.Publisher;
                    if (result.StartYear != null && seriesRow.StartYear == null)
                        seriesRow.StartYear = result.StartYear;
                    if (!string.IsNullOrWhiteSpace(result.Genres) &&
                        string.IsNullOrWhiteSpace(seriesRow.Genre))
                        seriesRow.Genre = result.Genres;
                    if (!string.IsNullOrWhiteSpace(result.SeriesDescription) &&
                        string.IsNullOrWhiteSpace(seriesRow.Description))
                        seriesRow.Description = result.SeriesDescription;
                    // Provider IDs from the entry overwrite the row's whenever present.
                    if (series.ComicVineSeriesId != null)
                        seriesRow.ComicVineSeriesId = series.ComicVineSeriesId;
                    if (series.MetronSeriesId != null)
                        seriesRow.MetronSeriesId = series.MetronSeriesId;
                    if (series.IndiciaSeriesId != null)
                        seriesRow.IndiciaSeriesId = series.IndiciaSeriesId;
                    seriesRow.LastUpdated = DateTime.UtcNow;
                }
            }

            // The trailing separator keeps a sibling folder such as "Saga 2" from matching "Saga";
            // rows in the folder itself match through the exact comparison.
            var folderPrefix = series.FolderPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var rows = db.Comics
                .Where(c => c.FolderPath == series.FolderPath
                         || (c.FolderPath != null && c.FolderPath.StartsWith(folderPrefix)))
                .ToList();
            var seriesIssues = issueList;

            // A set counts each matched local row once.
            var matchedRowIds = new HashSet<int>();
            foreach (var row in rows)
            {
                // Matching is by issue number. Unmatched rows still get the cover-year backfill
                // and a fresh LastUpdated.
                var si = ComicSeriesIssueList.Find(seriesIssues, row.IssueNumber);
                if (si != null)
                {
                    ApplyIssue(row, si, indiciaOwned);
                    matchedRowIds.Add(row.Id);
                }
                // Runs after ApplyIssue, so a newly applied date counts. For example, "2012-03-14"
                // gives CoverYear 2012, while an unparseable date leaves the year null.
                if (row.CoverDate != null &&
                    DateTime.TryParse(row.CoverDate, out var cd) && row.CoverYear == null)
                    row.CoverYear = cd.Year;
                row.LastUpdated = DateTime.UtcNow;
            }
            result.LocalIssuesMatched = matchedRowIds.Count;
            // One save commits the series row and all comic rows together.
            db.SaveChanges();
            _log($"[SeriesSync] \"{result.SeriesName ?? series.SeriesName}\": list={result.IssuesInList}, " +
                 $"local matched={result.LocalIssuesMatched}/{rows.Count}");
        }, ct);

        result.Summary = BuildSummary(result);
        return result;
    }

    /// <summary>
    /// Title, cover date, cover URL and ComicVine ID follow source precedence. For a non-Indicia
    /// series, a "Metron" or null-sourced title overwrites the row, while a "ComicVine" one only
    /// fills a blank. For an Indicia series, only an "Indicia"-sourced value overwrites. The
    /// remaining credits and details overwrite for non-Indicia series and only fill blanks for
    /// Indicia ones. Indicia and GCD IDs only ever fill blanks.
    /// </summary>
    internal static void ApplyIssue(DbComic row, SeriesIssue si, bool indiciaSeries = false)
    {
        // Indicia-owned series: only Indicia-sourced values override existing data.
        // Other series: anything not sourced from ComicVine overrides existing data.
        bool SourceWins(string? source) => indiciaSeries ? source == "Indicia" : source != "ComicVine";

        if (si.IssueTitle != null && (SourceWins(si.IssueTitleSource) || string.IsNullOrWhiteSpace(row.IssueTitle)))
            row.IssueTitle = si.IssueTitle;
        if (si.CoverDate != null && (SourceWins(si.CoverDateSource) || string.IsNullOrWhiteSpace(row.CoverDate)))
            row.CoverDate = si.CoverDate;
        if (si.CoverUrl != null && (SourceWins(si.CoverUrlSource) || string.IsNullOrWhiteSpace(row.CoverUrl)))
            row.CoverUrl = si.CoverUrl;
        if (si.Description != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Description)))
            row.Description = si.Description;
        if (si.Writer != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Writer)))
            row.Writer = si.Writer;
        if (si.Penciller != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Penciller)))
            row.Penciller = si.Penciller;
        if (si.Inker != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Inker)))
            row.Inker = si.Inker;
        if (si.Colorist != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Colorist)))
            row.Colorist = si.Colorist;
        if (si.Letterer != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Letterer)))
            row.Letterer = si.Letterer;
        if (si.CoverArtist != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.CoverArtist)))
            row.CoverArtist = si.CoverArtist;
        if (si.Editor != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Editor)))
            row.Editor = si.Editor;
        if (si.Characters != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Characters)))
            row.Characters = si.Characters;
        if (si.StoryArc != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.StoryArc)))
            row.StoryArc = si.StoryArc;
        if (si.Teams != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Teams)))
            row.Teams = si.Teams;
        if (si.Variant != null && (!indiciaSeries || string.IsNullOrWhiteSpace(row.Variant)))
            row.Variant = si.Variant;
        if (si.PageCount != null && (!indiciaSeries || row.PageCount == null)) row.PageCount = si.PageCount;

        if (si.MetronId != null && (!indiciaSeries || row.MetronId == null)) row.MetronId = si.MetronId;
        if (si.ComicVineId != null && (SourceWins(si.ComicVineIdSource) || row.ComicVineId == null))
            row.ComicVineId = si.ComicVineId;
        if (si.IndiciaId != null && row.IndiciaId == null) row.IndiciaId = si.IndiciaId;
        if (si.GcdId != null && row.GcdId == null) row.GcdId = si.GcdId;
    }

    /// <summary>
    /// Example: 12 issues listed, 9 matched and only Metron fetched gives "Pulled from Metron — 12
    /// issue(s) in series, 9 owned locally, 3 not present."
    /// </summary>
    private static string BuildSummary(SyncResult r)
    {
        if (r.IssuesInList == 0 && !r.IndiciaFetched && !r.MetronFetched && !r.CvFetched)
            return "No provider data found for the assigned ID(s).";

        var fetched = string.Join(" + ", new[]
        {
            r.IndiciaFetched ? "Indicia" : null,
            r.MetronFetched ? "Metron" : null,
            r.CvFetched ? "ComicVine" : null
        }.Where(s => s != null));
        var lead = string.IsNullOrEmpty(fetched) ? "Using cached data" : $"Pulled from {fetched}";
        // Matched rows can exceed the listed count, because several local files may share an issue
        // number and variants are excluded from the list, so the difference is clamped at zero.
        var missing = Math.Max(0, r.IssuesInList - r.LocalIssuesMatched);
        return $"{lead} — {r.IssuesInList} issue(s) in series, " +
               $"{r.LocalIssuesMatched} owned locally, {missing} not present.";
    }

    /// <summary>
    /// Mapping blank text to null lets ??= fall through to the next provider instead of keeping an
    /// empty value.
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s!.Trim();

    /// <summary>
    /// Mutable public fields filled in stages by SyncAsync and read by BuildSummary and callers.
    /// </summary>
    public sealed class SyncResult
    {
        public bool IndiciaFetched;
        public bool MetronFetched;
        public bool CvFetched;
        public int IssuesInList;
        public int LocalIssuesMatched;

        // Best-known series-level metadata gathered from the provider caches.
        public string? SeriesName;
        public string? Publisher;
        public int? StartYear;
        public string? Genres;
        public string? SeriesDescription;

        /// <summary>
        /// Stays empty until BuildSummary runs at the end of a sync.
        /// </summary>
        public string Summary = "";
    }
}
