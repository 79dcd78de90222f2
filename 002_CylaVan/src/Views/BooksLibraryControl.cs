/*
 * Runs a book library browser with three levels: authors, the books of one author, and the detail
 * of one book. Panels slide between the levels, and each level can be shown as a card grid or a
 * list. Window_Loaded creates the view model, and most handlers rely on it existing after that.
 * Author and book data flow from the operations object through the view model into cards built in
 * code. Each card subscribes to its view model's cover change, and those subscriptions are removed
 * whenever the cards are rebuilt. The reachability cache decides offline badges, menu state and
 * delete prompts, and cover images are decoded off the UI thread before being handed back as
 * frozen bitmaps.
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
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.ContextMenus;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.ViewModels.Books;

namespace CylaVan.Views
{
    /// <summary>Main Book Library UI: drill-down navigation, Grid/List modes, and detail panel with editing.</summary>
    public partial class BooksLibraryControl : UserControl
    {
        /// <summary>
        /// Tracks which library folders are offline. Card badges, both menu builders and the delete
        /// prompts all read from this one cache, so a refresh here changes what all of them report.
        /// </summary>
        private readonly LibraryReachabilityCache _reach = new();
        private readonly BookLibraryOperations _ops;
        /// <summary>
        /// True while authors are loading. It is passed to the empty-state resolver so the authors
        /// panel can tell an empty library apart from one still being read.
        /// </summary>
        private bool _loading;
        private readonly AppSettings _settings;
        private readonly Action<string> _log;
        /// <summary>
        /// Stays null until Window_Loaded creates it. Handlers that can fire earlier (sort, search,
        /// reload) test for null first; the rest assume the control has loaded.
        /// </summary>
        private BookLibraryViewModel _vm = null!;
        private BookAuthorMenuBuilder _authorMenuBuilder = null!;
        private System.Windows.Threading.DispatcherTimer _searchDebounce = null!;
        private BookMenuBuilder _bookMenuBuilder = null!;
        private LibraryDeleteHelper _deleteHelper = null!;

        /// <summary>
        /// Set while a slide animation is running. If ShowPanel is called again during that time,
        /// it snaps every panel to its final place instead of starting a second slide.
        /// </summary>
        private bool _isSlidingLocked;
        /// <summary>
        /// Also used as the fade-in length for cover images and passed to the art picker dialog, so
        /// changing it changes the pace of all of these together.
        /// </summary>
        private const double SlideDurationMs = 200.0;

        /// <summary>
        /// The loaded state of the book open at Detail level. The detail view, the editor and the
        /// art actions all read it, and it is replaced after every save.
        /// </summary>
        private BookLoadResult? _currentBook;
        private ArtAggregatorService? _artAggregator;

        /// <summary>
        /// Filled by BuildEditor and read back by SaveBook_Click. They point at the text boxes of
        /// the editor most recently built.
        /// </summary>
        private TextBox? _editTitle, _editAuthor, _editSeries, _editSeriesNum, _editYear;
        private TextBox? _editIsbn, _editPublisher, _editGenre, _editPlot;
        private byte[]? _pendingCoverBytes;

        /// <summary>
        /// Pairs each author card's view model with its cover handler, so PopulateAuthorCards can
        /// unsubscribe before rebuilding. Without this, replaced cards would still be updated and
        /// kept alive by their view models.
        /// </summary>
        private readonly List<(INotifyPropertyChanged Obj, System.ComponentModel.PropertyChangedEventHandler Handler)> _authorCardSubs = new();
        private readonly List<(INotifyPropertyChanged Obj, System.ComponentModel.PropertyChangedEventHandler Handler)> _bookCardSubs = new();

        public BooksLibraryControl(AppSettings settings, TmdbClient tmdb, TvdbClient tvdb,
            MetadataService metaService, NamingConventionService namingConvention, Action<string> log,
            ArtAggregatorService? artAggregator = null)
        {
            InitializeComponent();
            _settings = settings;
            // Clearing the search text fires SearchBox_TextChanged, which refilters the authors
            // and hides the empty state once authors match again.
            AuthorsEmptyState.ActionClicked += (_, _) => SearchBox.Text = "";
            _log = log;
            _artAggregator = artAggregator;
            var unified = new UnifiedMetadataHandler(tmdb, metaService, log, settings, tvdb);
            _ops = new BookLibraryOperations(settings, metaService, unified, namingConvention, log);
            _deleteHelper = new LibraryDeleteHelper(log);
            // The builders are created before their IsOffline delegates are assigned below. The
            // delegates query the cache when a menu is built, so the offline state is current at
            // the moment a menu opens.
            InitBookMenuBuilders();
            _bookMenuBuilder.IsOffline = b => _reach.IsOffline(b.FolderPath);
            _authorMenuBuilder.IsOffline = a => _reach.IsOffline(a.FolderPath);
        }

        private void InitBookMenuBuilders()
        {
            _authorMenuBuilder = new BookAuthorMenuBuilder(
                a => OpenAuthorEditor(a),
                a => FetchAuthorFromOpenLibraryAsync(a),
                a => DeleteAuthorAsync(a));
            // The builder receives the actions as delegates in constructor order. Reorganize and
            // manual toggling rebuild the book cards afterwards so that renamed folders and badges
            // show.
            _bookMenuBuilder = new BookMenuBuilder(
                b => EnterBook(b),
                b => EnterBook(b),
                async b => { if (ReorganizeBookWithPreview(b.SourceEntry)) { await _vm.RefreshBooksAsync(); PopulateBookCards(); } },
                async b =>
                {
                    // With an art aggregator present, the user picks from candidates. Otherwise a
                    // single download is tried, and the card cover is reloaded only if one was
                    // found.
                    if (_artAggregator != null)
                    {
                        await PickBookCoverArtAsync(b);
                    }
                    else
                    {
                        ShowStatus("Downloading cover art…", indeterminate: true);
                        var found = await _ops.DownloadArtAsync(b.SourceEntry, b.Isbn ?? "", b.DisplayName, _vm.SelectedAuthor?.Name ?? "");
                        HideStatus();
                        if (!found) Info("No cover art found."); else await LoadBookCoverAsync(b);
                    }
                },
                async b =>
                {
                    // Takes a locally chosen image. The card is refreshed only when bytes were
                    // chosen and the cover write reports success.
                    var bytes = _ops.PickLocalArtBytes();
                    if (bytes != null && _ops.WriteCover(b.SourceEntry.FolderPath, bytes))
                        await LoadBookCoverAsync(b);
                },
                b => DeleteBookAsync(b),
                b => { _ops.ToggleManagedManually(b.SourceEntry); PopulateBookCards(); });
        }

        /// <summary>
        /// Builds a one-row preview, lets the delete helper confirm and run the removal, and
        /// reloads the author list only when the helper returns true. The offline flag is passed so
        /// the helper knows whether the folder is reachable.
        /// </summary>
        private async Task<bool> DeleteAuthorAsync(BookAuthorCardViewModel author)
        {
            var details = new List<PreviewRow> { new() { DisplayName = author.Name, PathOrDetail = author.FolderPath } };
            var ok = await _deleteHelper.ConfirmAndDeleteAsync(
                "Delete Author — " + author.Name, details,
                async () =>
                {
                    // Clears library content recorded under the author folder first, then removes
                    // the author row matched by exact name. If no row has that name, nothing is
                    // removed but the save still runs.
                    await new LibraryContentRemover(App.DbFactory, _log).RemoveAsync(author.FolderPath);
                    using var db = App.DbFactory.Create();
                    var dbAuthor = await db.Authors.FirstOrDefaultAsync(a => a.Name == author.Name);
                    if (dbAuthor != null) db.Authors.Remove(dbAuthor);
                    await db.SaveChangesAsync();
                },
                new[] { author.FolderPath }, System.Windows.Window.GetWindow(this), _reach.IsOffline(author.FolderPath));
            if (ok) await ReloadAuthorsAsync();
            return ok;
        }

        /// <summary>
        /// Same confirm-and-delete flow as for authors. Here only the book row whose FolderPath
        /// matches is removed, and on success the current author's books are refreshed and the
        /// cards rebuilt.
        /// </summary>
        private async Task<bool> DeleteBookAsync(BookCardViewModel book)
        {
            var details = new List<PreviewRow> { new() { DisplayName = book.DisplayName, PathOrDetail = book.FolderPath } };
            var ok = await _deleteHelper.ConfirmAndDeleteAsync(
                "Delete Book — " + book.DisplayName, details,
                async () =>
                {
                    using var db = App.DbFactory.Create();
                    var dbBook = await db.Books.FirstOrDefaultAsync(b => b.FolderPath == book.FolderPath);
                    if (dbBook != null) { db.Books.Remove(dbBook); await db.SaveChangesAsync(); }
                },
                new[] { book.FolderPath }, System.Windows.Window.GetWindow(this), _reach.IsOffline(book.FolderPath));
            if (ok) { await _vm.RefreshBooksAsync(); PopulateBookCards(); }
            return ok;
        }

        /// <summary>
        /// Loaded can be raised again when the control is put back into a visual tree. The null
        /// check means the view model and the first author load happen only once.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
                return;
            _vm = new BookLibraryViewModel(_ops, _log, Dispatcher);
            HideStatus();
            // Shows the authors panel at once without a slide, because there is no previous panel
            // to move away from yet.
            ShowPanel(BookLevel.Authors, BookNavDirection.Forward, animate: false);
            await ReloadAuthorsAsync();
        }

        /// <summary>
        /// Starts a reachability refresh without waiting for it, then loads authors with _loading
        /// raised. The empty state is updated before the load, so a loading message can show, and
        /// again after the cards are built. The finally block lowers _loading even if the load
        /// throws.
        /// </summary>
        public async Task ReloadAuthorsAsync()
        {
            if (_vm == null) return;
            RefreshReachabilityAsync();
            _loading = true;
            UpdateEmptyStates();
            try { await _vm.LoadAuthorsAsync(); }
            finally { _loading = false; }
            PopulateAuthorCards();
            UpdateEmptyStates();
        }

        /// <summary>
        /// Maps each logical browse level to its root panel, so animation and
        /// navigation state changes share one source of truth.
        /// </summary>
        private UIElement PanelFor(BookLevel level)
        {
            return level switch
            {
                BookLevel.Authors => AuthorsPanel,
                BookLevel.Books => BooksPanel,
                BookLevel.Detail => DetailPanel,
                _ => AuthorsPanel,
            };
        }

        /// <summary>
        /// Returns null when a panel's RenderTransform is not a TranslateTransform. Callers then
        /// skip that panel's slide, and only its visibility changes.
        /// </summary>
        private TranslateTransform? GetTranslate(UIElement el) => (el as FrameworkElement)?.RenderTransform as TranslateTransform;

        /// <summary>
        /// Updates the toolbar and breadcrumbs for the target level first, then swaps panels. The
        /// view-mode button is hidden at Detail. The author crumb shows below Authors, and the book
        /// crumb shows only at Detail.
        /// </summary>
        private void ShowPanel(BookLevel level, BookNavDirection direction, bool animate = true)
        {
            ViewModeButton.Visibility = level == BookLevel.Detail ? Visibility.Collapsed : Visibility.Visible;
            BreadcrumbAuthorSegment.Visibility = level == BookLevel.Authors ? Visibility.Collapsed : Visibility.Visible;
            BreadcrumbBookSegment.Visibility = level == BookLevel.Detail ? Visibility.Visible : Visibility.Collapsed;
            BreadcrumbAuthorBtn.Content = _vm.BreadcrumbAuthor;
            BreadcrumbBookText.Text = _vm.BreadcrumbBook;

            // Slides by the control's full width. Before the first layout ActualWidth is 0, so
            // 1200 is used instead. For example, with a width of 1000 going forward, the incoming
            // panel starts at X=1000 and the outgoing one ends at X=-1000; going back, the signs
            // flip.
            var panelWidth = ActualWidth > 0 ? ActualWidth : 1200.0;
            var slideOffset = direction == BookNavDirection.Forward ? panelWidth : -panelWidth;

            var incoming = PanelFor(level);
            // The outgoing panel is whichever other panel is still visible. If none is, only the
            // incoming panel moves.
            var outgoing = new UIElement[] { AuthorsPanel, BooksPanel, DetailPanel }
                .FirstOrDefault(p => p.Visibility == Visibility.Visible && !ReferenceEquals(p, incoming));

            // Snap path. Each of the three panels is set visible only if it is the target, its
            // running X animation is removed by passing null, and X is reset to 0. This also
            // clears a slide that was cut short, which is why the lock is released here.
            if (!animate || _isSlidingLocked)
            {
                foreach (var (_, panel) in new[] { (level, (UIElement)AuthorsPanel), (level, (UIElement)BooksPanel), (level, (UIElement)DetailPanel) })
                {
                    panel.Visibility = ReferenceEquals(panel, incoming) ? Visibility.Visible : Visibility.Collapsed;
                    var t = GetTranslate(panel);
                    if (t != null)
                    {
                        t.BeginAnimation(TranslateTransform.XProperty, null);
                        t.X = 0;
                    }
                }
                _isSlidingLocked = false;
                return;
            }

            // The incoming panel must be visible before it starts sliding. It is placed off-screen
            // at the start offset so it does not flash in its final place.
            incoming.Visibility = Visibility.Visible;
            var inTranslate = GetTranslate(incoming);
            var outTranslate = outgoing != null ? GetTranslate(outgoing) : null;

            if (inTranslate != null) inTranslate.X = slideOffset;

            _isSlidingLocked = true;
            var duration = TimeSpan.FromMilliseconds(SlideDurationMs);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var inAnim = new DoubleAnimation(slideOffset, 0, duration) { EasingFunction = ease };
            // The outgoing panel is collapsed only once the incoming slide ends, so both stay
            // drawn while they move. The lock is released at the same moment.
            inAnim.Completed += (_, _) =>
            {
                _isSlidingLocked = false;
                if (outgoing != null) outgoing.Visibility = Visibility.Collapsed;
            };
            inTranslate?.BeginAnimation(TranslateTransform.XProperty, inAnim);

            if (outTranslate != null)
            {
                var outTarget = direction == BookNavDirection.Forward ? -panelWidth : panelWidth;
                outTranslate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, outTarget, duration) { EasingFunction = ease });
            }
        }

        /// <summary>
        /// Replaces any opacity animation on the element with a linear fade over the given
        /// milliseconds.
        /// </summary>
        private static void AnimateOpacity(UIElement el, double from, double to, double ms)
        {
            el.BeginAnimation(OpacityProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)));
        }

        private void UpdateEmptyStates()
        {
            // The empty state shows only in author grid mode with no filtered authors. The list
            // view has no such overlay. The resolver is given the book library folders, the
            // loading flag, the search text and a folder-existence check, and picks the message to
            // show.
            bool empty = _vm.FilteredAuthors.Count == 0 && _vm.IsGridModeAuthors;
            AuthorsEmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty)
                AuthorsEmptyState.Apply(EmptyStateResolver.Resolve(
                    medium: "books",
                    singularNoun: "book",
                    libraryFolders: LibraryFolders.For(_settings.Libraries, "Book"),
                    isLoading: _loading,
                    searchText: _vm.SearchText,
                    folderExists: _reach.Exists));
        }

        /// <summary>
        /// Records the offline key, refreshes the cache for the book library folders, and then
        /// updates the view. Book cards are rebuilt only when the key changed and no load is in
        /// progress, because offline badges are fixed into a card when it is built.
        /// </summary>
        private async Task RefreshReachabilityAsync()
        {
            var before = _reach.OfflineKey;
            await _reach.RefreshAsync(LibraryFolders.For(_settings.Libraries, "Book"));
            if (_vm != null)
            {
                UpdateEmptyStates();
                if (!_loading && _reach.OfflineKey != before)
                    PopulateBookCards();
            }
        }

        /// <summary>
        /// Decodes on a thread-pool thread. OnLoad reads the whole file during EndInit so the file
        /// is not held open. IgnoreImageCache makes a rewritten cover file load again rather than
        /// come from cache. DecodePixelWidth 300 keeps card images small. Freeze lets the bitmap be
        /// used on the UI thread. Any failure yields null, and callers then leave the placeholder
        /// in place.
        /// </summary>
        private static Task<BitmapImage?> LoadBitmapAsync(string path)
        {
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
                    return bmp;
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Unsubscribes the old cards' cover handlers before clearing both the card host and the
        /// list view. It then adds each filtered author to both, so grid and list always hold the
        /// same set in the same order.
        /// </summary>
        private void PopulateAuthorCards()
        {
            foreach (var (obj, handler) in _authorCardSubs)
                obj.PropertyChanged -= handler;
            _authorCardSubs.Clear();
            AuthorCardHost.Children.Clear();
            AuthorsListView.Items.Clear();
            foreach (var author in _vm.FilteredAuthors)
            {
                AuthorCardHost.Children.Add(BuildAuthorCard(author));
                AuthorsListView.Items.Add(author);
            }
            AuthorHeaderText.Text = _vm.AuthorHeaderText;
            UpdateEmptyStates();
        }

        /// <summary>
        /// Card layout is a 160-pixel cover row above the name and caption. The cover handler fades
        /// in the image when the view model's CoverImage becomes non-null, and it is recorded in
        /// _authorCardSubs for later removal. The cover load starts without being awaited.
        /// </summary>
        private Border BuildAuthorCard(BookAuthorCardViewModel author)
        {
            var card = MakeCardShell(author);
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var coverGrid = MakeCoverGrid("📚", out var img, 160);
            PropertyChangedEventHandler onAuthorCoverChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(BookAuthorCardViewModel.CoverImage) && author.CoverImage != null)
                { img.Source = author.CoverImage; AnimateOpacity(img, 0, 1, SlideDurationMs); }
            };
            author.PropertyChanged += onAuthorCoverChanged;
            _authorCardSubs.Add((author, onAuthorCoverChanged));
            _ = LoadAuthorCoverAsync(author);

            Grid.SetRow(coverGrid, 0);
            stack.Children.Add(coverGrid);

            var textPanel = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            textPanel.Children.Add(new TextBlock
            {
                Text = author.Name, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 2)
            });
            var captionTb = new TextBlock { Text = author.Caption, FontSize = 11 };
            captionTb.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            textPanel.Children.Add(captionTb);
            Grid.SetRow(textPanel, 1);
            stack.Children.Add(textPanel);

            card.Child = stack;
            card.ContextMenu = new ContextMenu();
            // A fresh menu is built from the card's Tag every time it opens, so items reflect the
            // author's current state, such as offline status, rather than the state when the card
            // was built.
            card.ContextMenuOpening += (s, _) =>
            {
                ((Border)s).ContextMenu = _authorMenuBuilder.Build((BookAuthorCardViewModel)((Border)s).Tag);
            };
            card.MouseLeftButtonUp += (_, _) => EnterAuthor((BookAuthorCardViewModel)card.Tag);
            return card;
        }

        /// <summary>
        /// Menu used by the authors list view. It offers edit, Open Library fetch and open-folder,
        /// and has no delete entry.
        /// </summary>
        private ContextMenu BuildAuthorContextMenu(BookAuthorCardViewModel author)
        {
            var menu = new ContextMenu();

            menu.Items.Add(MenuItem("✏ Edit Metadata", () => OpenAuthorEditor(author)));

            menu.Items.Add(MenuItem("🔍 Fetch from Open Library", async () =>
                await FetchAuthorFromOpenLibraryAsync(author)));

            menu.Items.Add(new Separator());

            menu.Items.Add(MenuItem("📂 Open in Explorer", () =>
                ExplorerHelper.OpenFolder(author.FolderPath)));

            return menu;
        }

        /// <summary>
        /// Edits the database author row in a modal dialog. A null row from GetOrCreateDbAuthor
        /// ends the edit quietly. After a confirmed save, the saved fields are copied onto the
        /// card's source entry so the card and banner update without a reload. The cover is
        /// reloaded because PhotoPath may have changed, and the banner is rebuilt only when this
        /// author is the one being viewed.
        /// </summary>
        private void OpenAuthorEditor(BookAuthorCardViewModel author)
        {
            var dbAuthor = _ops.GetOrCreateDbAuthor(author.Name);
            if (dbAuthor == null) return;

            var win = new AuthorEditorWindow(dbAuthor, _settings, _log)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (win.ShowDialog() == true && win.WasSaved)
            {
                author.SourceEntry.DbAuthorId = dbAuthor.Id;
                author.SourceEntry.Bio = dbAuthor.Bio;
                author.SourceEntry.BirthDate = dbAuthor.BirthDate;
                author.SourceEntry.DeathDate = dbAuthor.DeathDate;
                author.SourceEntry.PhotoPath = dbAuthor.PhotoPath;
                author.SourceEntry.Website = dbAuthor.Website;
                author.SourceEntry.TopWork = dbAuthor.TopWork;
                _ = LoadAuthorCoverAsync(author);

                if (_vm.SelectedAuthor == author)
                    BuildAuthorHeroBanner();
            }
        }

        /// <summary>
        /// Flow: pick a match in a dialog, fetch its full details, apply them to the database
        /// author, save, copy the result onto the card entry, and refresh the cover and banner. The
        /// client is disposed when the try block ends, after the fetch has used it. A cancelled
        /// picker returns before any status is shown. Any exception hides the status bar and
        /// reports the message.
        /// </summary>
        private async Task FetchAuthorFromOpenLibraryAsync(BookAuthorCardViewModel author)
        {
            try
            {
                using var ol = new OpenLibraryClient(_log);
                var picker = new AuthorPickerDialog(ol, author.Name)
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                if (picker.ShowDialog() != true || picker.SelectedAuthor == null)
                    return;

                var selected = picker.SelectedAuthor;
                ShowStatus("Fetching author details…", true, cancelable: false);

                var fill = await _ops.FetchAuthorFillAsync(ol, selected);

                _log($"[Books] OL detail for {fill.Olid}: bio={fill.Bio?.Length ?? 0} chars, birth={fill.BirthDate}, death={fill.DeathDate}");

                var dbAuthor = _ops.GetOrCreateDbAuthor(author.Name);
                // The status bar was shown above, so it has to be hidden on this early return too.
                if (dbAuthor == null) { HideStatus(); return; }

                AuthorMetadataService.Apply(dbAuthor, fill);
                _ops.SaveAuthorMetadata(dbAuthor);

                _log($"[Books] Saved DbAuthor id={dbAuthor.Id}, bio={dbAuthor.Bio?.Length ?? 0} chars, photo={dbAuthor.PhotoPath}");

                author.SourceEntry.DbAuthorId = dbAuthor.Id;
                author.SourceEntry.Bio = dbAuthor.Bio;
                author.SourceEntry.BirthDate = dbAuthor.BirthDate;
                author.SourceEntry.DeathDate = dbAuthor.DeathDate;
                author.SourceEntry.PhotoPath = dbAuthor.PhotoPath;
                author.SourceEntry.Website = dbAuthor.Website;
                author.SourceEntry.TopWork = dbAuthor.TopWork;
                _ = LoadAuthorCoverAsync(author);

                if (_vm.SelectedAuthor == author)
                    BuildAuthorHeroBanner();

                HideStatus();
                Info($"Author metadata saved.");
            }
            catch (Exception ex)
            {
                HideStatus();
                _log($"[Books] Author fetch error: {ex.Message}");
                Info($"Error fetching author: {ex.Message}");
            }
        }

        private async Task LoadAuthorCoverAsync(BookAuthorCardViewModel author)
        {
            // Prefer a cover file in the author folder; fall back to the
            // author's stored photo.
            var coverPath = CoverFiles.Find(author.FolderPath);
            if (coverPath == null || !File.Exists(coverPath))
                coverPath = author.SourceEntry.PhotoPath;

            // With no usable file from either source, the card keeps its placeholder glyph.
            if (coverPath == null || !File.Exists(coverPath)) return;

            var bmp = await LoadBitmapAsync(coverPath);
            // Setting CoverImage raises PropertyChanged, which the card's handler uses to show and
            // fade in the image.
            if (bmp != null) author.CoverImage = bmp;
        }

        /// <summary>
        /// The slide starts before the author's books are loaded, so the animation overlaps the
        /// load. The breadcrumb is set again afterwards because ShowPanel wrote it before the view
        /// model had moved to this author.
        /// </summary>
        private async void EnterAuthor(BookAuthorCardViewModel author)
        {
            ShowPanel(BookLevel.Books, BookNavDirection.Forward);
            ShowStatus("Loading " + author.Name + "…", true, false);
            await _vm.NavigateToAuthorAsync(author);
            BreadcrumbAuthorBtn.Content = _vm.BreadcrumbAuthor;
            HideStatus();
            PopulateBookCards();
        }

        /// <summary>
        /// Same unsubscribe-and-rebuild pattern as the author cards, applied to the selected
        /// author's books. It ends by rebuilding the hero banner, since the banner's book count
        /// depends on the list just built.
        /// </summary>
        private void PopulateBookCards()
        {
            foreach (var (obj, handler) in _bookCardSubs)
                obj.PropertyChanged -= handler;
            _bookCardSubs.Clear();
            BookCardHost.Children.Clear();
            BooksListView.Items.Clear();
            foreach (var book in _vm.Books)
            {
                BookCardHost.Children.Add(BuildBookCard(book));
                BooksListView.Items.Add(book);
            }
            BuildAuthorHeroBanner();
        }

        /// <summary>
        /// Rebuilt from scratch on every call. With no selected author, only a plain "Books"
        /// heading is shown. Optional lines such as dates, known work, bio and website appear only
        /// when their fields are non-empty.
        /// </summary>
        private void BuildAuthorHeroBanner()
        {
            AuthorBannerHost.Children.Clear();

            if (_vm.SelectedAuthor == null)
            {
                var fallback = new TextBlock
                {
                    Text = "Books",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(12, 10, 12, 6)
                };
                fallback.SetResourceReference(TextBlock.ForegroundProperty, "ToolbarForeground");
                AuthorBannerHost.Children.Add(fallback);
                return;
            }

            var author = _vm.SelectedAuthor;
            var entry = author.SourceEntry;
            // Used for the count line. For example, 1 gives "1 book in library" and 3 gives "3
            // books in library".
            int bookCount = _vm.Books.Count;

            var banner = new Border
            {
                Margin = new Thickness(12, 8, 12, 4),
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(8)
            };
            banner.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            banner.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
            banner.BorderThickness = new Thickness(1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var photoBorder = new Border
            {
                Width = 100,
                Height = 100,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 16, 0)
            };
            photoBorder.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");

            var photoGrid = new Grid();
            var photoPlaceholder = new TextBlock
            {
                Text = "📚",
                FontSize = 36,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            photoPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
            photoGrid.Children.Add(photoPlaceholder);

            var photoImg = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = 0
            };
            photoGrid.Children.Add(photoImg);

            photoBorder.Child = photoGrid;
            Grid.SetColumn(photoBorder, 0);
            grid.Children.Add(photoBorder);

            // The photo loads asynchronously. Until it arrives, or if decoding fails, the glyph
            // placeholder stays visible.
            if (!string.IsNullOrEmpty(entry.PhotoPath) && File.Exists(entry.PhotoPath))
            {
                _ = LoadBannerPhotoAsync(photoImg, photoPlaceholder, entry.PhotoPath);
            }

            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var nameBlock = new TextBlock
            {
                Text = author.Name,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            infoStack.Children.Add(nameBlock);

            var metaParts = new List<string>();
            if (!string.IsNullOrEmpty(entry.BirthDate)) metaParts.Add("Born: " + entry.BirthDate);
            if (!string.IsNullOrEmpty(entry.DeathDate)) metaParts.Add("Died: " + entry.DeathDate);
            if (metaParts.Count > 0)
            {
                var metaBlock = new TextBlock
                {
                    Text = string.Join(" — ", metaParts),
                    FontSize = 13,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                metaBlock.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                infoStack.Children.Add(metaBlock);
            }

            if (!string.IsNullOrEmpty(entry.TopWork))
            {
                var workBlock = new TextBlock { FontSize = 12, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 0) };
                workBlock.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                workBlock.Inlines.Add(new Run("Known for: ") { FontStyle = FontStyles.Normal });
                workBlock.Inlines.Add(new Run(entry.TopWork));
                infoStack.Children.Add(workBlock);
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
                // Each click toggles the bio between the 60-pixel clipped height and its full
                // height. The state is captured per banner, so rebuilding the banner collapses it
                // again.
                bool bioExpanded = false;
                bioBlock.Cursor = System.Windows.Input.Cursors.Hand;
                bioBlock.MouseLeftButtonUp += (_, _) =>
                {
                    bioExpanded = !bioExpanded;
                    bioBlock.MaxHeight = bioExpanded ? double.PositiveInfinity : 60;
                };
                infoStack.Children.Add(bioBlock);
            }

            var countLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var countText = new TextBlock { Text = $"{bookCount} book{(bookCount == 1 ? "" : "s")} in library", FontSize = 12 };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            countLine.Children.Add(countText);

            if (!string.IsNullOrEmpty(entry.Website))
            {
                var dot = new TextBlock { Text = "  ·  ", FontSize = 12 };
                dot.SetResourceReference(TextBlock.ForegroundProperty, "SubtleForeground");
                countLine.Children.Add(dot);
                var websiteLink = new TextBlock
                {
                    FontSize = 12,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    TextDecorations = TextDecorations.Underline
                };
                websiteLink.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
                // Shows only the host part of the website. A value that does not parse as a URI,
                // such as one without a scheme, is shown as stored.
                try { websiteLink.Text = new Uri(entry.Website).Host; }
                catch { websiteLink.Text = entry.Website; }
                websiteLink.MouseLeftButtonUp += (_, _) =>
                {
                    // Only absolute http or https addresses are opened, through the shell.
                    // Anything else is ignored, and a launch failure is swallowed.
                    if (!Uri.TryCreate(entry.Website, UriKind.Absolute, out var websiteUri)
                        || (websiteUri.Scheme != Uri.UriSchemeHttp && websiteUri.Scheme != Uri.UriSchemeHttps))
                        return;
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(websiteUri.AbsoluteUri) { UseShellExecute = true }); }
                    catch { }
                };
                countLine.Children.Add(websiteLink);
            }

            infoStack.Children.Add(countLine);

            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var editBtn = new Button
            {
                Content = "✏ Edit Metadata",
                Padding = new Thickness(8, 3, 8, 3),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            editBtn.Click += (_, _) => OpenAuthorEditor(author);
            actionRow.Children.Add(editBtn);

            // The label depends on whether a bio exists. Both labels run the same fetch.
            var fetchBtn = new Button
            {
                Content = string.IsNullOrEmpty(entry.Bio) ? "🔍 Fetch from Open Library" : "🔄 Re-fetch",
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            fetchBtn.Click += async (_, _) => await FetchAuthorFromOpenLibraryAsync(author);
            actionRow.Children.Add(fetchBtn);

            infoStack.Children.Add(actionRow);

            Grid.SetColumn(infoStack, 1);
            grid.Children.Add(infoStack);

            banner.Child = grid;
            AuthorBannerHost.Children.Add(banner);
        }

        /// <summary>
        /// The placeholder is hidden only after a bitmap has decoded. On failure the glyph stays
        /// and the image remains transparent.
        /// </summary>
        private async Task LoadBannerPhotoAsync(Image img, TextBlock placeholder, string path)
        {
            var bmp = await LoadBitmapAsync(path);
            if (bmp != null)
            {
                img.Source = bmp;
                AnimateOpacity(img, 0, 1, SlideDurationMs);
                placeholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same structure as the author card, but with a 220-pixel portrait cover row. Badges are
        /// worked out once at build time from IsManagedManually and current reachability, passing
        /// identified as true and upgradeLocked as false. A change in either value needs a card
        /// rebuild to show.
        /// </summary>
        private Border BuildBookCard(BookCardViewModel book)
        {
            var card = MakeCardShell(book);
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Books keep their portrait 220px cover
            var coverGrid = MakeCoverGrid("📖", out var img, 220);
            PropertyChangedEventHandler onBookChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(BookCardViewModel.CoverImage) && book.CoverImage != null)
                { img.Source = book.CoverImage; AnimateOpacity(img, 0, 1, SlideDurationMs); }
            };
            book.PropertyChanged += onBookChanged;
            _bookCardSubs.Add((book, onBookChanged));
            _ = LoadBookCoverAsync(book);
            LibraryBadges.AddTo(coverGrid, LibraryBadges.KindsFor(identified: true, upgradeLocked: false, managedManually: book.IsManagedManually, offline: _reach.IsOffline(book.FolderPath)));

            Grid.SetRow(coverGrid, 0);
            stack.Children.Add(coverGrid);

            var textPanel = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            textPanel.Children.Add(new TextBlock
            {
                Text = book.DisplayName, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 2)
            });
            var captionTb = new TextBlock { Text = book.Caption, FontSize = 11 };
            captionTb.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            textPanel.Children.Add(captionTb);
            Grid.SetRow(textPanel, 1);
            stack.Children.Add(textPanel);

            card.Child = stack;
            card.ContextMenu = new ContextMenu();
            card.ContextMenuOpening += (s, _) =>
            {
                ((Border)s).ContextMenu = _bookMenuBuilder.Build((BookCardViewModel)((Border)s).Tag);
            };
            card.MouseLeftButtonUp += (_, _) => EnterBook((BookCardViewModel)card.Tag);
            return card;
        }

        /// <summary>
        /// Looks only for a cover file in the book folder. There is no fallback photo here, unlike
        /// for authors.
        /// </summary>
        private async Task LoadBookCoverAsync(BookCardViewModel book)
        {
            var coverPath = CoverFiles.Find(book.FolderPath);
            if (coverPath == null || !File.Exists(coverPath)) return;
            var bmp = await LoadBitmapAsync(coverPath);
            if (bmp != null) book.CoverImage = bmp;
        }

        /// <summary>
        /// The view model is stored in Tag. Click and menu handlers read it back from there rather
        /// than capturing it. Hovering swaps the border to the accent brush at thickness 2, and
        /// leaving restores the card brush at thickness 1.
        /// </summary>
        private Border MakeCardShell(object tag)
        {
            var card = new Border
            {
                Width = 160, CornerRadius = new CornerRadius(8), Margin = new Thickness(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true, Tag = tag,
                Effect = new DropShadowEffect { BlurRadius = 6, Opacity = 0.10, ShadowDepth = 1, Direction = 270 },
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            card.MouseEnter += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush"); card.BorderThickness = new Thickness(2); };
            card.MouseLeave += (_, _) => { card.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush"); card.BorderThickness = new Thickness(1); };
            return card;
        }

        /// <summary>
        /// Stacks a transparent image over a placeholder of the given height that holds the glyph.
        /// Callers set the image source and fade its opacity from 0 to 1 once a cover loads.
        /// </summary>
        private Grid MakeCoverGrid(string glyph, out Image img, double height = 160)
        {
            var grid = new Grid();
            var placeholder = new Border { Height = height };
            placeholder.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
            var glyphTb = new TextBlock
            {
                Text = glyph, FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyphTb.SetResourceReference(TextBlock.ForegroundProperty, "CoverPlaceholderFg");
            placeholder.Child = glyphTb;
            grid.Children.Add(placeholder);
            img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0 };
            grid.Children.Add(img);
            return grid;
        }

        /// <summary>
        /// Slides to the detail panel, records the selected book in the view model, then loads the
        /// full book state. The detail fields are filled only after that load, so the panel briefly
        /// shows the previous book's content.
        /// </summary>
        private async void EnterBook(BookCardViewModel book)
        {
            ShowPanel(BookLevel.Detail, BookNavDirection.Forward);
            _vm.NavigateToBook(book);
            BreadcrumbBookText.Text = _vm.BreadcrumbBook;
            ShowStatus("Loading " + book.DisplayName + "…", true, false);
            _currentBook = await _ops.LoadBookAsync(book.SourceEntry);
            HideStatus();
            PopulateDetail();
        }

        /// <summary>
        /// Always switches from the editor back to the read-only view first, so an open editor is
        /// dismissed even when there is no loaded book. Files, file info and the cover are all
        /// rebuilt from _currentBook.
        /// </summary>
        private void PopulateDetail()
        {
            BookEditHost.Visibility = Visibility.Collapsed;
            DetailContent.Visibility = Visibility.Visible;
            if (_currentBook == null) return;
            DetailTitle.Text = _currentBook.Title;
            DetailAuthor.Text = _currentBook.Author;
            // Series "Dune" with number "2" and year 1969 gives "Dune #2  ·  1969". A blank number
            // drops the "#" part, and a year of 0 or less drops the year. Blank pieces are
            // filtered out, so no stray separator appears.
            var seriesLine = string.IsNullOrWhiteSpace(_currentBook.Series) ? ""
                : string.IsNullOrWhiteSpace(_currentBook.SeriesNumber) ? _currentBook.Series
                : _currentBook.Series + " #" + _currentBook.SeriesNumber;
            var yearLine = _currentBook.Year > 0 ? _currentBook.Year.ToString() : "";
            DetailSeries.Text = string.Join("  ·  ", new[] { seriesLine, yearLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
            DetailOverview.Text = string.IsNullOrWhiteSpace(_currentBook.PlotSummary) ? "No description available." : OpenLibraryClient.StripMarkup(_currentBook.PlotSummary);

            FilesList.Items.Clear();
            foreach (var f in _currentBook.Files)
            {
                var row = new TextBlock
                {
                    Text = $"{f.FileName}   ({f.Format}, {f.SizeDisplay})",
                    FontSize = 12, Margin = new Thickness(0, 1, 0, 1), TextTrimming = TextTrimming.CharacterEllipsis
                };
                FilesList.Items.Add(row);
            }
            if (_currentBook.Files.Count == 0)
            {
                var empty = new TextBlock { Text = "(no e-book files found)", FontSize = 12 };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                FilesList.Items.Add(empty);
            }

            // Each call to AddInfoRow appends a label element and then a value element, in the
            // order of the calls below. Rows with blank values are skipped except Folder, and Size
            // is added whenever a book is selected.
            FileInfoGrid.Children.Clear();
            AddInfoRow("Folder", _vm.SelectedBook?.SourceEntry.FolderName ?? "");
            if (!string.IsNullOrWhiteSpace(_currentBook.Isbn)) AddInfoRow("ISBN", _currentBook.Isbn);
            if (!string.IsNullOrWhiteSpace(_currentBook.Publisher)) AddInfoRow("Publisher", _currentBook.Publisher);
            if (!string.IsNullOrWhiteSpace(_currentBook.Genre)) AddInfoRow("Genre", _currentBook.Genre);
            if (_vm.SelectedBook != null && !string.IsNullOrWhiteSpace(_vm.SelectedBook.Format))
                AddInfoRow("Format", _vm.SelectedBook.Format);
            if (_vm.SelectedBook != null)
                AddInfoRow("Size", _vm.SelectedBook.SizeDisplay);

            SetDetailCover(_currentBook);
        }

        /// <summary>
        /// Loads the cover synchronously at full size. A missing path or a decode failure clears
        /// the image and shows the placeholder.
        /// </summary>
        private void SetDetailCover(BookLoadResult load)
        {
            BitmapImage? bmp = null;
            if (!string.IsNullOrEmpty(load.CoverPath) && File.Exists(load.CoverPath))
                bmp = LoadBitmapFromFile(load.CoverPath);
            DetailCoverImage.Source = bmp;
            DetailCoverPlaceholder.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike LoadBitmapAsync, this runs on the calling thread and keeps full resolution.
        /// IgnoreColorProfile skips embedded colour profiles, and OnLoad still releases the file
        /// after loading.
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

        private void AddInfoRow(string label, string value)
        {
            var lbl = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 2, 8, 2) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            var val = new TextBlock { Text = value ?? "", FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            FileInfoGrid.Children.Add(lbl);
            FileInfoGrid.Children.Add(val);
        }

        /// <summary>
        /// Opens the editor with current values only, without proposal columns.
        /// </summary>
        private void EditBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null) return;
            BuildEditor(null);
        }

        /// <summary>
        /// A null proposal, for example when the fetch dialog is cancelled, leaves the detail view
        /// unchanged.
        /// </summary>
        private async void FetchBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null) return;
            var proposal = await _ops.FetchProposalAsync(_currentBook, System.Windows.Window.GetWindow(this));
            if (proposal == null) return;
            BuildEditor(proposal);
        }

        /// <summary>
        /// Replaces the detail content with a form built in code. The nine text boxes are kept in
        /// fields for SaveBook_Click, and Cancel only swaps visibility back without reverting
        /// anything.
        /// </summary>
        private void BuildEditor(BookProposal? proposal)
        {
            if (_currentBook == null) return;
            DetailContent.Visibility = Visibility.Collapsed;
            BookEditHost.Children.Clear();
            BookEditHost.Visibility = Visibility.Visible;

            var header = new TextBlock { Text = "Editing book", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            BookEditHost.Children.Add(header);
            if (proposal != null)
            {
                var hint = new TextBlock
                {
                    Text = "Proposed values from online metadata. Click ✓ to accept a field.",
                    Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap
                };
                hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
                BookEditHost.Children.Add(hint);
            }

            _editTitle = AddEditorRow("Title", _currentBook.Title, proposal?.Title);
            _editAuthor = AddEditorRow("Author", _currentBook.Author, proposal?.Author);
            _editSeries = AddEditorRow("Series", _currentBook.Series, proposal?.Series);
            _editSeriesNum = AddEditorRow("Series #", _currentBook.SeriesNumber, proposal?.SeriesNumber);
            // A stored year of 0 shows as an empty box, and the proposal's year is shown as text
            // when it exists.
            _editYear = AddEditorRow("Year", _currentBook.Year > 0 ? _currentBook.Year.ToString() : "", proposal?.Year?.ToString());
            _editIsbn = AddEditorRow("ISBN", _currentBook.Isbn, proposal?.Isbn);
            _editPublisher = AddEditorRow("Publisher", _currentBook.Publisher, proposal?.Publisher);
            _editGenre = AddEditorRow("Genre", _currentBook.Genre, proposal?.Genre);
            _editPlot = AddEditorRow("Description", _currentBook.PlotSummary, proposal?.Overview, multiline: true);

            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 16) };
            var save = new Button { Content = "💾 Save", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            save.Click += SaveBook_Click;
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(12, 5, 12, 5) };
            cancel.Click += (_, _) => { BookEditHost.Visibility = Visibility.Collapsed; DetailContent.Visibility = Visibility.Visible; };
            buttons.Children.Add(save); buttons.Children.Add(cancel);
            BookEditHost.Children.Add(buttons);
        }

        /// <summary>
        /// Always returns the text box so the caller can read it on save. A proposal column with a
        /// ✓ button is added only when the proposed value is not blank and differs exactly, case
        /// included, from the current one. For example, "dune" against "Dune" still shows it.
        /// Pressing ✓ copies the proposal into the box and does not save.
        /// </summary>
        private TextBox AddEditorRow(string label, string current, string? proposed, bool multiline = false)
        {
            var lbl = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
            BookEditHost.Children.Add(lbl);

            var box = new TextBox
            {
                Text = current ?? "",
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                AcceptsReturn = multiline,
                MinHeight = multiline ? 70 : 0,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            if (!string.IsNullOrWhiteSpace(proposed) && !string.Equals(proposed, current, StringComparison.Ordinal))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(box, 0);
                row.Children.Add(box);
                var accept = new Button
                {
                    Content = "✓", Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 6, 0),
                    ToolTip = "Use proposed value", VerticalAlignment = VerticalAlignment.Top, MinHeight = 26
                };
                accept.Click += (_, _) => box.Text = proposed;
                Grid.SetColumn(accept, 1);
                row.Children.Add(accept);
                var propBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 4, 6, 4) };
                propBorder.SetResourceReference(Border.BackgroundProperty, "CardBackground");
                propBorder.SetResourceReference(Border.BorderBrushProperty, "SubtleBorderBrush");
                propBorder.Child = new TextBlock { Text = proposed, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(propBorder, 2);
                row.Children.Add(propBorder);
                BookEditHost.Children.Add(row);
            }
            else
            {
                BookEditHost.Children.Add(box);
            }
            return box;
        }

        /// <summary>
        /// Collects the trimmed editor values and saves them, then reloads the book from disk and
        /// redraws the detail and card cover. The year box becomes null when it does not parse as
        /// an integer: " 1965 " gives 1965 and "abc" gives null. Pending cover bytes are sent once
        /// and then cleared.
        /// </summary>
        private async void SaveBook_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm.SelectedBook == null) return;
            int? year = int.TryParse(_editYear?.Text?.Trim(), out var y) ? y : null;
            ShowStatus("Saving…", true, false);
            await _ops.SaveBookAsync(_vm.SelectedBook.SourceEntry,
                (_editTitle?.Text ?? "").Trim(), (_editAuthor?.Text ?? "").Trim(),
                (_editPublisher?.Text ?? "").Trim(), (_editSeries?.Text ?? "").Trim(),
                (_editSeriesNum?.Text ?? "").Trim(), year, (_editGenre?.Text ?? "").Trim(),
                (_editIsbn?.Text ?? "").Trim(), (_editPlot?.Text ?? "").Trim(), _pendingCoverBytes);
            HideStatus();
            _pendingCoverBytes = null;
            _currentBook = await _ops.LoadBookAsync(_vm.SelectedBook.SourceEntry);
            PopulateDetail();
            _ = LoadBookCoverAsync(_vm.SelectedBook);
        }

        /// <summary>
        /// With an aggregator present, the picker flow is used. Otherwise one direct download is
        /// tried by ISBN, title and author. On success, the detail cover path is set to cover.jpg
        /// in the book folder, and both the detail and card images are reloaded.
        /// </summary>
        private async void DownloadArt_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm.SelectedBook == null) return;
            if (_artAggregator != null)
            {
                await PickBookCoverArtAsync(_vm.SelectedBook);
                return;
            }
            ShowStatus("Downloading cover art…", true, false);
            var ok = await _ops.DownloadArtAsync(_vm.SelectedBook.SourceEntry, _currentBook.Isbn, _currentBook.Title, _currentBook.Author);
            HideStatus();
            if (!ok) { Info("No cover art found."); return; }
            _currentBook.CoverPath = Path.Combine(_vm.SelectedBook.SourceEntry.FolderPath, "cover.jpg");
            SetDetailCover(_currentBook);
            _ = LoadBookCoverAsync(_vm.SelectedBook);
        }

        /// <summary>
        /// Searches candidates by title, selected author and ISBN, lets the user pick one, and
        /// downloads it to cover.jpg in the book folder. No candidates, a cancelled dialog or a
        /// failed download each stop the flow, with a message in the first and last cases. The
        /// detail cover is updated only when a book detail is loaded.
        /// </summary>
        private async Task PickBookCoverArtAsync(BookCardViewModel book)
        {
            ShowStatus("Searching for cover art…", true);
            var candidates = await _artAggregator!.GetBookArtCandidatesAsync(book.DisplayName, _vm.SelectedAuthor?.Name, book.Isbn);
            HideStatus();
            if (candidates.Count == 0) { Info("No cover art found."); return; }
            var win = System.Windows.Window.GetWindow(this);
            var dlg = new ArtPickerDialog("Book Cover", candidates, 130, SlideDurationMs);
            if (win != null) dlg.Owner = win;
            if (dlg.ShowDialog() != true || dlg.SelectedCandidate == null) return;
            ShowStatus("Downloading selected cover…", true);
            var coverPath = Path.Combine(book.SourceEntry.FolderPath, "cover.jpg");
            var path = await ArtCacheService.DownloadToFileAsync(dlg.SelectedCandidate.Url, coverPath, 600, _log);
            HideStatus();
            if (path == null) { Info("Download failed."); return; }
            if (_currentBook != null) { _currentBook.CoverPath = path; SetDetailCover(_currentBook); }
            _ = LoadBookCoverAsync(book);
        }

        /// <summary>
        /// Writes a locally chosen image as the book's cover. Both the detail and the card are
        /// refreshed only after the write reports success.
        /// </summary>
        private void AssignArt_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBook == null || _vm.SelectedBook == null) return;
            var bytes = _ops.PickLocalArtBytes();
            if (bytes == null) return;
            if (_ops.WriteCover(_vm.SelectedBook.SourceEntry.FolderPath, bytes))
            {
                _currentBook.CoverPath = Path.Combine(_vm.SelectedBook.SourceEntry.FolderPath, "cover.jpg");
                SetDetailCover(_currentBook);
                _ = LoadBookCoverAsync(_vm.SelectedBook);
            }
        }

        /// <summary>
        /// On a confirmed reorganize, goes back to the books level and refreshes it, so the list
        /// reflects the renamed items.
        /// </summary>
        private async void Reorganize_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedBook == null) return;
            if (ReorganizeBookWithPreview(_vm.SelectedBook.SourceEntry))
            {
                BreadcrumbAuthor_Click(sender, e);
                await _vm.RefreshBooksAsync();
                PopulateBookCards();
            }
        }

        /// <summary>
        /// Previews the renames as pairs of old and new paths, with only file names shown in the
        /// dialog. Zero renames report that nothing is needed. The method returns true only when
        /// the user confirms and ReorganizeEntry succeeds, and any exception is reported and turned
        /// into false.
        /// </summary>
        private bool ReorganizeBookWithPreview(Models.BookLibraryEntry entry)
        {
            try
            {
                var renames = _ops.PreviewReorganize(entry);
                if (renames.Count == 0)
                {
                    Info("Already organized — no changes needed.");
                    return false;
                }
                var rows = renames.Select(r => new PreviewRow { DisplayName = Path.GetFileName(r.Item1), PathOrDetail = "→ " + Path.GetFileName(r.Item2) }).ToList();
                var dialog = new CascadingActionConfirmDialog("Reorganize — " + (entry.Title ?? entry.FolderName), rows, false, $"Rename {renames.Count} item(s)")
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                if (dialog.ShowDialog() != true || !dialog.Confirmed)
                    return false;
                return _ops.ReorganizeEntry(entry, System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex) { Info("Reorganize failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Passes the paths of all the book's files to the opener. It does nothing when no book is
        /// loaded or the book has no files.
        /// </summary>
        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var paths = _currentBook?.Files.Select(f => f.FilePath).ToList();
            if (paths == null || paths.Count == 0) return;
            PathHelper.OpenMediaFile(paths, System.Windows.Window.GetWindow(this));
        }

        private void OpenInExplorer_Click(object sender, RoutedEventArgs e) =>
            ExplorerHelper.OpenFolder(_vm.SelectedBook?.SourceEntry.FolderPath);

        /// <summary>
        /// Menu used by the books list view, built with the MenuItem helpers. Its art download
        /// always goes directly through the operations object, even when an art aggregator exists.
        /// </summary>
        private ContextMenu BuildBookContextMenu(BookCardViewModel book)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem("🔍 Open & Fetch", () => EnterBook(book)));
            menu.Items.Add(MenuItem("📁 Reorganize Folder…", async () =>
            {
                if (ReorganizeBookWithPreview(book.SourceEntry)) { await _vm.RefreshBooksAsync(); PopulateBookCards(); }
            }));
            menu.Items.Add(MenuItem("⬇ Download Art", async () =>
            {
                ShowStatus("Downloading cover art…", true, false);
                var ok = await _ops.DownloadArtAsync(book.SourceEntry, book.Isbn ?? "", book.DisplayName, _vm.SelectedAuthor?.Name ?? "");
                HideStatus();
                if (!ok) Info("No cover art found."); else await LoadBookCoverAsync(book);
            }));
            menu.Items.Add(MenuItem("🖼 Assign Art…", async () =>
            {
                var bytes = _ops.PickLocalArtBytes();
                if (bytes != null && _ops.WriteCover(book.SourceEntry.FolderPath, bytes))
                    await LoadBookCoverAsync(book);
            }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(book.FolderPath)));
            return menu;
        }

        /// <summary>
        /// The Action overload wires a plain click. The Func&lt;Task&gt; overload below awaits the
        /// task inside the click handler.
        /// </summary>
        private MenuItem MenuItem(string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => onClick();
            return item;
        }

        private MenuItem MenuItem(string header, Func<Task> onClick)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await onClick();
            return item;
        }

        private void Info(string msg) =>
            ThemedMessageDialog.Show(System.Windows.Window.GetWindow(this), msg, "Book Library", MessageBoxButton.OK, MessageBoxImage.Information);

        private void StatusCancel_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Opens the status row by giving it a height of 28. The progress bar shows only in
        /// indeterminate mode, and the cancel button only when cancelable is set. HideStatus closes
        /// the row by setting its height back to 0.
        /// </summary>
        private void ShowStatus(string text, bool indeterminate = false, bool cancelable = false)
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

        /// <summary>
        /// Authors mode is stored in the view model because the empty state depends on it. Books
        /// mode is read from the current visibility of the grid. In both branches the button label
        /// names the mode that is now showing. At Detail level the button is hidden, and neither
        /// branch applies.
        /// </summary>
        private void ViewModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.CurrentLevel == BookLevel.Authors)
            {
                _vm.IsGridModeAuthors = !_vm.IsGridModeAuthors;
                AuthorsGridScroll.Visibility = _vm.IsGridModeAuthors ? Visibility.Visible : Visibility.Collapsed;
                AuthorsListView.Visibility = _vm.IsGridModeAuthors ? Visibility.Collapsed : Visibility.Visible;
                ViewModeButton.Content = _vm.IsGridModeAuthors ? "⊞ Grid" : "≣ List";
                UpdateEmptyStates();
            }
            else if (_vm.CurrentLevel == BookLevel.Books)
            {
                bool isGrid = BooksGridScroll.Visibility == Visibility.Visible;
                BooksGridScroll.Visibility = isGrid ? Visibility.Collapsed : Visibility.Visible;
                BooksListView.Visibility = isGrid ? Visibility.Visible : Visibility.Collapsed;
                ViewModeButton.Content = isGrid ? "≣ List" : "⊞ Grid";
            }
        }

        /// <summary>
        /// Runs a full library sync when a sync service is available, then reloads authors. Without
        /// one, it only reloads.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var librarySync = App.LibrarySync;
            if (librarySync != null)
            {
                await librarySync.SyncAllAsync();
            }
            await ReloadAuthorsAsync();
        }

        /// <summary>
        /// Slides back to the authors panel before resetting navigation in the view model.
        /// </summary>
        private void BreadcrumbRoot_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(BookLevel.Authors, BookNavDirection.Back);
            _vm.NavigateToRoot();
        }

        /// <summary>
        /// Only acts from Detail level. It slides back, steps the view model back, and rebuilds the
        /// book cards and banner, which picks up any edits made in detail.
        /// </summary>
        private void BreadcrumbAuthor_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.CurrentLevel != BookLevel.Detail) return;
            ShowPanel(BookLevel.Books, BookNavDirection.Back);
            _vm.NavigateBack();
            PopulateBookCards();
        }

        /// <summary>
        /// Selection can change before Window_Loaded has created the view model, hence the null
        /// check. The item's content becomes the sort mode, with "Name" when there is none, and the
        /// author cards are rebuilt.
        /// </summary>
        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null) return;
            _vm.SortMode = (SortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Name";
            PopulateAuthorCards();
        }

        /// <summary>
        /// The search text reaches the view model immediately, but cards are rebuilt only 250 ms
        /// after the last keystroke. For example, typing four letters quickly gives one rebuild.
        /// The timer is created on first use, and removing the handler before adding it keeps
        /// exactly one Tick subscription.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            SearchWatermark.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _vm.SearchText = SearchBox.Text;
            _searchDebounce ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDebounce.Stop();
            _searchDebounce.Tick -= SearchDebounce_Tick;
            _searchDebounce.Tick += SearchDebounce_Tick;
            _searchDebounce.Start();
        }

        /// <summary>
        /// Stops the timer so one pause produces exactly one rebuild.
        /// </summary>
        private void SearchDebounce_Tick(object? sender, EventArgs e)
        {
            _searchDebounce.Stop();
            PopulateAuthorCards();
        }

        private void AuthorsListView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AuthorsListView.SelectedItem is BookAuthorCardViewModel author)
                EnterAuthor(author);
        }

        /// <summary>
        /// The menu is built for the selected author, not necessarily the row under the pointer.
        /// With nothing selected, marking the event handled stops any menu from opening.
        /// </summary>
        private void AuthorsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (AuthorsListView.SelectedItem is BookAuthorCardViewModel author)
                AuthorsListView.ContextMenu = BuildAuthorContextMenu(author);
            else
                e.Handled = true;
        }

        private void BooksListView_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BooksListView.SelectedItem is BookCardViewModel book)
                EnterBook(book);
        }

        /// <summary>
        /// Same rule as the authors list: the menu follows the selected book, and with no selection
        /// it is suppressed.
        /// </summary>
        private void BooksListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (BooksListView.SelectedItem is BookCardViewModel book)
                BooksListView.ContextMenu = BuildBookContextMenu(book);
            else
                e.Handled = true;
        }
    }
}
