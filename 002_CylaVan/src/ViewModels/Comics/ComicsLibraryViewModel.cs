/*
 * Holds the state of a comics library browser that moves from publishers to one publisher's series
 * to one series' issues, plus the detail of a chosen issue. Data comes from ComicLibraryReader.
 * Each series row becomes a card whose status is worked out from its provider ids and from the set
 * of cards with issues needing review. FilteredSeries recomputes the visible cards from _allSeries
 * on every read, so changing the filter or sort properties changes nothing until it is read again.
 * Covers are decoded on the thread pool and assigned on the UI thread through the dispatcher.
 * Navigation methods set the level and selection first, then await the reader.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Comics;

// ─── ComicScanStatusViewModel ─────────────────────────────────────────────────

public class ComicScanStatusViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isVisible;
    public bool IsVisible
    {
        get => _isVisible;
        set { _isVisible = value; Notify(nameof(IsVisible)); }
    }
    private int _done;
    public int Done
    {
        get => _done;
        // Progress and StatusText are both computed from Done, so they are announced together with
        // it.
        set { _done = value; Notify(nameof(Done)); Notify(nameof(StatusText)); Notify(nameof(Progress)); }
    }
    private int _total;
    public int Total
    {
        get => _total;
        set { _total = value; Notify(nameof(Total)); Notify(nameof(StatusText)); Notify(nameof(Progress)); }
    }
    private string _currentFile = "";
    public string CurrentFile
    {
        get => _currentFile;
        set { _currentFile = value; Notify(nameof(CurrentFile)); Notify(nameof(StatusText)); }
    }
    private bool _isComplete;
    public bool IsComplete
    {
        get => _isComplete;
        set { _isComplete = value; Notify(nameof(IsComplete)); Notify(nameof(StatusText)); }
    }
    /// <summary>
    /// Percent done: 3 of 12 gives 25.0. A Total of 0 yields 0 instead of dividing by zero.
    /// </summary>
    public double Progress => _total > 0 ? (double)_done / _total * 100.0 : 0;
    /// <summary>
    /// While running it reads like "3 / 12  ·  name"; once complete it shows only the count filed.
    /// </summary>
    public string StatusText => _isComplete
        ? $"✅ Scan complete — {_done} filed"
        : $"{_done} / {_total}  ·  {_currentFile}";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

// ─── ComicPublisherCardViewModel ─────────────────────────────────────────────

public class ComicPublisherCardViewModel
{
    public string   Name        { get; init; } = "";
    public string   FolderPath  { get; init; } = "";
    public int      SeriesCount { get; init; }
    public string   SizeDisplay { get; init; } = "—";
    public string   SeriesCountLabel => $"{SeriesCount} series";

    /// <summary>
    /// Copies the entry's fields into an immutable card; the card raises no change notices.
    /// </summary>
    internal static ComicPublisherCardViewModel FromEntry(ComicPublisherEntry entry) => new()
    {
        Name        = entry.FolderName,
        SeriesCount = entry.SeriesCount,
        FolderPath  = entry.FolderPath,
        SizeDisplay = entry.SizeDisplay,
    };
}

// ─── ComicSeriesCardViewModel ─────────────────────────────────────────────────

public class ComicSeriesCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private BitmapImage?  _coverImage;
    private bool          _isLoadingCover = true;
    private string        _seriesName     = "";
    private int?          _coverYear;
    private string?       _genre;
    private bool          _showYearInTitle;

    public string  SeriesName
    {
        get => _seriesName;
        set { _seriesName = value; Notify(nameof(SeriesName)); Notify(nameof(DisplayTitle)); Notify(nameof(YearIssueCaption)); }
    }

    /// <summary>
    /// When true, DisplayTitle appends the cover year inline as
    /// "Series Name (2019)".
    /// </summary>
    public bool    ShowYearInTitle
    {
        get => _showYearInTitle;
        set { _showYearInTitle = value; Notify(nameof(ShowYearInTitle)); Notify(nameof(DisplayTitle)); }
    }

    /// <summary>
    /// Example: series "Saga" with year 2012 and the flag set gives "Saga (2012)". Without a year
    /// it shows the bare name even when the flag is set.
    /// </summary>
    public string  DisplayTitle => _showYearInTitle && _coverYear.HasValue
        ? $"{_seriesName} ({_coverYear})"
        : _seriesName;

    public int?    CoverYear
    {
        get => _coverYear;
        set { _coverYear = value; Notify(nameof(CoverYear)); Notify(nameof(DisplayTitle)); Notify(nameof(YearIssueCaption)); }
    }
    /// <summary>
    /// Init-only, so YearIssueCaption and IsFullyCollected never need a notice for it.
    /// </summary>
    public int     IssueCount   { get; init; }

    /// <summary>
    /// How many issues the metadata provider lists for the series. 0 means no
    /// provider count is known.
    /// </summary>
    public int ProviderIssueCount { get; set; }

    /// <summary>
    /// True when the provider count is known and the issues on disk reach it.
    /// </summary>
    public bool    IsFullyCollected => ProviderIssueCount > 0 && IssueCount >= ProviderIssueCount;
    public string? Genre
    {
        get => _genre;
        set { _genre = value; Notify(nameof(Genre)); Notify(nameof(GenrePillVisibility)); }
    }
    public string  FolderPath   { get; set; } = "";
    public string  Publisher    { get; init; }
    public string  SizeDisplay  { get; init; } = "—";
    /// <summary>
    /// A plain property: StatusBadgeText and StatusBadgeVisibility derive from it, and setting it
    /// announces neither.
    /// </summary>
    public SeriesStatus Status  { get; set; }
    public bool    IsManagedManually => SourceEntry.IsManagedManually;

    public BitmapImage? CoverImage
    {
        get => _coverImage;
        set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
    }
    public bool HasCover          => _coverImage != null;
    public bool IsLoadingCover
    {
        get => _isLoadingCover;
        set { _isLoadingCover = value; Notify(nameof(IsLoadingCover)); }
    }

    /// <summary>
    /// Example: "2012 · 12 issues", or "— · 5 issues" when the year is unknown.
    /// </summary>
    public string YearIssueCaption => $"{(CoverYear.HasValue ? CoverYear.ToString() : "—")} · {IssueCount} issues";

    public Visibility GenrePillVisibility =>
        !string.IsNullOrWhiteSpace(Genre) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Healthy yields empty text, and StatusBadgeVisibility collapses the badge for it.
    /// </summary>
    public string StatusBadgeText => Status switch
    {
        SeriesStatus.NeedsReview => "Needs Review",
        SeriesStatus.NoMetadata  => "No Metadata",
        _                        => "",
    };

    public Visibility StatusBadgeVisibility =>
        Status != SeriesStatus.Healthy ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The database entry behind the card. StatusOf reads its provider ids, and the cover loader
    /// and issue navigation read it too.
    /// </summary>
    internal ComicLibraryEntry SourceEntry { get; init; } = new();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

// ─── ComicLibraryViewModel ────────────────────────────────────────────────────

/// <summary>
/// State of the comics library view: the level shown, the publishers, the chosen publisher's series
/// (with search, status, year and genre filters and a sort), the chosen series' issues (owned, files
/// not yet in the database and issues its providers list that are missing) and the chosen issue.
/// Covers are decoded off the UI thread and handed back through the dispatcher.
/// </summary>
public class ComicLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// One reader per view model, built from the application's database factory.
    /// </summary>
    private readonly ComicLibraryReader _reader = new(App.DbFactory);
    /// <summary>
    /// Genre matching is case-insensitive here, in GenresOf filtering and in RefreshSeriesFilters.
    /// </summary>
    private readonly HashSet<string> _genreFilter = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Series cards whose issues include some without metadata.</summary>
    private readonly HashSet<ComicSeriesCardViewModel> _issuesNeedReview = new();
    /// <summary>
    /// Replaced as a whole each time a publisher is opened; FilteredSeries and SeriesHeaderText
    /// read from it.
    /// </summary>
    private List<ComicSeriesCardViewModel> _allSeries = new();
    private ComicIssueRowViewModel? _selectedIssue;
    private bool _isLoading;

    public ComicLibraryViewModel(AppSettings settings, Action<string> log, Dispatcher dispatcher)
    {
        _settings = settings;
        _log = log;
        _dispatcher = dispatcher;
    }

    public LibraryLevel CurrentLevel { get; private set; } = LibraryLevel.Publishers;
    public System.Collections.ObjectModel.ObservableCollection<ComicPublisherCardViewModel> Publishers { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<ComicIssueRowViewModel> Issues { get; } = new();
    public List<string> AvailableGenres { get; private set; } = new();
    public ComicPublisherCardViewModel? SelectedPublisher { get; private set; }
    public ComicSeriesCardViewModel? SelectedSeries { get; private set; }
    public ComicIssueDetailViewModel? IssueDetail { get; private set; }
    public ComicScanStatusViewModel ScanStatus { get; } = new();

    /// <summary>Choosing an issue builds a new detail view model and starts loading its cover.</summary>
    public ComicIssueRowViewModel? SelectedIssue
    {
        get => _selectedIssue;
        set
        {
            _selectedIssue = value;
            // Each choice builds a fresh detail; null clears it.
            IssueDetail = value is null ? null : new ComicIssueDetailViewModel(value.SourceEntry);
            Notify(nameof(SelectedIssue));
            Notify(nameof(IssueDetail));
            // The cover load is not awaited. It writes to the detail object it was started for,
            // even if a later selection has replaced it.
            if (IssueDetail is not null) _ = LoadDetailCoverAsync(IssueDetail);
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set { _isLoading = value; Notify(nameof(IsLoading)); }
    }

    // ── Filters ─────────────────────────────────────────────────────────────
    public string? SearchText { get; set; }
    /// <summary>"Name" or "Year".</summary>
    public string SortMode { get; set; } = "Name";
    /// <summary>"All", "Has" (healthy), "Needs" (needs review) or "None" (no metadata).</summary>
    public string StatusFilter { get; set; } = "All";
    public int? YearFrom { get; set; }
    public int? YearTo { get; set; }

    /// <summary>
    /// Whitespace-only search text does not count; any selected genre does.
    /// </summary>
    public bool IsFilterActive =>
        !string.IsNullOrWhiteSpace(SearchText) || StatusFilter != "All" || YearFrom.HasValue || YearTo.HasValue || _genreFilter.Count > 0;

    public void ToggleGenreFilter(string genre)
    {
        // Remove returns false when the genre is absent, so one call toggles: absent is added,
        // present is removed.
        if (!_genreFilter.Remove(genre)) _genreFilter.Add(genre);
    }

    public void ClearFilters()
    {
        // SortMode is left as it is; only the filters are reset.
        SearchText = "";
        StatusFilter = "All";
        YearFrom = null;
        YearTo = null;
        _genreFilter.Clear();
    }

    /// <summary>The chosen publisher's series that pass every filter, in the chosen order.</summary>
    public List<ComicSeriesCardViewModel> FilteredSeries
    {
        get
        {
            // A null search is treated as empty, which matches every series.
            var term = (SearchText ?? "").Trim();
            // With a year bound set, a series with no CoverYear fails it, because a lifted
            // comparison with null is false. The genre test passes when any one of the series'
            // comma-separated genres is selected.
            var q = _allSeries.Where(s =>
                (term.Length == 0 || s.SeriesName.Contains(term, StringComparison.OrdinalIgnoreCase))
                && StatusFilter switch
                {
                    "Has" => s.Status == SeriesStatus.Healthy,
                    "Needs" => s.Status == SeriesStatus.NeedsReview,
                    "None" => s.Status == SeriesStatus.NoMetadata,
                    _ => true,
                }
                && (!YearFrom.HasValue || s.CoverYear >= YearFrom)
                && (!YearTo.HasValue || s.CoverYear <= YearTo)
                && (_genreFilter.Count == 0 || GenresOf(s.Genre).Any(_genreFilter.Contains)));
            // "Year" places unknown years last by treating them as int.MaxValue. The name sort
            // breaks ties by year, and null years come first.
            return (SortMode == "Year"
                    ? q.OrderBy(s => s.CoverYear ?? int.MaxValue).ThenBy(s => s.SeriesName, StringComparer.OrdinalIgnoreCase)
                    : q.OrderBy(s => s.SeriesName, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.CoverYear))
                .ToList();
        }
    }

    // ── View mode and display text ───────────────────────────────────────────
    public bool IsGridModePublishers { get; private set; } = true;
    public bool IsGridModeSeries { get; private set; } = true;

    /// <summary>Switches the current level (publishers or series) between grid and list.</summary>
    public void ToggleViewMode()
    {
        // At the Issues level nothing toggles. No change notice is raised for either flag.
        if (CurrentLevel == LibraryLevel.Publishers) IsGridModePublishers = !IsGridModePublishers;
        else if (CurrentLevel == LibraryLevel.Series) IsGridModeSeries = !IsGridModeSeries;
    }

    /// <summary>"Marvel — 12 series", or "Marvel — 3 of 12 series" while filters hide some.</summary>
    public string SeriesHeaderText
    {
        get
        {
            // Each read runs the full filter and sort over _allSeries.
            var shown = FilteredSeries.Count;
            var name = SelectedPublisher?.Name ?? "";
            return shown == _allSeries.Count ? $"{name} — {shown} series" : $"{name} — {shown} of {_allSeries.Count} series";
        }
    }

    public string BreadcrumbPublisher => SelectedPublisher?.Name ?? "";
    public string BreadcrumbSeries => SelectedSeries?.DisplayTitle ?? "";

    // ── Loading and navigation ───────────────────────────────────────────────

    public async Task LoadPublishersAsync()
    {
        IsLoading = true;
        try
        {
            // Publishers is cleared only after the reader returns, so a failed load leaves the
            // previous list in place; the error is only logged.
            var entries = await _reader.LoadPublishersAsync(_settings.Libraries);
            Publishers.Clear();
            foreach (var e in entries) Publishers.Add(ComicPublisherCardViewModel.FromEntry(e));
        }
        catch (Exception ex) { _log($"[LibraryUI] Loading comic publishers failed: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>Opens a publisher: its series become the Series level.</summary>
    public async Task NavigateToAsync(ComicPublisherCardViewModel publisher)
    {
        // SelectedSeries is reset so breadcrumbs and detail do not keep the previously opened
        // series.
        SelectedPublisher = publisher;
        SelectedSeries = null;
        CurrentLevel = LibraryLevel.Series;
        IsLoading = true;
        try
        {
            var rows = await _reader.LoadSeriesAsync(publisher.FolderPath);
            // Cleared before the cards are built, because StatusOf reads this set while each card
            // is created.
            _issuesNeedReview.Clear();
            // Names used by more than one series get the year shown in the title. Example: two
            // series named "X" from 1990 and 2005 display as "X (1990)" and "X (2005)". Null names
            // group as "", and matching ignores case.
            var duplicateNames = rows.GroupBy(r => r.Series.SeriesName ?? "", StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _allSeries = rows.Select(r =>
            {
                var card = new ComicSeriesCardViewModel
                {
                    SeriesName = r.Series.SeriesName ?? "",
                    CoverYear = r.Series.CoverYear,
                    IssueCount = r.IssueCount,
                    ProviderIssueCount = r.ProviderIssueCount,
                    Genre = r.Series.Genre,
                    FolderPath = r.Series.FolderPath,
                    Publisher = r.Series.Publisher ?? publisher.Name,
                    SizeDisplay = ByteSize.FormatOrDash(r.Bytes),
                    ShowYearInTitle = duplicateNames.Contains(r.Series.SeriesName ?? ""),
                    SourceEntry = r.Series,
                };
                // The card must be in the set before StatusOf runs, or it could never be
                // NeedsReview.
                if (r.IssuesNeedReview) _issuesNeedReview.Add(card);
                card.Status = StatusOf(card);
                return card;
            }).ToList();
            // Rebuilds the genre list for this publisher and drops selected genres it no longer
            // has.
            RefreshSeriesFilters();
            // Cover loads start for every card without being awaited, and each finishes on its
            // own.
            foreach (var card in _allSeries) _ = LoadCardCoverAsync(card);
        }
        catch (Exception ex) { _log($"[LibraryUI] Loading the series of \"{publisher.Name}\" failed: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Opens a series: its issue rows, the archives in its folder that have no row yet, and the
    /// issues its providers list that no file holds, in issue order.
    /// </summary>
    public async Task NavigateToAsync(ComicSeriesCardViewModel series)
    {
        SelectedSeries = series;
        CurrentLevel = LibraryLevel.Issues;
        IsLoading = true;
        try
        {
            var rows = await _reader.LoadIssueListAsync(series.SourceEntry);
            Issues.Clear();
            foreach (var (e, status) in rows)
            {
                Issues.Add(new ComicIssueRowViewModel
                {
                    IssueNumber = e.IssueNumber ?? "",
                    IssueTitle = e.IssueTitle ?? "",
                    CoverDateDisplay = e.CoverMonthYear ?? "—",
                    Status = status,
                    SourceEntry = e,
                    IsLoadingThumbnail = false,
                });
            }
            // Clearing the selection also clears IssueDetail, so the previous series' issue is not
            // shown.
            SelectedIssue = null;
        }
        catch (Exception ex) { _log($"[LibraryUI] Loading the issues of \"{series.SeriesName}\" failed: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    public void NavigateToRoot()
    {
        CurrentLevel = LibraryLevel.Publishers;
        SelectedSeries = null;
        SelectedPublisher = null;
        SelectedIssue = null;
    }

    /// <summary>One level up: Issues to Series, Series to Publishers.</summary>
    public void NavigateBack()
    {
        // Going from Issues to Series keeps SelectedPublisher and _allSeries, so the series list
        // is not reloaded. At the Publishers level nothing happens.
        if (CurrentLevel == LibraryLevel.Issues)
        {
            CurrentLevel = LibraryLevel.Series;
            SelectedSeries = null;
            SelectedIssue = null;
        }
        else if (CurrentLevel == LibraryLevel.Series)
            NavigateToRoot();
    }

    /// <summary>Re-derives a card's status from its entry, and reloads its cover when it has none.</summary>
    public void RefreshSeriesCard(ComicSeriesCardViewModel card)
    {
        // Uses the review set gathered at the last publisher load, plus the entry's current
        // provider ids.
        card.Status = StatusOf(card);
        if (card.CoverImage is null) _ = LoadCardCoverAsync(card);
    }

    /// <summary>Rebuilds the genre list from the loaded series.</summary>
    public void RefreshSeriesFilters()
    {
        // Genres are split, de-duplicated and sorted without regard to case; Distinct keeps the
        // first casing it meets.
        AvailableGenres = _allSeries.SelectMany(s => GenresOf(s.Genre))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Uses the set's case-insensitive comparer, removing selections that no loaded series has,
        // so they cannot hide every card.
        _genreFilter.IntersectWith(AvailableGenres);
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private SeriesStatus StatusOf(ComicSeriesCardViewModel card)
    {
        var e = card.SourceEntry;
        // NoMetadata only when all three provider ids are blank; any one present leads to the
        // review check.
        if (string.IsNullOrWhiteSpace(e.MetronSeriesId) && string.IsNullOrWhiteSpace(e.ComicVineSeriesId)
            && string.IsNullOrWhiteSpace(e.IndiciaSeriesId))
            return SeriesStatus.NoMetadata;
        return _issuesNeedReview.Contains(card) ? SeriesStatus.NeedsReview : SeriesStatus.Healthy;
    }

    /// <summary>
    /// Example: "Action, Sci-Fi ,," gives "Action" and "Sci-Fi"; null or empty gives nothing.
    /// </summary>
    private static IEnumerable<string> GenresOf(string? genre) =>
        (genre ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private async Task LoadCardCoverAsync(ComicSeriesCardViewModel card)
    {
        var e = card.SourceEntry;
        // A cached cover is used when its file exists; otherwise the card's folder is searched.
        var path = !string.IsNullOrEmpty(e.CoverLocal) && File.Exists(e.CoverLocal) ? e.CoverLocal : CoverFiles.Find(card.FolderPath);
        // Decoding runs on the thread pool; with no path it is skipped and the result is null.
        var bmp = path is null ? null : await Task.Run(() => Decode(path));
        // Runs on the UI thread. IsLoadingCover is cleared even when no cover was found or
        // decoding failed, so the card leaves its loading state in every case.
        await _dispatcher.InvokeAsync(() =>
        {
            if (bmp is not null) card.CoverImage = bmp;
            card.IsLoadingCover = false;
        });
    }

    /// <summary>The issue's cached cover, extracted from its archive when it has a row but no cover yet.</summary>
    private async Task LoadDetailCoverAsync(ComicIssueDetailViewModel detail)
    {
        var e = detail.Entry;
        var path = !string.IsNullOrEmpty(e.CoverLocal) && File.Exists(e.CoverLocal) ? e.CoverLocal : null;
        // Extraction is attempted only for issues with a database row and a file path. Archives
        // without a row and issues with no file get no cover here.
        if (path is null && e.DbId > 0 && !string.IsNullOrEmpty(e.FilePath))
            path = await new ComicCoverService(_log, _settings).EnsureIssueCoverAsync(e.FilePath, e.DbId);
        if (path is null) return;
        var bmp = await Task.Run(() => Decode(path));
        // A failed decode leaves the detail's cover unset.
        if (bmp is not null) await _dispatcher.InvokeAsync(() => detail.CoverImage = bmp);
    }

    /// <summary>A frozen, 300-pixel-wide decode of an image file, or null when it does not decode.</summary>
    private BitmapImage? Decode(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // Only the width is set, so the height scales to keep the aspect ratio and memory
            // stays small.
            bmp.DecodePixelWidth = 300;
            bmp.EndInit();
            // Frozen so a bitmap created on a pool thread can be used from the UI thread.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            // Callers treat null as "no cover".
            _log($"[LibraryUI] Cover {path} could not be decoded: {ex.Message}");
            return null;
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
