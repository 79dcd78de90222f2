/*
 * Finds aired TV episodes that the library lacks and lets the user act on them. A quick rescan
 * runs when the window loads and hands series already identified in the database to
 * MissingEpisodesScanner. A full scan first walks each TV library subfolder and matches it to a
 * TMDB or TVDB series, either automatically or through a picker dialog. It stores the match with
 * its episode list and then runs the same scanner. Results are kept in _lastResults and shown
 * grouped by GroupKey, and Download All, per-row searches and the exclude actions all work from
 * that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.Parsers;
using CylaVan.Services.Usenet;

namespace CylaVan.Views;

public partial class MissingEpisodesWindow : Window
{
    private readonly AppSettings                  _settings;
    private readonly TmdbClient                   _tmdb;
    /// <summary>
    /// Optional; TVDB lookups run only when this is set and reports IsConfigured.
    /// </summary>
    private readonly TvdbClient?                  _tvdb;
    private readonly UsenetSearchService?         _usenet;
    /// <summary>
    /// When null, the Download All, Cancel Download and per-row search controls stay hidden and
    /// their handlers return early.
    /// </summary>
    private readonly DownloadSearchService?       _downloadSearch;
    private readonly WantListService?             _wantList;
    private readonly ToastService?                _toast;
    private readonly MissingEpisodesScanner       _scanner = new();
    /// <summary>
    /// Cancels the full scan; a new source is created on each Scan click and Cancel triggers it.
    /// </summary>
    private CancellationTokenSource?              _cts;
    /// <summary>
    /// Kept separate from _cts so cancelling Download All and cancelling a scan never affect each
    /// other.
    /// </summary>
    private CancellationTokenSource?              _downloadCts;
    /// <summary>
    /// Rows currently shown; the exclude handlers edit this list in place and Download All reads
    /// it.
    /// </summary>
    private List<MissingEpisodeItem>              _lastResults = [];
    /// <summary>Series whose suspicious batch was turned down this session (MissingEpisodeBatchGuard).</summary>
    private readonly HashSet<string>              _declinedBatches = new(StringComparer.OrdinalIgnoreCase);

    // Auto-pick threshold for series identification
    private const double AutoPickThreshold = 0.85;
    /// <summary>
    /// Auto-pick needs the best fuzzy score at or above 0.85 and, when there are rivals, at least
    /// 0.10 more than the runner-up.
    /// </summary>
    private const double AutoPickMargin    = 0.10;

    public MissingEpisodesWindow(
        AppSettings             settings,
        TmdbClient              tmdb,
        TvdbClient?             tvdb          = null,
        DownloadSearchService?  downloadSearch = null,
        UsenetSearchService?    usenet        = null,
        WantListService?        wantList      = null,
        ToastService?           toast         = null)
    {
        InitializeComponent();
        _settings       = settings;
        _tmdb           = tmdb;
        _tvdb           = tvdb;
        _downloadSearch = downloadSearch;
        _usenet         = usenet;
        _wantList       = wantList;
        _toast          = toast;

        // A column width of 0 hides the per-row search buttons when no download service was given.
        if (_downloadSearch is not null)
        {
            DownloadAllButton.Visibility     = Visibility.Visible;
            CancelDownloadButton.Visibility  = Visibility.Visible;
            TorrentSearchColumn.Width        = 90;
        }
        else
            TorrentSearchColumn.Width = 0;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Not awaited, so the window shows at once and the list fills when the quick rescan
        // finishes.
        _ = RunQuickScanAsync();
    }

    private void BindResults(List<MissingEpisodeItem> results)
    {
        _lastResults = results;
        // GetDefaultView returns the same cached view for the same list instance, so rebinding
        // _lastResults after an exclusion reuses it; clearing first stops a second GroupKey
        // grouping being stacked on it. The series counts elsewhere read Groups from this same
        // grouped view.
        var view = CollectionViewSource.GetDefaultView(results);
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));
        ResultsList.ItemsSource = view;
        // Left off while a Download All run is going (Cancel Download is on); its finally turns it back on.
        DownloadAllButton.IsEnabled = _downloadSearch is not null && results.Count > 0 && !CancelDownloadButton.IsEnabled;
    }

    // ── Quick Rescan ──────────────────────────────────────────────────────────

    private void QuickRescan_Click(object sender, RoutedEventArgs e)
        => _ = RunQuickScanAsync();

    /// <summary>
    /// Rescans without contacting metadata services: only shows with a TMDB or TVDB id and a folder
    /// are checked against their stored episode rows. It takes no cancellation token, so Cancel
    /// does not stop it; Scan and Quick Rescan stay disabled meanwhile so runs cannot overlap.
    /// </summary>
    private async Task RunQuickScanAsync()
    {
        List<DbTvShow> active;
        using (var db = App.DbFactory.Create())
        {
            // Episodes are eagerly loaded because the context is disposed before the scanner reads
            // them.
            active = db.TvShows
                .Include(s => s.Episodes)
                .Where(s => (s.TmdbId != null || s.TvdbId != null) && s.FolderPath != null)
                .ToList();
        }

        // Returns before any button is disabled, so nothing has to be restored.
        if (active.Count == 0)
        {
            StatusText.Text     = "No identified series in library.";
            SummaryText.Text    = "Run a full scan to identify series.";
            return;
        }

        ScanButton.IsEnabled       = false;
        QuickRescanButton.IsEnabled = false;
        StatusText.Text            = "Quick rescan…";

        // Dispatcher.Invoke keeps the StatusText update on the UI thread whichever thread reports
        // progress.
        var progress = new Progress<string>(msg =>
            Dispatcher.Invoke(() => StatusText.Text = msg));

        try
        {
            var results = await _scanner.ScanAsync(active, progress);
            BindResults(results);

            // Counts the GroupKey groups of the view BindResults just set up; for example 7 rows
            // in 3 groups reads "7 missing episodes across 3 series".
            int seriesCount = CollectionViewSource.GetDefaultView(results).Groups?.Count ?? 0;
            StatusText.Text   = "Quick rescan complete.";
            SummaryText.Text  = results.Count > 0
                ? $"{results.Count} missing episode{(results.Count == 1 ? "" : "s")} across {seriesCount} series."
                : "No missing episodes found.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            ScanButton.IsEnabled        = true;
            QuickRescanButton.IsEnabled  = true;
        }
    }

    // ── Scan ──────────────────────────────────────────────────────────────────

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Neither a TV library nor the older TvRootFolder is set, so there is nothing to identify.
        if (TvRoots().Count == 0)
        {
            ThemedMessageDialog.Show(this,
                "No TV library is set up in Settings (Libraries).",
                "Missing Configuration",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        ScanButton.IsEnabled   = false;
        CancelButton.IsEnabled = true;
        StatusText.Text        = "Identifying series…";
        SummaryText.Text       = "";
        // Clears the previous results while the new scan runs.
        ResultsList.ItemsSource = null;

        List<MissingEpisodeItem> results;
        int seriesCount;
        try
        {
            // Phase 1: full library identification
            await IdentifyAllSeriesAsync(_cts.Token);

            // Identification checks the token only at the start of each folder, so a cancel that
            // arrives during the last folder is caught here before the scanner starts.
            if (_cts.Token.IsCancellationRequested) throw new OperationCanceledException();

            // Phase 2: build scan list from DB
            var progress = new Progress<string>(msg =>
                Dispatcher.Invoke(() => StatusText.Text = msg));

            List<DbTvShow> active;
            using (var db = App.DbFactory.Create())
            {
                // Same filter as the quick rescan, but now also picks up series that phase 1 just
                // wrote.
                active = db.TvShows
                    .Include(s => s.Episodes)
                    .Where(s => (s.TmdbId != null || s.TvdbId != null) && s.FolderPath != null)
                    .ToList();
            }

            results = await _scanner.ScanAsync(active, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            SetIdle("Scan cancelled.");
            return;
        }
        catch (Exception ex)
        {
            SetIdle("Error: " + ex.Message);
            return;
        }

        // Binding happens outside the try, so only identification and scanning failures are
        // reported as errors; SetIdle then keeps "Scan complete." while re-enabling the scan
        // buttons.
        BindResults(results);
        seriesCount = CollectionViewSource.GetDefaultView(results).Groups?.Count ?? 0;
        StatusText.Text = "Scan complete.";
        SummaryText.Text = results.Count > 0
            ? $"{results.Count} missing episode{(results.Count == 1 ? "" : "s")} across {seriesCount} series."
            : "No missing episodes found.";
        SetIdle(StatusText.Text);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // ── Download All ──────────────────────────────────────────────────────────

    private async void DownloadAll_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadSearch is null || _lastResults.Count == 0) return;

        _downloadCts = new CancellationTokenSource();
        // BindResults reads CancelDownloadButton.IsEnabled, so while this run is active a rebind
        // from an exclusion keeps Download All disabled.
        DownloadAllButton.IsEnabled    = false;
        CancelDownloadButton.IsEnabled = true;

        var progress = new Progress<string>(msg =>
            Dispatcher.Invoke(() => StatusText.Text = msg));

        try
        {
            List<DbTvShow> shows;
            // All identified shows, with no folder filter, are loaded with their episodes and
            // handed to MissingEpisodeBatchGuard.Resolve. The callback's Yes/No prompt is built
            // from the batch's MissingCount and AiredCount and returns true only on Yes.
            // _declinedBatches lives as long as the window, so later runs receive the earlier
            // answers.
            using (var db = App.DbFactory.Create())
                shows = db.TvShows.Include(s => s.Episodes).Where(s => s.TmdbId != null || s.TvdbId != null).ToList();
            // Batches that look like misnamed files rather than gaps are searched only when confirmed.
            var toSearch = MissingEpisodeBatchGuard.Resolve(_lastResults, shows, batch => ThemedMessageDialog.Show(this,
                $"{batch.MissingCount} of {batch.AiredCount} aired episodes of '{batch.SeriesTitle}' look missing. That is unusually many; the files may be named differently.\n\nSearch for all of them anyway?",
                "Download All", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes, _declinedBatches);
            // Returns how many episodes were queued and how many were skipped for lack of a
            // suitable result.
            var (queued, skipped) = await _downloadSearch.RunDownloadAllAsync(
                toSearch, progress, _downloadCts.Token);

            SummaryText.Text = $"Download All complete — {queued} queued, {skipped} skipped (no suitable result)";
            StatusText.Text  = "Done.";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Download cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and error alike, swapping the two download buttons
            // back.
            DownloadAllButton.IsEnabled    = true;
            CancelDownloadButton.IsEnabled = false;
        }
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e)
        => _downloadCts?.Cancel();

    // ── Per-row torrent search ────────────────────────────────────────────────

    private void SearchTorrent_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadSearch is null) return;

        // The row's button carries its MissingEpisodeItem in Tag; a click from anything else is
        // ignored.
        var btn  = sender as Button;
        var item = btn?.Tag as MissingEpisodeItem;
        if (item is null) return;

        // The query is the series title followed by the episode Code, and autoSearch starts the
        // search as soon as the window opens.
        string query = $"{item.SeriesTitle} {item.Code}";
        var win = new DownloadSearchWindow(_downloadSearch, _settings, _usenet, query,
            autoSearch: true, wantList: _wantList, toast: _toast)
        {
            Owner = this
        };
        // The search window is not modal; when it closes, focus returns to this window.
        win.Closed += (_, _) =>
        {
            Activate();
        };
        win.Show();
    }

    // ── Right-click context menu ──────────────────────────────────────────────

    private void ResultsList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Select the item under the right-click so context actions apply to it
        var dep = e.OriginalSource as DependencyObject;
        // Walks up the visual parents from the clicked element until it reaches the ListViewItem
        // wrapping a row, then selects that row so the menu actions use it.
        while (dep is not null)
        {
            if (dep is ListViewItem lvi)
            {
                ResultsList.SelectedItem = lvi.Content;
                return;
            }
            dep = VisualTreeHelper.GetParent(dep);
        }

        // Only show the menu if we're over a result row
        e.Handled = true;
    }

    private void OpenSeriesFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not MissingEpisodeItem item) return;
        DbTvShow? show;
        // Finds the show by its title, taking the first row whose Title equals the item's
        // SeriesTitle.
        using (var db = App.DbFactory.Create())
            show = db.TvShows.FirstOrDefault(s => s.Title == item.SeriesTitle);
        var path = show?.FolderPath;
        // An empty path or a folder that no longer exists is reported in the status bar instead of
        // starting Explorer.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            StatusText.Text = "Folder not found for: " + item.SeriesTitle;
            return;
        }
        // The path is quoted so folders with spaces reach Explorer as one argument.
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
    }

    private async void ExcludeEpisode_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not MissingEpisodeItem item) return;
        // Records the exclusion, then removes just this row locally instead of rescanning.
        await TvLibraryOperations.SetEpisodeExclusionAsync(_wantList, item.SeriesTitle, item.Season, item.Episode, true);
        _lastResults.Remove(item);
        // Rebinding the same list reuses its cached view, and the summary is recomputed from the
        // remaining rows.
        BindResults(_lastResults);
        int seriesCount = CollectionViewSource.GetDefaultView(_lastResults).Groups?.Count ?? 0;
        SummaryText.Text = _lastResults.Count > 0
            ? $"{_lastResults.Count} missing episode{(_lastResults.Count == 1 ? "" : "s")} across {seriesCount} series."
            : "No missing episodes found.";
    }

    private async void ExcludeAllInSeason_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not MissingEpisodeItem item) return;
        // Passes null for the episode number, then removes every local row with the same series
        // title and season.
        await TvLibraryOperations.SetEpisodeExclusionAsync(_wantList, item.SeriesTitle, item.Season, null, true);
        // ToList takes a snapshot first, because removing from _lastResults while enumerating it
        // would throw.
        foreach (var r in _lastResults.Where(r => r.SeriesTitle == item.SeriesTitle && r.Season == item.Season).ToList())
            _lastResults.Remove(r);
        BindResults(_lastResults);
        int seriesCount = CollectionViewSource.GetDefaultView(_lastResults).Groups?.Count ?? 0;
        SummaryText.Text = _lastResults.Count > 0
            ? $"{_lastResults.Count} missing episode{(_lastResults.Count == 1 ? "" : "s")} across {seriesCount} series."
            : "No missing episodes found.";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void SetIdle(string status)
    {
        // Restores the scan controls only; the download buttons are managed by Download All
        // itself.
        StatusText.Text        = status;
        ScanButton.IsEnabled   = true;
        CancelButton.IsEnabled = false;
        QuickRescanButton.IsEnabled = true;
    }

    // ── Library identification ────────────────────────────────────────────────

    /// <summary>The TV libraries' folders; the older single TvRootFolder when no TV library is set.</summary>
    private List<string> TvRoots()
    {
        // When no library has the TV kind, a non-blank TvRootFolder becomes the single root.
        var roots = LibraryFolders.For(_settings.Libraries, "TV").Select(l => l.Path).ToList();
        if (roots.Count == 0 && !string.IsNullOrWhiteSpace(_settings.TvRootFolder)) roots.Add(_settings.TvRootFolder);
        return roots;
    }

    /// <summary>Scans the TV library folders and identifies each series via TVDB/TMDB, writing results to DB.</summary>
    private async Task IdentifyAllSeriesAsync(CancellationToken ct)
    {
        // Only the immediate subfolders of roots that exist on disk are treated as series folders;
        // missing roots are skipped.
        var folders = TvRoots().Where(Directory.Exists).SelectMany(Directory.EnumerateDirectories).ToList();
        for (int i = 0; i < folders.Count; i++)
        {
            // Cancellation is checked once per folder; the searches below get no token.
            ct.ThrowIfCancellationRequested();
            var dir        = folders[i];
            var folderName = Path.GetFileName(dir);

            // Skip if DB already has this folder identified (TvdbId or TmdbId set)
            using (var db = App.DbFactory.Create())
            {
                var existing = db.TvShows.FirstOrDefault(s => s.FolderPath == dir);
                // A folder already linked to either id only has its episode list refreshed and
                // skips lookup and the status update.
                if (existing != null && (existing.TmdbId != null || existing.TvdbId != null))
                {
                    await TvLibraryOperations.AddEpisodeListAsync(_settings, _tmdb, _tvdb, existing.Id, ct);
                    continue;
                }
            }

            Dispatcher.Invoke(() => StatusText.Text = $"({i + 1}/{folders.Count}) Identifying: {folderName}…");

            // Splits the folder name into a title and an optional year; folders with no usable
            // title are skipped.
            LibraryCacheService.ParseFolderName(folderName, out string? title, out int? year);
            if (string.IsNullOrWhiteSpace(title)) continue;
            // Moves a trailing article back to the front before searching.
            title = RestorePrefixFromEnd(title);

            // TVDB goes first only when it is configured and the settings prefer it. Otherwise
            // TMDB is tried first, with TVDB as a fallback only if it is configured; each fallback
            // runs only when the first provider returns null.
            bool preferTvdb = _tvdb?.IsConfigured == true && _settings.PreferredTvProvider == MetadataProvider.TVDB;
            TvLibraryEntry? entry = null;
            if (preferTvdb)
            {
                entry = await TryIdentifyViaTvdbAsync(dir, folderName, title, year);
                entry ??= await TryIdentifyViaTmdbAsync(dir, folderName, title, year);
            }
            else
            {
                entry = await TryIdentifyViaTmdbAsync(dir, folderName, title, year);
                entry ??= _tvdb?.IsConfigured == true ? await TryIdentifyViaTvdbAsync(dir, folderName, title, year) : null;
            }

            if (entry != null)
            {
                using var db = App.DbFactory.Create();
                // Rows that reach this point never have an id, because identified rows continued
                // earlier. Writing both id fields from the entry, one of which stays null,
                // therefore loses nothing.
                var existing = db.TvShows.FirstOrDefault(s => s.FolderPath == dir);
                if (existing == null)
                    db.TvShows.Add(existing = new DbTvShow { Title = entry.Title ?? "", TmdbId = entry.TmdbId, TvdbId = entry.TvdbId, FolderPath = dir, LastUpdated = DateTime.UtcNow });
                else
                {
                    existing.Title       = entry.Title ?? "";
                    existing.TmdbId      = entry.TmdbId;
                    existing.TvdbId      = entry.TvdbId;
                    existing.LastUpdated = DateTime.UtcNow;
                }
                // Saving first gives a newly added row its key before existing.Id is passed on.
                db.SaveChanges();
                // Without episode rows the scanner skips the show, so it would report nothing.
                await TvLibraryOperations.AddEpisodeListAsync(_settings, _tmdb, _tvdb, existing.Id, ct);
            }
        }
    }

    /// <summary>Try to identify via TMDB.</summary>
    private async Task<TvLibraryEntry?> TryIdentifyViaTmdbAsync(string dir, string folderName, string title, int? year)
    {
        TmdbSeriesSearchResult? tmdbResult = null;

        // With a year, a "title year" query is tried first, and an empty result is turned into
        // null so the plain-title search below runs.
        if (year.HasValue)
        {
            tmdbResult = await _tmdb.SearchSeriesAsync($"{title} {year.Value}");
            if (tmdbResult?.Results == null || tmdbResult.Results.Count == 0)
                tmdbResult = null;
        }
        // Runs the title-only search when there is no year or the year search found nothing.
        tmdbResult ??= await _tmdb.SearchSeriesAsync(title);

        if (tmdbResult?.Results == null || tmdbResult.Results.Count == 0) return null;

        string providerLabel = "TMDB";
        // Passes search lambdas so the picker dialog can search again by title or fetch a series
        // by id, with details mapped into TmdbSeriesResult.
        var selected = AutoPickOrPrompt(folderName, title, year, tmdbResult.Results,
            r => r.Name, r => r.FirstAirDate, r => r.Overview,
            providerLabel, async (q, y) => (await _tmdb.SearchSeriesAsync(q, y))?.Results ?? [],
            async id => { var d = await _tmdb.GetSeriesDetailsAsync(id); return d == null ? null : new TmdbSeriesResult { Id = d.Id, Name = d.Name, FirstAirDate = d.FirstAirDate, Overview = d.Overview }; });
        if (selected is null) return null;

        int? selYear = ParseYear(selected.FirstAirDate);
        return new TvLibraryEntry { FolderPath = dir, FolderName = folderName, TmdbId = selected.Id, Title = selected.Name, Year = selYear };
    }

    /// <summary>Try to identify via TVDB.</summary>
    private async Task<TvLibraryEntry?> TryIdentifyViaTvdbAsync(string dir, string folderName, string title, int? year)
    {
        // The TVDB search takes only a query string, so the year is folded into the text.
        var tvdbResults = year.HasValue ? await _tvdb!.SearchSeriesAsync($"{title} {year.Value}") : [];
        if (tvdbResults.Count == 0)
            tvdbResults = await _tvdb!.SearchSeriesAsync(title);

        if (tvdbResults.Count == 0) return null;

        // Convert TVDB results to unified TmdbSeriesResult for compatibility with AutoPickOrPrompt
        var asResults = tvdbResults
            .Where(r => r.NumericId.HasValue)
            .Select(r => new TmdbSeriesResult
            {
                Id          = r.NumericId!.Value,
                Name        = r.Name,
                FirstAirDate = r.FirstAirTime,
                Overview    = r.Overview
            })
            .ToList();

        if (asResults.Count == 0) return null;

        var selected = AutoPickOrPrompt(folderName, title, year, asResults,
            r => r.Name, r => r.FirstAirDate, r => r.Overview,
            "TVDB", async (q, _) => (await _tvdb!.SearchSeriesAsync(q))
                .Where(x => x.NumericId.HasValue).Select(x => new TmdbSeriesResult
                    { Id = x.NumericId!.Value, Name = x.Name, FirstAirDate = x.FirstAirTime, Overview = x.Overview }).ToList(),
            async id => { var d = await _tvdb!.GetSeriesDetailsAsync(id); return d == null ? null : new TmdbSeriesResult { Id = d.Id, Name = d.Name, FirstAirDate = d.FirstAired, Overview = d.Overview }; });
        if (selected is null) return null;

        int? selYear = ParseYear(selected.FirstAirDate);
        return new TvLibraryEntry { FolderPath = dir, FolderName = folderName, TvdbId = selected.Id, Title = selected.Name, Year = selYear };
    }

    /// <summary>Auto-pick or prompt user to select a series from search results.</summary>
    private TmdbSeriesResult? AutoPickOrPrompt(
        string folderName, string query, int? year, List<TmdbSeriesResult> candidates,
        Func<TmdbSeriesResult, string?> getName, Func<TmdbSeriesResult, string?> getDate, Func<TmdbSeriesResult, string?> getOverview,
        string providerLabel,
        Func<string, int?, Task<List<TmdbSeriesResult>>> searchByTitle,
        Func<int, Task<TmdbSeriesResult?>> searchById)
    {
        // An exact match needs the name equal to the query, ignoring case and surrounding spaces,
        // and the parsed first-air year equal to the folder year. Only a single such hit is
        // accepted; two identical hits fall through to fuzzy scoring.
        if (year.HasValue)
        {
            var exact = candidates.Where(r =>
                string.Equals(getName(r)?.Trim(), query.Trim(), StringComparison.OrdinalIgnoreCase) &&
                ParseYear(getDate(r)) == year.Value).ToList();
            if (exact.Count == 1)
            {
                Dispatcher.Invoke(() => StatusText.Text = "Exact match (" + providerLabel + "): " + getName(exact[0]));
                return exact[0];
            }
        }

        // Both sides are lowercased so the Jaro-Winkler score ignores case.
        var q      = query.ToLowerInvariant();
        var scored = candidates
            .Select(r => (result: r, score: ParserUtilities.JaroWinkler(q, (getName(r) ?? "").ToLowerInvariant())))
            .OrderByDescending(x => x.score).ToList();

        // Both callers return before calling here when the candidate list is empty, so scored[0]
        // exists. For example, scores of 0.92 and 0.86 differ by only 0.06 and lead to the dialog.
        // Scores of 0.95 and 0.80 pass if IsCacheTitleMatch also agrees, and a single candidate
        // needs only the threshold and that check.
        bool autoPick = scored[0].score >= AutoPickThreshold
            && ParserUtilities.IsCacheTitleMatch(q, getName(scored[0].result) ?? "", AutoPickThreshold)
            && (scored.Count == 1 || (scored[0].score - scored[1].score) >= AutoPickMargin);

        if (autoPick)
        {
            Dispatcher.Invoke(() => StatusText.Text = "Auto-identified (" + providerLabel + "): " + getName(scored[0].result));
            return scored[0].result;
        }

        // The picker is shown modally through the dispatcher; cancelling it returns null, which
        // leaves the folder unidentified.
        return Dispatcher.Invoke(() =>
        {
            var dlg = new SeriesPickerDialog(folderName, candidates, providerLabel, searchByTitle, searchById) { Owner = this };
            if (dlg.ShowDialog() != true) return null;
            return dlg.SelectedResult;
        });
    }

    /// <summary>Restores trailing-comma word to beginning of a title.</summary>
    private static string RestorePrefixFromEnd(string title)
    {
        // Case-insensitive match on a trailing article after a comma, e.g. "Office, The" becomes
        // "The Office"; the greedy first group keeps any earlier commas.
        var m = System.Text.RegularExpressions.Regex.Match(
            title, @"^(.*),\s*(The|A|An)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? $"{m.Groups[2].Value} {m.Groups[1].Value}" : title;
    }

    private static int? ParseYear(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr)) return null;
        // Uses the current culture's date parsing; "2008-01-20" gives 2008, while blank or
        // unparseable text gives null.
        return DateTime.TryParse(dateStr, out DateTime dt) ? dt.Year : null;
    }
}
