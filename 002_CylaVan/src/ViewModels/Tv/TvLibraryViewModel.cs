/*
 * Holds the state behind the TV library's three-level browser (series grid, a series' seasons, a
 * season's episodes). LoadSeriesAsync fills Series and the genre list from TvLibraryOperations,
 * and ApplyFilters derives FilteredSeries from Series through search, status, year and genre
 * filters plus a sort. The navigation methods set the selections first and then refill Seasons or
 * Episodes from the operations, which read the selected series' entry. RefreshQualityGlow runs
 * after each refill and paints severities from LibraryReportIssueIndex. The view learns of changes
 * through PropertyChanged and the observable collections.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Tv;

/// <summary>
/// ViewModel for the TV Library screen. Owns navigation state (series, seasons, episodes), the
/// card collections, and filter/sort.
/// </summary>
public class TvLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly TvLibraryOperations _ops;
    private readonly Action<string>      _log;
    private readonly Dispatcher          _dispatcher;

    public TvLibraryViewModel(TvLibraryOperations ops, Action<string> log, Dispatcher dispatcher)
    {
        _ops        = ops;
        _log        = log;
        _dispatcher = dispatcher;
    }

    // -------------------------------------------------------------------------
    // Collections
    // -------------------------------------------------------------------------
    public ObservableCollection<TvSeriesCardViewModel> Series          { get; } = [];
    /// <summary>
    /// The subset of Series that passes the filters, in sort order. It holds the same card
    /// instances as Series and is rebuilt by ApplyFilters.
    /// </summary>
    public ObservableCollection<TvSeriesCardViewModel> FilteredSeries  { get; } = [];
    /// <summary>
    /// Each genre once, compared case-insensitively, in alphabetical order.
    /// </summary>
    public ObservableCollection<string>                AvailableGenres { get; } = [];
    /// <summary>The open series' seasons; refilled by NavigateToSeries and RefreshSeasons.</summary>
    public ObservableCollection<TvSeasonCardViewModel> Seasons         { get; } = [];
    /// <summary>The open season's episodes; refilled with new rows by NavigateToSeason and RefreshEpisodes.</summary>
    public ObservableCollection<TvEpisodeRowViewModel> Episodes        { get; } = [];

    // -------------------------------------------------------------------------
    // Navigation state
    // -------------------------------------------------------------------------
    private TvLevel                _currentLevel = TvLevel.Series;
    private TvSeriesCardViewModel? _selectedSeries;
    private TvSeasonCardViewModel? _selectedSeason;
    private TvEpisodeRowViewModel? _selectedEpisode;

    public TvLevel CurrentLevel
    {
        get => _currentLevel;
        private set { _currentLevel = value; Notify(nameof(CurrentLevel)); }
    }

    public TvSeriesCardViewModel? SelectedSeries
    {
        get => _selectedSeries;
        // Also raises BreadcrumbSeries, because that value is computed from this field.
        private set { _selectedSeries = value; Notify(nameof(SelectedSeries)); Notify(nameof(BreadcrumbSeries)); }
    }

    public TvSeasonCardViewModel? SelectedSeason
    {
        get => _selectedSeason;
        // Also raises BreadcrumbSeason, because that value is computed from this field.
        private set { _selectedSeason = value; Notify(nameof(SelectedSeason)); Notify(nameof(BreadcrumbSeason)); }
    }

    public TvEpisodeRowViewModel? SelectedEpisode
    {
        get => _selectedEpisode;
        set { _selectedEpisode = value; Notify(nameof(SelectedEpisode)); }
    }

    public string BreadcrumbSeries => _selectedSeries?.Title ?? "";
    public string BreadcrumbSeason => _selectedSeason?.SeasonLabel ?? "";

    private bool _isGridModeSeries = true;
    public bool IsGridModeSeries
    {
        get => _isGridModeSeries;
        set { _isGridModeSeries = value; Notify(nameof(IsGridModeSeries)); }
    }

    private string _seriesHeaderText = "";
    public string SeriesHeaderText
    {
        get => _seriesHeaderText;
        private set { _seriesHeaderText = value; Notify(nameof(SeriesHeaderText)); }
    }

    // -------------------------------------------------------------------------
    // Search / filter
    // -------------------------------------------------------------------------
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // SearchText raises its own change before re-filtering. The other filter setters below
        // re-filter without raising a change for themselves.
        set { _searchText = value; Notify(nameof(SearchText)); ApplyFilters(); }
    }

    /// <summary>"Name", "Year" or "Rating"; anything else sorts by name.</summary>
    private string _sortMode = "Name";
    public string SortMode
    {
        get => _sortMode;
        set { _sortMode = value; ApplyFilters(); }
    }

    private string _statusFilter = "All";
    public string StatusFilter
    {
        get => _statusFilter;
        set { _statusFilter = value; ApplyFilters(); }
    }

    private int? _yearFrom;
    public int? YearFrom
    {
        get => _yearFrom;
        set { _yearFrom = value; ApplyFilters(); }
    }

    private int? _yearTo;
    public int? YearTo
    {
        get => _yearTo;
        set { _yearTo = value; ApplyFilters(); }
    }

    /// <summary>
    /// Case-insensitive, so "Drama" and "drama" count as one selection.
    /// </summary>
    private readonly HashSet<string> _selectedGenres = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ignores the sort mode. ApplyFilters raises this property at its end.
    /// </summary>
    public bool IsFilterActive =>
        !string.IsNullOrEmpty(_searchText) ||
        _yearFrom.HasValue ||
        _yearTo.HasValue ||
        _statusFilter != "All" ||
        _selectedGenres.Count > 0;

    public void ToggleGenreFilter(string genre)
    {
        // Remove returns false when the genre was not selected, so a single call toggles it.
        if (!_selectedGenres.Remove(genre)) _selectedGenres.Add(genre);
        ApplyFilters();
    }

    public void ClearFilters()
    {
        _selectedGenres.Clear();
        // The fields are written directly; assigning SearchText last runs the single re-filter.
        _yearFrom     = null;
        _yearTo       = null;
        _statusFilter = "All";
        // SortMode is left as it was.
        SearchText    = "";
    }

    // -------------------------------------------------------------------------
    // Data loading
    // -------------------------------------------------------------------------
    public async Task LoadSeriesAsync()
    {
        // Clears all three collections first, so a reload does not duplicate cards or genres.
        Series.Clear();
        FilteredSeries.Clear();
        AvailableGenres.Clear();

        var entries = await _ops.LoadSeriesAsync();
        foreach (var e in entries)
            Series.Add(new TvSeriesCardViewModel { SourceEntry = e });

        foreach (var genre in Series
                     .Where(s => !string.IsNullOrWhiteSpace(s.Genre))
                     .Select(s => s.Genre!)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g))
        {
            AvailableGenres.Add(genre);
        }

        // The open series keeps its card (the control compares it by reference); its seasons and
        // episodes are read by folder, so they stay current.
        RefreshQualityGlow();
        ApplyFilters();
        _log($"[TvLibrary] Loaded {Series.Count} series");
    }

    // -------------------------------------------------------------------------
    // Navigation
    // -------------------------------------------------------------------------
    public void NavigateToSeries(TvSeriesCardViewModel series)
    {
        // The selection is set before RefreshSeasons, which reads _selectedSeries. The season is
        // null here, so no season is carried over.
        SelectedSeries  = series;
        SelectedSeason  = null;
        SelectedEpisode = null;
        Episodes.Clear();
        RefreshSeasons();
        // The level changes last, so the view switches after Seasons is already filled.
        CurrentLevel = TvLevel.Seasons;
    }

    public void NavigateToSeason(TvSeasonCardViewModel season)
    {
        SelectedSeason  = season;
        SelectedEpisode = null;
        RefreshEpisodes();
        CurrentLevel = TvLevel.Episodes;
    }

    public void NavigateToRoot()
    {
        SelectedEpisode = null;
        SelectedSeason  = null;
        SelectedSeries  = null;
        Seasons.Clear();
        Episodes.Clear();
        CurrentLevel = TvLevel.Series;
    }

    /// <summary>One level up: episodes to seasons, seasons to the series grid.</summary>
    public void NavigateBack()
    {
        // From the Seasons or Series level this falls through to NavigateToRoot.
        if (CurrentLevel == TvLevel.Episodes)
        {
            SelectedEpisode = null;
            SelectedSeason  = null;
            Episodes.Clear();
            CurrentLevel = TvLevel.Seasons;
        }
        else NavigateToRoot();
    }

    /// <summary>Rebuilds the open series' season cards; the open season is kept by number.</summary>
    public void RefreshSeasons()
    {
        Seasons.Clear();
        if (_selectedSeries == null) return;
        foreach (var info in _ops.GetSeasons(_selectedSeries.SourceEntry))
            Seasons.Add(new TvSeasonCardViewModel { Source = info });
        // Keeps the open season by number: with season 2 open, the new card for season 2 becomes
        // the selection. If no card has that number, the old card stays selected.
        if (_selectedSeason != null)
            SelectedSeason = Seasons.FirstOrDefault(s => s.Season == _selectedSeason.Season) ?? _selectedSeason;
        RefreshQualityGlow();
    }

    /// <summary>Replaces the open season's episode rows with freshly read ones.</summary>
    public void RefreshEpisodes()
    {
        Episodes.Clear();
        // With no open series or season the list stays empty.
        if (_selectedSeries == null || _selectedSeason == null) return;
        foreach (var row in _ops.GetEpisodes(_selectedSeries.SourceEntry, _selectedSeason.Season))
            Episodes.Add(new TvEpisodeRowViewModel { Source = row });
        RefreshQualityGlow();
    }

    /// <summary>
    /// Sets each card's and row's severity from the assessments made this session: a series or
    /// season shows the worst file under its folder, an episode its own file.
    /// </summary>
    public void RefreshQualityGlow()
    {
        foreach (var s in Series)
            s.QualitySeverity = LibraryReportIssueIndex.WorstUnder(s.FolderPath);
        foreach (var s in Seasons)
            s.QualitySeverity = LibraryReportIssueIndex.WorstUnder(s.SeasonFolderPath);
        foreach (var e in Episodes)
            e.QualitySeverity = string.IsNullOrEmpty(e.Source.FilePath) ? QualityIssueSeverity.None : LibraryReportIssueIndex.Get(e.Source.FilePath);
    }

    // -------------------------------------------------------------------------
    // Filtering / sorting
    // -------------------------------------------------------------------------
    public void ApplyFilters()
    {
        IEnumerable<TvSeriesCardViewModel> query = Series.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The trimmed term is matched against the title and the full genres text.
            var term = _searchText.Trim();
            query = query.Where(s =>
                s.Title.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (s.SourceEntry.Genres?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Any status other than "Identified" or "Unidentified" ("All" included) applies no status
        // filter.
        if (_statusFilter is "Identified")
            query = query.Where(s => s.IsIdentified);
        else if (_statusFilter is "Unidentified")
            query = query.Where(s => !s.IsIdentified);

        // Series without a year pass both bounds.
        if (_yearFrom.HasValue)
            query = query.Where(s => s.Year == null || s.Year >= _yearFrom);
        if (_yearTo.HasValue)
            query = query.Where(s => s.Year == null || s.Year <= _yearTo);

        // Selected genres combine as OR against the first genre.
        if (_selectedGenres.Count > 0)
            query = query.Where(s => s.Genre != null && _selectedGenres.Contains(s.Genre));

        // The sort title comes from MediaParser.GetSortTitle, under the operations'
        // MovePrefixesToEnd setting.
        Func<TvSeriesCardViewModel, string> sortTitle = s => MediaParser.GetSortTitle(s.Title, _ops.MovePrefixesToEnd);
        query = _sortMode switch
        {
            "Year"   => query.OrderBy(s => s.Year).ThenBy(sortTitle, StringComparer.OrdinalIgnoreCase),
            "Rating" => query.OrderByDescending(s => s.Rating ?? 0).ThenBy(sortTitle, StringComparer.OrdinalIgnoreCase),
            _        => query.OrderBy(sortTitle, StringComparer.OrdinalIgnoreCase),
        };

        // Evaluates the query once, so the same list fills FilteredSeries and supplies the count
        // for the header.
        var filtered = query.ToList();
        FilteredSeries.Clear();
        foreach (var s in filtered) FilteredSeries.Add(s);

        // With 12 series and 5 passing, the header reads "TV Library — 5 of 12 series".
        SeriesHeaderText = filtered.Count == Series.Count
            ? $"TV Library — {Series.Count} series"
            : $"TV Library — {filtered.Count} of {Series.Count} series";

        Notify(nameof(IsFilterActive));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
