/*
 * A WPF user control for browsing an audiobook library at three levels: authors, the books of one
 * author, and the detail of one book. It slides between those panels with a horizontal animation.
 * It builds author and book cards in code and decodes covers off the UI thread. Each card listens
 * to its view model's PropertyChanged so the cover fades in once loaded, and those subscriptions
 * are dropped on every rebuild. Most members dereference _vm, which exists only after
 * Window_Loaded. The book loaded into _currentBook is shared by the detail view, the editor, batch
 * part edits and the cover-art actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.ViewModels.Audiobooks;

namespace CylaVan.Views
{
    public partial class AudiobooksLibraryControl : UserControl
    {
        /// <summary>
        /// Does the disk, tag and database work for this control. It is built once in the
        /// constructor around a metadata handler that wraps the two lookup clients and the metadata
        /// service.
        /// </summary>
        private readonly AudiobookLibraryOperations _ops;
        /// <summary>
        /// True only while LoadAuthorsAsync runs. It is passed to the empty-state resolver as
        /// isLoading, and RefreshReachabilityAsync checks it so book cards are not rebuilt
        /// mid-load.
        /// </summary>
        private bool _loading;
        private readonly AppSettings _settings;
        private readonly Action<string> _log;
        /// <summary>
        /// Null until Window_Loaded. Members that use _vm! assume the control has been loaded at
        /// least once.
        /// </summary>
        private AudiobookLibraryViewModel? _vm;
        private CylaVan.Services.ContextMenus.AudiobookAuthorMenuBuilder _authorMenuBuilder;
        /// <summary>
        /// Created on the first keystroke in SearchBox_TextChanged and reused after that.
        /// </summary>
        private DispatcherTimer? _searchDebounce;
        private CylaVan.Services.ContextMenus.AudiobookBookMenuBuilder _bookMenuBuilder;
        private CylaVan.Services.ContextMenus.AudiobookPartMenuBuilder _partMenuBuilder;
        private CylaVan.Services.ContextMenus.LibraryDeleteHelper _deleteHelper;
        /// <summary>
        /// Set while a slide animation runs and cleared by its Completed handler. If ShowPanel is
        /// called while it is set, the panels snap into place and the lock is released.
        /// </summary>
        private bool _isSlidingLocked;
        private const double SlideDurationMs = 200;
        /// <summary>
        /// Holds the reachability of library folders. Card badges, menu builders, empty states and
        /// delete confirmations all read it, and RefreshReachabilityAsync updates it.
        /// </summary>
        private readonly LibraryReachabilityCache _reach = new();
        /// <summary>
        /// The book shown in the detail panel, as loaded from disk by LoadBookAsync. It stays null
        /// until a book is entered, or if the load returns null. Every detail, editor and art
        /// action returns early while it is null.
        /// </summary>
        private AudiobookLoadResult? _currentBook;
        /// <summary>
        /// Optional. When present, cover downloads go through a candidate picker dialog instead of
        /// the direct download in _ops.
        /// </summary>
        private ArtAggregatorService? _artAggregator;
        /// <summary>
        /// Each (view model, handler) pair attached by BuildAuthorCard. PopulateAuthorCards walks
        /// this list to detach the handlers before rebuilding. Without that, discarded cards would
        /// keep receiving cover updates and would stay reachable from the view models.
        /// </summary>
        private readonly List<(System.ComponentModel.INotifyPropertyChanged Target, System.ComponentModel.PropertyChangedEventHandler Handler)> _authorCardSubs = new();
        private readonly List<(System.ComponentModel.INotifyPropertyChanged Target, System.ComponentModel.PropertyChangedEventHandler Handler)> _bookCardSubs = new();
        /// <summary>
        /// Pairs each part with the TextBox holding its title in the editor. SaveBook_Click copies
        /// the box texts back into the part objects before saving.
        /// </summary>
        private readonly List<(AudiobookPartInfo Part, TextBox Editor)> _partEditors = new();
        /// <summary>
        /// The editor text boxes, reassigned each time BuildEditor runs. They are null before the
        /// editor is first shown, which is why SaveBook_Click reads them with ?? "".
        /// </summary>
        private TextBox? _editTitle;
        private TextBox? _editAuthor;
        private TextBox? _editNarrator;
        private TextBox? _editSeries;
        private TextBox? _editSeriesNum;
        private TextBox? _editYear;
        private TextBox? _editGenre;
        private TextBox? _editAsin;
        private TextBox? _editPlot;
        /// <summary>
        /// Passed to SaveBookAsync on every save and reset to null afterwards, so any bytes held
        /// here are handed over at most once.
        /// </summary>
        private byte[]? _pendingCoverBytes;

        /// <summary>
        /// Builds the metadata handler and operations object from the injected clients. The art
        /// aggregator is optional and decides which cover-download path the art actions take.
        /// </summary>
        public AudiobooksLibraryControl(
            AppSettings settings,
            TmdbClient tmdb,
            TvdbClient tvdb,
            MetadataService metaService,
            Services.NamingConventions.NamingConventionService namingConvention,
            Action<string> log,
            ArtAggregatorService? artAggregator = null)
        {
            InitializeComponent();

            _settings = settings;
            // Clearing the search text raises SearchBox_TextChanged, which refilters the authors
            // and re-evaluates the empty state.
            AuthorsEmptyState.ActionClicked += (_, _) => SearchBox.Text = "";
            _log = log;
            _artAggregator = artAggregator;
            var metaHandler = new UnifiedMetadataHandler(tmdb, metaService, log, settings, tvdb);
            _ops = new AudiobookLibraryOperations(settings, metaService, metaHandler, namingConvention, log);
            _deleteHelper = new CylaVan.Services.ContextMenus.LibraryDeleteHelper(log);

            // The builders must exist before the IsOffline delegates below are attached to them.
            InitAudiobookMenuBuilders();

            // These delegates query _reach each time a menu is built, so menu items reflect the
            // most recent reachability refresh rather than the state at construction.
            _bookMenuBuilder.IsOffline = b => _reach.IsOffline(b.FolderPath);
            _authorMenuBuilder.IsOffline = a => _reach.IsOffline(a.FolderPath);
        }

        private void InitAudiobookMenuBuilders()
        {
            // Callbacks for the author card menu. Reorganize reloads the author list only when
            // ReorganizeAuthorWithPreview reports that the renames went ahead.
            _authorMenuBuilder = new CylaVan.Services.ContextMenus.AudiobookAuthorMenuBuilder(
                onEditAuthor: OpenAuthorEditor,
                onFetchFromOpenLibrary: FetchAuthorFromOpenLibraryAsync,
                onDelete: DeleteAuthorAsync,
                onReorganize: a => { if (ReorganizeAuthorWithPreview(a.SourceEntry)) _ = ReloadAuthorsAsync(); });

            // Both the "fetch" and "edit" entries just open the book detail; fetching and editing
            // are then started from the detail toolbar.
            _bookMenuBuilder = new CylaVan.Services.ContextMenus.AudiobookBookMenuBuilder(
                onOpenFetch: b => EnterBook(b),
                onOpenEdit: b => EnterBook(b),
                onDownloadArt: async b =>
                {
                    // With an aggregator, the user picks from candidates instead, and the direct
                    // download below is skipped.
                    if (_artAggregator != null)
                    {
                        await PickAudiobookCoverArtAsync(b);
                        return;
                    }
                    ShowStatus("Downloading cover art…", true, false);
                    // An absent ASIN and an absent selected author both become "". The author name
                    // comes from the currently selected author, not from the book.
                    var ok = await _ops.DownloadArtAsync(b.SourceEntry, b.Asin ?? "", b.DisplayName, _vm?.SelectedAuthor?.Name ?? "");
                    HideStatus();
                    if (!ok) Info("No cover art found.");
                    else await LoadBookCoverAsync(b);
                },
                onAssignArt: async b =>
                {
                    // A null result means the file picker was cancelled. The card cover is
                    // reloaded only when WriteCover reports success.
                    var bytes = _ops.PickLocalArtBytes(); if (bytes == null) return;
                    if (_ops.WriteCover(b.SourceEntry.FolderPath, bytes)) await LoadBookCoverAsync(b);
                },
                onExportAudiobookshelf: b =>
                {
                    var ok = _ops.ExportAudiobookshelf(b.SourceEntry);
                    Info(ok ? "metadata.json written." : "Failed to write metadata.json — check the log.");
                },
                onDelete: DeleteBookAsync,
                onReorganize: async b => { if (ReorganizeBookWithPreview(b.SourceEntry)) { await _vm!.RefreshBooksAsync(); PopulateBookCards(); } },
                onToggleManaged: b =>
                {
                    // The cards are rebuilt so the managed-manually badge reflects the new state.
                    _ops.ToggleManagedManually(b.SourceEntry);
                    PopulateBookCards();
                });

            _partMenuBuilder = new CylaVan.Services.ContextMenus.AudiobookPartMenuBuilder(
                onBatchEdit: BatchEditPartsAsync);
        }

        /// <summary>
        /// Builds a fresh menu on each opening from the focused row plus the whole multi-selection.
        /// With nothing selected, Handled = true stops any menu from opening.
        /// </summary>
        private void PartListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var part = PartListView.SelectedItem as AudiobookPartRowViewModel;
            if (part != null)
            {
                var selected = PartListView.SelectedItems.Cast<AudiobookPartRowViewModel>().ToList();
                PartListView.ContextMenu = _partMenuBuilder.Build(part, selected);
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Writes book-level tags straight into each selected part file with TagLib. The book is
        /// only reloaded if the caller does so; here _currentBook and the detail view are left as
        /// they were. A failure on one file is counted and the loop moves on to the next.
        /// </summary>
        private async Task BatchEditPartsAsync(IReadOnlyList<AudiobookPartRowViewModel> selection)
        {
            // With no book loaded, or fewer than two parts selected, it returns before any dialog
            // is shown.
            if (_currentBook == null || selection.Count < 2) return;

            var parts = selection.ToList();
            // Each FieldKey must match a case label in the switch below. A key with no case is
            // ignored when writing.
            var fields = new List<BatchFieldDefinition>
            {
                new() { FieldKey = "Author",   Label = "Author",   CurrentDisplay = _currentBook.Author },
                new() { FieldKey = "BookTitle",Label = "Book Title",CurrentDisplay = _currentBook.Title },
                new() { FieldKey = "Year",     Label = "Year",     CurrentDisplay = _currentBook.Year > 0 ? _currentBook.Year.ToString() : "" },
                new() { FieldKey = "Genre",    Label = "Genre",    CurrentDisplay = _currentBook.Genre },
                new() { FieldKey = "Narrator", Label = "Narrator", CurrentDisplay = _currentBook.Narrator },
                new() { FieldKey = "Series",   Label = "Series",   CurrentDisplay = _currentBook.Series },
            };

            var dlg = new BatchEditDialog($"Edit {parts.Count} Parts", fields)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() != true) return;

            // Every part gets the same change summary, e.g. Year changed to 2001 and Genre to
            // Fantasy gives "Year → 2001, Genre → Fantasy".
            var previewRows = parts.Select(p => new PreviewRow
            {
                DisplayName = p.PartLabel + " — " + p.Title,
                PathOrDetail = string.Join(", ", dlg.ChangedFields.Select(f => f.Item1 + " → " + f.Item2))
            }).ToList();

            // A second confirmation that lists every affected part. Cancelling here writes
            // nothing.
            var confirm = new CascadingActionConfirmDialog(
                $"Apply to {parts.Count} Parts",
                previewRows,
                isDelete: false,
                confirmLabelBase: $"Apply to {parts.Count} Items")
            {
                Owner = Window.GetWindow(this)
            };
            if (confirm.ShowDialog() != true) return;

            // Tallies for the log line and for the failure message shown at the end.
            int saved = 0, errors = 0;
            foreach (var p in parts)
            {
                try
                {
                    // The using block releases the file handle when the part is done, including
                    // after an exception.
                    using var tagFile = TagLib.File.Create(p.Source.FilePath);
                    var tag = tagFile.Tag;
                    foreach (var (key, value) in dlg.ChangedFields)
                    {
                        switch (key)
                        {
                            // The mapping of dialog keys to tag frames: Author goes to
                            // AlbumArtists, BookTitle to Album, Narrator to Performers and Series
                            // to Grouping. Each is written as a single value.
                            case "Author":   tag.AlbumArtists = new[] { value }; break;
                            case "BookTitle":tag.Album = value; break;
                            case "Year":
                                // A year that is not numeric is skipped without error, and the
                                // other changed fields are still written.
                                if (uint.TryParse(value, out uint y)) tag.Year = y;
                                break;
                            case "Genre":    tag.Genres = new[] { value }; break;
                            case "Narrator": tag.Performers = new[] { value }; break;
                            case "Series":
                                // An exception from setting Grouping is swallowed, so a failed
                                // series write does not count the whole part as an error.
                                try { tag.Grouping = value; } catch { }
                                break;
                        }
                    }
                    tagFile.Save();
                    saved++;
                }
                catch { errors++; }
            }

            // The log line is written on every run. The dialog appears only when some part failed,
            // so a fully successful batch shows nothing.
            _log($"[LibraryUI] Batch-edited {saved} audiobook parts ({errors} errors): {string.Join(", ", dlg.ChangedFields.Select(f => f.Item1))}");
            if (errors > 0) Info($"Saved {saved} parts, {errors} failed — check the log.");
        }

        /// <summary>
        /// Asks for confirmation through the delete helper, which is given the folder to delete and
        /// a database callback. That callback first removes the library content under the author's
        /// folder, then removes the author row. The list is reloaded only when the helper reports
        /// success.
        /// </summary>
        private async Task<bool> DeleteAuthorAsync(AudiobookAuthorCardViewModel author)
        {
            var rows = new List<PreviewRow>
            {
                new() { DisplayName = author.Name, PathOrDetail = author.FolderPath }
            };
            bool ok = await _deleteHelper.ConfirmAndDeleteAsync(
                $"Delete Author — {author.Name}", rows,
                removeFromDb: async () =>
                {
                    // Content under the folder is removed before the author row.
                    await new LibraryContentRemover(App.DbFactory, _log).RemoveAsync(author.FolderPath);
                    using var db = App.DbFactory.Create();
                    // The author row is matched by display name, and only the first match is
                    // removed.
                    var dbAuthor = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(db.Authors, a => a.Name == author.Name);
                    if (dbAuthor != null) db.Authors.Remove(dbAuthor);
                    await db.SaveChangesAsync();
                },
                pathsToDelete: new[] { author.FolderPath },
                owner: Window.GetWindow(this),
                driveOffline: _reach.IsOffline(author.FolderPath));
            if (ok) await ReloadAuthorsAsync();
            return ok;
        }

        /// <summary>
        /// Same flow as DeleteAuthorAsync, but the database row is matched by the book's folder
        /// path and only the book list is refreshed.
        /// </summary>
        private async Task<bool> DeleteBookAsync(AudiobookCardViewModel book)
        {
            var rows = new List<PreviewRow>
            {
                new() { DisplayName = book.DisplayName, PathOrDetail = book.FolderPath }
            };
            bool ok = await _deleteHelper.ConfirmAndDeleteAsync(
                $"Delete Book — {book.DisplayName}", rows,
                removeFromDb: async () =>
                {
                    using var db = App.DbFactory.Create();
                    var dbBook = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(db.Audiobooks, b => b.FolderPath == book.FolderPath);
                    // SaveChanges runs only when a matching row was found.
                    if (dbBook != null) { db.Audiobooks.Remove(dbBook); await db.SaveChangesAsync(); }
                },
                pathsToDelete: new[] { book.FolderPath },
                owner: Window.GetWindow(this),
                driveOffline: _reach.IsOffline(book.FolderPath));
            // Only the current author's books are reloaded, not the full author list.
            if (ok) { await _vm!.RefreshBooksAsync(); PopulateBookCards(); }
            return ok;
        }

        // ═══════════════════════════════════════════════════════════
        // Lifecycle
        // ═══════════════════════════════════════════════════════════

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-attached to the visual tree. This guard
            // keeps the view model and the loaded state from being replaced.
            if (_vm != null) return; // already loaded
            // Creating the view model here means every member that dereferences _vm works only
            // after the first load.
            _vm = new AudiobookLibraryViewModel(_ops, _log, Dispatcher);

            HideStatus();
            // The initial panel is placed without a slide.
            ShowPanel(AudiobookLevel.Authors, AudiobookNavDirection.Forward, animate: false);
            await ReloadAuthorsAsync();
        }

        /// <summary>
        /// Starts a reachability refresh without awaiting it, then loads the authors with _loading
        /// set so the empty state can show a loading message. The finally block clears the flag
        /// even if the load throws. The cards and the empty state are then rebuilt from the
        /// filtered authors.
        /// </summary>
        public async Task ReloadAuthorsAsync()
        {
            if (_vm == null) return;
            // Not awaited. When it finishes, it updates the empty state itself and, if the offline
            // set changed, the book cards.
            _ = RefreshReachabilityAsync();
            _loading = true;
            // Called first while _loading is true, so an empty library shows the loading state
            // instead of "no results".
            UpdateEmptyStates();
            try { await _vm.LoadAuthorsAsync(); }
            finally { _loading = false; }
            PopulateAuthorCards();
            UpdateEmptyStates();
        }

        // ═══════════════════════════════════════════════════════════
        // Panel animation (200ms horizontal slide)
        // ═══════════════════════════════════════════════════════════

        private UIElement PanelFor(AudiobookLevel level) => level switch
        {
            AudiobookLevel.Authors => AuthorsPanel,
            AudiobookLevel.Books => BooksPanel,
            AudiobookLevel.Detail => DetailPanel,
            _ => AuthorsPanel
        };

        /// <summary>
        /// Returns null when the panel has no TranslateTransform as its RenderTransform. Callers
        /// then skip animating that panel.
        /// </summary>
        private TranslateTransform? GetTranslate(UIElement el)
            => (el as FrameworkElement)?.RenderTransform as TranslateTransform;

        /// <summary>
        /// Sets the toolbar and breadcrumb visibility for the target level, then slides the panels.
        /// Forward brings the incoming panel in from the right while the outgoing one leaves to the
        /// left; Back does the reverse. For example, at a width of 800 going forward, the incoming
        /// panel's X runs 800→0 and the outgoing one's runs 0→-800 over 200 ms.
        /// </summary>
        private void ShowPanel(AudiobookLevel level,
            AudiobookNavDirection direction, bool animate = true)
        {
            ViewModeButton.Visibility =
                level == AudiobookLevel.Detail ? Visibility.Collapsed : Visibility.Visible;
            BreadcrumbAuthorSegment.Visibility =
                level == AudiobookLevel.Authors ? Visibility.Collapsed : Visibility.Visible;
            BreadcrumbBookSegment.Visibility =
                level == AudiobookLevel.Detail ? Visibility.Visible : Visibility.Collapsed;
            // These are the breadcrumbs as they stand now. Callers such as EnterAuthor navigate
            // the view model afterwards and set the breadcrumb again.
            BreadcrumbAuthorBtn.Content = _vm!.BreadcrumbAuthor;
            BreadcrumbBookText.Text = _vm.BreadcrumbBook;

            // ActualWidth is 0 before the first layout pass, so a width of 1200 is assumed then.
            double width = ActualWidth > 0 ? ActualWidth : 1200;
            double offset = direction == AudiobookNavDirection.Forward ? width : -width;

            var incoming = PanelFor(level);
            // The first visible panel other than the target. It is null when only the target, or
            // nothing, is visible.
            var outgoing = new UIElement[] { AuthorsPanel, BooksPanel, DetailPanel }
                .FirstOrDefault(p => p.Visibility == Visibility.Visible && p != incoming);

            // Snap path, used when animation is off or a slide is still running. Exactly one panel
            // is left visible, and every transform is cleared and reset to X = 0. A second
            // navigation during a slide therefore ends in a consistent layout.
            if (!animate || _isSlidingLocked)
            {
                foreach (var p in new UIElement[] { AuthorsPanel, BooksPanel, DetailPanel })
                {
                    p.Visibility = p == incoming ? Visibility.Visible : Visibility.Collapsed;
                    if (GetTranslate(p) is TranslateTransform t)
                    {
                        // A running animation overrides the local value, so it has to be removed
                        // before X = 0 can take effect.
                        t.BeginAnimation(TranslateTransform.XProperty, null);
                        t.X = 0;
                    }
                }
                // Releases the lock, because the slide that set it may not reach its Completed
                // handler in a visible state.
                _isSlidingLocked = false;
                return;
            }

            // The incoming panel is made visible and positioned off-screen before the animation
            // starts, so it is rendered during the slide.
            incoming.Visibility = Visibility.Visible;
            var inT = GetTranslate(incoming);
            var outT = outgoing != null ? GetTranslate(outgoing) : null;
            if (inT != null) inT.X = offset;

            _isSlidingLocked = true;
            var dur = TimeSpan.FromMilliseconds(SlideDurationMs);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            var inAnim = new DoubleAnimation(offset, 0, dur) { EasingFunction = ease };
            // The outgoing panel is collapsed only when the incoming slide completes. Its
            // transform is left off-screen, which does not matter because X is set again whenever
            // that panel slides back in.
            inAnim.Completed += (_, _) =>
            {
                _isSlidingLocked = false;
                if (outgoing != null) outgoing.Visibility = Visibility.Collapsed;
            };
            inT?.BeginAnimation(TranslateTransform.XProperty, inAnim);

            if (outT != null)
            {
                // The outgoing panel moves in the opposite direction to the incoming offset.
                double outTo = (direction == AudiobookNavDirection.Forward) ? -width : width;
                outT.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, outTo, dur) { EasingFunction = ease });
            }
        }

        /// <summary>
        /// The animation holds its final value after completing, so the element keeps the "to"
        /// opacity.
        /// </summary>
        private static void AnimateOpacity(UIElement el, double from, double to, double ms)
        {
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)));
        }

        // ═══════════════════════════════════════════════════════════
        // Empty states
        // ═══════════════════════════════════════════════════════════

        private void UpdateEmptyStates()
        {
            // The empty-state overlay is shown only in author grid mode. In list mode it stays
            // collapsed even when nothing matches.
            bool empty = _vm!.FilteredAuthors.Count == 0 && _vm.IsGridModeAuthors;
            AuthorsEmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (!empty) return;

            // The resolver picks a message key from the loading flag, the search text, the
            // configured audiobook folders and the folder-existence lookup cached in _reach.
            var key = EmptyStateResolver.Resolve(
                medium: "audiobooks",
                singularNoun: "audiobook",
                libraryFolders: LibraryFolders.For(_settings.Libraries, "Audiobook"),
                isLoading: _loading,
                searchText: _vm.SearchText,
                folderExists: _reach.Exists);
            AuthorsEmptyState.Apply(key);
        }

        /// <summary>
        /// Compares the offline key before and after the refresh. Book cards are rebuilt only when
        /// the offline set changed and no author load is running, so the offline badges update
        /// without repeated rebuilds.
        /// </summary>
        private async Task RefreshReachabilityAsync()
        {
            var before = _reach.OfflineKey;
            await _reach.RefreshAsync(LibraryFolders.For(_settings.Libraries, "Audiobook"));
            // _vm is checked after the await because the refresh can complete before Window_Loaded
            // has created it.
            if (_vm == null) return;
            UpdateEmptyStates();
            if (!_loading && _reach.OfflineKey != before) PopulateBookCards();
        }

        // ═══════════════════════════════════════════════════════════
        // Cover art loading
        // ═══════════════════════════════════════════════════════════

        private static Task<BitmapImage?> LoadBitmapAsync(string path)
        {
            // Decodes on a thread-pool thread. OnLoad reads the whole file so it is not kept
            // locked. IgnoreImageCache re-reads a cover replaced at the same path. A decode width
            // of 300 keeps the memory for 160-pixel cards small. Freeze lets the bitmap cross back
            // to the UI thread. Any failure yields null.
            return Task.Run(() =>
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    bmp.DecodePixelWidth = 300;
                    bmp.EndInit();
                    bmp.Freeze();
                    return (BitmapImage?)bmp;
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. OnLoad is required because the stream is
        /// disposed when the using block ends.
        /// </summary>
        private static BitmapImage? LoadBitmapFromBytes(byte[] data)
        {
            try
            {
                using var ms = new MemoryStream(data);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes at full resolution for the detail cover. It also ignores embedded colour
        /// profiles and the image cache.
        /// </summary>
        private static BitmapImage? LoadBitmapFromFile(string path)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        // ═══════════════════════════════════════════════════════════
        // Grid mode — card population
        // ═══════════════════════════════════════════════════════════

        private void PopulateAuthorCards()
        {
            // Handlers are detached before the cards are discarded; see _authorCardSubs.
            foreach (var (target, handler) in _authorCardSubs)
                target.PropertyChanged -= handler;
            _authorCardSubs.Clear();
            AuthorCardHost.Children.Clear();
            AuthorsListView.Items.Clear();
            // The grid host and the list view are filled from the same FilteredAuthors, so
            // switching the view mode needs no rebuild.
            foreach (var author in _vm!.FilteredAuthors)
            {
                AuthorCardHost.Children.Add(BuildAuthorCard(author));
                AuthorsListView.Items.Add(author);
            }
            AuthorHeaderText.Text = _vm.AuthorHeaderText;
            UpdateEmptyStates();
        }

        /// <summary>
        /// Each card has a 160-pixel cover row above an auto-sized text row. The cover load is
        /// started without awaiting it, and its result reaches the card through the PropertyChanged
        /// handler, which fades the image in.
        /// </summary>
        private Border BuildAuthorCard(AudiobookAuthorCardViewModel author)
        {
            var card = MakeCardShell(author);
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var cover = MakeCoverGrid("🎧", out var img);
            PropertyChangedEventHandler handler = (_, e) =>
            {
                // Only a non-null CoverImage replaces the placeholder. Other property changes are
                // ignored.
                if (e.PropertyName == nameof(AudiobookAuthorCardViewModel.CoverImage) && author.CoverImage != null)
                {
                    img.Source = author.CoverImage;
                    AnimateOpacity(img, 0, 1, SlideDurationMs);
                }
            };
            author.PropertyChanged += handler;
            _authorCardSubs.Add((author, handler));
            // Fire-and-forget. If no cover file or photo exists, the placeholder glyph stays.
            _ = LoadAuthorCoverAsync(author);

            Grid.SetRow(cover, 0);
            grid.Children.Add(cover);

            var info = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            info.Children.Add(new TextBlock
            {
                Text = author.Name,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 2)
            });
            var caption = new TextBlock
            {
                Text = author.Caption,
                FontSize = 11
            };
            // A resource reference rather than a fixed brush, so the text follows theme switches.
            caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            info.Children.Add(caption);

            Grid.SetRow(info, 1);
            grid.Children.Add(info);

            card.Child = grid;
            // The placeholder menu is replaced on every opening by one built from the card's Tag,
            // so the offline state and other data are current when the menu appears.
            card.ContextMenu = new System.Windows.Controls.ContextMenu();
            card.ContextMenuOpening += (s, _) => ((Border)s).ContextMenu = _authorMenuBuilder.Build((AudiobookAuthorCardViewModel)((Border)s).Tag);
            // The click handler reads the view model back from Tag, which MakeCardShell sets.
            card.MouseLeftButtonUp += (_, _) => EnterAuthor((AudiobookAuthorCardViewModel)card.Tag);
            return card;
        }

        /// <summary>
        /// Used only by the author list view. Unlike the builder's menu, it has no delete entry and
        /// no offline check.
        /// </summary>
        private ContextMenu BuildAuthorContextMenu(AudiobookAuthorCardViewModel author)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem("✏ Edit Metadata", () => OpenAuthorEditor(author)));
            menu.Items.Add(MenuItem("🔍 Fetch from Open Library", async () => await FetchAuthorFromOpenLibraryAsync(author)));
            menu.Items.Add(MenuItem("📁 Reorganize Files", () =>
            {
                if (ReorganizeAuthorWithPreview(author.SourceEntry))
                    _ = ReloadAuthorsAsync();
            }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(author.FolderPath)));
            return menu;
        }

        /// <summary>
        /// Edits the database row, created on first use by name, in a modal dialog. After a save,
        /// the row's fields are copied into the card's source entry so the cover and banner update
        /// without a reload. The author is then pushed to the server without being awaited.
        /// </summary>
        private void OpenAuthorEditor(AudiobookAuthorCardViewModel author)
        {
            var dbAuthor = _ops.GetOrCreateDbAuthor(author.Name);
            if (dbAuthor == null) return;
            var dlg = new AuthorEditorWindow(dbAuthor, _settings, _log) { Owner = Window.GetWindow(this) };
            // Both a true dialog result and WasSaved are required before anything is copied.
            if (dlg.ShowDialog() == true && dlg.WasSaved)
            {
                author.SourceEntry.DbAuthorId = dbAuthor.Id;
                author.SourceEntry.Bio = dbAuthor.Bio;
                author.SourceEntry.BirthDate = dbAuthor.BirthDate;
                author.SourceEntry.DeathDate = dbAuthor.DeathDate;
                author.SourceEntry.PhotoPath = dbAuthor.PhotoPath;
                author.SourceEntry.Website = dbAuthor.Website;
                author.SourceEntry.TopWork = dbAuthor.TopWork;
                _ = LoadAuthorCoverAsync(author);
                // The banner is rebuilt only if this author is the one currently open.
                if (_vm!.SelectedAuthor == author) BuildAuthorHeroBanner();
                _ = PushAuthorToAudiobookshelfAsync(dbAuthor);
            }
        }

        /// <summary>
        /// A null result shows nothing; otherwise its summary is shown to the user.
        /// </summary>
        private async Task PushAuthorToAudiobookshelfAsync(CylaVan.Services.Data.DbAuthor dbAuthor)
        {
            var result = await _ops.PushAuthorToAudiobookshelfAsync(dbAuthor);
            if (result != null) Info(result.Summary);
        }

        /// <summary>
        /// Lets the user choose a match in a picker dialog backed by the client, fetches the detail
        /// fill, applies it to the database row and saves it, then mirrors the row into the card
        /// entry as OpenAuthorEditor does. The using covers the whole try, so the client stays
        /// alive across every await. Any exception hides the status bar and reports the message.
        /// </summary>
        private async Task FetchAuthorFromOpenLibraryAsync(AudiobookAuthorCardViewModel author)
        {
            try
            {
                using var ol = new OpenLibraryClient(_log);
                var dlg = new AuthorPickerDialog(ol, author.Name) { Owner = Window.GetWindow(this) };
                // Cancelling or closing the picker without a choice ends here, before the status
                // bar appears.
                if (dlg.ShowDialog() != true || dlg.SelectedAuthor == null) return;

                var picked = dlg.SelectedAuthor;
                ShowStatus("Fetching author details…", true, false);

                var fill = await _ops.FetchAuthorFillAsync(ol, picked);
                // Logs lengths rather than text. A missing bio is logged as 0.
                _log($"[Audiobooks] OL detail for {fill.Olid}: bio={fill.Bio?.Length ?? 0} chars, birth={fill.BirthDate}, death={fill.DeathDate}");

                var dbAuthor = _ops.GetOrCreateDbAuthor(author.Name);
                // The status bar has to be hidden on this early return, because it was shown
                // above.
                if (dbAuthor == null) { HideStatus(); return; }
                AuthorMetadataService.Apply(dbAuthor, fill);
                _ops.SaveAuthorMetadata(dbAuthor);
                _log($"[Audiobooks] Saved DbAuthor id={dbAuthor.Id}, bio={dbAuthor.Bio?.Length ?? 0} chars, photo={dbAuthor.PhotoPath}");

                author.SourceEntry.DbAuthorId = dbAuthor.Id;
                author.SourceEntry.Bio = dbAuthor.Bio;
                author.SourceEntry.BirthDate = dbAuthor.BirthDate;
                author.SourceEntry.DeathDate = dbAuthor.DeathDate;
                author.SourceEntry.PhotoPath = dbAuthor.PhotoPath;
                author.SourceEntry.Website = dbAuthor.Website;
                author.SourceEntry.TopWork = dbAuthor.TopWork;
                _ = LoadAuthorCoverAsync(author);
                if (_vm!.SelectedAuthor == author) BuildAuthorHeroBanner();
                HideStatus();
                Info("Author metadata saved.");
                // Awaited here, unlike in OpenAuthorEditor, so a push exception is reported by the
                // catch below.
                await PushAuthorToAudiobookshelfAsync(dbAuthor);
            }
            catch (Exception ex)
            {
                HideStatus();
                _log("[Audiobooks] Author fetch error: " + ex.Message);
                Info("Error fetching author: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers a cover file in the author's folder and falls back to the stored photo path. If
        /// neither file exists, CoverImage is left unchanged.
        /// </summary>
        private async Task LoadAuthorCoverAsync(AudiobookAuthorCardViewModel author)
        {
            var path = CoverFiles.Find(author.FolderPath);
            if (path == null || !File.Exists(path)) path = author.SourceEntry.PhotoPath;
            if (path == null || !File.Exists(path)) return;
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) author.CoverImage = bmp;
        }

        /// <summary>
        /// The slide starts before the load so navigation responds at once. The breadcrumb is set
        /// again after NavigateToAuthorAsync because ShowPanel read it before the author changed.
        /// </summary>
        private async void EnterAuthor(AudiobookAuthorCardViewModel author)
        {
            ShowPanel(AudiobookLevel.Books, AudiobookNavDirection.Forward, animate: true);
            ShowStatus("Loading " + author.Name + "…", true, false);
            await _vm!.NavigateToAuthorAsync(author);
            BreadcrumbAuthorBtn.Content = _vm.BreadcrumbAuthor;
            HideStatus();
            PopulateBookCards();
        }

        /// <summary>
        /// Also rebuilds the hero banner, since the banner shows the book count and the selected
        /// author.
        /// </summary>
        private void PopulateBookCards()
        {
            foreach (var (target, handler) in _bookCardSubs)
                target.PropertyChanged -= handler;
            _bookCardSubs.Clear();
            BookCardHost.Children.Clear();
            BooksListView.Items.Clear();
            // Both the grid and the list view are filled from _vm.Books, so toggling between them
            // needs no rebuild.
            foreach (var book in _vm!.Books)
            {
                BookCardHost.Children.Add(BuildBookCard(book));
                BooksListView.Items.Add(book);
            }
            BuildAuthorHeroBanner();
        }

        /// <summary>
        /// With no author selected, shows a plain heading instead. Otherwise it builds a card with
        /// photo, name, dates, best-known work, a bio that expands on click, the book count, a
        /// website link and the edit and fetch buttons. The banner is rebuilt from scratch each
        /// time.
        /// </summary>
        private void BuildAuthorHeroBanner()
        {
            AuthorBannerHost.Children.Clear();
            if (_vm!.SelectedAuthor == null)
            {
                var heading = new TextBlock { Text = "Audiobooks", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 10, 12, 6) };
                heading.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarForeground");
                AuthorBannerHost.Children.Add(heading);
                return;
            }

            var author = _vm.SelectedAuthor;
            var entry = author.SourceEntry;
            // The count reflects _vm.Books at the moment the banner is built.
            int bookCount = _vm.Books.Count;

            var border = new Border
            {
                Margin = new Thickness(12, 8, 12, 4),
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(8)
            };
            border.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            border.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
            border.BorderThickness = new Thickness(1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var photoBorder = new Border
            {
                Width = 100, Height = 100,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 16, 0)
            };
            photoBorder.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
            var photoGrid = new Grid();
            var placeholder = new TextBlock
            {
                Text = "🎧",
                FontSize = 36,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
            photoGrid.Children.Add(placeholder);

            var img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0 };
            photoGrid.Children.Add(img);
            photoBorder.Child = photoGrid;
            Grid.SetColumn(photoBorder, 0);
            grid.Children.Add(photoBorder);

            // The banner loads only the stored photo path, not the folder cover file that author
            // cards fall back to.
            if (!string.IsNullOrEmpty(entry.PhotoPath) && File.Exists(entry.PhotoPath))
            {
                _ = LoadBannerPhotoAsync(img, placeholder, entry.PhotoPath);
            }

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameBlock = new TextBlock
            {
                Text = author.Name,
                FontSize = 22, FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            info.Children.Add(nameBlock);

            var dateParts = new List<string>();
            // Only the known parts are shown. With just a birth date the line reads "Born: …";
            // with both, the parts are joined by " — ".
            if (!string.IsNullOrEmpty(entry.BirthDate)) dateParts.Add("Born: " + entry.BirthDate);
            if (!string.IsNullOrEmpty(entry.DeathDate)) dateParts.Add("Died: " + entry.DeathDate);
            if (dateParts.Count > 0)
            {
                var dates = new TextBlock { Text = string.Join(" — ", dateParts), FontSize = 13, Margin = new Thickness(0, 2, 0, 0) };
                dates.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                info.Children.Add(dates);
            }

            if (!string.IsNullOrEmpty(entry.TopWork))
            {
                var workText = new TextBlock { FontSize = 12, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 0) };
                workText.Inlines.Add(new Run("Known for: ") { FontStyle = FontStyles.Normal });
                workText.Inlines.Add(new Run(entry.TopWork));
                workText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                info.Children.Add(workText);
            }

            if (!string.IsNullOrEmpty(entry.Bio))
            {
                var bioBlock = new TextBlock
                {
                    Text = entry.Bio,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 60,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                bioBlock.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarForeground");
                // Each banner captures its own flag, so clicking toggles MaxHeight between 60 and
                // unbounded. Rebuilding the banner returns the bio to collapsed.
                var expanded = false;
                bioBlock.Cursor = System.Windows.Input.Cursors.Hand;
                bioBlock.MouseLeftButtonUp += (_, _) =>
                {
                    expanded = !expanded;
                    bioBlock.MaxHeight = expanded ? double.PositiveInfinity : 60;
                };
                info.Children.Add(bioBlock);
            }

            var linksPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var countText = new TextBlock
            {
                Text = $"{bookCount} book{(bookCount == 1 ? "" : "s")} in library",
                FontSize = 12
            };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            linksPanel.Children.Add(countText);

            if (!string.IsNullOrEmpty(entry.Website))
            {
                var sep = new TextBlock { Text = "  ·  ", FontSize = 12 };
                sep.SetResourceReference(TextBlock.ForegroundProperty, "SubtleForeground");
                linksPanel.Children.Add(sep);
                var web = new TextBlock { FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand, TextDecorations = TextDecorations.Underline };
                web.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
                // The label shows only the host. The Uri constructor throws for relative or bare
                // text, and then the raw string is shown instead.
                try { web.Text = new Uri(entry.Website).Host; } catch { web.Text = entry.Website; }
                web.MouseLeftButtonUp += (_, _) =>
                {
                    if (!Uri.TryCreate(entry.Website, UriKind.Absolute, out var site))
                        Uri.TryCreate("https://" + entry.Website, UriKind.Absolute, out site);
                    if (site == null || (site.Scheme != Uri.UriSchemeHttp && site.Scheme != Uri.UriSchemeHttps)) return;
                    // A launch failure is swallowed without telling the user.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(site.AbsoluteUri) { UseShellExecute = true }); } catch { }
                };
                linksPanel.Children.Add(web);
            }
            info.Children.Add(linksPanel);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var editBtn = new Button { Content = "✏ Edit Metadata", Padding = new Thickness(8, 3, 8, 3), Cursor = System.Windows.Input.Cursors.Hand };
            editBtn.Click += (_, _) => OpenAuthorEditor(author);
            btnRow.Children.Add(editBtn);
            var fetchBtn = new Button
            {
                Content = string.IsNullOrEmpty(entry.Bio)
                    ? "🔍 Fetch from Open Library" : "🔄 Re-fetch",
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            fetchBtn.Click += async (_, _) => await FetchAuthorFromOpenLibraryAsync(author);
            btnRow.Children.Add(fetchBtn);
            info.Children.Add(btnRow);

            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            border.Child = grid;
            AuthorBannerHost.Children.Add(border);
        }

        /// <summary>
        /// The placeholder glyph is hidden only when the bitmap decodes. On failure the glyph stays
        /// and the image remains transparent.
        /// </summary>
        private async Task LoadBannerPhotoAsync(Image img, TextBlock placeholder, string path)
        {
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) { img.Source = bmp; AnimateOpacity(img, 0, 1, SlideDurationMs); placeholder.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Same layout and subscription pattern as BuildAuthorCard, with library badges added over
        /// the cover. The book's handler is recorded in _bookCardSubs so that PopulateBookCards can
        /// detach it.
        /// </summary>
        private Border BuildBookCard(AudiobookCardViewModel book)
        {
            var card = MakeCardShell(book);
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var cover = MakeCoverGrid("🎧", out var img);
            PropertyChangedEventHandler handler = (_, e) =>
            {
                if (e.PropertyName == nameof(AudiobookCardViewModel.CoverImage) && book.CoverImage != null)
                {
                    img.Source = book.CoverImage;
                    AnimateOpacity(img, 0, 1, SlideDurationMs);
                }
            };
            book.PropertyChanged += handler;
            _bookCardSubs.Add((book, handler));
            _ = LoadBookCoverAsync(book);

            // Badges are computed once, when the card is built. Identified is always passed as
            // true and upgradeLocked as false. A later change in reachability shows only after
            // RefreshReachabilityAsync rebuilds the cards.
            LibraryBadges.AddTo(cover, LibraryBadges.KindsFor(
                identified: true,
                upgradeLocked: false,
                managedManually: book.IsManagedManually,
                offline: _reach.IsOffline(book.FolderPath)));

            Grid.SetRow(cover, 0);
            grid.Children.Add(cover);

            var info = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            info.Children.Add(new TextBlock
            {
                Text = book.DisplayName,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 2)
            });
            var caption = new TextBlock
            {
                Text = book.Caption,
                FontSize = 11
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            info.Children.Add(caption);

            Grid.SetRow(info, 1);
            grid.Children.Add(info);

            card.Child = grid;
            card.ContextMenu = new System.Windows.Controls.ContextMenu();
            // Same on-open menu rebuild as the author cards, using the book menu builder.
            card.ContextMenuOpening += (s, _) => ((Border)s).ContextMenu = _bookMenuBuilder.Build((AudiobookCardViewModel)((Border)s).Tag);
            card.MouseLeftButtonUp += (_, _) => EnterBook((AudiobookCardViewModel)card.Tag);
            return card;
        }

        /// <summary>
        /// Unlike the author cover, there is no fallback: without a cover file in the folder, the
        /// card keeps its placeholder.
        /// </summary>
        private async Task LoadBookCoverAsync(AudiobookCardViewModel book)
        {
            var path = CoverFiles.Find(book.FolderPath);
            if (path == null || !File.Exists(path)) return;
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null) book.CoverImage = bmp;
        }

        /// <summary>
        /// Tag carries the view model for the click and menu handlers. On hover the border switches
        /// to the accent brush and thickens from 1 to 2; leaving the card restores both.
        /// </summary>
        private Border MakeCardShell(object tag)
        {
            var card = new Border
            {
                Width = 160,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true,
                Tag = tag,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius   = 6,
                    Opacity      = 0.1,
                    ShadowDepth  = 1,
                    Direction    = 270
                },
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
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
            return card;
        }

        /// <summary>
        /// The image sits above a 160-pixel placeholder with opacity 0, so the glyph shows until a
        /// cover fades in. The image is handed out through the out parameter so the caller can set
        /// its Source later.
        /// </summary>
        private Grid MakeCoverGrid(string glyph, out Image img)
        {
            var grid = new Grid();
            var ph = new Border { Height = 160 };
            ph.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
            var txt = new TextBlock
            {
                Text = glyph,
                FontSize = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            txt.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
            ph.Child = txt;
            grid.Children.Add(ph);
            img = new Image
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Opacity = 0
            };
            grid.Children.Add(img);
            return grid;
        }

        /// <summary>
        /// Slides to the detail panel, then loads the book from disk. If the load returns null, the
        /// parts list is set empty and PopulateDetail leaves the earlier detail text in place.
        /// </summary>
        private async void EnterBook(AudiobookCardViewModel book)
        {
            ShowPanel(AudiobookLevel.Detail, AudiobookNavDirection.Forward, animate: true);
            _vm!.NavigateToBook(book);
            BreadcrumbBookText.Text = _vm.BreadcrumbBook;
            ShowStatus("Loading " + book.DisplayName + "…", true, false);
            _currentBook = await _ops.LoadBookAsync(book.SourceEntry);
            HideStatus();
            // [] gives an empty part collection when the load returned null.
            _vm.SetParts(_currentBook?.Parts ?? []);
            PartListView.ItemsSource = _vm.Parts;
            PopulateDetail();
        }

        // ═══════════════════════════════════════════════════════════
        // Detail view (no grid toggle — detail is a table by design)
        // ═══════════════════════════════════════════════════════════

        private void PopulateDetail()
        {
            // Default: show view mode (readonly)
            BookEditHost.Visibility = Visibility.Collapsed;
            // The editor is hidden even when no book is loaded. With _currentBook null, the method
            // stops after this and the previous detail text stays.
            DetailContent.Visibility = Visibility.Visible;

            if (_currentBook == null) return;

            FilmstripBookName.Text = _currentBook.Title;
            // Pluralised: 1 gives "1 part" and 4 gives "4 parts".
            FilmstripBookInfo.Text = $"{_currentBook.Parts.Count} part{(_currentBook.Parts.Count == 1 ? "" : "s")}";
            DetailTitle.Text = _currentBook.Title;
            // With a narrator, the line reads "Author  ·  read by Narrator"; without one, it shows
            // just the author.
            DetailAuthor.Text = string.IsNullOrWhiteSpace(_currentBook.Narrator)
                ? _currentBook.Author
                : _currentBook.Author + "  ·  read by " + _currentBook.Narrator;
            // For example, Series "Saga" with number "3" gives "Saga #3", and without a number it
            // gives "Saga". Joined with a year of 2001 this becomes "Saga #3  ·  2001". A blank
            // series or a zero year drops out of the join.
            var seriesLine = string.IsNullOrWhiteSpace(_currentBook.Series)
                ? ""
                : string.IsNullOrWhiteSpace(_currentBook.SeriesNumber)
                    ? _currentBook.Series
                    : _currentBook.Series + " #" + _currentBook.SeriesNumber;
            var yearLine = _currentBook.Year > 0 ? _currentBook.Year.ToString() : "";
            DetailSeries.Text = string.Join("  ·  ", new[] { seriesLine, yearLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
            DetailOverview.Text = string.IsNullOrWhiteSpace(_currentBook.PlotSummary)
                ? "No description available."
                : _currentBook.PlotSummary;

            FileInfoGrid.Children.Clear();
            // The rows mix data loaded from the files (ASIN, genre, part count) with data from the
            // selected card's view model (folder, format, size).
            AddInfoRow("Folder", _vm!.SelectedBook?.SourceEntry.FolderName ?? "");
            AddInfoRow("Parts", _currentBook.Parts.Count.ToString());
            if (!string.IsNullOrWhiteSpace(_currentBook.Asin)) AddInfoRow("ASIN", _currentBook.Asin);
            if (_vm.SelectedBook != null && !string.IsNullOrWhiteSpace(_vm.SelectedBook.Format)) AddInfoRow("Format", _vm.SelectedBook.Format);
            if (_vm.SelectedBook != null) AddInfoRow("Size", _vm.SelectedBook.SizeDisplay);
            if (!string.IsNullOrWhiteSpace(_currentBook.Genre)) AddInfoRow("Genre", _currentBook.Genre);

            SetDetailCover(_currentBook);
        }

        /// <summary>
        /// An existing cover file is preferred. Embedded cover bytes are used only when there is no
        /// file, and if neither decodes the placeholders show. The filmstrip gets the same bitmap
        /// instance.
        /// </summary>
        private void SetDetailCover(AudiobookLoadResult load)
        {
            BitmapImage? bmp = null;
            if (!string.IsNullOrEmpty(load.CoverPath) && File.Exists(load.CoverPath))
                bmp = LoadBitmapFromFile(load.CoverPath);
            else if (load.CoverBytes != null)
                bmp = LoadBitmapFromBytes(load.CoverBytes);
            DetailCoverImage.Source = bmp;
            DetailCoverPlaceholder.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;

            // Filmstrip takes the same source.
            FilmstripBookCover.Source = bmp;
            FilmstripBookPlaceholder.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each call appends a label and then a value, so FileInfoGrid's children always alternate
        /// label, value.
        /// </summary>
        private void AddInfoRow(string label, string value)
        {
            var l = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            var v = new TextBlock { Text = value ?? "", FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            FileInfoGrid.Children.Add(l);
            FileInfoGrid.Children.Add(v);
        }

        private void EditBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null) return;
            BuildEditor(null);   // null proposal = no pre-fill from Audible
        }

        /// <summary>
        /// The proposal lookup gets the owner window for its dialogs. A null result, such as a
        /// cancelled lookup, leaves the read-only view unchanged.
        /// </summary>
        private void FetchBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null) return;
            var proposal = _ops.FetchProposal(_currentBook, Window.GetWindow(this));
            if (proposal == null) return;
            BuildEditor(proposal);
        }

        // ─── Editor ───
        // BuildEditor(null) = open the editor without proposed values
        // BuildEditor(proposal) = open with proposed values beside each differing field

        private void BuildEditor(AudiobookProposal? proposal)
        {
            // Rebuilds the whole editor on each call. The field TextBoxes are replaced, and
            // _partEditors is cleared so it holds only the rows created this time.
            if (_currentBook == null) return;

            DetailContent.Visibility = Visibility.Collapsed;
            BookEditHost.Children.Clear();
            BookEditHost.Visibility = Visibility.Visible;

            _partEditors.Clear();

            // Header
            var header = new TextBlock { Text = "Editing audiobook", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            BookEditHost.Children.Add(header);

            if (proposal != null)
            {
                var srcNote = new TextBlock
                {
                    Text = "Proposed values from Audible. Click ✓ to accept a field.",
                    Margin = new Thickness(0, 0, 0, 8),
                    TextWrapping = TextWrapping.Wrap
                };
                srcNote.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                BookEditHost.Children.Add(srcNote);
            }

            // The order of these calls sets the top-to-bottom order of the fields.
            _editTitle    = AddEditorRow("Title",      _currentBook.Title,     proposal?.Title);
            _editAuthor   = AddEditorRow("Author",     _currentBook.Author,    proposal?.Author);
            _editNarrator = AddEditorRow("Narrator",   _currentBook.Narrator,  proposal?.Narrator);
            _editSeries   = AddEditorRow("Series",     _currentBook.Series,    proposal?.Series);
            _editSeriesNum= AddEditorRow("Series #",   _currentBook.SeriesNumber, proposal?.SeriesNumber);
            // A year of 0 starts blank. A null proposal year gives a null proposed value, so no
            // proposal column appears for it.
            _editYear     = AddEditorRow("Year",       _currentBook.Year > 0 ? _currentBook.Year.ToString() : "", proposal?.Year?.ToString());
            _editGenre    = AddEditorRow("Genre",      _currentBook.Genre,     proposal?.Genre);
            _editAsin     = AddEditorRow("ASIN",       _currentBook.Asin,      proposal?.Asin);
            _editPlot     = AddEditorRow("Description",_currentBook.PlotSummary, proposal?.Overview, multiline: true);

            var partsHeader = new TextBlock { Text = "Parts / Files", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
            partsHeader.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            BookEditHost.Children.Add(partsHeader);

            // The part rows are listed in track order. Each row edits its own part object, so the
            // order of _currentBook.Parts does not matter when saving.
            foreach (var p in _currentBook.Parts.OrderBy(p => p.Track))
            {
                // Part rows never show proposals.
                var tb = AddEditorRow(p.PartLabel, p.Title, null);
                _partEditors.Add((p, tb));
            }

            var btnRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 16) };
            var save = new Button { Content = "💾 Save", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            save.Click += SaveBook_Click;
            btnRow.Children.Add(save);
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 5, 12, 5) };
            // Cancel only swaps the visibility back. The typed text is discarded when BuildEditor
            // next rebuilds the boxes.
            cancel.Click += (_, _) =>
            {
                BookEditHost.Visibility = Visibility.Collapsed;
                DetailContent.Visibility = Visibility.Visible;
            };
            btnRow.Children.Add(cancel);
            BookEditHost.Children.Add(btnRow);
        }

        /// <summary>
        /// Adds a label and a TextBox holding the current value, and returns the box for
        /// SaveBook_Click to read. A proposal column with an accept button appears only when the
        /// proposal is non-blank and differs from the current value by ordinal comparison, so "The
        /// hobbit" against "The Hobbit" is shown.
        /// </summary>
        private TextBox AddEditorRow(string label, string current, string? proposed, bool multiline = false)
        {
            var l = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            BookEditHost.Children.Add(l);

            var box = new TextBox
            {
                Text = current ?? "",
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                AcceptsReturn = multiline,
                MinHeight = multiline ? 70 : 0,
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            // If a proposal value exists and differs, show a 3-col row
            if (!string.IsNullOrWhiteSpace(proposed) &&
                !string.Equals(proposed, current, StringComparison.Ordinal))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Grid.SetColumn(box, 0);
                row.Children.Add(box);

                var accept = new Button
                {
                    Content = "✓",
                    Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(6, 0, 6, 0),
                    ToolTip = "Use proposed value",
                    VerticalAlignment = VerticalAlignment.Top,
                    MinHeight = 26
                };
                // Accepting only copies the proposal into the box. Nothing is written until Save
                // is pressed.
                accept.Click += (_, _) => box.Text = proposed;
                Grid.SetColumn(accept, 1);
                row.Children.Add(accept);

                var proposedBox = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 4, 6, 4)
                };
                proposedBox.SetResourceReference(Border.BackgroundProperty, "CardBackground");
                proposedBox.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
                proposedBox.Child = new TextBlock { Text = proposed, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(proposedBox, 2);
                row.Children.Add(proposedBox);

                BookEditHost.Children.Add(row);
            }
            else
            {
                BookEditHost.Children.Add(box);
            }

            return box;
        }

        /// <summary>
        /// Copies the editor texts into a single save call for all part files, then reloads the
        /// book from disk. That reload refreshes the parts list and the detail view, which also
        /// closes the editor.
        /// </summary>
        private async void SaveBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm?.SelectedBook == null) return;

            // Text that does not parse, blank text included, leaves yearVal at 0; for example
            // "19xx" gives 0.
            uint.TryParse(_editYear?.Text?.Trim(), out var yearVal);

            // Part titles are written into the loaded part objects before the save, and
            // SaveBookAsync receives those same objects.
            foreach (var (p, tb) in _partEditors)
                p.Title = tb.Text;

            ShowStatus("Saving tags…", true, false);
            var (saved, errors) = await _ops.SaveBookAsync(
                _vm.SelectedBook.SourceEntry,
                (_editTitle?.Text ?? "").Trim(), (_editAuthor?.Text ?? "").Trim(),
                (_editNarrator?.Text ?? "").Trim(), (_editSeries?.Text ?? "").Trim(),
                (_editSeriesNum?.Text ?? "").Trim(), yearVal, (_editGenre?.Text ?? "").Trim(),
                (_editAsin?.Text ?? "").Trim(), (_editPlot?.Text ?? "").Trim(),
                _currentBook.Parts, _pendingCoverBytes);
            HideStatus();

            // Cleared whether or not the save had errors.
            _pendingCoverBytes = null;
            _currentBook = await _ops.LoadBookAsync(_vm.SelectedBook.SourceEntry);
            _vm.SetParts(_currentBook.Parts);
            PartListView.ItemsSource = _vm.Parts;
            PopulateDetail();

            // Pluralised: 1 gives "Saved 1 file." and 3 gives "Saved 3 files."; any error switches
            // to the count form.
            Info(errors == 0
                ? $"Saved {saved} file{(saved == 1 ? "" : "s")}."
                : $"Saved {saved}, {errors} error(s).");
        }

        /// <summary>
        /// Uses the aggregator picker when available. Otherwise it downloads directly and, on
        /// success, points the detail cover at cover.jpg in the book folder. The card cover is
        /// refreshed as well.
        /// </summary>
        private async void DownloadArt_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm?.SelectedBook == null) return;
            if (_artAggregator != null)
            {
                await PickAudiobookCoverArtAsync(_vm.SelectedBook);
                return;
            }
            ShowStatus("Downloading cover art…", true, false);
            var ok = await _ops.DownloadArtAsync(_vm.SelectedBook.SourceEntry, _currentBook.Asin, _currentBook.Title, _currentBook.Author);
            HideStatus();
            if (!ok) { Info("No cover art found."); return; }
            // The detail view assumes the direct download wrote cover.jpg into the book folder.
            _currentBook.CoverPath = Path.Combine(_vm.SelectedBook.SourceEntry.FolderPath, "cover.jpg");
            // Clearing the bytes makes SetDetailCover use the new file, even if embedded bytes
            // were loaded earlier.
            _currentBook.CoverBytes = null;
            SetDetailCover(_currentBook);
            _ = LoadBookCoverAsync(_vm.SelectedBook);
        }

        /// <summary>
        /// Searches for candidates by title, selected author and ASIN, and lets the user pick one.
        /// The pick is downloaded to cover.jpg in the book folder, resized to a height of 600. The
        /// path returned by the download is used for the detail cover whenever a book is loaded,
        /// and the card cover is reloaded.
        /// </summary>
        private async Task PickAudiobookCoverArtAsync(AudiobookCardViewModel book)
        {
            ShowStatus("Searching for cover art…", true, false);
            var candidates = await _artAggregator!.GetAudiobookArtCandidatesAsync(
                book.DisplayName, _vm?.SelectedAuthor?.Name, book.Asin);
            HideStatus();
            if (candidates.Count == 0) { Info("No cover art found."); return; }

            var owner = Window.GetWindow(this);
            var dlg = new ArtPickerDialog("Audiobook Cover", candidates,
                tileWidth: 130, animationMs: SlideDurationMs);
            // The owner is set only when the control is hosted in a window.
            if (owner != null) dlg.Owner = owner;
            if (dlg.ShowDialog() != true || dlg.SelectedCandidate == null) return;

            ShowStatus("Downloading selected cover…", true, false);
            var dest = Path.Combine(book.SourceEntry.FolderPath, "cover.jpg");
            var downloaded = await ArtCacheService.DownloadToFileAsync(
                dlg.SelectedCandidate.Url, dest, resizeHeight: 600, log: _log);
            HideStatus();
            // A null path means the download or the write failed. Nothing is updated.
            if (downloaded == null) { Info("Download failed."); return; }

            if (_currentBook != null)
            {
                _currentBook.CoverPath = downloaded;
                _currentBook.CoverBytes = null;
                SetDetailCover(_currentBook);
            }
            _ = LoadBookCoverAsync(book);
        }

        /// <summary>
        /// Writes a user-picked image as the folder cover and then refreshes both the detail cover
        /// and the card. A cancelled picker or a failed write changes nothing.
        /// </summary>
        private void AssignArt_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm?.SelectedBook == null) return;
            var bytes = _ops.PickLocalArtBytes(); if (bytes == null) return;
            if (_ops.WriteCover(_vm.SelectedBook.SourceEntry.FolderPath, bytes))
            {
                _currentBook.CoverPath = Path.Combine(_vm.SelectedBook.SourceEntry.FolderPath, "cover.jpg");
                _currentBook.CoverBytes = null;
                SetDetailCover(_currentBook);
                _ = LoadBookCoverAsync(_vm.SelectedBook);
            }
        }

        private void ExportAudiobookshelf_Click(object sender, RoutedEventArgs e)
        {
            if (_vm?.SelectedBook == null) return;
            var ok = _ops.ExportAudiobookshelf(_vm.SelectedBook.SourceEntry);
            Info(ok ? "metadata.json written." : "Failed to write metadata.json — check the log.");
        }

        /// <summary>
        /// The window title falls back from the loaded book title to the card name, then to
        /// "Audiobook". All part paths are passed in their stored order.
        /// </summary>
        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var parts = _currentBook?.Parts;
            if (parts == null || parts.Count == 0) return;
            var title = _currentBook?.Title ?? _vm?.SelectedBook?.DisplayName ?? "Audiobook";
            PathHelper.OpenMediaFilesWithPlaylistOption(
                parts.Select(p => p.FilePath), title, Window.GetWindow(this));
        }

        private void OpenInExplorer_Click(object sender, RoutedEventArgs e)
            => ExplorerHelper.OpenFolder(_vm?.SelectedBook?.SourceEntry.FolderPath);

        // ═══════════════════════════════════════════════════════════
        // Context menus
        // ═══════════════════════════════════════════════════════════

        private ContextMenu BuildBookContextMenu(AudiobookCardViewModel book)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem("🔍 Open & Fetch", () => EnterBook(book)));
            menu.Items.Add(MenuItem("⬇ Download Art", async () =>
            {
                ShowStatus("Downloading cover art…", true, false);
                var ok = await _ops.DownloadArtAsync(book.SourceEntry, book.Asin ?? "", book.DisplayName, _vm?.SelectedAuthor?.Name ?? "");
                HideStatus();
                if (!ok) Info("No cover art found.");
                else await LoadBookCoverAsync(book);
            }));
            menu.Items.Add(MenuItem("🖼 Assign Art…", async () =>
            {
                var bytes = _ops.PickLocalArtBytes(); if (bytes == null) return;
                if (_ops.WriteCover(book.SourceEntry.FolderPath, bytes)) await LoadBookCoverAsync(book);
            }));
            menu.Items.Add(MenuItem("📤 Export Audiobookshelf metadata.json", () =>
            {
                var ok = _ops.ExportAudiobookshelf(book.SourceEntry);
                Info(ok ? "metadata.json written." : "Failed to write metadata.json — check the log.");
            }));
            menu.Items.Add(MenuItem("📁 Reorganize Files", async () => { if (ReorganizeBookWithPreview(book.SourceEntry)) { await _vm!.RefreshBooksAsync(); PopulateBookCards(); } }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(book.FolderPath)));
            return menu;
        }

        /// <summary>
        /// Two overloads. An async lambda binds to the Func&lt;Task&gt; version, whose click
        /// handler awaits the task. A plain lambda binds to the Action version.
        /// </summary>
        private MenuItem MenuItem(string header, Action onClick)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => onClick();
            return m;
        }

        private MenuItem MenuItem(string header, Func<Task> onClick)
        {
            var m = new MenuItem { Header = header };
            m.Click += async (_, _) => await onClick();
            return m;
        }

        /// <summary>
        /// A modal information dialog, owned by the window that hosts this control.
        /// </summary>
        private void Info(string msg) => ThemedMessageDialog.Show(
            Window.GetWindow(this), msg, "Audiobook Library",
            MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Shows the planned renames in a confirmation dialog before running them. An empty plan
        /// shows an "already organized" message and returns false. It returns true only when the
        /// operation itself reports success, and any exception is shown and returns false.
        /// </summary>
        private bool ReorganizeAuthorWithPreview(AudiobookAuthorEntry entry)
        {
            try
            {
                var plan = _ops.PreviewReorganizeAuthor(entry);
                if (plan.Count == 0) { Info("Already organized — no changes needed."); return false; }
                // Each plan entry is a (from, to) path pair, shown as file names only; for example
                // "old name" is listed with "→ New Name".
                var rows = plan.Select(p => new PreviewRow { DisplayName = System.IO.Path.GetFileName(p.Item1), PathOrDetail = "→ " + System.IO.Path.GetFileName(p.Item2) }).ToList();
                var dlg = new CascadingActionConfirmDialog($"Reorganize — {entry.FolderName}", rows, isDelete: false, confirmLabelBase: $"Rename {plan.Count} item(s)") { Owner = Window.GetWindow(this) };
                // Both a true dialog result and the dialog's Confirmed flag are required before
                // anything is renamed.
                if (!dlg.ShowDialog().GetValueOrDefault() || !dlg.Confirmed) return false;
                return _ops.ReorganizeAuthor(entry, Window.GetWindow(this));
            }
            catch (Exception ex) { Info("Reorganize failed: " + ex.Message); return false; }
        }

        private bool ReorganizeBookWithPreview(AudiobookLibraryEntry entry)
        {
            try
            {
                var plan = _ops.PreviewReorganizeBook(entry);
                if (plan.Count == 0) { Info("Already organized — no changes needed."); return false; }
                var rows = plan.Select(p => new PreviewRow { DisplayName = System.IO.Path.GetFileName(p.Item1), PathOrDetail = "→ " + System.IO.Path.GetFileName(p.Item2) }).ToList();
                // The dialog title uses the tag title, or the folder name when there is no title.
                var dlg = new CascadingActionConfirmDialog($"Reorganize — {entry.Title ?? entry.FolderName}", rows, isDelete: false, confirmLabelBase: $"Rename {plan.Count} item(s)") { Owner = Window.GetWindow(this) };
                if (!dlg.ShowDialog().GetValueOrDefault() || !dlg.Confirmed) return false;
                return _ops.ReorganizeBook(entry, Window.GetWindow(this));
            }
            catch (Exception ex) { Info("Reorganize failed: " + ex.Message); return false; }
        }

        // ═══════════════════════════════════════════════════════════
        // Global status bar
        // ═══════════════════════════════════════════════════════════

        private void StatusCancel_Click(object sender, RoutedEventArgs e)
        {
            // The button hides itself each time ShowStatus is called with cancelable=false.
        }

        /// <summary>
        /// The status bar is shown by giving its row a height of 28 and hidden by setting it to 0.
        /// The progress bar appears only for indeterminate progress.
        /// </summary>
        private void ShowStatus(string text, bool indeterminate, bool cancelable)
        {
            StatusText.Text = text;
            StatusProgressBar.IsIndeterminate = indeterminate;
            StatusProgressBar.Visibility = indeterminate ? Visibility.Visible : Visibility.Collapsed;
            StatusCancelBtn.Visibility = cancelable ? Visibility.Visible : Visibility.Collapsed;
            StatusBarRow.Height = new GridLength(28);
        }

        private void HideStatus()
        {
            StatusBarRow.Height = new GridLength(0);
        }

        // ═══════════════════════════════════════════════════════════
        // Toolbar controls
        // ═══════════════════════════════════════════════════════════

        private void ViewModeButton_Click(object sender, RoutedEventArgs e)
        {
            // At the author level, the mode is kept in the view model, which UpdateEmptyStates
            // reads. At the book level, the mode is read from the current visibility of the grid.
            // In both cases the label names the mode now shown.
            if (_vm!.CurrentLevel == AudiobookLevel.Authors)
            {
                _vm.IsGridModeAuthors = !_vm.IsGridModeAuthors;
                AuthorsGridScroll.Visibility = _vm.IsGridModeAuthors ? Visibility.Visible : Visibility.Collapsed;
                AuthorsListView.Visibility = _vm.IsGridModeAuthors ? Visibility.Collapsed : Visibility.Visible;
                ViewModeButton.Content = _vm.IsGridModeAuthors ? "⊞ Grid" : "≣ List";
                UpdateEmptyStates();
            }
            else if (_vm.CurrentLevel == AudiobookLevel.Books)
            {
                // True means the grid is visible now and the list is about to be shown.
                var showList = BooksGridScroll.Visibility == Visibility.Visible;
                BooksGridScroll.Visibility = showList ? Visibility.Collapsed : Visibility.Visible;
                BooksListView.Visibility = showList ? Visibility.Visible : Visibility.Collapsed;
                ViewModeButton.Content = showList ? "≣ List" : "⊞ Grid";
            }
            // Detail panel: no toggle
        }

        /// <summary>
        /// Runs a full library sync first, if the sync service exists, and then reloads the author
        /// list.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var svc = App.LibrarySync;
            if (svc != null) await svc.SyncAllAsync();
            await ReloadAuthorsAsync();
        }

        private void BreadcrumbRoot_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(AudiobookLevel.Authors, AudiobookNavDirection.Back, animate: true);
            // The slide starts before the view model returns to the root, and the author cards are
            // not rebuilt here.
            _vm!.NavigateToRoot();
        }

        private void BreadcrumbAuthor_Click(object sender, RoutedEventArgs e)
        {
            // Active only from the detail level. At the book level the author breadcrumb does
            // nothing.
            if (_vm!.CurrentLevel != AudiobookLevel.Detail) return;
            ShowPanel(AudiobookLevel.Books, AudiobookNavDirection.Back, animate: true);
            _vm.NavigateBack();
            PopulateBookCards();
        }

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null) return;
            // The sort mode is the visible text of the chosen item, defaulting to "Name". The view
            // model must recognise that text.
            _vm.SortMode = (SortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Name";
            PopulateAuthorCards();
        }

        /// <summary>
        /// The search text reaches the view model at once, but the cards are rebuilt only 250 ms
        /// after the last keystroke. Typing "abc" quickly therefore causes one rebuild, 250 ms
        /// after the "c".
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            SearchWatermark.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vm.SearchText = SearchBox.Text;
            _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDebounce.Stop();
            // Removing the handler before adding it keeps exactly one subscription, however many
            // keystrokes arrive.
            _searchDebounce.Tick -= SearchDebounce_Tick;
            _searchDebounce.Tick += SearchDebounce_Tick;
            _searchDebounce.Start();
        }

        private void SearchDebounce_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped so each burst of typing leads to exactly one rebuild.
            _searchDebounce!.Stop();
            PopulateAuthorCards();
        }

        private void AuthorsListView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click enters the selected author, and does nothing with no selection.
            if (AuthorsListView.SelectedItem is AudiobookAuthorCardViewModel a) EnterAuthor(a);
        }

        private void AuthorsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Builds the list menu from the current selection. With nothing selected, Handled =
            // true keeps the menu from opening.
            if (AuthorsListView.SelectedItem is AudiobookAuthorCardViewModel a)
            {
                AuthorsListView.ContextMenu = BuildAuthorContextMenu(a);
            }
            else { e.Handled = true; }
        }

        private void BooksListView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BooksListView.SelectedItem is AudiobookCardViewModel b) EnterBook(b);
        }

        private void BooksListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Same pattern as the author list, using the list-only book menu.
            if (BooksListView.SelectedItem is AudiobookCardViewModel b)
            {
                BooksListView.ContextMenu = BuildBookContextMenu(b);
            }
            else { e.Handled = true; }
        }
    }
}
