/*
 * Shows the TV library as a three-level drill-down: series cards, then season cards for one
 * series, then an episode list with a detail pane and an inline editor. Moving between levels
 * slides the panels sideways. A TvLibraryViewModel, created on the first Loaded, holds the
 * filtered series, the selected series, season and episode, and the current level. Event handlers
 * change that state and then rebuild the matching cards and lists in code. Long-running work goes
 * through TvLibraryOperations, and three menu builders, wired to actions on this control, supply
 * the right-click menus. Each card's PropertyChanged subscription is recorded so the next rebuild
 * can detach it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Transcode;
using CylaVan.Services.Usenet;
using CylaVan.Services.ContextMenus;
using CylaVan.Services.Data;
using CylaVan.ViewModels.Tv;
using CylaVan.Models.Transcode;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CylaVan.Views;

public partial class TvLibraryControl : UserControl
{
    // ── Services ─────────────────────────────────────────────────────────
    private readonly AppSettings            _settings;
    /// <summary>
    /// Records which library folders can be reached. Cards and menus ask IsOffline for a series
    /// folder, and the empty-state resolver uses Exists. RefreshReachabilityAsync refreshes it and
    /// compares OfflineKey before and after the refresh to decide whether the cards need redrawing.
    /// </summary>
    private readonly LibraryReachabilityCache _reach = new();
    private readonly TmdbClient             _tmdb;
    private readonly TvdbClient             _tvdb;
    private readonly MediaParser            _parser;
    private readonly ArtCacheService        _artCache;
    private readonly TranscodeQueueManager  _encodeQueue;
    private readonly Action<string>         _log;
    /// <summary>
    /// Performs the metadata, file, art and queue work behind every menu and button. It is built
    /// from the same services passed to this control, and it is disposed on every Unloaded.
    /// </summary>
    private readonly TvLibraryOperations    _ops;
    private readonly WantListService        _wantList;
    /// <summary>
    /// Stays unassigned until the first Window_Loaded creates it. Handlers that can run earlier,
    /// such as ReloadSeriesAsync and the filter and search handlers, return at once while it is
    /// null.
    /// </summary>
    private TvLibraryViewModel              _vm = null!;
    private TvSeriesMenuBuilder _seriesMenuBuilder = null!;
    private TvSeasonMenuBuilder _seasonMenuBuilder = null!;
    /// <summary>
    /// Created on the first keystroke in the search box and reused afterwards. It delays rebuilding
    /// the series cards until typing pauses.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _searchDebounce;
    private TvEpisodeMenuBuilder _episodeMenuBuilder = null!;
    private LibraryDeleteHelper _deleteHelper = null!;
    /// <summary>
    /// True while a series load is running. UpdateEmptyStates passes it to the empty-state
    /// resolver, and RefreshReachabilityAsync skips its own card rebuild while it is set, because
    /// the load rebuilds the cards when it ends.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Each pair is a series view model and the handler one card attached to it. The handler
    /// captures that card's image and glow border. PopulateSeriesCards detaches every pair before
    /// rebuilding, so view models that outlive a rebuild stop updating cards that are no longer
    /// shown.
    /// </summary>
    private readonly List<(System.ComponentModel.INotifyPropertyChanged Source, System.ComponentModel.PropertyChangedEventHandler Handler)> _seriesCardSubs = new();
    /// <summary>
    /// The same bookkeeping as the series list, for season cards; PopulateSeasonCards detaches and
    /// clears it before each rebuild.
    /// </summary>
    private readonly List<(System.ComponentModel.INotifyPropertyChanged Source, System.ComponentModel.PropertyChangedEventHandler Handler)> _seasonCardSubs   = new();

    // Sidebar
    private bool _sidebarOpen;
    /// <summary>
    /// Target width of the filter sidebar column when open; closing animates it to zero.
    /// </summary>
    private const double SidebarWidth = 220;

    // Slide animation guard
    private bool _isSlidingLocked;
    /// <summary>
    /// Used both for the panel slide and for the fade-in of cover images once a bitmap arrives.
    /// </summary>
    private const double SlideDurationMs = 200;

    // Batch operation cancellation
    private CancellationTokenSource? _batchCts;

    // Inline editor fields
    private TextBox? _editTitle, _editAirDate, _editOverview, _editRating;

    /// <summary>
    /// The services after log are optional. Only TvLibraryOperations and the fields read by dialogs
    /// and actions receive them.
    /// </summary>
    public TvLibraryControl(AppSettings                  settings,
                            TmdbClient             tmdb,
                            TvdbClient             tvdb,
                            MediaParser            parser,
                            ArtCacheService        artCache,
                            NamingConventionService namingConvention,
                            PathBuilderService      pathBuilder,
                            Action<string>          log,
                            RenameHistoryService?  renameHistory     = null,
                            DownloadSearchService? downloadSearch    = null,
                            UsenetSearchService?   usenet            = null,
                            WantListService?       wantList          = null,
                            TranscodeQueueManager? encodeQueue       = null,
                            WmcMetadataWriter?     wmcWriter         = null,
                            NfoWriterService?      nfoWriter         = null,
                            CopyOperationsTracker? copyTracker       = null,
                            ToastService? toast = null) {
        // Must run before anything else, because the next lines use named XAML elements such as
        // SeriesEmptyState.
        InitializeComponent();
        _settings  = settings;
        SeriesEmptyState.ActionClicked += EmptyState_ActionClicked;
        _tmdb      = tmdb;
        _tvdb      = tvdb;
        _parser    = parser;
        _artCache  = artCache;
        _encodeQueue = encodeQueue!;
        _log       = log;
        _wantList  = wantList!;

        // Every service, including the optional ones, is handed on as received; this control calls
        // into the operations object rather than into most services directly.
        _ops = new TvLibraryOperations(settings, tmdb, tvdb, parser, artCache,
                                       namingConvention, pathBuilder,
                                       log, renameHistory, downloadSearch, usenet, wantList,
                                       encodeQueue, wmcWriter, nfoWriter, copyTracker, toast);

        // Shows the delete confirmation and runs the removal callback that each delete handler
        // passes to it.
        _deleteHelper = new LibraryDeleteHelper(log);

        // The builders must exist before the next line assigns a delegate on the series builder.
        InitTvMenuBuilders();
        // The delegate is evaluated each time a series menu is built, so it reflects the latest
        // reachability refresh rather than the state at construction.
        _seriesMenuBuilder.IsOffline = s => _reach.IsOffline(s.FolderPath);

        // First start of the backfill timer; Window_Loaded restarts it after each Unloaded has
        // disposed the operations object.
        _ops.StartAutoBackfillTimer();
        // _ops is disposed on every Unloaded (a tab switch), which stops the auto-backfill timer
        // started above; Window_Loaded starts it again.
        Unloaded += (_, _) => _ops.Dispose();

        // The event is static, so the subscription would keep this control alive; it is removed on
        // Unloaded and added again in Window_Loaded.
        Services.LibraryReportIssueIndex.Changed += OnQualityIndexChanged;
        Unloaded += (_, _) => Services.LibraryReportIssueIndex.Changed -= OnQualityIndexChanged;
    }

    /// <summary>
    /// BeginInvoke queues the glow refresh on this control's dispatcher whichever thread raised the
    /// event. The null-conditional covers an event that arrives before Loaded has created the view
    /// model.
    /// </summary>
    private void OnQualityIndexChanged() {
            Dispatcher.BeginInvoke(() => _vm?.RefreshQualityGlow());
        }

    // ══════════════════════════════════════════════════════════════════════
    // Context-menu builders
    // ══════════════════════════════════════════════════════════════════════

    private void InitTvMenuBuilders() {
        // Each series action receives the card view model, and its SourceEntry is the library
        // entry that the operations act on.
        _seriesMenuBuilder = new TvSeriesMenuBuilder(new TvSeriesMenuBuilder.Actions(
            FetchMetadata:    async s => {
                // A false result means the fetch produced nothing to apply, so no reload happens.
                // After a reload the season cards are redrawn only when the fetched series is the
                // one currently open.
                if (!await _ops.FetchSeriesMetadataAsync(s.SourceEntry, Window.GetWindow(this))) return;
                await ReloadSeriesAsync();
                if (_vm.SelectedSeries?.SourceEntry == s.SourceEntry) { _vm.RefreshSeasons(); PopulateSeasonCards(); }
            },
            EditMetadata:     s => OpenFullEditor(s.SourceEntry),
            Reorganize:       async s => await ReorganizeWithPreviewAsync(s.SourceEntry),
            DownloadArt:      async s => {
                // A null result means no poster was found; the user is told and the card keeps its
                // current art.
                var path = await _ops.DownloadPosterAsync(s.SourceEntry);
                if (path == null) { Info("No poster art found."); return; }
                // Clearing the path first makes the following assignment differ from the previous
                // value even when the downloaded file has the same path as before.
                s.SourceEntry.PosterPath = null;
                s.SourceEntry.PosterPath = path;
                // The cover load is started without waiting; the card's PropertyChanged handler
                // shows the bitmap when CoverImage is set.
                _ = LoadSeriesCoverAsync(s);
            },
            AssignArt:        s => {
                // A false result ends the action. On success the poster is looked up at the series
                // folder's standard poster file name and is not read back from the assignment
                // call.
                if (!_ops.AssignLocalArt(s.SourceEntry.FolderPath)) return;
                var path = Services.ArtFileNames.VideoPosterPath(s.SourceEntry.FolderPath);
                s.SourceEntry.PosterPath = null;
                s.SourceEntry.PosterPath = path;
                _ = LoadSeriesCoverAsync(s);
            },
            ExportWmc:        async s => await _ops.ExportWmcAsync(s.SourceEntry, Window.GetWindow(this)),
            ExportNfo:        async s => await _ops.ExportNfoAsync(s.SourceEntry, Window.GetWindow(this)),
            ExportPlexMatch:  async s => await _ops.ExportPlexMatchAsync(s.SourceEntry, Window.GetWindow(this)),
            NormalizeAudio:   s => _ops.NormalizeAllAudio(s.SourceEntry, Window.GetWindow(this)),
            TranscodeSeries:  s => _ops.TranscodeSeries(s.SourceEntry, Window.GetWindow(this)),
            DownloadMissing:  async s => { await _ops.DownloadMissingAsync(s.SourceEntry, Window.GetWindow(this), new Progress<string>(m => ShowStatus(m, true, false))); HideStatusDelayed(); },
            DownloadPack:     s => _ops.DownloadSeasonPack(s.SourceEntry, Window.GetWindow(this)),
            FlushMetadata:    async s => { await _ops.FlushMetadataAsync(s.SourceEntry, Window.GetWindow(this)); await ReloadSeriesAsync(); },
            ToggleLock:       async s => { await _ops.ToggleLockAsync(s.SourceEntry); PopulateSeriesCards(); },
            ToggleManage:     async s => { await _ops.ToggleManagedManuallyAsync(s.SourceEntry); PopulateSeriesCards(); },
            ImportMetadata: async s => await ImportSeriesMetadataAsync(s.SourceEntry), Remove:          DeleteSeriesAsync
        ));

        // Season cards exist only for the open series, so every season action reads the entry from
        // _vm.SelectedSeries and does nothing while no series is selected.
        _seasonMenuBuilder = new TvSeasonMenuBuilder(new TvSeasonMenuBuilder.Actions(
            DownloadArt:     async s => {
                if (_vm.SelectedSeries == null) return;
                var entry = _vm.SelectedSeries.SourceEntry;
                // Both the TMDB and the TVDB ids of the series are passed, together with the
                // series folder.
                var path = await _artCache.DownloadSeasonPosterAsync(entry.TmdbId, s.Season, entry.FolderPath, entry.TvdbId);
                if (path == null) { Info("No season poster found."); return; }
                s.Source.PosterPath = path;
                await LoadSeasonCoverAsync(s);
            },
            AssignArt:       s => {
                // The chosen image is copied into the season folder as poster.jpg, overwriting any
                // existing file, and the season folder is created first if it is missing.
                // Cancelling the dialog, or a season with no folder path, ends the action before
                // any file work.
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Assign " + s.SeasonLabel + " poster", Filter = "Images|*.jpg;*.jpeg;*.png|All|*.*" };
                if (!dlg.ShowDialog().GetValueOrDefault() || string.IsNullOrEmpty(s.SeasonFolderPath)) return;
                Directory.CreateDirectory(s.SeasonFolderPath);
                var dest = Path.Combine(s.SeasonFolderPath, "poster.jpg");
                File.Copy(dlg.FileName, dest, true);
                s.Source.PosterPath = dest;
                _ = LoadSeasonCoverAsync(s);
            },
            ReorganizeFiles: async s => { if (_vm.SelectedSeries != null) await ReorganizeWithPreviewAsync(_vm.SelectedSeries.SourceEntry, s.Season); },
            ExportNfo:       async s => { if (_vm.SelectedSeries != null) await _ops.ExportNfoAsync(_vm.SelectedSeries.SourceEntry, Window.GetWindow(this), s.Season); },
            NormalizeSeasonAudio: s => {
                // Returns when there is no encode queue, no season folder path, or the folder is
                // missing.
                if (_encodeQueue == null || string.IsNullOrEmpty(s.SeasonFolderPath) || !Directory.Exists(s.SeasonFolderPath)) return;
                // Only files directly in the season folder are listed; subfolders are not
                // searched. Extensions are compared case-insensitively, so ".MKV" matches ".mkv".
                var files = Directory.EnumerateFiles(s.SeasonFolderPath)
                    .Where(f => Models.AppSettings.VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (files.Count == 0) { Info("No video files found in this season folder."); return; }
                var confirm = ThemedMessageDialog.Show(Window.GetWindow(this),
                $"Queue audio normalization for {files.Count} file(s) in {s.SeasonLabel}?",
                "Normalize Season Audio", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
                // Each file becomes its own manual NormalizeAudio job, and every queued file is
                // written to the log by name.
                foreach (var f in files) { _encodeQueue.EnqueueManual(new Models.Transcode.TranscodeJob { SourcePath = f, Type = Models.Transcode.TranscodeJobType.NormalizeAudio }); _log($"[NormalizeAudio] Queued for normalization: {Path.GetFileName(f)}"); }
                var r2 = ThemedMessageDialog.Show(Window.GetWindow(this), $"{files.Count} file(s) added to the Encode Queue for audio normalisation.\n\nOpen Encode Queue now?", "Queued for Normalisation", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (r2 == MessageBoxResult.Yes) EncodeQueueWindow.ShowShared(_encodeQueue, _settings);
            },
            TranscodeSeason: s => _ops.TranscodeSeason(s.SeasonFolderPath, s.SeasonLabel, Window.GetWindow(this)),
            DownloadMissingSeason: async s => { if (_vm.SelectedSeries != null) { await _ops.DownloadMissingAsync(_vm.SelectedSeries.SourceEntry, Window.GetWindow(this), new Progress<string>(m => ShowStatus(m, true, false)), s.Season); HideStatusDelayed(); } },
            DownloadSeasonPack: s => { if (_vm.SelectedSeries != null) _ops.DownloadSeasonPack(_vm.SelectedSeries.SourceEntry, Window.GetWindow(this), s.Season); },
            RenameSeason:    s => {
                if (_vm.SelectedSeries == null) return;
                // The result holds counts of renamed, skipped and failed files. Zero counts for
                // skipped and failed are left out of the message, so 8 renamed with 1 skipped
                // reads "Season 02: 8 renamed, 1 skipped.".
                var (r2, sk, er) = _ops.RenameSeasonFiles(_vm.SelectedSeries.SourceEntry, s.Season, _parser);
                    var msg = $"{s.SeasonLabel}: {r2} renamed"; if (sk > 0) msg += $", {sk} skipped"; if (er > 0) msg += $", {er} error(s)";
                    ThemedMessageDialog.Show(Window.GetWindow(this), msg + ".");
            },
            SetSeasonExcluded: (s, excluded) => {
                // The season action passes null where the episode action passes an episode number.
                // The call's task is started without being awaited.
                if (_vm.SelectedSeries != null)
                    TvLibraryOperations.SetEpisodeExclusionAsync(_wantList, _vm.SelectedSeries.SourceEntry.Title ?? "", s.Season, null, excluded);
            },
            DeleteSeason:    DeleteSeasonAsync
        ));

        // Several actions first set SelectedEpisode and then call the detail-pane click handlers
        // with null sender and arguments. Those handlers read only the view model and never touch
        // their parameters. The final constructor argument gives the builder the open series'
        // folder.
        _episodeMenuBuilder = new TvEpisodeMenuBuilder(new TvEpisodeMenuBuilder.Actions(
            EditEpisode:    ep => { _vm.SelectedEpisode = ep; EditEpisode_Click(null!, null!); },
            FetchAndCompare: async ep => { _vm.SelectedEpisode = ep; FetchEpisode_Click(null!, null!); await Task.CompletedTask; },
            FetchMetadata:  async ep => { _vm.SelectedEpisode = ep; AutoFetchEpisode_Click(null!, null!); await Task.CompletedTask; },
            ReorganizeFiles: async ep => { if (_vm.SelectedSeries != null) await ReorganizeWithPreviewAsync(_vm.SelectedSeries.SourceEntry, ep.Season, ep.Episode); },
            OpenFile:       ep => { var fp = ep.Source.FilePath; if (!string.IsNullOrEmpty(fp) && File.Exists(fp)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fp) { UseShellExecute = true }); },
            NormalizeAudio: ep => { _vm.SelectedEpisode = ep; EpisodeNormalizeAudio_Click(null!, null!); },
            TranscodeEpisode: ep => _ops.TranscodeEpisodeAsync(ep.Source.FilePath, Window.GetWindow(this)),
            AssessAndRepair: async ep => { ep.QualitySeverity = await _ops.AssessAndRepairAsync(ep.Source.FilePath, Window.GetWindow(this)); },
            EditTracks:     ep => _ops.EditEpisodeTracksAsync(ep.Source.FilePath, Window.GetWindow(this)),
            ConvertToMkv:   ConvertEpisodeToMkvAsync,
            SetExcluded:    (ep, excluded) => {
                if (_vm.SelectedSeries != null)
                    TvLibraryOperations.SetEpisodeExclusionAsync(_wantList, _vm.SelectedSeries.SourceEntry.Title ?? "", ep.Season, ep.Episode, excluded);
            },
            Delete:         DeleteEpisodeAsync,
            BatchEdit:      selection => BatchEditEpisodesAsync(selection)
        ), () => _vm.SelectedSeries?.FolderPath);
    }

    // ── Delete handlers ──────────────────────────────────────────────────

    private async Task<bool> DeleteSeasonAsync(TvSeasonCardViewModel season) {
        // Season deletion needs the open series, because episodes and the removal are looked up
        // through its entry.
        if (_vm.SelectedSeries == null) return false;
        var entry = _vm.SelectedSeries.SourceEntry;
        // One preview row per episode in the season, shown as code and title above the file path.
        var items = _ops.GetEpisodes(entry, season.Season)
                        .Select(ep => new PreviewRow
                        {
                            DisplayName  = ep.EpisodeCode + " — " + ep.Title,
                            PathOrDetail = ep.FilePath
                        })
                        .ToList();
        // A season with no episode rows still gets one preview row naming the season, so the
        // confirmation never lists nothing.
        if (items.Count == 0)
            items.Add(new PreviewRow { DisplayName = season.SeasonLabel, PathOrDetail = season.SeasonFolderPath });
        // The whole season folder is passed for trashing; a season without a folder path passes an
        // empty list.
        var filesToTrash = string.IsNullOrEmpty(season.SeasonFolderPath)
            ? Array.Empty<string>()
            : new[] { season.SeasonFolderPath };
        var ok = await _deleteHelper.ConfirmAndDeleteAsync(
            "Delete " + season.SeasonLabel + " — " + (entry.Title ?? entry.FolderName),
            items,
            async () => {
                // The show row is matched by folder path. That season's episode rows and its
                // season row are removed.
                await _ops.RemoveSeasonAsync(entry, season.Season);
            },
            filesToTrash, Window.GetWindow(this));
            // Navigating to the same series again and repopulating redraws the season cards
            // without the removed season.
            if (ok) { _vm.NavigateToSeries(_vm.SelectedSeries!); PopulateSeasonCards(); }
        return ok;
    }

    /// <summary>
    /// Applies one rating to several selected episodes at once. Selections of fewer than two
    /// episodes return at once, because single episodes go through the inline editor.
    /// </summary>
    private async Task BatchEditEpisodesAsync(IReadOnlyList<TvEpisodeRowViewModel> selection) {
        var episodes = selection.ToList();
        if (episodes.Count < 2) return;

        var fields = new List<BatchFieldDefinition>();
        // Ratings are formatted to one decimal place before the distinct count. For 7.5, 7.5 and
        // 8.0 there are two distinct values, so the field shows "(multiple values)". Unrated
        // episodes contribute an empty string, so rated and unrated episodes mixed together also
        // count as multiple values.
        var ratings = episodes.Select(e => e.Source.Rating?.ToString("0.0") ?? "").Distinct().ToList();
        fields.Add(new BatchFieldDefinition { FieldKey = "Rating", Label = "Rating", CurrentDisplay = ratings.Count == 1 ? ratings[0] : "(multiple values)" });

        var dlg = new BatchEditDialog($"Edit {episodes.Count} Episodes", fields) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        // Each preview row lists the field changes as "key → value"; the same text appears on
        // every row, because one value goes to all the episodes.
        var preview = episodes.Select(e => new PreviewRow {
            DisplayName = e.Source.EpisodeCode + " — " + e.Source.Title,
            PathOrDetail = string.Join(", ", dlg.ChangedFields.Select(f => f.FieldKey + " → " + f.NewValue))
        }).ToList();

        var confirmDlg = new CascadingActionConfirmDialog(
            $"Apply to {episodes.Count} Episodes", preview, false,
            $"Apply to {episodes.Count} Items") { Owner = Window.GetWindow(this) };
        if (confirmDlg.ShowDialog() != true) return;

        // Apply rating changes
        foreach (var ep in episodes)
            foreach (var f in dlg.ChangedFields)
            {
                var fieldKey = f.FieldKey;
                var val = f.NewValue;
                // Only the Rating key is handled, and text that does not parse as a number skips
                // the save for that episode. Saves run one after another, in selection order.
                if (fieldKey == "Rating" && double.TryParse(val, out var parsed))
                    await _ops.SaveEpisodeAsync(ep.Source.DbId, null, null, null, parsed);
            }

        // Refresh
        _log($"[LibraryUI] Batch-edited {episodes.Count} TV episodes");
        // Re-navigating to the current season reloads its episodes, and the list is rebound to the
        // new collection.
        if (_vm.SelectedSeason != null)
        {
            _vm.NavigateToSeason(_vm.SelectedSeason);
            EpisodeListView.ItemsSource = _vm.Episodes;
        }
    }

    /// <summary>
    /// The menu is built on every opening from the focused selected row plus the whole selection,
    /// which enables batch edit. With nothing selected the event is marked handled, so no menu
    /// opens.
    /// </summary>
    private void EpisodeListView_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
        if (EpisodeListView.SelectedItem is TvEpisodeRowViewModel ep)
        {
            var selected = EpisodeListView.SelectedItems.Cast<TvEpisodeRowViewModel>().ToList();
            EpisodeListView.ContextMenu = _episodeMenuBuilder.Build(ep, selected);
        }
        else
            e.Handled = true;
    }

    /// <summary>
    /// Only the series folder is listed and passed for trashing. The offline flag is passed both to
    /// the removal and to the helper, so an unreachable folder is handled differently from a
    /// reachable one.
    /// </summary>
    private async Task<bool> DeleteSeriesAsync(TvSeriesCardViewModel series) {
        var entry = series.SourceEntry;
        var items = new List<PreviewRow>
        {
            new PreviewRow { DisplayName = entry.Title ?? entry.FolderName, PathOrDetail = entry.FolderPath }
        };
        var ok = await _deleteHelper.ConfirmAndDeleteAsync(
            "Remove Series — " + (entry.Title ?? entry.FolderName), items,
            async () => await _ops.RemoveAsync(entry, Window.GetWindow(this), _reach.IsOffline(entry.FolderPath)),
            new[] { entry.FolderPath }, Window.GetWindow(this), _reach.IsOffline(entry.FolderPath));
            // A successful removal reloads the whole series list, so the removed card disappears.
            if (ok) await ReloadSeriesAsync();
        return ok;
    }

    private async Task<bool> DeleteEpisodeAsync(TvEpisodeRowViewModel episode) {
        var row = episode.Source;
        var items = new List<PreviewRow>
        {
            new PreviewRow { DisplayName = row.EpisodeCode + " — " + row.Title, PathOrDetail = row.FilePath }
        };
        // The episode file is trashed only when the row has a path; a missing episode passes an
        // empty list.
        var filesToTrash = string.IsNullOrEmpty(row.FilePath)
            ? Array.Empty<string>()
            : new[] { row.FilePath };
        var ok = await _deleteHelper.ConfirmAndDeleteAsync(
            "Delete Episode — " + row.EpisodeCode, items,
            async () => {
                // Rows with a positive database id first get a save with every field null. The row
                // is then loaded by the same id and removed.
                if (row.DbId > 0)
                    await _ops.SaveEpisodeAsync(row.DbId, null, null, null, null);
                // A new context is created from the app factory for this removal and disposed when
                // the callback ends.
                using var db = App.DbFactory.Create();
                var dbEp = await db.TvEpisodes.FindAsync(row.DbId);
                if (dbEp != null)
                {
                    db.TvEpisodes.Remove(dbEp);
                    await db.SaveChangesAsync();
                }
            },
            filesToTrash, Window.GetWindow(this));
        // The episode list is refreshed only while a series and a season are still selected, by
        // re-navigating to the season and rebinding the list.
        if (ok && _vm.SelectedSeries != null && _vm.SelectedSeason != null)
        {
            _vm.NavigateToSeason(_vm.SelectedSeason);
            EpisodeListView.ItemsSource = _vm.Episodes;
        }
        return ok;
    }

    // ══════════════════════════════════════════════════════════════════════
    // UserControl lifecycle
    // ══════════════════════════════════════════════════════════════════════

        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            // Loaded fires again every time the control re-enters the visual tree, for example on
            // a tab switch. The guard keeps the existing view model and navigation state.
            // Unloaded unsubscribes and stops the backfill timer, so both start again here.
            Services.LibraryReportIssueIndex.Changed -= OnQualityIndexChanged;
            Services.LibraryReportIssueIndex.Changed += OnQualityIndexChanged;
            _ops.StartAutoBackfillTimer();
            if (_vm != null) return;
            _vm = new TvLibraryViewModel(_ops, _log, Dispatcher);
            HideStatus();
            // The first display shows the series level without animation, because there is no
            // panel to slide from.
            ShowPanel(TvLevel.Series, TvNavDirection.Forward, animate: false);
            await ReloadSeriesAsync();
        }

    /// <summary>
    /// Loads the series list and redraws everything that depends on it. The view model must exist,
    /// and the reachability refresh runs alongside the load without being awaited.
    /// </summary>
    public async Task ReloadSeriesAsync() {
        if (_vm == null) return;
        _ = RefreshReachabilityAsync();
        _loading = true;
        // Called before the load with _loading set, so the empty-state resolver knows a load is in
        // progress.
        UpdateEmptyStates();
        // The finally block clears _loading even when the load throws, so later empty-state checks
        // do not report a load that has ended.
        try { await _vm.LoadSeriesAsync(); } finally { _loading = false; }
        PopulateSeriesCards();
        // The genre list is rebound after each load, because the available genres come from the
        // loaded series.
        GenreFilterList.ItemsSource = _vm.AvailableGenres;
        UpdateEmptyStates();
    }

    // ══════════════════════════════════════════════════════════════════════
    // Panel navigation
    // ══════════════════════════════════════════════════════════════════════

    private UIElement PanelFor(TvLevel level) => level switch {
            TvLevel.Series   => SeriesPanel,
            TvLevel.Seasons  => SeasonsPanel,
            TvLevel.Episodes => EpisodesPanel,
            _                => SeriesPanel
        };

        /// <summary>
        /// Returns null for a panel that has no TranslateTransform, and the slide then leaves that
        /// panel where it is.
        /// </summary>
        private TranslateTransform? GetTranslate(UIElement? el) =>
            (el as FrameworkElement)?.RenderTransform as TranslateTransform;

        /// <summary>
        /// Switches the visible panel and slides it in from the side. Forward moves come in from
        /// the right and push the old panel left; Back moves do the reverse. With a width of 1000,
        /// a forward move animates the new panel's X from 1000 to 0 and the old one from 0 to
        /// -1000. The view-mode button is hidden at the episode level.
        /// </summary>
        private void ShowPanel(TvLevel level, TvNavDirection direction, bool animate = true) {
            ViewModeButton.Visibility =
            level == TvLevel.Episodes ? Visibility.Collapsed : Visibility.Visible;
            UpdateBreadcrumb(level);

            // Before the first layout ActualWidth is zero, so 1200 is used as the slide distance.
            double containerWidth = ActualWidth > 0 ? ActualWidth : 1200;
            double dir            = direction == TvNavDirection.Forward ? containerWidth : -containerWidth;

            var incoming = PanelFor(level);
            // The outgoing panel is the first visible panel other than the incoming one; there may
            // be none.
            var outgoing = new[] { SeriesPanel, SeasonsPanel, EpisodesPanel }
                           .FirstOrDefault(p => p.Visibility == Visibility.Visible && p != incoming);

            // With no animation, or while a slide is still running, the panels snap into place
            // instead. Starting a new slide over an unfinished one would leave two panels part-way
            // across.
            if (!animate || _isSlidingLocked)
            {
                foreach (var p in new[] { SeriesPanel, SeasonsPanel, EpisodesPanel })
                {
                    p.Visibility = (p == incoming) ? Visibility.Visible : Visibility.Collapsed;
                    var t = GetTranslate(p);
                    // Passing null removes the running animation, so the X of 0 set here takes
                    // effect instead of the animated value.
                    if (t != null) { t.BeginAnimation(TranslateTransform.XProperty, null); t.X = 0; }
                }
                // Snapping also releases the lock, which covers a slide interrupted before its
                // Completed handler ran.
                _isSlidingLocked = false;
                return;
            }

            incoming.Visibility = Visibility.Visible;
            var inTranslate     = GetTranslate(incoming);
            var outTranslate    = outgoing != null ? GetTranslate(outgoing) : null;

            // The incoming panel is placed off-screen before it is shown sliding in, so it does
            // not flash at its resting position.
            if (inTranslate != null) inTranslate.X = dir;
            _isSlidingLocked = true;

            var duration   = TimeSpan.FromMilliseconds(SlideDurationMs);
            var easeAnimation = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

            var slideIn = new System.Windows.Media.Animation.DoubleAnimation(dir, 0, duration)
            { EasingFunction = easeAnimation };
            // Only the slide-in releases the lock and collapses the old panel, once the slide-in
            // has finished.
            slideIn.Completed += (_, _) =>
                                 {
                                     _isSlidingLocked = false;
                                     if (outgoing != null) outgoing.Visibility = Visibility.Collapsed;
                                 };
            inTranslate?.BeginAnimation(TranslateTransform.XProperty, slideIn);

            if (outTranslate != null)
            {
                // The outgoing panel moves to the opposite side from where the incoming one
                // started.
                double outDir = direction == TvNavDirection.Forward ? -containerWidth : containerWidth;
                outTranslate.BeginAnimation(TranslateTransform.XProperty,
                                            new System.Windows.Media.Animation.DoubleAnimation(0, outDir, duration)
                                            { EasingFunction = easeAnimation });
            }
        }

    /// <summary>
    /// Used for the fade-in of cover art: the opacity goes from the given start value to the end
    /// value over the given milliseconds.
    /// </summary>
    private static void AnimateOpacity(UIElement el, double from, double to, double ms) =>
        el.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)));

    /// <summary>
    /// Reads the breadcrumb text from the view model, so it must be called after navigation has
    /// updated the selection. The series segment is hidden at the root, and the season segment
    /// appears only at the episode level.
    /// </summary>
    private void UpdateBreadcrumb(TvLevel level) {
            BreadcrumbSeriesSegment.Visibility = level == TvLevel.Series ? Visibility.Collapsed : Visibility.Visible;
            BreadcrumbSeasonSegment.Visibility = level == TvLevel.Episodes ? Visibility.Visible : Visibility.Collapsed;
            BreadcrumbSeriesBtn.Content        = _vm.BreadcrumbSeries;
            BreadcrumbSeasonText.Text          = _vm.BreadcrumbSeason;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Series cards
        // ══════════════════════════════════════════════════════════════════════

            private void UpdateEmptyStates() {
                // The empty state appears only in grid mode and only when the filtered list is
                // empty; the list view shows no placeholder.
                var showEmpty = _vm.FilteredSeries.Count == 0 && _vm.IsGridModeSeries;
                SeriesEmptyState.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
                if (!showEmpty) return;

                // Filters set with no search text get a fixed message and a clear-filters action.
                // Every other case goes to the shared resolver, which receives the TV folders, the
                // loading flag, the search text and the folder-existence check.
                if (_vm.IsFilterActive && string.IsNullOrWhiteSpace(_vm.SearchText)) {
                    SeriesEmptyState.Title = "Nothing matches your filters";
                    SeriesEmptyState.Hint = "Clear the filters to see all your TV series again.";
                    SeriesEmptyState.ActionText = "Clear filters";
                    return;
                }

                SeriesEmptyState.Apply(EmptyStateResolver.Resolve("TV series", "TV", LibraryFolders.For(_settings.Libraries, "TV"), _loading, _vm.SearchText, _reach.Exists));
            }

            /// <summary>
            /// The offline key is taken before the refresh so a change can be detected. The cards
            /// are redrawn only when the set of offline folders changed and no load is running.
            /// </summary>
            private async Task RefreshReachabilityAsync() {
                var before = _reach.OfflineKey;
                await _reach.RefreshAsync(LibraryFolders.For(_settings.Libraries, "TV"));
                if (_vm != null) {
                    UpdateEmptyStates();
                    if (!_loading && _reach.OfflineKey != before) PopulateSeriesCards();
                }
            }

            private void EmptyState_ActionClicked(object? sender, EventArgs e) {
                // With no search text the button clears every filter. Otherwise it only empties
                // the search box, and the resulting TextChanged and debounce rebuild the cards.
                if (string.IsNullOrWhiteSpace(SearchBox.Text)) ClearFilters_Click(this, new RoutedEventArgs());
                else SearchBox.Text = "";
            }

    /// <summary>
    /// Decodes a poster on the thread pool. OnLoad reads the whole file during EndInit, so no file
    /// handle stays open. DecodePixelWidth of 300 decodes a 2000×3000 poster at about 300×450,
    /// because only the width is fixed and the aspect ratio is kept. Freezing lets the bitmap be
    /// used on the UI thread. Any failure returns null, and callers then keep the placeholder.
    /// </summary>
    private static Task<BitmapImage?> LoadBitmapAsync(string path) => Task.Run(() => {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption   = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bmp.UriSource     = new Uri(path, UriKind.Absolute);
                bmp.DecodePixelWidth = 300;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        });

    /// <summary>
    /// Rebuilds both the card grid and the list view from FilteredSeries, in that order, whichever
    /// view is showing, so switching views needs no rebuild. Old handlers are detached first.
    /// </summary>
    private void PopulateSeriesCards() {
                foreach (var (source, handler) in _seriesCardSubs) source.PropertyChanged -= handler;
                        _seriesCardSubs.Clear();

                SeriesCardHost.Children.Clear();
        SeriesListView.Items.Clear();
        foreach (var series in _vm.FilteredSeries)
        {
            SeriesCardHost.Children.Add(BuildSeriesCard(series));
            SeriesListView.Items.Add(series);
        }
        SeriesHeaderText.Text = _vm.SeriesHeaderText;
        UpdateEmptyStates();
    }

    /// <summary>
    /// Builds a series card. An outer border carries the quality glow, and the inner card holds a
    /// 240-pixel art row above the title, caption and genre. The card's Tag holds the view model,
    /// which the menu and click handlers read back.
    /// </summary>
    private Border BuildSeriesCard(TvSeriesCardViewModel series) {
            var glowWrapper = new Border {
            Margin = new Thickness(8),
            Effect = QualityGlowEffect(series.QualitySeverity)
        };
        var card = new Border
        {
            Width = 160, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
            ClipToBounds = true, Tag = series, BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        glowWrapper.Child = card;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(240) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var artHost = new Grid();
        var artBg = new Border { Height = 240 };
        artBg.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
        var placeholder = new TextBlock
        {
            Text = "★", FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
        artBg.Child = placeholder;
        artHost.Children.Add(artBg);
        // The image starts fully transparent over the star placeholder and fades in only once a
        // bitmap arrives.
        var img = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, Opacity = 0 };
        artHost.Children.Add(img);

        // Responds to two properties: a non-null CoverImage sets and fades in the image, and a
        // QualitySeverity change swaps the glow effect.
        PropertyChangedEventHandler seriesCardHandler = (_, e) => {
            if (e.PropertyName == nameof(series.CoverImage) && series.CoverImage != null)
            {
                img.Source = series.CoverImage;
                AnimateOpacity(img, 0, 1, SlideDurationMs);
            }
            else if (e.PropertyName == nameof(series.QualitySeverity))
            {
                glowWrapper.Effect = QualityGlowEffect(series.QualitySeverity);
            }
        };
        series.PropertyChanged += seriesCardHandler;
        _seriesCardSubs.Add((series, seriesCardHandler));
        // The handler is attached before the cover load starts, so the CoverImage assignment from
        // the load is not missed.
        _ = LoadSeriesCoverAsync(series);
        // Badge kinds come from the identified, upgrade-locked, manually managed and offline
        // flags, the last read from the reachability cache at build time.
        LibraryBadges.AddTo(artHost, LibraryBadges.KindsFor(series.IsIdentified, series.IsUpgradeLocked, series.IsManagedManually, _reach.IsOffline(series.FolderPath)));
        Grid.SetRow(artHost, 0);
        grid.Children.Add(artHost);

        var info = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        var titleText = new TextBlock
        {
            Text = series.Title, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 2)
        };
        info.Children.Add(titleText);
        var captionText = new TextBlock
        {
            Text = series.Caption, FontSize = 11, Margin = new Thickness(0, 0, 0, 2)
        };
        captionText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        info.Children.Add(captionText);
        if (!string.IsNullOrWhiteSpace(series.Genre)) info.Children.Add(MakePill(series.Genre));
        Grid.SetRow(info, 1);
        grid.Children.Add(info);

        card.Child = grid;
        // An empty placeholder menu is assigned here. On each opening it is replaced by a freshly
        // built menu, so items such as the lock label follow the entry's current state.
        card.ContextMenu = new ContextMenu();
        card.ContextMenuOpening += (s, _) =>
        {
            var b = (Border)s;
            b.ContextMenu = _seriesMenuBuilder.Build((TvSeriesCardViewModel)b.Tag);
        };
        card.MouseEnter += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush"); card.BorderThickness = new Thickness(2); };
        card.MouseLeave += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush"); card.BorderThickness = new Thickness(1); };
        // A left-button release anywhere on the card opens that series' seasons.
        card.MouseLeftButtonUp += (_, _) => EnterSeries((TvSeriesCardViewModel)card.Tag);
        return glowWrapper;
    }

    /// <summary>
    /// A missing path or file leaves the placeholder in place; a successful decode is shown through
    /// CoverImage and the card's handler.
    /// </summary>
    private async Task LoadSeriesCoverAsync(TvSeriesCardViewModel series) {
            var path = series.PosterPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) series.CoverImage = bmp;
        }

    /// <summary>
    /// A small rounded tag used for the genre line on series cards, coloured from the theme's badge
    /// resources.
    /// </summary>
    private Border MakePill(string text) {
            var border = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1), BorderThickness = new Thickness(1) };
            border.SetResourceReference(Border.BackgroundProperty, "WatcherBadgeBackground");
            border.SetResourceReference(Border.BorderBrushProperty, "WatcherBadgeBorder");
            var tb = new TextBlock { Text = text, FontSize = 10 };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "WatcherBadgeForeground");
            border.Child = tb;
            return border;
        }

        // ══════════════════════════════════════════════════════════════════════
        // Drill-down
        // ══════════════════════════════════════════════════════════════════════

        private static System.Windows.Media.Effects.DropShadowEffect QualityGlowEffect(QualityIssueSeverity severity) => severity switch {
            QualityIssueSeverity.Repairable => GlowEffects.Glow(GlowColor.Red, 18, 0.75),
            QualityIssueSeverity.ManualOnly => GlowEffects.Glow(GlowColor.Orange, 18, 0.65),
            _ => GlowEffects.Ambient()
        };

        private async void EnterSeries(TvSeriesCardViewModel series) {
        // Navigating first lets ShowPanel's breadcrumb show this series.
        _vm.NavigateToSeries(series);
        ShowPanel(TvLevel.Seasons, TvNavDirection.Forward);
        PopulateSeasonCards();
        // The toolbar reorganize button is relabelled for the open series; BreadcrumbRoot_Click
        // restores the "Reorganize All" label.
        ReorganizeButton.Content = "📁 Reorganize '" + series.Title + "'";
        await Task.CompletedTask;
    }

    // ══════════════════════════════════════════════════════════════════════
    // Season cards
    // ══════════════════════════════════════════════════════════════════════

    private void PopulateSeasonCards() {
        // Detaches the handlers of the previous season cards before building new ones, in the same
        // way as the series cards.
        foreach (var (source, handler) in _seasonCardSubs) source.PropertyChanged -= handler;
                _seasonCardSubs.Clear();

        SeasonsCardHost.Children.Clear();
        SeasonsListView.Items.Clear();
        foreach (var season in _vm.Seasons)
        {
            SeasonsCardHost.Children.Add(BuildSeasonCard(season));
            SeasonsListView.Items.Add(season);
        }
        // "1 season" is singular; any other count, including zero, uses "seasons".
        SeasonsHeaderText.Text = _vm.SelectedSeries != null
            ? $"{_vm.Seasons.Count} season{(_vm.Seasons.Count == 1 ? "" : "s")}" : "Seasons";
        // The hero banner is rebuilt with the seasons because it shows the season count and the
        // open series' details.
        BuildSeriesHeroBanner();
    }

    /// <summary>
    /// Same layout and event wiring as a series card, with a progress bar and label in place of the
    /// caption, genre and badges.
    /// </summary>
    private Border BuildSeasonCard(TvSeasonCardViewModel season) {
            var glowWrapper = new Border {
            Margin = new Thickness(8),
            Effect = QualityGlowEffect(season.QualitySeverity)
        };
        var card = new Border
        {
            Width = 160, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
            ClipToBounds = true, Tag = season, BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        glowWrapper.Child = card;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(240) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var artHost = new Grid();
        var artBg = new Border { Height = 240 };
        artBg.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
        var placeholder = new TextBlock
        {
            Text = "★", FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
        artBg.Child = placeholder;
        artHost.Children.Add(artBg);
        var img = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, Opacity = 0 };
        artHost.Children.Add(img);

        PropertyChangedEventHandler seasonCardHandler = (_, e) => {
            if (e.PropertyName == nameof(season.CoverImage) && season.CoverImage != null)
            {
                img.Source = season.CoverImage;
                AnimateOpacity(img, 0, 1, SlideDurationMs);
            }
            else if (e.PropertyName == nameof(season.QualitySeverity))
            {
                glowWrapper.Effect = QualityGlowEffect(season.QualitySeverity);
            }
        };
        season.PropertyChanged += seasonCardHandler;
        _seasonCardSubs.Add((season, seasonCardHandler));
        _ = LoadSeasonCoverAsync(season);
        Grid.SetRow(artHost, 0);
        grid.Children.Add(artHost);

        var info = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
        var titleText = new TextBlock
        {
            Text = season.SeasonLabel, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 2)
        };
        info.Children.Add(titleText);
        // The bar runs from 0 to 100 and takes its value from the season's ProgressPercent.
        var pb = new ProgressBar
        {
            Height = 6, Maximum = 100, Value = season.ProgressPercent, BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 2)
        };
        pb.SetResourceReference(Control.ForegroundProperty, "ProgressOwnedFill");
        pb.SetResourceReference(Control.BackgroundProperty, "ShimmerBase");
        info.Children.Add(pb);
        var progressLabelText = new TextBlock { Text = season.ProgressLabel, FontSize = 11 };
        progressLabelText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        info.Children.Add(progressLabelText);
        Grid.SetRow(info, 1);
        grid.Children.Add(info);

        card.Child = grid;
        card.ContextMenu = new ContextMenu();
        card.ContextMenuOpening += (s, _) =>
        {
            var b = (Border)s;
            b.ContextMenu = _seasonMenuBuilder.Build((TvSeasonCardViewModel)b.Tag);
        };
        card.MouseEnter += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush"); card.BorderThickness = new Thickness(2); };
        card.MouseLeave += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush"); card.BorderThickness = new Thickness(1); };
        card.MouseLeftButtonUp += (_, _) => EnterSeason((TvSeasonCardViewModel)card.Tag);
        return glowWrapper;
    }

    /// <summary>
    /// Falls back to the series poster when the season has no poster file of its own.
    /// </summary>
    private async Task LoadSeasonCoverAsync(TvSeasonCardViewModel season) {
            var path = season.PosterPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = _vm.SelectedSeries?.PosterPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) season.CoverImage = bmp;
        }

    /// <summary>
    /// Navigation goes first, because PopulateEpisodePanel reads _vm.Episodes and the breadcrumb
    /// reads the selected season.
    /// </summary>
    private void EnterSeason(TvSeasonCardViewModel season) {
            _vm.NavigateToSeason(season);
            ShowPanel(TvLevel.Episodes, TvNavDirection.Forward);
            PopulateEpisodePanel(season);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Episodes filmstrip
        // ══════════════════════════════════════════════════════════════════════

        private async void PopulateEpisodePanel(TvSeasonCardViewModel season) {
            // The header joins the series title and the season label with a dash.
            FilmstripSeasonName.Text = (_vm.SelectedSeries?.Title ?? "") + " — " + season.SeasonLabel;
            // Owned counts the episodes not marked missing, so 10 episodes with 3 missing shows "7
            // / 10 owned". With no episodes the maximum is set to 1 so the bar stays valid, and
            // the label reads "0 / 0 owned".
            var total = _vm.Episodes.Count; var owned = _vm.Episodes.Count(e => !e.Missing);
            FilmstripProgress.Maximum      = total > 0 ? total : 1; FilmstripProgress.Value = owned;
            FilmstripProgressLabel.Text    = $"{owned} / {total} owned";

            EpisodeListView.ItemsSource = _vm.Episodes;
            // The detail pane returns to its placeholder, and any open editor is hidden until an
            // episode is selected.
            EpisodeDetailPlaceholder.Visibility = Visibility.Visible;
            EpisodeDetailContent.Visibility     = Visibility.Collapsed;
            EpisodeEditHost.Visibility          = Visibility.Collapsed;

            // Both covers are cleared before the asynchronous load, so the previous season's art
            // does not stay on screen.
            FilmstripSeasonCover.Source          = null; FilmstripSeasonPlaceholder.Visibility = Visibility.Visible;
            DetailCoverImage.Source              = null; DetailCoverPlaceholder.Visibility     = Visibility.Visible;

            var iconPath = season.PosterPath;
            // Uses the series poster when the season has no poster file, in the same way as the
            // season cards.
            if (string.IsNullOrEmpty(iconPath) || !File.Exists(iconPath)) iconPath = _vm.SelectedSeries?.PosterPath;
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                var bmp = await LoadBitmapAsync(iconPath);
                if (bmp != null)
                {
                    FilmstripSeasonCover.Source          = bmp; FilmstripSeasonPlaceholder.Visibility = Visibility.Collapsed;
                    DetailCoverImage.Source              = bmp; DetailCoverPlaceholder.Visibility     = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// A cleared selection leaves the detail pane as it was; only a selected row redraws it.
        /// </summary>
        private void EpisodeListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (EpisodeListView.SelectedItem is TvEpisodeRowViewModel ep)
            {
                _vm.SelectedEpisode = ep;
                PopulateEpisodeDetail(new TvEpisodeDetailViewModel { Source = ep.Source });
            }
        }

        private void PopulateEpisodeDetail(TvEpisodeDetailViewModel detail) {
            EpisodeEditHost.Visibility          = Visibility.Collapsed;
            EpisodeDetailPlaceholder.Visibility = Visibility.Collapsed;
            EpisodeDetailContent.Visibility     = Visibility.Visible;

            // Missing episodes are marked after the episode code.
            DetailEpisodeCode.Text = detail.EpisodeCode + (detail.Missing ? "  (missing)" : "");
            DetailEpisodeTitle.Text = detail.Title;
            DetailAirDate.Text     = "Aired: " + detail.AirDateDisplay;
            DetailOverview.Text    = detail.OverviewDisplay;

            // Rows are added as label then value; a Rating row appears only when the episode has a
            // rating, formatted to one decimal place.
            FileInfoGrid.Children.Clear();
            AddInfoRow("File", detail.FilePathDisplay); AddInfoRow("Size", detail.SizeDisplay);
            if (detail.Rating.HasValue) AddInfoRow("Rating", detail.Rating.Value.ToString("0.0"));
        }

        private void AddInfoRow(string label, string value) {
            var l = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            // A null value is shown as empty text, and long values such as file paths wrap.
            var v = new TextBlock { Text = value ?? "", FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            FileInfoGrid.Children.Add(l); FileInfoGrid.Children.Add(v);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Episode detail actions
        // ══════════════════════════════════════════════════════════════════════

        private void EditEpisode_Click(object sender, RoutedEventArgs e) {
            // Opens the editor with the stored values and no proposals.
            if (_vm.SelectedEpisode == null) return;
            BuildEpisodeEditor(_vm.SelectedEpisode.Source, null);
        }

        /// <summary>
        /// Shows the fetched values next to the stored ones so each field can be accepted on its
        /// own; nothing is saved until Save is clicked.
        /// </summary>
        private async void FetchEpisode_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null || _vm.SelectedSeries == null) return;
            var row = _vm.SelectedEpisode.Source;
            ShowStatus("Fetching " + row.EpisodeCode + "…", true, false);
            var proposal = await _ops.GetEpisodeProposalAsync(_vm.SelectedSeries.SourceEntry, row.Season, row.Episode);
            // The status bar is hidden before any dialog, whether or not a proposal came back.
            HideStatus();
            if (proposal == null)
            {
                ThemedMessageDialog.Show(Window.GetWindow(this), "No metadata found for this episode.", "Fetch Episode", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            BuildEpisodeEditor(row, proposal);
        }

        /// <summary>
        /// Unlike FetchEpisode_Click, this saves every proposed field straight away, without
        /// showing the editor.
        /// </summary>
        private async void AutoFetchEpisode_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null || _vm.SelectedSeries == null) return;
            var row = _vm.SelectedEpisode.Source;
            ShowStatus("Fetching " + row.EpisodeCode + "…", true, false);
            var proposal = await _ops.GetEpisodeProposalAsync(_vm.SelectedSeries.SourceEntry, row.Season, row.Episode);
            if (proposal == null) { HideStatus(); ThemedMessageDialog.Show(Window.GetWindow(this), "No metadata found for this episode.", "Fetch Episode", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            await _ops.SaveEpisodeAsync(row.DbId, proposal.Title, proposal.AirDate, proposal.Overview, proposal.Rating);
            HideStatus();
            // The episode number is kept because the list is rebound. The same episode is found
            // again by number, so episode 4 is reselected and its detail redrawn.
            var selectedEp = row.Episode;
            _vm.RefreshEpisodes();
            EpisodeListView.ItemsSource = _vm.Episodes;
            var again = _vm.Episodes.FirstOrDefault(x => x.Episode == selectedEp);
            if (again != null) { EpisodeListView.SelectedItem = again; _vm.SelectedEpisode = again; PopulateEpisodeDetail(new TvEpisodeDetailViewModel { Source = again.Source }); }
        }

        // ── Episode inline editor ─────────────────────────────────────────

        private void BuildEpisodeEditor(TvEpisodeRow row, EpisodeProposal? proposal) {
            // Hides the detail and removes any earlier editor before building a new one in the
            // same host.
            EpisodeDetailContent.Visibility = Visibility.Collapsed;
            EpisodeEditHost.Children.Clear();
            EpisodeEditHost.Visibility      = Visibility.Visible;

            EpisodeEditHost.Children.Add(new TextBlock { Text = "Editing " + row.EpisodeCode, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

            if (proposal != null)
            {
                var tip = new TextBlock { Text = "Proposed values from " + proposal.Source + ". Click ✓ to accept a field.", Margin = new Thickness(0, 0, 0, 8) };
                tip.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                EpisodeEditHost.Children.Add(tip);
            }

            // The four boxes are stored in fields, because SaveEpisode_Click reads their text when
            // Save is clicked.
            _editTitle    = AddEditorRow("Title",    row.Title,                           proposal?.Title);
            _editAirDate  = AddEditorRow("Air Date", row.AirDate ?? "",                   proposal?.AirDate);
            _editOverview = AddEditorRow("Overview", row.Overview ?? "",                   proposal?.Overview,  multiline: true);
            _editRating   = AddEditorRow("Rating",   row.Rating?.ToString("0.0") ?? "",   proposal?.Rating?.ToString("0.0"));

            var btnRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 16) };
            var saveBtn = new Button { Content = "💾 Save", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), Tag = row };
            saveBtn.Click   += SaveEpisode_Click;
            var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(12, 5, 12, 5) };
            // Cancel only switches back to the detail view; the edited text is discarded with the
            // next editor build.
            cancelBtn.Click += (_, _) => { EpisodeEditHost.Visibility = Visibility.Collapsed; EpisodeDetailContent.Visibility = Visibility.Visible; };
            btnRow.Children.Add(saveBtn); btnRow.Children.Add(cancelBtn);
            EpisodeEditHost.Children.Add(btnRow);
        }

        /// <summary>
        /// Adds a label and a text box to the editor and returns the box. A proposal is shown only
        /// when it is not blank and differs from the current text in an ordinal, case-sensitive
        /// comparison. "Pilot" against "pilot" shows the proposal, while identical text shows the
        /// box alone.
        /// </summary>
        private TextBox AddEditorRow(string label, string current, string? proposed, bool multiline = false) {
            var lbl = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            EpisodeEditHost.Children.Add(lbl);

            var box = new TextBox
            {
                Text = current, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                AcceptsReturn = multiline, MinHeight = multiline ? 60 : 0, VerticalContentAlignment = VerticalAlignment.Center
            };

            if (!string.IsNullOrWhiteSpace(proposed) && !string.Equals(proposed, current, StringComparison.Ordinal))
            {
                // Three columns: the editable box, an accept button, and the proposed text; the
                // two outer columns share the width equally.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Grid.SetColumn(box, 0); row.Children.Add(box);

                var accept = new Button { Content = "✓", Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 6, 0), ToolTip = "Use proposed value", VerticalAlignment = VerticalAlignment.Top, MinHeight = 26 };
                // Accepting only copies the proposal into the box; the save still happens through
                // Save.
                accept.Click += (_, _) => box.Text = proposed;
                Grid.SetColumn(accept, 1); row.Children.Add(accept);

                var proposedBg = new Border
                {
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 4, 6, 4),
                    Child = new TextBlock { Text = proposed, TextWrapping = TextWrapping.Wrap }
                };
                proposedBg.SetResourceReference(Border.BackgroundProperty, "CardBackground");
                proposedBg.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
                Grid.SetColumn(proposedBg, 2); row.Children.Add(proposedBg);
                EpisodeEditHost.Children.Add(row);
            }
            else { EpisodeEditHost.Children.Add(box); }

            return box;
        }

        private async void SaveEpisode_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null) return;
            var row = _vm.SelectedEpisode.Source;
            // Text that is not a number, including an empty box, saves the rating as null.
            double? rating = double.TryParse(_editRating?.Text, out var r) ? r : null;
            await _ops.SaveEpisodeAsync(row.DbId, _editTitle?.Text, _editAirDate?.Text, _editOverview?.Text, rating);
            var selectedEp = row.Episode;
            _vm.RefreshEpisodes();
            EpisodeListView.ItemsSource = _vm.Episodes;
                var again = _vm.Episodes.FirstOrDefault(x => x.Episode == selectedEp);
                if (again != null) {
                EpisodeListView.SelectedItem = again;
                // Scrolling is deferred to Loaded priority so the rebound list has created its row
                // containers before ScrollIntoView runs.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => EpisodeListView.ScrollIntoView(again));
                _vm.SelectedEpisode = again; PopulateEpisodeDetail(new TvEpisodeDetailViewModel { Source = again.Source });
            }
            else { EpisodeEditHost.Visibility = Visibility.Collapsed; EpisodeDetailContent.Visibility = Visibility.Visible; }
        }

        // ── Episode detail buttons ────────────────────────────────────────

        private void EpisodeNormalizeAudio_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null) return;
            // Acts on the selected episode's file path; the window is passed as the owner for any
            // dialog.
            _ops.NormalizeAudio(_vm.SelectedEpisode.Source.FilePath, Window.GetWindow(this));
        }

        /// <summary>
        /// Converts a file only when it exists. The episode list is refreshed afterwards only if
        /// the view is still at the episode level.
        /// </summary>
        private async Task ConvertEpisodeToMkvAsync(TvEpisodeRowViewModel ep) {
            var path = ep.Source.FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            await _ops.ConvertEpisodeToMkvAsync(path, Window.GetWindow(this));
            if (_vm.CurrentLevel == TvLevel.Episodes)
                _vm.RefreshEpisodes();
        }

        private void EpisodeOpenFile_Click(object sender, RoutedEventArgs e) {
            // Opens the selected episode with its associated program; it does nothing when no
            // episode is selected or the file is gone.
            var fp = _vm.SelectedEpisode?.Source.FilePath;
            if (!string.IsNullOrEmpty(fp) && File.Exists(fp)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fp) { UseShellExecute = true });
        }

            /// <summary>
            /// Passes both the episode file and the series folder to ExplorerHelper.SelectFile.
            /// </summary>
            private void EpisodeOpenInExplorer_Click(object sender, RoutedEventArgs e) =>
                ExplorerHelper.SelectFile(_vm.SelectedEpisode?.Source.FilePath, _vm.SelectedSeries?.FolderPath);

        private async void EpisodeReorganize_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null || _vm.SelectedSeries == null) return;
            // Limits the reorganize to the selected episode's season and episode numbers.
            await ReorganizeWithPreviewAsync(_vm.SelectedSeries.SourceEntry,
                                             _vm.SelectedEpisode.Season,
                                             _vm.SelectedEpisode.Episode);
        }

        private async void EpisodeTranscode_Click(object sender, RoutedEventArgs e) {
            var fp = _vm.SelectedEpisode?.Source.FilePath;
            // An empty or missing path skips the transcode.
            if (!string.IsNullOrEmpty(fp)) await _ops.TranscodeEpisodeAsync(fp, Window.GetWindow(this));
        }

        private async void EpisodeAssessAndRepair_Click(object sender, RoutedEventArgs e) {
            var ep = _vm.SelectedEpisode;
            var fp = ep?.Source.FilePath;
            if (string.IsNullOrEmpty(fp)) return;
            // Stores the severity returned by the assessment on the selected row, in the same way
            // as the context-menu action.
            ep!.QualitySeverity = await _ops.AssessAndRepairAsync(fp, Window.GetWindow(this));
        }

        private async void EpisodeEditTracks_Click(object sender, RoutedEventArgs e) {
            var fp = _vm.SelectedEpisode?.Source.FilePath;
            // Opens the track editor only when the selected episode has a file path.
            if (!string.IsNullOrEmpty(fp)) await _ops.EditEpisodeTracksAsync(fp, Window.GetWindow(this));
        }

        private async void EpisodeConvertToMkv_Click(object sender, RoutedEventArgs e) {
            // Routes through the same method as the menu action, including the existence check and
            // the refresh.
            if (_vm.SelectedEpisode != null) await ConvertEpisodeToMkvAsync(_vm.SelectedEpisode);
        }

        private void EpisodeExclude_Click(object sender, RoutedEventArgs e) => SetSelectedEpisodeExcluded(true);
        private void EpisodeInclude_Click(object sender, RoutedEventArgs e) => SetSelectedEpisodeExcluded(false);

        /// <summary>
        /// Uses the same exclusion call as the episode menu, with the selected episode's season and
        /// episode numbers, and does nothing without a selected series.
        /// </summary>
        private void SetSelectedEpisodeExcluded(bool excluded) {
            var ep = _vm.SelectedEpisode;
            if (ep == null || _vm.SelectedSeries == null) return;
            TvLibraryOperations.SetEpisodeExclusionAsync(
                _wantList, _vm.SelectedSeries.SourceEntry.Title ?? "",
                ep.Season, ep.Episode, excluded);
        }

        private async void EpisodeDelete_Click(object sender, RoutedEventArgs e) {
            if (_vm.SelectedEpisode == null) return;
            if (await DeleteEpisodeAsync(_vm.SelectedEpisode))
            {
                // After a confirmed delete the detail pane shows its placeholder, because the
                // deleted episode is no longer selected.
                EpisodeDetailContent.Visibility     = Visibility.Collapsed;
                EpisodeDetailPlaceholder.Visibility = Visibility.Visible;
            }
        }

        // ── Series art download (detail panel placeholder button) ─────────

        private async void DownloadArt_Click(object sender, RoutedEventArgs e) {
            // Downloads a series poster from the detail pane. Only the detail cover is updated
            // here; series cards pick up the new path on their next rebuild.
            if (_vm.SelectedSeries == null) return;
            ShowStatus("Downloading series art…", true, false);
            var path = await _ops.DownloadPosterAsync(_vm.SelectedSeries.SourceEntry);
            HideStatus();
            if (path == null) { ThemedMessageDialog.Show(Window.GetWindow(this), "No poster art found.", "Download Art", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _vm.SelectedSeries.SourceEntry.PosterPath = path;
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) { DetailCoverImage.Source = bmp; DetailCoverPlaceholder.Visibility = Visibility.Collapsed; }
        }

        // ══════════════════════════════════════════════════════════════════════
        // Context menus
        // ══════════════════════════════════════════════════════════════════════

        private ContextMenu BuildSeriesContextMenu(TvSeriesCardViewModel series) {
            // Every item captures this entry and card, so the menu acts on the card it was built
            // for even if the selection changes while it is open.
            var entry = series.SourceEntry;
            var menu  = new ContextMenu();

            // The same fetch-then-reload steps as the builder's FetchMetadata action.
            menu.Items.Add(MenuItem("🔍 Fetch Metadata…", async () => {
                if (!await _ops.FetchSeriesMetadataAsync(entry, Window.GetWindow(this))) return;
                await ReloadSeriesAsync();
                if (_vm.SelectedSeries?.SourceEntry == entry) { _vm.RefreshSeasons(); PopulateSeasonCards(); }
            }));
            menu.Items.Add(MenuItem("✏ Edit Metadata", () => OpenFullEditor(entry)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("📁 Reorganize Files", async () => await ReorganizeWithPreviewAsync(entry)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("⬇ Download Art", async () => {
                var path = await _ops.DownloadPosterAsync(entry);
                if (path == null) { Info("No poster art found."); return; }
                // Clearing the path first makes the new path count as a change even when the file
                // name is the same as before.
                entry.PosterPath = null;
                entry.PosterPath = path;
                _ = LoadSeriesCoverAsync(series);
            }));
            menu.Items.Add(MenuItem("🖼 Assign Art…", () => {
                if (!_ops.AssignLocalArt(entry.FolderPath)) return;
                var path = Services.ArtFileNames.VideoPosterPath(entry.FolderPath);
                entry.PosterPath = null;
                entry.PosterPath = path;
                _ = LoadSeriesCoverAsync(series);
            }));
            menu.Items.Add(MenuItem("Export WMC Metadata", async () => await _ops.ExportWmcAsync(entry, Window.GetWindow(this))));
            menu.Items.Add(MenuItem("📤 Export NFO", async () => await _ops.ExportNfoAsync(entry, Window.GetWindow(this))));
            menu.Items.Add(MenuItem("Export .plexmatch", async () => await _ops.ExportPlexMatchAsync(entry, Window.GetWindow(this))));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Flush Metadata", async () => { await _ops.FlushMetadataAsync(entry, Window.GetWindow(this)); await ReloadSeriesAsync(); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Normalize All Audio (Series)", () => _ops.NormalizeAllAudio(entry, Window.GetWindow(this))));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("Download Missing Episodes", async () => await _ops.DownloadMissingAsync(entry, Window.GetWindow(this), new Progress<string>(m => ShowStatus(m, true, false)))));
            menu.Items.Add(MenuItem("Download Season Pack…", () => _ops.DownloadSeasonPack(entry, Window.GetWindow(this))));
            menu.Items.Add(new Separator());
            // The header is chosen when the menu is built, from the entry's current lock flag.
            menu.Items.Add(MenuItem(
                entry.IsUpgradeLocked ? "🔓 Unlock Quality (Allow Upgrades)" : "🔒 Lock Quality (No Upgrades)",
                async () => { await _ops.ToggleLockAsync(entry); PopulateSeriesCards(); }));
            menu.Items.Add(new Separator());
            // Removes the entry straight away, with the offline flag, and then reloads the series
            // list.
            var removeItem = MenuItem("Remove from Library…", async () => { await _ops.RemoveAsync(entry, Window.GetWindow(this), _reach.IsOffline(entry.FolderPath)); await ReloadSeriesAsync(); });
            removeItem.Foreground = System.Windows.Media.Brushes.OrangeRed;
            menu.Items.Add(removeItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(entry.FolderPath)));
            return menu;
        }

        private ContextMenu BuildSeasonContextMenu(TvSeasonCardViewModel season) {
            var menu = new ContextMenu();
            // Downloads a season pack for the open series as a whole; no season number is passed.
            menu.Items.Add(MenuItem("Download Season Pack…", () => { if (_vm.SelectedSeries != null) _ops.DownloadSeasonPack(_vm.SelectedSeries.SourceEntry, Window.GetWindow(this)); }));
            // Opens the season folder when it exists, and otherwise the series folder.
            menu.Items.Add(MenuItem("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(
                !string.IsNullOrEmpty(season.SeasonFolderPath) && Directory.Exists(season.SeasonFolderPath)
                        ? season.SeasonFolderPath : _vm.SelectedSeries?.FolderPath)));
            return menu;
        }

        /// <summary>
        /// Opens the full metadata window as a modal dialog and then brings the library up to date.
        /// A reorganize runs only when the dialog asked for a rename and the entry is identified
        /// and has a title.
        /// </summary>
        private async void OpenFullEditor(TvLibraryEntry entry) {
            var dlg = new MetadataDetailWindow(entry, _tmdb, _tvdb, _encodeQueue, _settings, _parser, _artCache, _wantList, _ops) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            if (dlg.RenameRequested && entry.IsIdentified && !string.IsNullOrWhiteSpace(entry.Title))
                await ReorganizeWithPreviewAsync(entry);
            // Art may have been assigned inside the dialog (browse-for-file / auto-detect
            // both write poster/fanart files into the series folder) without changing
            // PosterPath itself, so re-resolve it here to refresh the library card.
            var art = Services.ArtFileNames.FindVideoPoster(entry.FolderPath);
            // Clearing the path before assigning the found poster makes the assignment a change
            // even when the path is unchanged.
            if (art != null) { entry.PosterPath = null; entry.PosterPath = art; }
            // The series reload is started without waiting, and the open series' header and season
            // cards are redrawn straight away.
            _ = ReloadSeriesAsync();
            if (_vm.SelectedSeries?.SourceEntry == entry)
            {
                BreadcrumbSeriesBtn.Content = _vm.BreadcrumbSeries;
                ReorganizeButton.Content    = "📁 Reorganize '" + (entry.Title ?? entry.FolderName) + "'";
                _vm.RefreshSeasons();
                PopulateSeasonCards();
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // Async helpers
        // ══════════════════════════════════════════════════════════════════════

        private MenuItem MenuItem(string header, Action onClick) {
            // Wraps a synchronous action as a menu item that runs the action on Click.
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => onClick();
            return item;
        }

        /// <summary>
        /// Asynchronous version: the Click handler awaits the task.
        /// </summary>
        private MenuItem MenuItem(string header, Func<Task> onClick) {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await onClick();
            return item;
        }

        /// <summary>
        /// Warning and information dialogs owned by this control's window, both titled "TV
        /// Library".
        /// </summary>
        private void Warn(string msg) => ThemedMessageDialog.Show(Window.GetWindow(this), msg, "TV Library", MessageBoxButton.OK, MessageBoxImage.Warning);
        private void Info(string msg) => ThemedMessageDialog.Show(Window.GetWindow(this), msg, "TV Library", MessageBoxButton.OK, MessageBoxImage.Information);

        // ══════════════════════════════════════════════════════════════════════
        // Batch operations
        // ══════════════════════════════════════════════════════════════════════

        private async void IdentifyAll_Click(object sender, RoutedEventArgs e) {
            // Each batch creates a new token source, which StatusCancel_Click cancels. The
            // progress object is created on the UI thread, so its callbacks update StatusText on
            // that thread.
            _batchCts = new CancellationTokenSource();
            ShowStatus("Identifying…", true, true);
            try
            {
                await _ops.IdentifyAsync(_vm.Series.Select(s => s.SourceEntry).ToList(),
                                            new Progress<string>(m => StatusText.Text = m),
                                            Window.GetWindow(this),
                                            _batchCts.Token);
            }
            catch (OperationCanceledException) { }
            finally { await ReloadSeriesAsync(); HideStatusDelayed(); }
        }

        private async void Reorganize_Click(object sender, RoutedEventArgs e) {
            // Below the series level this reorganizes only the open series, with a preview. At the
            // series level every series is reorganized without a preview.
            if (_vm.CurrentLevel != TvLevel.Series) { if (_vm.SelectedSeries != null) await ReorganizeWithPreviewAsync(_vm.SelectedSeries.SourceEntry); return; }
            _batchCts = new CancellationTokenSource();
            ShowStatus("Reorganizing…", true, true);
            try { await _ops.ReorganizeAllAsync(_vm.Series.Select(s => s.SourceEntry).ToList(), new Progress<string>(m => StatusText.Text = m), _batchCts.Token); }
            catch (OperationCanceledException) { }
            finally { await ReloadSeriesAsync(); HideStatusDelayed(); }
        }

        /// <summary>
        /// Builds a rename plan, shows it for confirmation, and applies it. An empty plan reports
        /// that nothing needs changing. Any exception, including one raised during preview, becomes
        /// a warning dialog.
        /// </summary>
        private async Task ReorganizeWithPreviewAsync(TvLibraryEntry entry, int? seasonFilter = null, int? episodeFilter = null) {
            try {
                var plan = _ops.PreviewReorganize(entry, seasonFilter, episodeFilter);
                if (plan.Count == 0) { Info("Already organized — no changes needed."); return; }
                // Each row shows the file name and the new path relative to the series folder. A
                // new path of Show\Season 01\x.mkv under the folder Show is shown as "→ Season
                // 01\x.mkv".
                var items = plan.Select(p => new PreviewRow { DisplayName = Path.GetFileName(p.OriginalPath), PathOrDetail = "→ " + Path.GetRelativePath(entry.FolderPath, p.NewPath) }).ToList();
                // The title narrows with the filters: season 1 episode 5 gives "S01E05", and
                // season 3 alone gives "Season 03".
                var dlg = new CascadingActionConfirmDialog(
                    episodeFilter.HasValue ? $"Reorganize — {entry.Title} S{seasonFilter:00}E{episodeFilter:00}" : seasonFilter.HasValue ? $"Reorganize — {entry.Title} Season {seasonFilter.Value:00}" : $"Reorganize — {entry.Title}",
                    items, false, $"Rename {plan.Count} item(s)") { Owner = Window.GetWindow(this) };
                // Both a true dialog result and the Confirmed flag are required before anything is
                // renamed.
                if (dlg.ShowDialog() != true || !dlg.Confirmed) return;
                ShowStatus("Reorganizing…", true, false);
                // The renames run on the thread pool. A false result skips the reload. The status
                // bar is hidden whether or not the reorganize succeeded.
                try { if (await Task.Run(() => _ops.ReorganizeEntry(entry, seasonFilter, episodeFilter))) await ReloadSeriesAndDrillDownAsync(entry); }
                finally { HideStatus(); }
            }
            catch (Exception ex) { Warn("Reorganize failed: " + ex.Message); }
        }

        /// <summary>
        /// Reloads the series list and then refreshes the open drill-down level, but only for the
        /// entry that was changed.
        /// </summary>
        private async Task ReloadSeriesAndDrillDownAsync(TvLibraryEntry entry) {
            // Checked before the reload, by comparing entry references.
            var matchesSelected = _vm.SelectedSeries?.SourceEntry == entry;
            await ReloadSeriesAsync();
            if (!matchesSelected) return;
            switch (_vm.CurrentLevel)
            {
                // At the season level the cards are rebuilt. At the episode level only the view
                // model's episodes are refreshed.
                case TvLevel.Seasons:  _vm.RefreshSeasons();  PopulateSeasonCards();           break;
                case TvLevel.Episodes: _vm.RefreshEpisodes();                                  break;
            }
        }

        private async void FillDetails_Click(object sender, RoutedEventArgs e) {
            _batchCts = new CancellationTokenSource();
            ShowStatus("Filling in missing details…", true, true);
            // Same batch pattern as IdentifyAll_Click: a fresh token source, progress shown in the
            // status bar, and a reload in finally.
            try { await _ops.RescanEpisodesAsync(new Progress<string>(m => StatusText.Text = m), _batchCts.Token); }
            catch (OperationCanceledException) { }
            finally { await ReloadSeriesAsync(); HideStatusDelayed(); }
        }

        /// <summary>
        /// Safe to call before any batch has started, because there is then no token source to
        /// cancel.
        /// </summary>
        private void StatusCancel_Click(object sender, RoutedEventArgs e) => _batchCts?.Cancel();

        /// <summary>
        /// Opens the status row at 28 pixels. The progress bar appears only when indeterminate, and
        /// the cancel button only for cancelable work.
        /// </summary>
        private void ShowStatus(string text, bool indeterminate, bool cancelable) {
            StatusText.Text                 = text;
            StatusProgressBar.IsIndeterminate = indeterminate;
            StatusProgressBar.Visibility      = indeterminate ? Visibility.Visible : Visibility.Collapsed;
            StatusCancelBtn.Visibility        = cancelable    ? Visibility.Visible : Visibility.Collapsed;
            StatusBarRow.Height               = new GridLength(28);
        }

        /// <summary>
        /// A row height of zero collapses the status bar.
        /// </summary>
        private void HideStatus() => StatusBarRow.Height = new GridLength(0);

        /// <summary>
        /// Waits 2.5 seconds, so the last progress message stays readable, and then collapses the
        /// bar.
        /// </summary>
        private async void HideStatusDelayed() { await Task.Delay(2500); HideStatus(); }

        // ══════════════════════════════════════════════════════════════════════
        // Toolbar / navigation events
        // ══════════════════════════════════════════════════════════════════════

        private void ViewModeButton_Click(object sender, RoutedEventArgs e) {
            // Series grid or list mode is stored in the view model, because the empty state
            // depends on it. The button label names the mode now showing.
            if (_vm.CurrentLevel == TvLevel.Series)
            {
                _vm.IsGridModeSeries          = !_vm.IsGridModeSeries;
                SeriesGridScroll.Visibility   = _vm.IsGridModeSeries ? Visibility.Visible : Visibility.Collapsed;
                SeriesListView.Visibility     = _vm.IsGridModeSeries ? Visibility.Collapsed : Visibility.Visible;
                ViewModeButton.Content        = _vm.IsGridModeSeries ? "⊞ Grid" : "≣ List";
                UpdateEmptyStates();
            }
            else if (_vm.CurrentLevel == TvLevel.Seasons)
            {
                // The season mode is not stored; it is read from the grid's visibility and
                // flipped.
                bool isGrid = SeasonsGridScroll.Visibility == Visibility.Visible;
                SeasonsGridScroll.Visibility = isGrid ? Visibility.Collapsed : Visibility.Visible;
                SeasonsListView.Visibility   = isGrid ? Visibility.Visible   : Visibility.Collapsed;
                ViewModeButton.Content       = isGrid ? "≣ List" : "⊞ Grid";
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadSeriesAsync();

        private void BreadcrumbRoot_Click(object sender, RoutedEventArgs e) {
            // Slides back first and then clears the selection; the breadcrumb is updated inside
            // ShowPanel.
            ShowPanel(TvLevel.Series, TvNavDirection.Back);
            _vm.NavigateToRoot();
            ReorganizeButton.Content = "📁 Reorganize All";
        }

        private void BreadcrumbSeries_Click(object sender, RoutedEventArgs e) {
            // Only the episode level can go back to seasons this way; at other levels the click
            // does nothing.
            if (_vm.CurrentLevel != TvLevel.Episodes) return;
            ShowPanel(TvLevel.Seasons, TvNavDirection.Back);
            _vm.NavigateBack();
            PopulateSeasonCards();
        }

        // ══════════════════════════════════════════════════════════════════════
        // Filter & sort event handlers
        // ══════════════════════════════════════════════════════════════════════

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_vm == null) return;
            // The sort mode is the selected item's text, and "Name" is used when nothing is
            // selected.
            _vm.SortMode = (SortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Name";
            PopulateSeriesCards();
        }

        private void StatusFilter_Checked(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            // The filter value comes from the radio button's Tag, and "All" is used when the Tag
            // is missing.
            _vm.StatusFilter = (sender as RadioButton)?.Tag?.ToString() ?? "All";
            PopulateSeriesCards();
        }

        private void YearFilter_Changed(object sender, TextChangedEventArgs e) {
            if (_vm == null) return;
            // A box that is blank or not a whole number removes that year bound. "1990" and ""
            // filter from 1990 with no upper limit.
            _vm.YearFrom = int.TryParse(YearFromBox.Text, out var yf) ? yf : null;
            _vm.YearTo   = int.TryParse(YearToBox.Text,   out var yt) ? yt : null;
            PopulateSeriesCards();
        }

        private void GenreFilter_Changed(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            if (sender is CheckBox cb && cb.Content is string genre)
            {
                // Each change toggles the genre by its checkbox text, so the view model's genre
                // set follows the checkbox state.
                _vm.ToggleGenreFilter(genre);
                PopulateSeriesCards();
            }
        }

        private void ClearFilters_Click(object sender, RoutedEventArgs e) {
            // Emptying the search box and the year boxes raises their change handlers, which also
            // update the view model before the clearing below.
            SearchBox.Text   = "";
            YearFromBox.Text = "";
            YearToBox.Text   = "";
            StatusAll.IsChecked = true;
            foreach (var item in GenreFilterList.Items)
            {
                // Only genre rows whose containers have been generated can be unchecked. The item
                // template's first visual child is expected to be a CheckBox.
                if (GenreFilterList.ItemContainerGenerator.ContainerFromItem(item) is ContentPresenter cp && VisualTreeHelper.GetChildrenCount(cp) > 0)
                    if (VisualTreeHelper.GetChild(cp, 0) is CheckBox cb) cb.IsChecked = false;
            }
            // The view model's filters are cleared last, after the controls whose handlers write
            // into it.
            _vm.ClearFilters();
            PopulateSeriesCards();
        }

        private void SidebarToggle_Click(object sender, RoutedEventArgs e) {
            _sidebarOpen = !_sidebarOpen;
            // Animates from the column's current width toward the target over 180 ms, so a second
            // click during the animation reverses it smoothly.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                _sidebarOpen ? SidebarWidth : 0, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            SidebarColumn.BeginAnimation(ColumnDefinition.WidthProperty, anim);
        }

        /// <summary>
        /// The search text is passed to the view model at once, but the cards are rebuilt only
        /// after 250 ms with no further typing. Typing "lost" quickly causes one rebuild, 250 ms
        /// after the final key.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (_vm == null) return;
            SearchWatermark.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vm.SearchText = SearchBox.Text;
            _searchDebounce ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDebounce.Stop();
            // Removing the handler before adding it keeps exactly one Tick subscription however
            // many keys are typed.
            _searchDebounce.Tick -= SearchDebounce_Tick;
            _searchDebounce.Tick += SearchDebounce_Tick;
            _searchDebounce.Start();
        }

        private void SearchDebounce_Tick(object? sender, EventArgs e) {
            // Stopped on its first tick, so each pause in typing causes a single rebuild.
            _searchDebounce!.Stop();
            PopulateSeriesCards();
        }

        // ══════════════════════════════════════════════════════════════════════
        // Grid / list view event handlers
        // ══════════════════════════════════════════════════════════════════════

        private void SeriesListView_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A double-click enters the selected series, in the same way as clicking a card.
            if (SeriesListView.SelectedItem is TvSeriesCardViewModel s) EnterSeries(s);
        }
            private void SeriesListView_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
                // Uses the same builder as the cards. With nothing selected the event is marked
                // handled, so no menu opens.
                if (SeriesListView.SelectedItem is TvSeriesCardViewModel series) SeriesListView.ContextMenu = _seriesMenuBuilder.Build(series);
                else e.Handled = true;
            }

        private void SeasonsListView_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A double-click enters the selected season, in the same way as clicking a season
            // card.
            if (SeasonsListView.SelectedItem is TvSeasonCardViewModel s) EnterSeason(s);
        }
            private void SeasonsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
                // Builds the season menu for the selected row, or suppresses the menu when nothing
                // is selected.
                if (SeasonsListView.SelectedItem is TvSeasonCardViewModel season) SeasonsListView.ContextMenu = _seasonMenuBuilder.Build(season);
                else e.Handled = true;
            }

        // ══════════════════════════════════════════════════════════════════════
        // Series hero banner (focused drill-down header card)
        // ══════════════════════════════════════════════════════════════════════

        private void BuildSeriesHeroBanner() {
            // Rebuilds the header above the season cards: a plain title when no series is open,
            // otherwise a card with a poster, details and action buttons.
            SeriesBannerHost.Children.Clear();
            if (_vm.SelectedSeries == null)
            {
                var placeholder = new TextBlock
                {
                    Text = "TV Series",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(12, 10, 12, 6)
                };
                placeholder.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarForeground");
                SeriesBannerHost.Children.Add(placeholder);
                return;
            }

            var series = _vm.SelectedSeries;
            var entry = series.SourceEntry;

            // Card container
            var card = new Border { Margin = new Thickness(12, 8, 12, 4), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(8) };
            card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            card.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
            card.BorderThickness = new Thickness(1);
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Left column: poster thumbnail
            var thumb = new Border { Width = 100, Height = 150, CornerRadius = new CornerRadius(8), ClipToBounds = true, Margin = new Thickness(0, 0, 16, 0) };
            thumb.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
            var thumbGrid = new Grid();
            var thumbPlaceholder = new TextBlock { Text = "★", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            thumbPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
            thumbGrid.Children.Add(thumbPlaceholder);
            var thumbImage = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, Opacity = 0 };
            thumbGrid.Children.Add(thumbImage);
            thumb.Child = thumbGrid;
            Grid.SetColumn(thumb, 0);
            root.Children.Add(thumb);

            // The thumbnail is loaded only when the poster file exists; otherwise the star
            // placeholder stays.
            if (!string.IsNullOrEmpty(entry.PosterPath) && System.IO.File.Exists(entry.PosterPath))
                _ = LoadBannerPosterAsync(thumbImage, thumbPlaceholder, entry.PosterPath);

            // Right column: title, meta, action buttons
            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var titleText = new TextBlock
            {
                Text = series.Title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            infoPanel.Children.Add(titleText);

            var meta = new List<string>();
            // Year, status and rating are joined with dots and absent parts are skipped, so 2008,
            // "Ended" and 8.46 read "2008 · Ended · ★ 8.5".
            if (entry.Year != null) meta.Add(entry.Year.ToString());
            if (!string.IsNullOrEmpty(entry.Status)) meta.Add(entry.Status);
            if (entry.Rating != null) meta.Add($"★ {entry.Rating:F1}");
            if (meta.Count > 0)
            {
                var metaText = new TextBlock { Text = string.Join(" · ", meta), FontSize = 13, Margin = new Thickness(0, 2, 0, 0) };
                metaText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                infoPanel.Children.Add(metaText);
            }

            if (!string.IsNullOrEmpty(entry.Genres))
            {
                var genresText = new TextBlock { Text = entry.Genres, FontSize = 12, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 0) };
                genresText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                infoPanel.Children.Add(genresText);
            }

            if (!string.IsNullOrEmpty(entry.Overview))
            {
                var overviewBlock = new TextBlock { Text = entry.Overview, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxHeight = 60, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
                overviewBlock.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarForeground");
                // Each click toggles the overview between a 60-pixel clip and its full height.
                var expanded = false;
                overviewBlock.Cursor = Cursors.Hand;
                overviewBlock.MouseLeftButtonUp += (_, _) =>
                {
                    expanded = !expanded;
                    overviewBlock.MaxHeight = expanded ? double.PositiveInfinity : 60;
                };
                infoPanel.Children.Add(overviewBlock);
            }

            var statsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var sc = _vm.Seasons.Count;
            var scText = new TextBlock { Text = $"{sc} season{(sc == 1 ? "" : "s")} in library", FontSize = 12 };
            scText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            statsRow.Children.Add(scText);
            var localSize = entry.LocalSizeDisplay;
            // A size of "—" is left out along with its separator.
            if (localSize != "—")
            {
                var sep = new TextBlock { Text = "  ·  ", FontSize = 12 };
                sep.SetResourceReference(TextBlock.ForegroundProperty, "SubtleForeground");
                statsRow.Children.Add(sep);
                var sizeText = new TextBlock { Text = localSize, FontSize = 12 };
                sizeText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                statsRow.Children.Add(sizeText);
            }
            infoPanel.Children.Add(statsRow);

            var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var editMetadataBtn = new Button { Content = "✏ Edit Metadata", Padding = new Thickness(8, 3, 8, 3), Cursor = Cursors.Hand };
            editMetadataBtn.Click += (_, _) => OpenFullEditor(entry);
            actionsRow.Children.Add(editMetadataBtn);

                // The label depends on whether the entry is already identified. A successful fetch
                // reloads the series list but does not rebuild this banner.
                var fetchBtn = new Button { Content = entry.IsIdentified ? "🔄 Re-fetch" : "🔍 Fetch Metadata", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand };
                fetchBtn.Click += async (_, _) => {
                    if (await _ops.FetchSeriesMetadataAsync(entry, Window.GetWindow(this))) await ReloadSeriesAsync();
                };
                actionsRow.Children.Add(fetchBtn);
            infoPanel.Children.Add(actionsRow);

            Grid.SetColumn(infoPanel, 1);
            root.Children.Add(infoPanel);

            card.Child = root;
            SeriesBannerHost.Children.Add(card);
        }

        /// <summary>
        /// Fades the thumbnail in and hides the star only after a successful decode.
        /// </summary>
        private async Task LoadBannerPosterAsync(Image img, TextBlock placeholder, string path) {
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) { img.Source = bmp; AnimateOpacity(img, 0, 1, SlideDurationMs); placeholder.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Reads the series' .nfo file and offers its values for import through the batch-edit
        /// dialog, one field per non-blank value. Only fields the dialog reports as changed are
        /// applied, and nothing happens when none changed.
        /// </summary>
        private async Task ImportSeriesMetadataAsync(TvLibraryEntry entry) {
                        var nfo = _ops.ReadSeriesMetadataFile(entry);
                        if (nfo == null) {
                            ThemedMessageDialog.Show(Window.GetWindow(this), "No readable tvshow.nfo was found in this series' folder.", "Import Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        var fields = new List<BatchFieldDefinition>();
                        // Blank values are skipped, so the dialog shows only fields the file
                        // actually contains.
                        void Add(string key, string label, string? value) {
                            if (!string.IsNullOrWhiteSpace(value)) fields.Add(new BatchFieldDefinition { FieldKey = key, Label = label, CurrentDisplay = value });
                        }
                        Add("Title", "Title", nfo.Title);
                        Add("Year", "Year", nfo.Year?.ToString());
                        Add("Overview", "Overview", nfo.Plot);
                        Add("Genres", "Genres", nfo.Genres);
                        Add("Rating", "Rating", nfo.Rating?.ToString("0.0"));
                        Add("Status", "Status", nfo.Status);
                        if (fields.Count == 0) {
                            ThemedMessageDialog.Show(Window.GetWindow(this), "That .nfo did not contain any fields this app can import.", "Import Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        var dlg = new BatchEditDialog("Import Metadata — " + (entry.Title ?? entry.FolderName) + " (values from the .nfo shown)", fields) { Owner = Window.GetWindow(this) };
                        if (dlg.ShowDialog() != true || dlg.ChangedFields.Count == 0) return;

                        await _ops.ApplySeriesFieldsAsync(entry, dlg.ChangedFields);
                        await ReloadSeriesAsync();
            // After an import the user is offered manual management, unless the series already has
            // it, so later automatic updates do not overwrite the imported values.
            if (!entry.IsManagedManually && ThemedMessageDialog.Show(Window.GetWindow(this), "Imported. Set this series to Manage Manually so nothing overwrites it again?", "Import Metadata", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                            await _ops.ToggleManagedManuallyAsync(entry);
                            PopulateSeriesCards();
                        }
        }
}
