/*
 * Renders a three-level comics library browser (publishers, then series, then issues) as a WPF
 * user control whose cards and list rows are built in code rather than through bindings.
 * Navigation runs through the view model in _vm: a click awaits NavigateToAsync or
 * LoadPublishersAsync, then the matching Populate method rebuilds the cards or issue list from the
 * view model's collections, and ShowPanel slides the new panel in. Three menu builders, wired in
 * InitMenuBuilders, route context-menu actions back to this control's delete, reorganize, edit and
 * save handlers; each of these confirms through a dialog and then reloads the level it changed. A
 * reachability cache, refreshed in the background, marks offline folders on cards and in delete
 * prompts, and a scan queue feeds the status bar. Window_Loaded creates the view model and menu
 * builders, so handlers that dereference them with ! depend on it having run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.ContextMenus;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Usenet;
using CylaVan.Services.Data;
using CylaVan.ViewModels.Comics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace CylaVan.Views;

public partial class ComicsLibraryManagerWindow : UserControl
{
    /// <summary>
    /// Settings supply the configured comic library folders and the preferred comics provider, and
    /// are handed to most of the services built in this control.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly MetadataService _metaService;
    /// <summary>
    /// Log sink; the user actions below write "[LibraryUI]"-prefixed lines through it, including
    /// failures that are also shown as toasts.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Optional services: when the want list or download search is null, the matching issue action
    /// shows an "isn't available" dialog instead of running. The Usenet service is only passed
    /// through to the download search window.
    /// </summary>
    private readonly WantListService? _wantList;
    private readonly DownloadSearchService? _downloadSearch;
    private readonly UsenetSearchService? _usenet;
    private readonly MediaParser _parser;
    private readonly ComicAliasService _aliasService;
    /// <summary>
    /// When null, DownloadArt_Click reports that the art aggregator is unavailable and stops.
    /// </summary>
    private ArtAggregatorService? _artAggregator;
    /// <summary>
    /// Every toast call goes through ?., so when no toast service is given, failures reported only
    /// by toast (such as a failed publisher-image change) leave no message in the UI.
    /// </summary>
    private readonly ToastService? _toast;

    /// <summary>
    /// Cached provider-reachability view, refreshed off the UI thread.
    /// </summary>
    private readonly LibraryReachabilityCache _reach = new();
    /// <summary>
    /// Performs refetch, save, rename, reorganize and series refresh; it is assigned in the
    /// constructor, which is why the reorganize helpers' null checks pass once the control exists.
    /// </summary>
    private ComicLibraryOperations? _ops;
    /// <summary>
    /// Null until Window_Loaded runs; handlers written with _vm! assume the control has already
    /// loaded.
    /// </summary>
    private ComicLibraryViewModel? _vm;
    /// <summary>
    /// Built in InitMenuBuilders; cards and the publisher list ask it for a fresh menu each time
    /// one opens.
    /// </summary>
    private ComicPublisherMenuBuilder? _pubMenuBuilder;
    // Coalesces a burst of search keystrokes into one re-render pass;
    // SearchDebounce_Tick dispatches on _vm.CurrentLevel.
    private DispatcherTimer? _searchDebounce;
    // The running scan, which the status bar's ✕ cancels.
    private ComicScanQueue? _scanQueue;

    // Property-changed subscriptions made by series cards, dropped on re-render.
    private readonly List<(INotifyPropertyChanged, PropertyChangedEventHandler)> _seriesCardSubs = new();

    // ── Context menu services ────────────────────────
    private ComicSeriesMenuBuilder? _seriesMenuBuilder;
    /// <summary>
    /// Issue menus also carry the batch-edit action, which receives the list view's whole current
    /// selection.
    /// </summary>
    private ComicIssueMenuBuilder? _issueMenuBuilder;
    /// <summary>
    /// Created in Window_Loaded; all three delete paths confirm and trash files through it.
    /// </summary>
    private LibraryDeleteHelper? _deleteHelper;

    // ── Sidebar animation state ──────────────────────
    private bool _sidebarOpen;
    /// <summary>
    /// Width in device-independent pixels that the sidebar column gets when open; it is 0 when
    /// closed.
    /// </summary>
    private const double SidebarWidth = 220;
    /// <summary>
    /// Shared by the panel slide, the series-card cover fade-in and the detail cover fade-in.
    /// </summary>
    private const double SlideDurationMs = 200;
    /// <summary>
    /// True while a panel slide is running; a ShowPanel call made during a slide takes the snap
    /// path instead of starting a second animation, and that path clears the flag.
    /// </summary>
    private bool _isSlidingLocked;

    /// <summary>
    /// Stores the injected services and builds the alias service and the operations object; no view
    /// model or menu exists until the control's Loaded event fires.
    /// </summary>
    public ComicsLibraryManagerWindow(
    AppSettings settings,
    MetadataService metaService,
    MediaParser parser,
    CylaVan.Services.NamingConventions.NamingConventionService namingConvention,
    Action<string> log,
    WantListService? wantList = null,
    DownloadSearchService? downloadSearch = null,
    UsenetSearchService? usenet = null,
    ArtAggregatorService? artAggregator = null,
    ToastService? toast = null)
    {
        InitializeComponent();
        _settings = settings;
        _metaService = metaService;
        _parser = parser;
        _log = log;
        _wantList = wantList;
        _downloadSearch = downloadSearch;
        _usenet = usenet;
        _artAggregator = artAggregator;
        _toast = toast;
        // The alias service receives the app-wide DbContext factory as a delegate and is used here
        // only by the aliases dialog.
        _aliasService = new ComicAliasService(App.DbFactory.AsFunc, log);

        // This operations object uses the naming convention passed in; ScanButton_Click builds a
        // separate one of its own for each scan.
        _ops = new ComicLibraryOperations(settings, metaService, namingConvention, new ComicCoverService(log, settings), log);
    }

    // ── Lifecycle ────────────────────────────────────

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Creating the view model here rather than in the constructor is why _vm is null before
        // the control loads; it receives this control's Dispatcher.
        _vm = new ComicLibraryViewModel(_settings, _log, Dispatcher);
        DataContext = _vm;

        _deleteHelper = new LibraryDeleteHelper(_log);
        InitMenuBuilders();

        // No animation on first display: there is no outgoing panel yet, and the snap path also
        // resets every panel's TranslateTransform to X = 0.
        ShowPanel(LibraryLevel.Publishers, NavigationDirection.Forward, animate: false);

        // Provider reachability detection runs in the background and never
        // blocks the library UI from rendering.
        _ = RefreshReachabilityAsync();

        SetLoadingOverlay(true);
        // Publisher cards are built only after the load completes, from _vm.Publishers.
        await _vm.LoadPublishersAsync();
        SetLoadingOverlay(false);

        PopulatePublisherCards();
        UpdateEmptyStates();
    }

    /// <summary>
    /// Each builder receives callbacks into this control. Reorganize actions reload and re-render
    /// their level only when the reorganize helper returns true; pin toggling re-renders the series
    /// cards from the existing view models without reloading them.
    /// </summary>
    private void InitMenuBuilders()
    {
        _pubMenuBuilder = new ComicPublisherMenuBuilder(
            onPublisherAssignArt: AssignPublisherArt,
            onPublisherClearArt: ClearPublisherArt,
            onPublisherFindArt: FindPublisherArt,
            onDeletePublisher: DeletePublisherAsync,
            onReorganizePublisher: async p =>
            {
                // The helper returns false on cancel, on an empty plan or on failure, so the
                // publisher list is reloaded only after files were actually renamed.
                if (ReorganizePublisherWithPreview(p))
                {
                    await _vm!.LoadPublishersAsync();
                    PopulatePublisherCards();
                    UpdateEmptyStates();
                }
            });

        _seriesMenuBuilder = new ComicSeriesMenuBuilder(
            editSeries: OpenSeriesEditor,
            delete: DeleteSeriesAsync,
            reorganize: async s =>
            {
                if (ReorganizeSeriesWithPreview(s))
                {
                    // Re-navigating to the selected publisher reloads its series, so cards pick up
                    // renamed folders.
                    await _vm!.NavigateToAsync(_vm.SelectedPublisher!);
                    PopulateSeriesCards();
                }
            },
            togglePin: series =>
            {
                // The flag is changed through the operations object on the series' source entry;
                // the rebuilt cards read it from the same view models.
                _ops!.ToggleManagedManually(series.SourceEntry);
                PopulateSeriesCards();
            });
        // The builders get predicates backed by the reachability cache, evaluated against the
        // folder path each time a menu is built.
        _seriesMenuBuilder.IsOffline = s => _reach.IsOffline(s.FolderPath);
        _pubMenuBuilder.IsOffline = p => _reach.IsOffline(p.FolderPath);

        // Most issue actions select the row first and then reuse the toolbar click handlers, which
        // read _vm.IssueDetail; passing null! sender and args works because those handlers use
        // neither.
        _issueMenuBuilder = new ComicIssueMenuBuilder(
            editMetadata: row => { SelectIssueRow(row); EditMetadata_Click(null!, null!); },
            fetchMetadata: async row => { SelectIssueRow(row); await RefetchIssueAsync(); },
            save: row => { SelectIssueRow(row); SaveIssue_Click(null!, null!); },
            openFile: row =>
            {
                // Opens the issue file with its shell-associated program, and only when the path
                // is set and the file exists on disk.
                var path = row.SourceEntry.FilePath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            },
            addToWantList: row => { SelectIssueRow(row); AddToWantList_Click(null!, null!); },
            searchForIssue: row => { SelectIssueRow(row); SearchIssue_Click(null!, null!); },
            delete: DeleteIssueAsync,
            batchEdit: BatchEditIssuesAsync,
            reorganize: row => ReorganizeIssueWithPreview(row));
    }

    /// <summary>
    /// Setting SelectedItem raises SelectionChanged synchronously, which updates _vm.SelectedIssue
    /// and the detail pane before the menu lambda calls a toolbar handler. If the row is already
    /// selected no event fires, but the detail already belongs to that row.
    /// </summary>
    private void SelectIssueRow(ComicIssueRowViewModel row)
    {
        IssueListView.SelectedItem = row;
    }

    /// <summary>
    /// Applies one set of field edits to several issues through reflection: builds field rows, asks
    /// for new values, shows a preview, then writes and persists each entry.
    /// </summary>
    private async Task BatchEditIssuesAsync(IReadOnlyList<ComicIssueRowViewModel> selection)
    {
        // Rows without a file path (issues listed from a provider but not owned) are dropped; if
        // none remain, no dialog opens.
        var entries = selection
            .Where(s => !string.IsNullOrEmpty(s.SourceEntry.FilePath))
            .Select(s => s.SourceEntry)
            .ToList();
        if (entries.Count == 0) return;

        // Build union field definitions using the first selected entry's values.
        var fieldDefs = new List<BatchFieldDefinition>();
        // For each batch-editable field the distinct string values across the selection decide the
        // display: Writer values "A" and "A" show "A", while "A" and "B" show "(multiple values)".
        // A null value counts as "".
        foreach (var key in ComicIssueMenuBuilder.BatchEditableFields)
        {
            var prop = typeof(ComicLibraryEntry).GetProperty(key);
            // A field name with no matching public property on ComicLibraryEntry is skipped
            // without a row.
            if (prop == null) continue;
            var values = entries.Select(e => prop.GetValue(e)?.ToString() ?? "").Distinct().ToList();
            fieldDefs.Add(new BatchFieldDefinition
            {
                FieldKey = key,
                Label = key,
                CurrentDisplay = values.Count == 1 ? values[0] : "(multiple values)",
            });
        }

        var dlg = new BatchEditDialog($"Edit {entries.Count} Issues", fieldDefs)
        {
            Owner = Window.GetWindow(this),
        };
        // Cancelling the edit dialog leaves every entry untouched.
        if (dlg.ShowDialog() != true) return;

        // Preview + confirm.
        var previewRows = entries.Select(e => new PreviewRow
        {
            DisplayName = $"#{e.IssueNumber} — {e.IssueTitle ?? e.SeriesName ?? "?"}",
            PathOrDetail = string.Join(", ", dlg.ChangedFields.Select(f => $"{f.FieldKey} → {f.NewValue}")),
        }).ToList();

        var confirm = new CascadingActionConfirmDialog(
            $"Apply to {entries.Count} Issues",
            previewRows,
            isDelete: false,
            confirmLabelBase: $"Apply to {entries.Count} Items")
        {
            Owner = Window.GetWindow(this),
        };
        // Declining the confirmation also leaves the entries untouched, since nothing is written
        // before this point.
        if (confirm.ShowDialog() != true) return;

        // Apply to each entry + persist.
        foreach (var entry in entries)
        {
            // Each changed value is set by property name; the value must be assignable to that
            // property's type, or SetValue throws, and an unknown name is skipped.
            foreach (var (key, val) in dlg.ChangedFields)
            {
                var prop2 = typeof(ComicLibraryEntry).GetProperty(key);
                prop2?.SetValue(entry, val);
            }
        }
        // All entries are changed in memory first and then persisted one at a time, so an
        // exception partway leaves earlier rows saved and later ones changed only in memory.
        foreach (var entry in entries)
            await ComicLibraryOperations.PersistComicIssueToDbAsync(entry);

        _log($"[LibraryUI] Batch-edited {entries.Count} comic issues: {string.Join(", ", dlg.ChangedFields.Select(f => f.FieldKey))}");
        // Only the issue panel is rebuilt, and only when a series is still selected.
        if (_vm!.SelectedSeries is not null)
            PopulateIssuePanel(_vm.SelectedSeries);
    }

    /// <summary>
    /// Remove a publisher's comics from the library database, then trash the
    /// files. The confirm dialog lists the affected series; the DB rows go
    /// first, then the file-trash plan via <see cref="LibraryDeleteHelper"/>.
    /// </summary>
    private async Task<bool> DeletePublisherAsync(ComicPublisherCardViewModel pub)
    {
        // Preview rows summarise the publisher's comics by series so the confirm dialog shows what
        // the deletion reaches.
        var rows = new List<PreviewRow>();
        try
        {
            using var db = App.DbFactory.Create();
            // The database filters on an exact Publisher match, then grouping happens in memory
            // with null series names under "(unknown)"; three "X" rows and one null give "X (3
            // issues)" and "(unknown) (1 issues)".
            var groups = db.Comics.Where(c => c.Publisher == pub.Name).ToList()
                .GroupBy(c => c.SeriesName ?? "(unknown)")
                .ToList();
            foreach (var g in groups)
                rows.Add(new PreviewRow { DisplayName = $"{g.Key} ({g.Count()} issues)" });
            // With no matching rows, the dialog still gets one row naming the publisher and its
            // folder.
            if (rows.Count == 0)
                rows.Add(new PreviewRow { DisplayName = pub.Name, PathOrDetail = pub.FolderPath });
        }
        catch
        {
            // A failed query falls back to the same single publisher row rather than aborting the
            // delete.
            rows.Add(new PreviewRow { DisplayName = pub.Name, PathOrDetail = pub.FolderPath });
        }

        // The database step runs through the callback and removes content by folder path, not by
        // the publisher name used for the preview; the folder is the only path trashed, and the
        // offline flag is read from the reachability cache.
        var ok = await _deleteHelper!.ConfirmAndDeleteAsync(
            "Delete Publisher — " + pub.Name, rows,
            removeFromDb: async () =>
            {
                await new LibraryContentRemover(App.DbFactory, _log).RemoveAsync(pub.FolderPath);
            },
            pathsToDelete: new[] { pub.FolderPath },
            owner: Window.GetWindow(this),
            driveOffline: _reach.IsOffline(pub.FolderPath));

        // On success the publisher list is reloaded from the database and the cards and empty
        // states are redrawn.
        if (ok)
        {
            await _vm!.LoadPublishersAsync();
            PopulatePublisherCards();
            UpdateEmptyStates();
        }
        return ok;
    }

    /// <summary>
    /// Same flow as the publisher delete, scoped to one series folder: the preview lists each issue
    /// by number and file path.
    /// </summary>
    private async Task<bool> DeleteSeriesAsync(ComicSeriesCardViewModel series)
    {
        var rows = new List<PreviewRow>();
        try
        {
            var issues = await new ComicLibraryReader(App.DbFactory).LoadIssuesAsync(series.FolderPath);
            foreach (var c in issues)
                rows.Add(new PreviewRow { DisplayName = $"#{c.IssueNumber ?? "?"}", PathOrDetail = c.FilePath });
        }
        catch { }
        if (rows.Count == 0)
            rows.Add(new PreviewRow { DisplayName = series.SeriesName, PathOrDetail = series.FolderPath });

        var ok = await _deleteHelper!.ConfirmAndDeleteAsync(
            "Delete Series — " + series.SeriesName, rows,
            removeFromDb: async () =>
            {
                await new LibraryContentRemover(App.DbFactory, _log).RemoveAsync(series.FolderPath);
            },
            pathsToDelete: new[] { series.FolderPath },
            owner: Window.GetWindow(this),
            driveOffline: _reach.IsOffline(series.FolderPath));

        // After a successful delete, re-navigating to the selected publisher reloads its series;
        // the result is returned whether or not a publisher is selected.
        if (ok && _vm!.SelectedPublisher != null)
        {
            await _vm.NavigateToAsync(_vm.SelectedPublisher);
            PopulateSeriesCards();
        }
        return ok;
    }

    /// <summary>
    /// Deletes one issue: its database row, if it has one, and its file, if it has a path.
    /// </summary>
    private async Task<bool> DeleteIssueAsync(ComicIssueRowViewModel issue)
    {
        var entry = issue.SourceEntry;
        var previewRows = new List<PreviewRow>
        {
            new PreviewRow
            {
                DisplayName = $"#{entry.IssueNumber} — {entry.IssueTitle ?? entry.SeriesName ?? "Unknown"}",
                PathOrDetail = entry.FilePath,
            },
        };

        // An issue with no file path passes an empty path list, so only the database step can run.
        var filePaths = !string.IsNullOrEmpty(entry.FilePath) ? new[] { entry.FilePath } : Array.Empty<string>();

        var ok = await _deleteHelper!.ConfirmAndDeleteAsync(
            "Delete Issue — #" + entry.IssueNumber, previewRows,
            removeFromDb: async () =>
            {
                // A DbId of 0 or less means the issue has no database row, so removal is skipped;
                // a row already gone is tolerated because FindAsync then returns null.
                if (entry.DbId > 0)
                {
                    using var db = App.DbFactory.Create();
                    var comic = await db.Comics.FindAsync(entry.DbId);
                    if (comic != null)
                    {
                        db.Comics.Remove(comic);
                        await db.SaveChangesAsync();
                    }
                }
            },
            pathsToDelete: filePaths,
            owner: Window.GetWindow(this),
            driveOffline: _reach.IsOffline(entry.FilePath ?? entry.FolderPath));

        // Re-navigating to the selected series reloads its issues so the deleted row disappears
        // from the list.
        if (ok && _vm!.SelectedSeries != null)
        {
            await _vm.NavigateToAsync(_vm.SelectedSeries);
            PopulateIssuePanel(_vm.SelectedSeries);
        }
        return ok;
    }

    // ── Panel navigation + animation ─────────────────

    private UIElement PanelFor(LibraryLevel level) => level switch
    {
        LibraryLevel.Publishers => PublisherPanel,
        LibraryLevel.Series => SeriesPanel,
        LibraryLevel.Issues => IssuePanel,
        _ => PublisherPanel,
    };

    /// <summary>
    /// Shows one of the three level panels. Animated, the incoming panel slides from offsetOut to 0
    /// while the outgoing one slides from 0 to offsetIn. With a width of 1000 moving forward, the
    /// incoming panel starts at X = 1000 (off to the right) and the outgoing ends at X = -1000;
    /// moving back reverses both.
    /// </summary>
    private void ShowPanel(LibraryLevel level, NavigationDirection direction, bool animate = true)
    {
        // Update view mode button visibility
        ViewModeButton.Visibility = level == LibraryLevel.Issues ? Visibility.Collapsed : Visibility.Visible;

        // ActualWidth is 0 before the first layout pass, so 1280 is used as the slide distance
        // until then.
        var pageWidth = ActualWidth > 0 ? ActualWidth : 1280;
        var offsetOut = direction == NavigationDirection.Forward ? pageWidth : -pageWidth;
        var offsetIn = direction == NavigationDirection.Forward ? -pageWidth : pageWidth;

        var incoming = PanelFor(level);
        // The outgoing panel is whichever other panel is still visible; it is null on first
        // display.
        var outgoing = new[] { PublisherPanel, SeriesPanel, IssuePanel }
            .FirstOrDefault(p => p.Visibility == Visibility.Visible && p != incoming);

        // The snap path also runs during a slide: clearing each animation with null is required,
        // because a running animation overrides the X = 0 set next.
        if (!animate || _isSlidingLocked)
        {
            foreach (var p in new Grid[] { PublisherPanel, SeriesPanel, IssuePanel })
            {
                p.Visibility = p == incoming ? Visibility.Visible : Visibility.Collapsed;
                var tt = GetTranslate(p);
                if (tt is not null)
                {
                    tt.BeginAnimation(TranslateTransform.XProperty, null);
                    tt.X = 0;
                }
            }
            _isSlidingLocked = false;
            return;
        }

        // The incoming panel is made visible before the slide so it renders while moving in.
        incoming.Visibility = Visibility.Visible;
        var incomingTransform = GetTranslate(incoming);
        var outgoingTransform = outgoing is not null ? GetTranslate(outgoing) : null;

        // Placing the panel off-screen before the animation starts keeps it from appearing at X =
        // 0 for a frame.
        if (incomingTransform is not null)
            incomingTransform.X = offsetOut;

        _isSlidingLocked = true;

        var duration = TimeSpan.FromMilliseconds(SlideDurationMs);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var inAnim = new DoubleAnimation(offsetOut, 0, duration) { EasingFunction = ease };
        // Only the incoming animation signals completion; the outgoing one has the same duration,
        // so collapsing the outgoing panel here coincides with its end.
        inAnim.Completed += (_, _) =>
        {
            _isSlidingLocked = false;
            if (outgoing is not null)
                outgoing.Visibility = Visibility.Collapsed;
        };

        // If the incoming panel has no TranslateTransform, nothing animates and Completed never
        // fires, so the lock stays set until the next ShowPanel call takes the snap path and
        // clears it.
        incomingTransform?.BeginAnimation(TranslateTransform.XProperty, inAnim);

        if (outgoingTransform is not null)
        {
            var outAnim = new DoubleAnimation(0, offsetIn, duration) { EasingFunction = ease };
            outgoingTransform.BeginAnimation(TranslateTransform.XProperty, outAnim);
        }
    }

    /// <summary>
    /// Returns null when the element is not a FrameworkElement or its RenderTransform is not a
    /// plain TranslateTransform (a TransformGroup, for example).
    /// </summary>
    private static TranslateTransform? GetTranslate(UIElement el)
    {
        return (el as FrameworkElement)?.RenderTransform as TranslateTransform;
    }

    // ── Level 1: Publisher cards ─────────────────────

    private void PopulatePublisherCards()
    {
        // Both the card grid and the list view are rebuilt from the same filtered set on every
        // call, so switching view mode does not need a re-render.
        PublisherCardHost.Children.Clear();
        PublisherListView.Items.Clear();

        // The search term is trimmed; an empty or whitespace-only term shows every publisher.
        var term = (_vm!.SearchText ?? "").Trim();
        // Filtering is a case-insensitive substring match on the publisher name only: "mar"
        // matches "Marvel".
        var filtered = string.IsNullOrEmpty(term)
            ? _vm.Publishers.AsEnumerable()
            : _vm.Publishers.Where(p =>
                p.Name.Contains(term, StringComparison.OrdinalIgnoreCase));

        var toShow = filtered.ToList();
        foreach (var pub in toShow)
        {
            var card = BuildPublisherCard(pub);
            PublisherCardHost.Children.Add(card);
            PublisherListView.Items.Add(pub);
        }

        // The header reads "Comics Library" with no publishers, "Comics Library — 12 publishers"
        // without a search, and "Comics Library — 3 of 12 publishers" while filtering.
        PublisherHeaderText.Text = _vm.Publishers.Count == 0
            ? "Comics Library"
            : string.IsNullOrEmpty(term)
                ? $"Comics Library — {_vm.Publishers.Count} publishers"
                : $"Comics Library — {toShow.Count} of {_vm.Publishers.Count} publishers";

        UpdateEmptyStates();
    }

    /// <summary>
    /// Builds one publisher card: an art column (image, or an accent bar when there is none) with
    /// the name below it, plus a badge column showing the series count.
    /// </summary>
    private Border BuildPublisherCard(ComicPublisherCardViewModel pub)
    {
        var shadow = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 6, Opacity = 0.1, ShadowDepth = 1, Direction = 270,
        };

        // Cards with art are 310 wide with a fixed 200-wide image column; cards without art are
        // 280 wide with a 170-wide column.
        const double cardImageHeight = 280;
        // The art lookup probes the disk for each card on every re-render, so a newly set or
        // cleared image shows up on the next populate.
        var artPath = FindPublisherArt(pub.FolderPath);
        var hasArt = artPath != null;
        var cardWidth = hasArt ? 310 : 280;
        var card = new Border
        {
            Width = cardWidth, CornerRadius = new CornerRadius(8),
            Margin = new Thickness(8), Cursor = Cursors.Hand,
            Effect = shadow, Tag = pub, ClipToBounds = true,
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        card.BorderThickness = new Thickness(1);

        var outerGrid = new Grid();
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var contentGrid = new Grid();
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cardImageHeight) });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(contentGrid, 0);
        outerGrid.Children.Add(contentGrid);

        if (hasArt)
        {
            contentGrid.Width = 200;

            // A bitmap that fails to load is ignored and the card appears without an image.
            try
            {
                var image = new Image
                {
                    Width = 200, Height = cardImageHeight,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Source = LoadCardBitmap(artPath!),
                };
                Grid.SetRow(image, 0);
                contentGrid.Children.Add(image);
            }
            catch { }
        }
        else
        {
            contentGrid.Width = 170;

            var accent = new Rectangle
            {
                Width = 4, HorizontalAlignment = HorizontalAlignment.Left,
            };
            accent.SetResourceReference(Shape.FillProperty, "WindowAccentLineBrush");
            Grid.SetRow(accent, 0);
            contentGrid.Children.Add(accent);
        }

        // Name textblock
        var nameBlock = new TextBlock
        {
            Text = pub.Name, FontWeight = FontWeights.SemiBold, FontSize = 13,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 44, Margin = new Thickness(8, 6, 8, 6), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(nameBlock, 1);
        contentGrid.Children.Add(nameBlock);

        // Badge column
        var badgeStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(8),
        };
        Grid.SetColumn(badgeStack, 1);
        outerGrid.Children.Add(badgeStack);

        // Library pattern: purple badge with series count
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            BorderThickness = new Thickness(1),
        };
        badge.SetResourceReference(Border.BackgroundProperty, "WatcherBadgeBackground");
        badge.SetResourceReference(Border.BorderBrushProperty, "WatcherBadgeBorder");

        var badgeText = new TextBlock
        {
            Text = pub.SeriesCountLabel,
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.SetResourceReference(TextBlock.ForegroundProperty, "WatcherBadgeForeground");
        badge.Child = badgeText;
        badgeStack.Children.Add(badge);

        card.Child = outerGrid;

        // The placeholder menu is replaced on every opening with one built from the card's Tag, so
        // the menu always matches the publisher behind that card.
        card.ContextMenu = new ContextMenu();
        card.ContextMenuOpening += (s, _) =>
        {
            ((Border)s).ContextMenu = _pubMenuBuilder!.Build((ComicPublisherCardViewModel)((Border)s).Tag);
        };

        // Hover swaps the border brush by resource key and thickens it; leaving restores both.
        card.MouseEnter += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush");
            card.BorderThickness = new Thickness(2);
        };
        card.MouseLeave += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            card.BorderThickness = new Thickness(1);
        };
        // The slide starts before the series load, so the Series panel animates while
        // NavigateToAsync runs; the cards, genre filter list and empty states are filled after the
        // load completes.
        card.MouseLeftButtonUp += async (_, _) =>
        {
            var vm = (ComicPublisherCardViewModel)card.Tag;
            ShowPanel(LibraryLevel.Series, NavigationDirection.Forward);
            SetLoadingOverlay(true);
            await _vm!.NavigateToAsync(vm);
            SetLoadingOverlay(false);
            UpdateBreadcrumb();
            PopulateSeriesCards();
            GenreFilterList.ItemsSource = _vm.AvailableGenres;
            UpdateEmptyStates();
        };

        return card;
    }

    /// <summary>
    /// Builds a fixed publisher menu; the clear-image item is disabled when no art file is found
    /// for the folder.
    /// </summary>
    private ContextMenu BuildPublisherContextMenu(ComicPublisherCardViewModel pub)
    {
        var contextMenu = new ContextMenu();

        var assignArtItem = new MenuItem { Header = "🖼 Set / Replace Publisher Image…" };
        assignArtItem.Click += (_, _) => AssignPublisherArt(pub);
        contextMenu.Items.Add(assignArtItem);

        var hasArt = FindPublisherArt(pub.FolderPath) != null;
        var clearArtItem = new MenuItem { Header = "✕ Clear Publisher Image", IsEnabled = hasArt };
        clearArtItem.Click += (_, _) => ClearPublisherArt(pub);
        contextMenu.Items.Add(clearArtItem);

        contextMenu.Items.Add(new Separator());

        var openExplorerItem = new MenuItem { Header = "📂 Open in Explorer" };
        openExplorerItem.Click += (_, _) => ExplorerHelper.OpenFolder(pub.FolderPath);
        contextMenu.Items.Add(openExplorerItem);

        return contextMenu;
    }

    /// <summary>
    /// Adds an image to a publisher, written as the folder's folder.* file.
    /// Existing folder.* files are cleared first so only one image is in play.
    /// </summary>
    private void AssignPublisherArt(ComicPublisherCardViewModel pub)
    {
        // A publisher folder that no longer exists returns before any file dialog opens.
        if (!Directory.Exists(pub.FolderPath)) return;
        var dialog = new OpenFileDialog
        {
            Title = "Set image for " + pub.Name + "  —  ideal size: 200 × 280 px",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Every existing folder.* file is deleted, clearing read-only attributes first; a file
            // that cannot be deleted is skipped and the copy still proceeds.
            foreach (var f in Directory.EnumerateFiles(pub.FolderPath, "folder.*"))
            {
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { }
            }
            // The destination keeps the chosen file's extension: picking "logo.png" writes
            // "folder.png", which the art lookup then finds.
            var dest = Path.Combine(pub.FolderPath, "folder" + Path.GetExtension(dialog.FileName));
            File.Copy(dialog.FileName, dest, overwrite: true);
            _log("[LibraryUI] Publisher image set: " + dest);
            // All publisher cards are rebuilt so the changed card's width and layout are
            // recomputed.
            PopulatePublisherCards();
        }
        catch (Exception ex) { _toast?.Show("Set Publisher Image", "Could not set image: " + ex.Message); }
    }

    /// <summary>
    /// Deletes only the file the art lookup returns first: with folder.jpg and poster.jpg both
    /// present, folder.jpg goes and the card then shows poster.jpg.
    /// </summary>
    private void ClearPublisherArt(ComicPublisherCardViewModel pub)
    {
        var art = FindPublisherArt(pub.FolderPath);
        if (art == null) return;
        try
        {
            File.SetAttributes(art, FileAttributes.Normal);
            File.Delete(art);
            _log("[LibraryUI] Publisher image cleared: " + art);
            PopulatePublisherCards();
        }
        catch (Exception ex) { _toast?.Show("Clear Publisher Image", "Could not clear image: " + ex.Message); }
    }

    /// <summary>
    /// Checks a fixed list of file names in priority order and returns the first that exists; a
    /// null or empty folder path returns null without touching the disk.
    /// </summary>
    private static string? FindPublisherArt(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath)) return null;
        foreach (var name in new[] { "folder.jpg", "folder.jpeg", "folder.png", "folder.webp", "folder.bmp", "poster.jpg", "logo.png", "cover.jpg" })
        {
            var path = System.IO.Path.Combine(folderPath, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open and can later be
    /// deleted or overwritten; decoding to a width of 300 limits memory, and Freeze makes the
    /// bitmap immutable and usable from other threads. An unreadable or missing file throws, which
    /// the callers catch.
    /// </summary>
    private static BitmapImage LoadCardBitmap(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.DecodePixelWidth = 300;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    // ── Level 2: Series cards ────────────────────────

    private void PopulateSeriesCards()
    {
        // Handlers from the previous cards are detached first; otherwise the series view models
        // would keep discarded cards and images alive and keep updating them.
        foreach (var (inpc, handler) in _seriesCardSubs)
            inpc.PropertyChanged -= handler;
        _seriesCardSubs.Clear();

        SeriesCardHost.Children.Clear();
        SeriesListView.Items.Clear();

        // Cards and list rows both come from _vm.FilteredSeries, read after the filter, sort and
        // search setters in the handlers below have run.
        foreach (var series in _vm!.FilteredSeries)
        {
            var card = BuildSeriesCard(series);
            SeriesCardHost.Children.Add(card);
            SeriesListView.Items.Add(series);
        }

        SeriesHeaderText.Text = _vm.SeriesHeaderText;
        UpdateEmptyStates();
    }

    /// <summary>
    /// Returns the outer wrapper, not the card, so the glow effect is drawn outside the card's
    /// clipped bounds.
    /// </summary>
    private Border BuildSeriesCard(ComicSeriesCardViewModel series)
    {
        // The glow lives on an unclipped wrapper so the card's ClipToBounds doesn't cut it off.
        var wrapper = new Border
        {
            Margin = new Thickness(8),
            Effect = series.IsFullyCollected ? GlowEffects.Glow(GlowColor.Gold) : GlowEffects.Ambient(),
        };
        var card = new Border
        {
            Width = 160, CornerRadius = new CornerRadius(8),
            Cursor = Cursors.Hand,
            ClipToBounds = true, Tag = series,
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        card.BorderThickness = new Thickness(1);
        wrapper.Child = card;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(240) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Cover area
        var coverGrid = new Grid();
        var placeholder = new Border
        {
            Height = 240,
        };
        placeholder.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
        var placeholderLabel = new TextBlock
        {
            Text = "★", FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        placeholderLabel.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
        placeholder.Child = placeholderLabel;
        coverGrid.Children.Add(placeholder);

        // The image starts transparent over the placeholder; a cover that is already loaded is
        // shown at once, and one that arrives later fades in through the handler below.
        var img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0 };
        coverGrid.Children.Add(img);

        if (series.CoverImage is not null)
        {
            img.Source = series.CoverImage;
            img.Opacity = 1;
        }
        // The handler captures this card's image and its series; storing the pair lets the next
        // PopulateSeriesCards detach it.
        PropertyChangedEventHandler coverHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(ComicSeriesCardViewModel.CoverImage)
                && series.CoverImage is not null)
            {
                img.Source = series.CoverImage;
                AnimateOpacity(img, 0, 1, SlideDurationMs);
            }
        };
        series.PropertyChanged += coverHandler;
        _seriesCardSubs.Add((series, coverHandler));

        // Status badge
        if (series.Status != SeriesStatus.Healthy)
        {
            var statusBadge = new Border { Padding = new Thickness(4, 3, 4, 3) };
            statusBadge.HorizontalAlignment = HorizontalAlignment.Right;
            statusBadge.VerticalAlignment = VerticalAlignment.Top;
            statusBadge.SetResourceReference(Border.BackgroundProperty,
                series.Status == SeriesStatus.NeedsReview ? "StatusBadgeWarnBg" : "StatusBadgeErrBg");
            var badgeText = new TextBlock
            {
                Text = series.StatusBadgeText, FontSize = 11, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            badgeText.SetResourceReference(TextBlock.ForegroundProperty,
                series.Status == SeriesStatus.NeedsReview ? "StatusBadgeWarnFg" : "StatusBadgeErrFg");
            statusBadge.Child = badgeText;
            coverGrid.Children.Add(statusBadge);
        }

        // Offline badge
        LibraryBadges.AddTo(coverGrid, LibraryBadges.KindsFor(
            identified: true, upgradeLocked: false, managedManually: false,
            offline: _reach.IsOffline(series.FolderPath)));

        Grid.SetRow(coverGrid, 0);
        grid.Children.Add(coverGrid);

        // Card info
        var infoStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 4, 8, 4),
        };

        var titleBlock = new TextBlock
        {
            Text = series.DisplayTitle, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 40,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 2),
        };
        infoStack.Children.Add(titleBlock);

        var infoBlock = new TextBlock { Text = series.YearIssueCaption, FontSize = 11, Margin = new Thickness(0, 0, 0, 2) };
        infoBlock.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        infoStack.Children.Add(infoBlock);

        if (!string.IsNullOrWhiteSpace(series.Genre))
        {
            var genreBadge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1) };
            genreBadge.SetResourceReference(Border.BackgroundProperty, "WatcherBadgeBackground");
            genreBadge.SetResourceReference(Border.BorderBrushProperty, "WatcherBadgeBorder");
            genreBadge.BorderThickness = new Thickness(1);
            var genreText = new TextBlock { Text = series.Genre, FontSize = 10 };
            genreText.SetResourceReference(TextBlock.ForegroundProperty, "WatcherBadgeForeground");
            genreBadge.Child = genreText;
            infoStack.Children.Add(genreBadge);
        }

        Grid.SetRow(infoStack, 1);
        grid.Children.Add(infoStack);
        card.Child = grid;

        // Like the publisher card, the menu is rebuilt from the card's Tag each time it opens.
        card.ContextMenu = new ContextMenu();
        card.ContextMenuOpening += (s, _) =>
        {
            ((Border)s).ContextMenu = _seriesMenuBuilder!.Build((ComicSeriesCardViewModel)((Border)s).Tag);
        };

        card.MouseEnter += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush");
            card.BorderThickness = new Thickness(2);
        };
        card.MouseLeave += (_, _) =>
        {
            card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            card.BorderThickness = new Thickness(1);
        };
        // Clicking starts the slide to the Issues panel, loads the series' issues, then fills the
        // breadcrumb, issue panel and empty states.
        card.MouseLeftButtonUp += async (_, _) =>
        {
            var vm = (ComicSeriesCardViewModel)card.Tag;
            ShowPanel(LibraryLevel.Issues, NavigationDirection.Forward);
            SetLoadingOverlay(true);
            await _vm!.NavigateToAsync(vm);
            SetLoadingOverlay(false);
            UpdateBreadcrumb();
            PopulateIssuePanel(vm);
            UpdateEmptyStates();
        };

        return wrapper;
    }

    /// <summary>
    /// Builds a series menu with only the edit and open-in-Explorer items.
    /// </summary>
    private ContextMenu BuildSeriesContextMenu(ComicSeriesCardViewModel series)
    {
        var contextMenu = new ContextMenu();

        // Edit Series Metadata
        var editItem = new MenuItem { Header = "✏ Edit Series Metadata…" };
        editItem.Click += (_, _) => OpenSeriesEditor(series);
        contextMenu.Items.Add(editItem);

        // Open in Explorer
        var openExplorerItem = new MenuItem { Header = "📂 Open in Explorer" };
        openExplorerItem.Click += (_, _) => ExplorerHelper.OpenFolder(series.FolderPath);
        contextMenu.Items.Add(openExplorerItem);

        return contextMenu;
    }

    /// <summary>
    /// Refreshes the series entry first so the modal editor opens with current values, then copies
    /// any edits back onto the card view model and re-renders.
    /// </summary>
    private async void OpenSeriesEditor(ComicSeriesCardViewModel series)
    {
        _ops?.RefreshSeriesEntry(series.SourceEntry);
        var editor = new ComicSeriesEditorWindow(series.SourceEntry, _log, _metaService, _settings.PreferredComicsProvider)
        {
            Owner = Window.GetWindow(this),
        };
        editor.ShowDialog();

        // Closing the editor without changes leaves the card untouched.
        if (!editor.Changed) return;

        // Folder rename: point the card at the renamed folder.
        if (editor.FolderWasRenamed)
        {
            // After a folder rename the card points at the new folder, and its cover is cleared
            // because the old one was read from the previous path.
            series.FolderPath = series.SourceEntry.FolderPath;
            series.CoverImage = null;
        }

        // Apply the edited metadata to the card.
        series.SeriesName = series.SourceEntry.SeriesName;
        series.CoverYear = series.SourceEntry.CoverYear;
        series.Genre = series.SourceEntry.Genre;
        // The filter lists are refreshed as well as the card, since an edited genre or year can
        // change which filter values exist.
        _vm!.RefreshSeriesCard(series);
        _vm.RefreshSeriesFilters();
        PopulateSeriesCards();
    }

    // ── Level 3: Issue panel (filmstrip layout) ──────

    private void PopulateIssuePanel(ComicSeriesCardViewModel series)
    {
        // Filmstrip header
        FilmstripSeriesName.Text = series.DisplayTitle;
        // The header's cover and placeholder change only when this series has a cover loaded.
        if (series.CoverImage is not null)
        {
            FilmstripSeriesCover.Source = series.CoverImage;
            FilmstripSeriesCoverPlaceholder.Visibility = Visibility.Collapsed;
        }

        // Progress: N owned out of M available
        var total = _vm!.Issues.Count;
        var owned = _vm.Issues.Count(i => i.Status != IssueStatus.Missing);
        FilmstripProgress.Maximum = total > 0 ? total : 1;
        FilmstripProgress.Value = owned;
        FilmstripProgressLabel.Text = $"{owned} / {total} owned";

        RefreshIssueList();
        UpdateEmptyStates();
    }

    /// <summary>
    /// With no search term, the list binds to the view model's issue collection itself; with a
    /// term, it binds to a filtered snapshot that does not track later changes to that collection.
    /// </summary>
    private void RefreshIssueList()
    {
        var term = (_vm!.SearchText ?? "").Trim();
        if (string.IsNullOrEmpty(term))
        {
            IssueListView.ItemsSource = _vm.Issues;
            return;
        }

        // A case-insensitive substring match on issue number, title, writer or characters, where
        // null fields never match: "spider" matches Characters "Spider-Man, Mary Jane".
        IssueListView.ItemsSource = _vm.Issues.Where(i =>
            (i.SourceEntry.IssueNumber?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (i.SourceEntry.IssueTitle?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (i.SourceEntry.Writer?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (i.SourceEntry.Characters?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
        ).ToList();
    }

    private void IssueListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a non-null selection updates the detail; clearing the selection leaves the last
        // issue shown.
        if (IssueListView.SelectedItem is ComicIssueRowViewModel item)
        {
            // IssueDetail is read right after SelectedIssue is assigned, so the detail pane
            // reflects the new row.
            _vm!.SelectedIssue = item;
            PopulateIssueDetail(_vm.IssueDetail);
        }
    }

    /// <summary>
    /// Fills the detail pane from a detail view model; null shows the placeholder instead.
    /// </summary>
    private void PopulateIssueDetail(ComicIssueDetailViewModel? detail)
    {
        if (detail == null)
        {
            IssueDetailPlaceholder.Visibility = Visibility.Visible;
            IssueDetailContent.Visibility = Visibility.Collapsed;
            return;
        }

        IssueDetailPlaceholder.Visibility = Visibility.Collapsed;
        IssueDetailContent.Visibility = Visibility.Visible;

        DetailIssueNumber.Text = detail.IssueNumberDisplay;
        DetailSeriesName.Text = detail.SeriesName;
        DetailIssueTitle.Text = detail.IssueTitle;
        DetailCoverDate.Text = detail.CoverDateDisplay;
        DetailFormatBadge.Visibility = string.IsNullOrWhiteSpace(detail.ComicFormat) ? Visibility.Collapsed : Visibility.Visible;
        DetailFormatText.Text = detail.ComicFormat ?? "";
        DetailVariantBadge.Visibility = detail.VariantVisibility;
        DetailVariantText.Text = detail.Variant ?? "";
        DetailDescription.Text = detail.DescriptionDisplay;
        DetailDescExpandBtn.Visibility = detail.CanExpandDescription ? Visibility.Visible : Visibility.Collapsed;
        DetailDescExpandBtn.Content = detail.ExpandCollapseLabel;

        // Story arc pills
        StoryArcPills.Children.Clear();
        if (!string.IsNullOrWhiteSpace(detail.Entry.StoryArc))
        {
            // Story arcs are split on commas with empty parts dropped and each trimmed: "A, B,,C"
            // gives three pills, A, B and C, with no cap.
            foreach (var arc in detail.Entry.StoryArc.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                StoryArcPills.Children.Add(MakePill(arc.Trim(), "WatcherBadgeBackground", "WatcherBadgeForeground"));
            }
        }

        // Character pills
        CharacterPills.Children.Clear();
        if (!string.IsNullOrWhiteSpace(detail.Entry.Characters))
        {
            // At most 8 character pills are shown, in the order stored.
            foreach (var ch in detail.Entry.Characters.Split(',', StringSplitOptions.RemoveEmptyEntries).Take(8))
            {
                CharacterPills.Children.Add(MakePill(ch.Trim(), "WatcherBadgeBackground", "WatcherBadgeForeground", 10));
            }
        }

        // Location pills
        LocationPills.Children.Clear();
        if (!string.IsNullOrWhiteSpace(detail.Entry.Locations))
        {
            // At most 6 location pills are shown, with a different foreground key than characters.
            foreach (var loc in detail.Entry.Locations.Split(',', StringSplitOptions.RemoveEmptyEntries).Take(6))
            {
                LocationPills.Children.Add(MakePill(loc.Trim(), "WatcherBadgeBackground", "SubtleForeground", 10));
            }
        }

        // Credits
        CreditsGrid.Children.Clear();
        // Credit rows whose visibility is Collapsed are skipped entirely, so only credits present
        // on the issue add a label and value pair.
        AddCreditRow("Writer", detail.Writer, detail.WriterVisibility);
        AddCreditRow("Penciller", detail.Penciller, detail.PencillerVisibility);
        AddCreditRow("Inker", detail.Inker, detail.InkerVisibility);
        AddCreditRow("Colorist", detail.Colorist, detail.ColoristVisibility);
        AddCreditRow("Letterer", detail.Letterer, detail.LettererVisibility);
        AddCreditRow("Cover Art", detail.CoverArtist, detail.CoverArtistVisibility);
        AddCreditRow("Editor", detail.Editor, detail.EditorVisibility);

        // File info
        FileInfoGrid.Children.Clear();
        AddInfoRow("File", detail.FilePathDisplay);
        AddInfoRow("Size", detail.SizeDisplay);
        AddInfoRow("Pages", detail.PageCountDisplay);
        AddInfoRow("CV ID", detail.ComicVineIdDisplay);
        AddInfoRow("Metron ID", detail.MetronIdDisplay);
        // The confidence row is built by hand because it shows a bar rather than text.
        var confLabel = new TextBlock { Text = "Confidence", FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
        confLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        FileInfoGrid.Children.Add(confLabel);
        var confBar = new ProgressBar
        {
            Width = 80, Height = 6, Value = detail.ConfidenceValue, Maximum = 100,
            BorderThickness = new Thickness(0), Margin = new Thickness(0, 4, 0, 2),
        };
        // Colour bands: 80 and above use the OK colour, 50 to 79 the warning colour, and anything
        // lower the error colour; a value of 65 shows as a warning.
        var foregroundKey = detail.ConfidenceValue >= 80 ? "StatusBadgeOkFg"
            : detail.ConfidenceValue >= 50 ? "StatusBadgeWarnFg" : "StatusBadgeErrFg";
        confBar.SetResourceReference(Control.ForegroundProperty, foregroundKey);
        confBar.SetResourceReference(Control.BackgroundProperty, "ShimmerBase");
        FileInfoGrid.Children.Add(confBar);

        // Cover
        DetailCoverImage.Source = detail.CoverImage;
        DetailCoverPlaceholder.Visibility = detail.HasCover ? Visibility.Collapsed : Visibility.Visible;

        // Re-wire cover image on detail change. A cover that arrives after another issue was
        // chosen belongs to a detail no longer shown, so it is not put up.
        detail.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName == nameof(ComicIssueDetailViewModel.CoverImage) && detail == _vm?.IssueDetail)
            {
                DetailCoverImage.Source = detail.CoverImage;
                // The fade runs only when a cover is present; the placeholder visibility is
                // recomputed either way.
                if (detail.HasCover) AnimateOpacity(DetailCoverImage, 0, 1, SlideDurationMs);
                DetailCoverPlaceholder.Visibility = detail.HasCover ? Visibility.Collapsed : Visibility.Visible;
            }
        };
    }

    /// <summary>
    /// Adds a label and value pair to the credits grid unless the row is collapsed; a null value
    /// shows as an empty string.
    /// </summary>
    private void AddCreditRow(string label, string value, Visibility vis)
    {
        if (vis == Visibility.Collapsed) return;
        var lbl = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        var val = new TextBlock { Text = value ?? "", FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        CreditsGrid.Children.Add(lbl);
        CreditsGrid.Children.Add(val);
    }

    /// <summary>
    /// Adds a label and value pair to the file-info grid; unlike credit rows these are always
    /// added.
    /// </summary>
    private void AddInfoRow(string label, string value)
    {
        var lbl = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        var val = new TextBlock { Text = value, FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        FileInfoGrid.Children.Add(lbl);
        FileInfoGrid.Children.Add(val);
    }

    /// <summary>
    /// The border uses the same brush key as the background, so the pill shows as a solid block of
    /// one colour.
    /// </summary>
    private Border MakePill(string text, string bgKey, string fgKey, double fontSize = 11)
    {
        var pill = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 4),
            BorderThickness = new Thickness(1),
        };
        pill.SetResourceReference(Border.BackgroundProperty, bgKey);
        pill.SetResourceReference(Border.BorderBrushProperty, bgKey);
        var tb = new TextBlock { Text = text, FontSize = fontSize };
        tb.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        pill.Child = tb;
        return pill;
    }

    // ── Breadcrumb ───────────────────────────────────

    private void BreadcrumbRoot_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing at the root; otherwise it returns to publishers using the cards already
        // built, without reloading them.
        if (_vm!.CurrentLevel == LibraryLevel.Publishers) return;
        _vm.NavigateToRoot();
        ShowPanel(LibraryLevel.Publishers, NavigationDirection.Back);
        UpdateBreadcrumb();
        UpdateEmptyStates();
    }

    private void BreadcrumbPublisher_Click(object sender, RoutedEventArgs e)
    {
        // Acts only from the Issues level, stepping back one level to the series already loaded.
        if (_vm!.CurrentLevel != LibraryLevel.Issues) return;
        _vm.NavigateBack();
        ShowPanel(LibraryLevel.Series, NavigationDirection.Back);
        UpdateBreadcrumb();
        UpdateEmptyStates();
    }

    // ── Search / Clear / ViewMode ────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The view model's search text changes at once, but rendering waits for the debounce
        // timer.
        _vm!.SearchText = SearchBox.Text;
        SearchWatermark.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        SearchClearBtn.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        // Each keystroke restarts the 250 ms timer: typing four characters 100 ms apart gives one
        // render 250 ms after the last one. The handler is removed before it is added so it is
        // attached exactly once.
        _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _searchDebounce.Stop();
        _searchDebounce.Tick -= SearchDebounce_Tick;
        _searchDebounce.Tick += SearchDebounce_Tick;
        _searchDebounce.Start();
    }

    private void SearchDebounce_Tick(object? sender, EventArgs e)
    {
        // Stopping the timer makes each burst of typing produce exactly one render.
        _searchDebounce!.Stop();
        switch (_vm!.CurrentLevel)
        {
            case LibraryLevel.Publishers:
                PopulatePublisherCards();
                break;
            case LibraryLevel.Series:
                PopulateSeriesCards();
                break;
            // At the Issues level only the issue list is re-filtered; the header and progress are
            // left as they are.
            case LibraryLevel.Issues:
                RefreshIssueList();
                break;
        }
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text raises TextChanged, so the clear follows the same debounced re-render
        // path.
        SearchBox.Text = "";
        SearchBox.Focus();
    }

    private void ViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        // The toggle affects the current level only; the Issues level has no case because the
        // button is hidden there.
        _vm!.ToggleViewMode();
        switch (_vm.CurrentLevel)
        {
            case LibraryLevel.Publishers:
                PublisherGridScroll.Visibility = _vm.IsGridModePublishers ? Visibility.Visible : Visibility.Collapsed;
                PublisherListView.Visibility = _vm.IsGridModePublishers ? Visibility.Collapsed : Visibility.Visible;
                // The button label names the mode now shown: "⊞ Grid" while cards are visible.
                ViewModeButton.Content = _vm.IsGridModePublishers ? "⊞ Grid" : "☰ List";
                break;
            case LibraryLevel.Series:
                SeriesGridScroll.Visibility = _vm.IsGridModeSeries ? Visibility.Visible : Visibility.Collapsed;
                SeriesListView.Visibility = _vm.IsGridModeSeries ? Visibility.Collapsed : Visibility.Visible;
                ViewModeButton.Content = _vm.IsGridModeSeries ? "⊞ Grid" : "☰ List";
                break;
        }
    }

    /// <summary>
    /// Re-runs the library load for the current level — same path the Refresh
    /// toolbar button uses.
    /// </summary>
    public void Reload()
    {
        // Before the control has loaded there is nothing to refresh, so the call is ignored.
        if (_vm == null) return;
        RefreshButton_Click(this, new RoutedEventArgs());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The reachability refresh runs alongside the sync and reload and is not awaited.
        _ = RefreshReachabilityAsync();
        SetLoadingOverlay(true);
        // The rescan first (new or removed series and issue files), so the reload sees it.
        if (App.LibrarySync != null) await App.LibrarySync.SyncAllAsync();
        // At the Issues level only the sync and reachability refresh run; the open issue list is
        // not reloaded here.
        switch (_vm!.CurrentLevel)
        {
            case LibraryLevel.Publishers:
                await _vm.LoadPublishersAsync();
                PopulatePublisherCards();
                break;
            case LibraryLevel.Series:
                if (_vm.SelectedPublisher != null)
                {
                    await _vm.NavigateToAsync(_vm.SelectedPublisher);
                    PopulateSeriesCards();
                    GenreFilterList.ItemsSource = _vm.AvailableGenres;
                }
                break;
        }
        SetLoadingOverlay(false);
    }

    private void AliasesButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the alias manager as a modal dialog over the host window.
        var win = new ComicAliasManagerWindow(_aliasService) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void DuplicatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Gather every configured comic library folder.
        var folders = _settings.Libraries
            .Where(l => l.Type == "Comic" && !string.IsNullOrEmpty(l.Path))
            .Select(l => l.Path!)
            .ToList();

        if (folders.Count == 0)
        {
            ThemedMessageDialog.Show(
                "No comic library folder is configured.\n\nAdd one in Settings → Libraries first.",
                "Find Duplicate Versions",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var win = new ComicDuplicateFinderWindow(folders, _settings, _log) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    // ── Scan trigger (manual library scan) ───────────

    private void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        // A scan builds its own queue and service pipeline each time, apart from this control's
        // operations object, and opens a non-modal results window bound to that queue.
        var options = new ScanOptionsDialog(null);
        if (options.ShowDialog() != true) return;

        // A missing folder is reported and nothing is built.
        if (!Directory.Exists(options.ScanFolder))
        {
            ThemedMessageDialog.Show($"Folder not found:\n{options.ScanFolder}",
                "Scan Comics", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var queue = new ComicScanQueue(_parser, _log);
        var namingConvSvc = new CylaVan.Services.NamingConventions.NamingConventionService(_settings, _log);
        var pathBuilder = new PathBuilderService(_settings, _parser,
            new DirectoryCacheService(), namingConvSvc, _log);
        var comicInfoSvc = new ComicInfoService(_log, _settings);
        var comicOps = new ComicLibraryOperations(_log, new ComicCoverService(_log, _settings));

        var win = new ScanResultsWindow(queue, pathBuilder, new FileCopyService(), comicInfoSvc, comicOps, options.UpdateComicInfo, options.MoveToLibrary, options.ConvertCbr)
        {
            Owner = Window.GetWindow(this),
        };
        win.Show();

        // The tab's status bar follows the scan too: the file in hand, then how many files parsed.
        _scanQueue = queue;
        // These locals are shared by the three event handlers: FileScanned records the current
        // file name and counts parsed files, progress reports read the name, and completion
        // reports the count; with 10 files of which 7 parse, the bar ends showing 7.
        string current = "";
        int parsed = 0;
        queue.FileScanned += r => { current = Path.GetFileName(r.FilePath); if (r.Parsed != null) parsed++; };
        queue.ProgressChanged += (done, total) => ShowScanProgress(done, total, current);
        queue.ScanCompleted += () => ShowScanComplete(parsed);

        // The scan task is discarded, so its outcome is known only through the queue's events.
        _ = queue.StartScan(options.ScanFolder, options.IncludeSubfolders);
        _log($"[LibraryUI] Comic scan started: \"{options.ScanFolder}\" (subfolders={options.IncludeSubfolders})");
    }

    // ── Sidebar toggle ───────────────────────────────

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // The open state is flipped on each click, and the column width follows it between 0 and
        // SidebarWidth.
        _sidebarOpen = !_sidebarOpen;

        // A column width is a GridLength, which a DoubleAnimation can't drive: it is set directly.
        SidebarColumn.Width = new GridLength(_sidebarOpen ? SidebarWidth : 0);
    }

    // ── Filter event handlers ────────────────────────

    private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // These filter handlers can run before Window_Loaded has created the view model, for
        // instance while the XAML sets its initial values, hence the null guard.
        if (_vm is null) return;
        // The selected item's text becomes the sort mode, with "Name" when no item or no string
        // content is selected.
        _vm.SortMode = (SortCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "Name";
        PopulateSeriesCards();
    }

    private void StatusFilter_Checked(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The status filter comes from the radio button's Tag, with "All" when no tag is set.
        _vm.StatusFilter = (sender as RadioButton)?.Tag as string ?? "All";
        PopulateSeriesCards();
        UpdateClearFiltersButton();
    }

    private void YearFilter_Changed(object sender, TextChangedEventArgs e)
    {
        if (_vm is null) return;
        // Empty or non-numeric year text means no bound: "1985" gives 1985, while "19x5" gives
        // null.
        _vm.YearFrom = int.TryParse(YearFromBox.Text, out var yf) ? yf : null;
        _vm.YearTo = int.TryParse(YearToBox.Text, out var yt) ? yt : null;
        PopulateSeriesCards();
        UpdateClearFiltersButton();
    }

    private void GenreFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Each event flips the genre named by the checkbox's text in the view model's filter set.
        if (sender is CheckBox cb && cb.Content is string genre)
            _vm.ToggleGenreFilter(genre);
        PopulateSeriesCards();
        UpdateClearFiltersButton();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // The view model's filters are cleared first, then each filter control is reset to match.
        _vm!.ClearFilters();
        SearchBox.Text = "";
        YearFromBox.Text = "";
        YearToBox.Text = "";
        StatusAll.IsChecked = true;
        // The walk covers only checkboxes currently in the visual tree under the genre list.
        foreach (var cb in GetDescendants<CheckBox>(GenreFilterList))
            cb.IsChecked = false;
        PopulateSeriesCards();
        UpdateClearFiltersButton();
    }

    private void UpdateClearFiltersButton()
    {
        // The button shows only while the view model reports an active filter.
        ClearFiltersBtn.Visibility = _vm!.IsFilterActive ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── ListView double-click handlers ───────────────

    private void PublisherListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // With nothing selected the event is marked handled, which stops any menu from opening.
        if (PublisherListView.SelectedItem is ComicPublisherCardViewModel pub)
            PublisherListView.ContextMenu = _pubMenuBuilder!.Build(pub);
        else
            e.Handled = true;
    }

    private void SeriesListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Same as the publisher list: the series menu is rebuilt from the selection each time it
        // opens.
        if (SeriesListView.SelectedItem is ComicSeriesCardViewModel series)
            SeriesListView.ContextMenu = _seriesMenuBuilder!.Build(series);
        else
            e.Handled = true;
    }

    private async void PublisherListView_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click follows the same sequence as clicking a publisher card: slide, load,
        // breadcrumb, series cards and genre list.
        if (PublisherListView.SelectedItem is ComicPublisherCardViewModel pub)
        {
            ShowPanel(LibraryLevel.Series, NavigationDirection.Forward);
            SetLoadingOverlay(true);
            await _vm!.NavigateToAsync(pub);
            SetLoadingOverlay(false);
            UpdateBreadcrumb();
            PopulateSeriesCards();
            GenreFilterList.ItemsSource = _vm.AvailableGenres;
        }
    }

    private async void SeriesListView_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click follows the same sequence as clicking a series card.
        if (SeriesListView.SelectedItem is ComicSeriesCardViewModel series)
        {
            ShowPanel(LibraryLevel.Issues, NavigationDirection.Forward);
            SetLoadingOverlay(true);
            await _vm!.NavigateToAsync(series);
            SetLoadingOverlay(false);
            UpdateBreadcrumb();
            PopulateIssuePanel(series);
        }
    }

    // ── Issue detail interactions ────────────────────

    private void DescExpand_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the stored expand state and rereads both the text and the button label, which
        // depend on it.
        if (_vm!.IssueDetail is null) return;
        _vm.IssueDetail.IsDescriptionExpanded = !_vm.IssueDetail.IsDescriptionExpanded;
        DetailDescription.Text = _vm.IssueDetail.DescriptionDisplay;
        DetailDescExpandBtn.Content = _vm.IssueDetail.ExpandCollapseLabel;
    }

    private void EditMetadata_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no issue is shown.
        if (_vm!.IssueDetail is null) return;

        // An issue with no file path comes from the provider's list, so the inline editor is
        // refused with an explanation.
        if (string.IsNullOrEmpty(_vm.IssueDetail.Entry.FilePath))
        {
            ThemedMessageDialog.Show(
                "This issue isn't in your library yet — it comes from the provider's issue list. " +
                "Acquire the file first, then you can edit its metadata.",
                "Missing Issue", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        BeginIssueEdit(_vm.IssueDetail.Entry);
    }

    /// <summary>
    /// The entry being edited inline; null whenever no edit form is open.
    /// </summary>
    private ComicLibraryEntry? _issueEditEntry;
    /// <summary>
    /// Maps entry property names to their text boxes; rebuilt for each edit and read back by the
    /// save handler.
    /// </summary>
    private readonly Dictionary<string, TextBox> _issueEditFields = new();

    /// <summary>
    /// Replaces the detail content with a form built in code; each field key matches the
    /// ComicLibraryEntry property that the save handler writes back.
    /// </summary>
    private void BeginIssueEdit(ComicLibraryEntry entry)
    {
        _issueEditEntry = entry;
        _issueEditFields.Clear();
        IssueEditHost.Children.Clear();

        var header = new TextBlock
        {
            Text = $"Edit Issue — {entry.SeriesName} #{entry.IssueNumber}",
            FontSize = 16, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        IssueEditHost.Children.Add(header);

        var note = new TextBlock
        {
            Text = "Series-level fields (title, publisher, year, IDs) are edited from the series right-click menu.",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        IssueEditHost.Children.Add(note);

        AddEditField("Issue Number", "IssueNumber", entry.IssueNumber);
        // Numeric fields are edited as text and show blank when null.
        AddEditField("Volume", "Volume", entry.Volume?.ToString());
        AddEditField("Issue Title", "IssueTitle", entry.IssueTitle);
        AddEditField("Cover Date (YYYY-MM-DD)", "CoverDate", entry.CoverDate);
        AddEditField("Format", "ComicFormat", entry.ComicFormat);
        AddEditField("Variant", "Variant", entry.Variant);
        AddEditField("Writer", "Writer", entry.Writer);
        AddEditField("Penciller", "Penciller", entry.Penciller);
        AddEditField("Inker", "Inker", entry.Inker);
        AddEditField("Colorist", "Colorist", entry.Colorist);
        AddEditField("Letterer", "Letterer", entry.Letterer);
        AddEditField("Cover Artist", "CoverArtist", entry.CoverArtist);
        AddEditField("Editor", "Editor", entry.Editor);
        AddEditField("Characters (comma-sep)", "Characters", entry.Characters);
        AddEditField("Story Arc", "StoryArc", entry.StoryArc);
        AddEditField("Teams (comma-sep)", "Teams", entry.Teams);
        AddEditField("Locations (comma-sep)", "Locations", entry.Locations);
        AddEditField("ComicVine Issue ID", "ComicVineId", entry.ComicVineId?.ToString());
        AddEditField("Metron Issue ID", "MetronId", entry.MetronId?.ToString());
        AddEditField("Description", "Description", entry.Description, multiline: true);

        var btnRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 16) };
        var saveBtn = new Button
        {
            Content = "💾 Save",
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
        };
        saveBtn.Click += IssueEditSave_Click;
        var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(12, 5, 12, 5) };
        cancelBtn.Click += (_, _) => EndIssueEdit();
        btnRow.Children.Add(saveBtn);
        btnRow.Children.Add(cancelBtn);
        IssueEditHost.Children.Add(btnRow);

        // The form takes the detail content's place; EndIssueEdit reverses the swap.
        IssueDetailContent.Visibility = Visibility.Collapsed;
        IssueEditHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Adds a label and a text box and registers the box under its key; a later call with the same
    /// key replaces the earlier box in the map.
    /// </summary>
    private void AddEditField(string label, string key, string? value, bool multiline = false)
    {
        var lbl = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 6, 0, 2) };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        IssueEditHost.Children.Add(lbl);
        var box = new TextBox { Text = value ?? "", FontSize = 13, Padding = new Thickness(4, 3, 4, 3) };
        if (multiline)
        {
            // The description box accepts Enter, wraps and scrolls, with a minimum height of 70.
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 70;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        _issueEditFields[key] = box;
        IssueEditHost.Children.Add(box);
    }

    /// <summary>
    /// Closes the form, discards its controls and forgets the entry; the field map keeps its boxes
    /// until the next BeginIssueEdit clears it.
    /// </summary>
    private void EndIssueEdit()
    {
        IssueEditHost.Visibility = Visibility.Collapsed;
        IssueEditHost.Children.Clear();
        IssueDetailContent.Visibility = Visibility.Visible;
        _issueEditEntry = null;
    }

    private async void IssueEditSave_Click(object sender, RoutedEventArgs e)
    {
        // Writes every form field back onto the entry, closes the form, then saves through the
        // shared save path.
        if (_issueEditEntry is null) return;
        var entry = _issueEditEntry;

        // Blank or whitespace-only text becomes null, and anything else is trimmed, so clearing a
        // box clears the field.
        static string? Get(Dictionary<string, TextBox> f, string k) =>
            f.TryGetValue(k, out var tb) && !string.IsNullOrWhiteSpace(tb.Text) ? tb.Text.Trim() : null;

        entry.IssueNumber = Get(_issueEditFields, "IssueNumber");
        // Non-numeric numbers become null: a volume of "2a" is saved as no volume, and the two ID
        // fields below follow the same rule.
        entry.Volume = int.TryParse(Get(_issueEditFields, "Volume"), out var v) ? v : (int?)null;
        entry.IssueTitle = Get(_issueEditFields, "IssueTitle");
        entry.CoverDate = Get(_issueEditFields, "CoverDate");
        entry.ComicFormat = Get(_issueEditFields, "ComicFormat");
        entry.Variant = Get(_issueEditFields, "Variant");
        entry.Writer = Get(_issueEditFields, "Writer");
        entry.Penciller = Get(_issueEditFields, "Penciller");
        entry.Inker = Get(_issueEditFields, "Inker");
        entry.Colorist = Get(_issueEditFields, "Colorist");
        entry.Letterer = Get(_issueEditFields, "Letterer");
        entry.CoverArtist = Get(_issueEditFields, "CoverArtist");
        entry.Editor = Get(_issueEditFields, "Editor");
        entry.Characters = Get(_issueEditFields, "Characters");
        entry.StoryArc = Get(_issueEditFields, "StoryArc");
        entry.Teams = Get(_issueEditFields, "Teams");
        entry.Locations = Get(_issueEditFields, "Locations");
        entry.Description = Get(_issueEditFields, "Description");
        entry.ComicVineId = int.TryParse(Get(_issueEditFields, "ComicVineId"), out var cv) ? cv : (int?)null;
        entry.MetronId = int.TryParse(Get(_issueEditFields, "MetronId"), out var mn) ? mn : (int?)null;
        // The cover year follows the cover date only when the date parses, using the current
        // culture: "2021-07-14" sets 2021, and an unparseable date leaves the old year.
        if (!string.IsNullOrEmpty(entry.CoverDate) && DateTime.TryParse(entry.CoverDate, out var dt))
            entry.CoverYear = dt.Year;

        // The form closes before saving, so a failed save is reported by toast while the entry
        // keeps its edited values in memory.
        EndIssueEdit();
        await SaveIssueAsync(entry);
    }

    /// <summary>
    /// Re-fetches the selected issue's metadata from the online providers.
    /// </summary>
    private void RefetchMetadata_Click(object sender, RoutedEventArgs e) => RefetchIssueAsync();

    private async Task RefetchIssueAsync()
    {
        // Works on whatever issue the detail pane shows.
        var entry = _vm!.IssueDetail?.Entry;
        if (entry == null)
        {
            ThemedMessageDialog.Show("No issue selected.", "Fetch Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The file path is remembered so the same issue can be reselected after the reload
        // replaces every row object.
        var keepFile = entry.FilePath;

        SetLoadingOverlay(true);
        List<string> sources;
        try
        {
            // The returned list names the providers that supplied data; an empty list means
            // nothing was found.
            sources = await _ops!.RefetchIssueMetadataAsync(entry);
        }
        catch (Exception ex)
        {
            _log($"[LibraryUI] Re-fetch failed: {ex.Message}");
            SetLoadingOverlay(false);
            _toast?.Show("Fetch Metadata", $"Re-fetch failed: {ex.Message}");
            return;
        }
        SetLoadingOverlay(false);

        // An empty result caused by an ambiguous series search gets its own message pointing at
        // the series editor.
        if (sources.Count == 0 && _ops.LastIndiciaSearch.GetValueOrDefault() == VolumeChoice.Ambiguous)
        {
            ThemedMessageDialog.Show(
                "No metadata found from any provider.\n\n" +
                $"Indicia found more than one series that could be \"{entry.SeriesName}\", so it did not guess.\n\n" +
                "Right-click the series card → Edit Series Metadata and choose the right series there, then fetch again.",
                "Fetch Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Otherwise the dialog lists the series IDs and issue number the lookup used, with
        // "(none)" for each one missing.
        if (sources.Count == 0)
        {
            ThemedMessageDialog.Show(
                "No metadata found from any provider.\n\n" +
                $"Indicia series ID: {entry.IndiciaSeriesId ?? "(none)"}\n" +
                $"Metron series ID: {entry.MetronSeriesId ?? "(none)"}\n" +
                $"ComicVine series ID: {entry.ComicVineSeriesId ?? "(none)"}\n" +
                $"Issue number: {entry.IssueNumber ?? "(none)"}\n\n" +
                "Check that series IDs are correct and that the issue number matches what the provider uses. " +
                "Try re-syncing the series from the series editor first.",
                "Fetch Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // When refreshing the series entry reports a change, the card's year is copied from the
        // entry and the card is refreshed.
        if (_vm.SelectedSeries != null && _ops.RefreshSeriesEntry(_vm.SelectedSeries.SourceEntry))
        {
            _vm.SelectedSeries.CoverYear = _vm.SelectedSeries.SourceEntry.CoverYear;
            _vm.RefreshSeriesCard(_vm.SelectedSeries);
        }

        await ReloadIssuesAndReselectAsync(keepFile);
    }

    /// <summary>
    /// Reloads the series' issues, reselects the issue whose file is
    /// <paramref name="keepFile"/>, and scrolls it into view.
    /// </summary>
    private async Task ReloadIssuesAndReselectAsync(string keepFile)
    {
        // Without a selected series there is nothing to reload.
        if (_vm!.SelectedSeries is null) return;
        SetLoadingOverlay(true);
        await _vm.NavigateToAsync(_vm.SelectedSeries);
        SetLoadingOverlay(false);
        PopulateIssuePanel(_vm.SelectedSeries);
        if (!string.IsNullOrEmpty(keepFile))
        {
            // Paths are compared case-insensitively, so "C:\Comics\a.cbz" matches
            // "c:\comics\A.cbz".
            var reloaded = _vm.Issues.FirstOrDefault(i =>
                string.Equals(i.SourceEntry.FilePath, keepFile, StringComparison.OrdinalIgnoreCase));
            if (reloaded is not null)
            {
                IssueListView.SelectedItem = reloaded;
                // Scrolling is deferred to Loaded priority so the list has generated its item
                // containers for the new ItemsSource first.
                Dispatcher.BeginInvoke(() => IssueListView.ScrollIntoView(reloaded), DispatcherPriority.Loaded);
            }
        }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        // Only an existing file is opened, with its shell-associated program.
        var path = _vm!.IssueDetail?.Entry.FilePath;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void OpenInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // The issue's folder is tried first, then the selected series' folder, then the selected
        // publisher's; if all are null, null is passed to the helper.
        var folder = _vm!.IssueDetail?.Entry.FolderPath
                  ?? _vm.SelectedSeries?.FolderPath
                  ?? _vm.SelectedPublisher?.FolderPath;
        ExplorerHelper.OpenFolder(folder);
    }

    private void SaveIssue_Click(object sender, RoutedEventArgs e)
    {
        // Save the currently-selected issue — the same path the editor uses.
        var entry = _vm!.IssueDetail?.Entry;
        // The save runs without being awaited; SaveIssueAsync reports its own failures.
        if (entry == null) return;
        _ = SaveIssueAsync(entry);
    }

    /// <summary>
    /// Persist one comics row to the DB and the file, then offer to rename
    /// the file to match the updated metadata.
    /// </summary>
    private async Task SaveIssueAsync(Models.ComicLibraryEntry entry)
    {
        // A DbId of 0 marks an issue that exists only in the provider's list, so there is no row
        // to save.
        if (entry.DbId == 0)
        {
            ThemedMessageDialog.Show("This issue isn't in your library yet — it comes from the provider's issue list, so there's nothing to save. Acquire the file first.",
                "Save Issue", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetLoadingOverlay(true);
        try
        {
            // A save failure ends here, before any rename offer or reload.
            await _ops!.SaveIssueToDbAndFileAsync(entry);
        }
        catch (Exception ex)
        {
            SetLoadingOverlay(false);
            _log($"[LibraryUI] Save failed: {ex.Message}");
            _toast?.Show("Save Issue", $"Save failed: {ex.Message}");
            return;
        }
        SetLoadingOverlay(false);

        // The rename is offered only when the file still exists on disk.
        if (!string.IsNullOrEmpty(entry.FilePath) && File.Exists(entry.FilePath))
        {
            if (ThemedMessageDialog.Show(Window.GetWindow(this),
                "Rename the file to match the updated metadata?",
                "Rename File", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await RenameComicFileAsync(entry);
            }
            else { _log($"[LibraryUI] Rename skipped by user for: {entry.FilePath}"); }
        }

        // The reselect uses entry.FilePath as it stands after the rename step.
        await ReloadIssuesAndReselectAsync(entry.FilePath);
    }

    private async Task RenameComicFileAsync(Models.ComicLibraryEntry entry)
    {
        try
        {
            // The selected series' cover year is passed along; it is null when no series is
            // selected.
            await _ops!.RenameComicFileAsync(entry, _parser, _vm?.SelectedSeries?.CoverYear);
        }
        catch (Exception ex)
        {
            _log($"[LibraryUI] Rename failed: {ex.Message}");
            _toast?.Show("Rename File", $"Rename failed: {ex.Message}");
        }
    }

    private async void DownloadArt_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected series and an art aggregator; either missing stops with a message.
        var series = _vm?.SelectedSeries;
        if (series == null) { ThemedMessageDialog.Show("Select a series first.", "Download Art", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (_artAggregator == null) { ThemedMessageDialog.Show("Art aggregator not available.", "Download Art", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        // The selected issue's number is passed along to pick the matching cover.
        var issueNumber = _vm?.SelectedIssue?.IssueNumber;
        // A non-numeric issue number such as "1A" gives null here; "12" gives 12.
        int? volume = issueNumber is not null && int.TryParse(issueNumber, out var n) ? n : null;
        var candidates = await _artAggregator.GetComicArtCandidatesAsync(series.SeriesName ?? "", volume);
        if (candidates.Count == 0)
        {
            ThemedMessageDialog.Show("No cover art found.", "Download Art", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var owner = Window.GetWindow(this);
        var dialog = new ArtPickerDialog("Comic Cover", candidates, 130, 200);
        if (owner is not null) dialog.Owner = owner;
        if (dialog.ShowDialog() == true && dialog.SelectedCandidate != null)
        {
            var folder = series.FolderPath;
            // A series with no folder path stops silently after a cover was chosen.
            if (string.IsNullOrEmpty(folder)) return;
            // The download is always written as cover.jpg in the series folder.
            var dest = Path.Combine(folder, "cover.jpg");
            await ArtCacheService.DownloadToFileAsync(dialog.SelectedCandidate.Url, dest, 600, _log);

            // Show the new cover on the series card + filmstrip header
            try
            {
                // The file is decoded from disk; setting CoverImage on the series fires the card's
                // change handler, which fades the new cover in.
                var bmp = LoadCardBitmap(dest);
                series.CoverImage = bmp;
                // The filmstrip header changes only if this series is still the selected one.
                if (_vm?.SelectedSeries == series)
                    FilmstripSeriesCover.Source = bmp;
            }
            catch (Exception ex) { _log($"[LibraryUI] Failed to load downloaded comic cover: {ex.Message}"); }
        }
    }

    private void IssueListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Select the right-clicked row + its full current selection, so Batch
        // Edit hits everything selected (ctrl-click) or just the right-clicked
        // row if it wasn't part of a multi-selection.
        if (e.OriginalSource is DependencyObject src)
        {
            // The walk starts at the right-clicked element and climbs to its list item, if any.
            var item = FindAncestor<ListViewItem>(src);
            if (item != null && !item.IsSelected) item.IsSelected = true;
        }

        // With no selection, even after the right-clicked row was selected, the event is marked
        // handled and no menu opens.
        if (IssueListView.SelectedItem is ComicIssueRowViewModel vm)
        {
            var selection = IssueListView.SelectedItems.Cast<ComicIssueRowViewModel>().ToList();
            IssueListView.ContextMenu = _issueMenuBuilder!.Build(vm, selection);
        }
        else
            e.Handled = true;
    }

    private void AddToWantList_Click(object sender, RoutedEventArgs e)
    {
        // Works on whatever issue the detail pane shows.
        var entry = _vm!.IssueDetail?.Entry;
        if (entry == null) return;
        if (_wantList == null)
        {
            ThemedMessageDialog.Show("The want list isn't available in this session.", "Add to Want List",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // An issue without a number cannot be tracked, so it is refused with a warning.
        if (string.IsNullOrWhiteSpace(entry.IssueNumber))
        {
            ThemedMessageDialog.Show("This issue has no issue number to track.", "Add to Want List",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A null series name is passed as "".
        _wantList.AddMissingComicIssue(entry.SeriesName ?? "", entry.IssueNumber);
        _log($"[LibraryUI] Added to want list: \"{entry.SeriesName}\" #{entry.IssueNumber}");
        _toast?.Show("Add to Want List", $"Added {entry.SeriesName} #{entry.IssueNumber} to the want list.");
    }

    private void SearchIssue_Click(object sender, RoutedEventArgs e)
    {
        var entry = _vm!.IssueDetail?.Entry;
        if (entry == null) return;
        if (_downloadSearch == null)
        {
            ThemedMessageDialog.Show("Download search isn't available in this session.", "Search for Issue",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Series "Saga" with issue "12" gives the query "Saga #12"; Trim removes the leading space
        // left by a null series name.
        var query = (entry.SeriesName + " #" + entry.IssueNumber).Trim();
        // Opens a non-modal search window that starts searching immediately with that query.
        var win = new DownloadSearchWindow(_downloadSearch, _settings, _usenet, query, autoSearch: true, _wantList, _toast)
        {
            Owner = Window.GetWindow(this),
            Title = "Download Search — " + query,
        };
        win.Show();
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        // Returns the starting object itself when it is already a T, and null once the walk passes
        // the root of the visual tree.
        while (d is not null && d is not T)
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        return d as T;
    }

    private void ScanCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the current scan, if any, and hides the bar without waiting for the queue to
        // finish.
        _scanQueue?.Cancel();
        HideScanBar();
    }

    public void ShowScanProgress(int done, int total, string currentFile)
    {
        // InvokeAsync moves the update onto the UI thread, so scan events can call this from any
        // thread.
        Dispatcher.InvokeAsync(() =>
        {
            _vm!.ScanStatus.Done = done;
            _vm.ScanStatus.Total = total;
            _vm.ScanStatus.CurrentFile = currentFile;
            _vm.ScanStatus.IsComplete = false;
            _vm.ScanStatus.IsVisible = true;
            // A total of 0 keeps Maximum at 1 so the bar still has a valid range.
            ScanProgressBar.Maximum = total > 0 ? total : 1;
            ScanProgressBar.Value = done;
            ScanStatusText.Text = _vm.ScanStatus.StatusText;
            AnimateScanBar(show: true);
        });
    }

    public void ShowScanComplete(int filed)
    {
        // Done is overwritten with the parsed-file count for the final status text, the bar is
        // drawn full, and the bar hides after 4 seconds unless it was already hidden.
        Dispatcher.InvokeAsync(async () =>
        {
            _vm!.ScanStatus.Done = filed;
            _vm.ScanStatus.IsComplete = true;
            ScanProgressBar.Value = ScanProgressBar.Maximum;
            ScanStatusText.Text = _vm.ScanStatus.StatusText;

            await Task.Delay(4000);
            HideScanBar();
        });
    }

    private void HideScanBar() => AnimateScanBar(false);

    /// <summary>
    /// Collapses the status row to 0 or opens it to 38 high.
    /// </summary>
    private void AnimateScanBar(bool show)
    {
        // A row height is a GridLength, which a DoubleAnimation can't drive: it is set directly.
        StatusBarRow.Height = new GridLength(show ? 38 : 0);
    }

    // ── Helpers ──────────────────────────────────────

    private void UpdateBreadcrumb()
    {
        // Shows the breadcrumb segments for the current level: none at Publishers, the publisher
        // at Series, and publisher plus series at Issues.
        switch (_vm!.CurrentLevel)
        {
            case LibraryLevel.Publishers:
                BreadcrumbPublisherSegment.Visibility = Visibility.Collapsed;
                BreadcrumbSeriesSegment.Visibility = Visibility.Collapsed;
                break;
            case LibraryLevel.Series:
                BreadcrumbPublisherSegment.Visibility = Visibility.Visible;
                BreadcrumbPublisherBtn.Content = _vm.BreadcrumbPublisher;
                BreadcrumbSeriesSegment.Visibility = Visibility.Collapsed;
                break;
            case LibraryLevel.Issues:
                BreadcrumbPublisherSegment.Visibility = Visibility.Visible;
                BreadcrumbPublisherBtn.Content = _vm.BreadcrumbPublisher;
                BreadcrumbSeriesSegment.Visibility = Visibility.Visible;
                BreadcrumbSeriesText.Text = _vm.BreadcrumbSeries;
                break;
        }
    }

    /// <summary>
    /// Refreshes provider reachability off the UI thread, then re-renders the
    /// empty states (and the series cards if an offline state changed).
    /// </summary>
    private async Task RefreshReachabilityAsync()
    {
        // The previous offline key is kept to detect whether any folder's offline state changed
        // during the refresh.
        var prevOffline = _reach.OfflineKey;
        // Awaited from the UI thread, so the code after it resumes on the UI thread and can touch
        // controls.
        await _reach.RefreshAsync(CylaVan.Services.LibraryFolders.For(_settings.Libraries, "Comic"));
        // The guard covers a refresh that finishes before the view model exists.
        if (_vm is not null)
        {
            UpdateEmptyStates();
            if (_vm.CurrentLevel == LibraryLevel.Series && _reach.OfflineKey != prevOffline)
                PopulateSeriesCards(); // only if a card's offline state actually flipped
        }
    }

    private void UpdateEmptyStates()
    {
        // The publisher empty state shows only at the Publishers level with no publishers; the
        // resolver is given the comic folders, the loading flag and the cache's folder-exists
        // check.
        var isEmpty = _vm!.Publishers.Count == 0 && _vm.CurrentLevel == LibraryLevel.Publishers;
        PublisherEmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (isEmpty) PublisherEmptyState.Apply(EmptyStateResolver.Resolve(
            "comics", "comic", CylaVan.Services.LibraryFolders.For(_settings.Libraries, "Comic"), _vm.IsLoading,
            folderExists: _reach.Exists));
        PublisherGridScroll.Visibility = !isEmpty && _vm.IsGridModePublishers ? Visibility.Visible : Visibility.Collapsed;
        PublisherListView.Visibility = !isEmpty && !_vm.IsGridModePublishers ? Visibility.Visible : Visibility.Collapsed;

        if (_vm.CurrentLevel == LibraryLevel.Series)
        {
            // isEmptyLevel is true when at least one series passes the filters; then the grid or
            // list shows by view mode, and the filtered-empty message appears only when none pass
            // while a filter is active.
            var isEmptyLevel = _vm.FilteredSeries.Count > 0;
            var hasFilter = _vm.IsFilterActive;
            SeriesEmptyFiltered.Visibility = !isEmptyLevel && hasFilter ? Visibility.Visible : Visibility.Collapsed;
            SeriesGridScroll.Visibility = isEmptyLevel && _vm.IsGridModeSeries ? Visibility.Visible : Visibility.Collapsed;
            SeriesListView.Visibility = isEmptyLevel && !_vm.IsGridModeSeries ? Visibility.Visible : Visibility.Collapsed;
            ClearFiltersBtn.Visibility = _vm.IsFilterActive ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SetLoadingOverlay(bool show) { }

    /// <summary>
    /// A linear opacity animation with no easing, replacing any opacity animation already running
    /// on the element.
    /// </summary>
    private static void AnimateOpacity(UIElement el, double from, double to, double durationMs)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs));
        el.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private static IEnumerable<T> GetDescendants<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first walk of the visual tree that yields each match before its own descendants;
        // it is lazy, so nothing is visited until enumerated.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var d in GetDescendants<T>(child)) yield return d;
        }
    }

    /// <summary>
    /// Shows the rename plan for a publisher and applies it only after confirmation. An empty plan
    /// shows a toast and returns false; any exception also ends in a toast and false, so callers
    /// reload only after real renames.
    /// </summary>
    private bool ReorganizePublisherWithPreview(ComicPublisherCardViewModel vm)
    {
        if (_ops == null) return false;
        try
        {
            var plan = _ops.PreviewReorganizePublisher(vm.FolderPath, vm.Name);
            if (plan.Count == 0)
            {
                _toast?.Show("Reorganize", "Already organized — no changes needed.");
                return false;
            }
            // Each planned move shows as "old file name → new file name", leaving out the
            // directories.
            var rows = plan.Select(p => new PreviewRow
            {
                DisplayName = Path.GetFileName(p.OldPath),
                PathOrDetail = "→ " + Path.GetFileName(p.NewPath),
            }).ToList();
            var dlg = new CascadingActionConfirmDialog(
                "Reorganize — " + vm.Name, rows, isDelete: false,
                confirmLabelBase: $"Rename {plan.Count} item(s)")
            { Owner = Window.GetWindow(this) };
            // Both a true dialog result and the dialog's own Confirmed flag are required before
            // anything is renamed.
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return false;
            return _ops.ReorganizePublisher(vm.FolderPath, vm.Name);
        }
        catch (Exception ex)
        {
            _toast?.Show("Reorganize", "Reorganize failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same preview-then-confirm flow as the publisher version, scoped to one series entry.
    /// </summary>
    private bool ReorganizeSeriesWithPreview(ComicSeriesCardViewModel vm)
    {
        if (_ops == null) return false;
        try
        {
            var entry = vm.SourceEntry;
            var plan = _ops.PreviewReorganizeSeries(entry);
            if (plan.Count == 0)
            {
                _toast?.Show("Reorganize", "Already organized — no changes needed.");
                return false;
            }
            var rows = plan.Select(p => new PreviewRow
            {
                DisplayName = Path.GetFileName(p.OldPath),
                PathOrDetail = "→ " + Path.GetFileName(p.NewPath),
            }).ToList();
            var dlg = new CascadingActionConfirmDialog(
                "Reorganize — " + entry.SeriesName, rows, isDelete: false,
                confirmLabelBase: $"Rename {plan.Count} item(s)")
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return false;
            // The result is what the operations object reports, which decides whether the caller
            // reloads the series.
            return _ops.ReorganizeSeries(entry);
        }
        catch (Exception ex)
        {
            _toast?.Show("Reorganize", "Reorganize failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Same flow for a single issue; the issue menu's callback ignores the returned value, so the
    /// issue list is not reloaded after a rename.
    /// </summary>
    private bool ReorganizeIssueWithPreview(ComicIssueRowViewModel vm)
    {
        if (_ops == null) return false;
        try
        {
            var entry = vm.SourceEntry;
            var plan = _ops.PreviewReorganizeIssue(entry);
            if (plan.Count == 0)
            {
                _toast?.Show("Reorganize", "Already organized — no changes needed.");
                return false;
            }
            var rows = plan.Select(p => new PreviewRow
            {
                DisplayName = Path.GetFileName(p.OldPath),
                PathOrDetail = "→ " + Path.GetFileName(p.NewPath),
            }).ToList();
            // The dialog title names the series and issue number, e.g. "Reorganize — Saga #12".
            var dlg = new CascadingActionConfirmDialog(
                "Reorganize — " + entry.SeriesName + " #" + entry.IssueNumber, rows, isDelete: false,
                confirmLabelBase: $"Rename {plan.Count} item(s)")
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return false;
            return _ops.ReorganizeIssue(entry);
        }
        catch (Exception ex)
        {
            _toast?.Show("Reorganize", "Reorganize failed: " + ex.Message);
            return false;
        }
    }
}
