/*
 * Keeps every loaded movie card in Movies and a filtered, sorted view of those same instances in
 * FilteredMovies, with two-level navigation between the grid and a detail view. LoadMoviesAsync
 * fills Movies from the operations object, builds the genre list and then runs ApplyFilters. Each
 * filter or sort setter, ToggleGenreFilter and ClearFilters rerun ApplyFilters. ApplyFilters
 * rebuilds FilteredMovies in place, updates HeaderText and raises IsFilterActive.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CylaVan.Services;
using CylaVan.Services.Data;

namespace CylaVan.ViewModels.Movies;

/// <summary>
/// ViewModel for the Movies Library screen. Owns navigation state, card collections, and filter/sort.
/// </summary>
public class MovieLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly MovieLibraryOperations _ops;
    private readonly Action<string>         _log;
    private readonly Dispatcher             _dispatcher;

    public MovieLibraryViewModel(MovieLibraryOperations ops, Action<string> log, Dispatcher dispatcher)
    {
        _ops        = ops;
        _log        = log;
        _dispatcher = dispatcher;
    }

    // -------------------------------------------------------------------------
    // Collections
    // -------------------------------------------------------------------------
    public ObservableCollection<MovieCardViewModel>  Movies        { get; } = [];
    /// <summary>
    /// Holds the same card objects as Movies, as a subset in display order, not copies.
    /// </summary>
    public ObservableCollection<MovieCardViewModel>  FilteredMovies { get; } = [];
    /// <summary>
    /// Built only from each movie's first genre (the card's Genre), so later genres in a movie's
    /// list never appear here.
    /// </summary>
    public ObservableCollection<string>              AvailableGenres { get; } = [];

    // -------------------------------------------------------------------------
    // Navigation state
    // -------------------------------------------------------------------------
    private MovieLevel            _currentLevel = MovieLevel.Grid;
    private MovieNavDirection     _navDirection = MovieNavDirection.Forward;
    private MovieCardViewModel?   _selectedMovie;

    public MovieLevel CurrentLevel
    {
        get => _currentLevel;
        private set { _currentLevel = value; Notify(nameof(CurrentLevel)); }
    }

    public MovieNavDirection NavigationDirection
    {
        get => _navDirection;
        private set { _navDirection = value; Notify(nameof(NavigationDirection)); }
    }

    public MovieCardViewModel? SelectedMovie
    {
        get => _selectedMovie;
        // BreadcrumbMovie is computed from the selected movie, so it is raised here too.
        private set { _selectedMovie = value; Notify(nameof(SelectedMovie)); Notify(nameof(BreadcrumbMovie)); }
    }

    // -------------------------------------------------------------------------
    // Breadcrumb
    // -------------------------------------------------------------------------
    private bool _isGridMode = true;
    public bool IsGridMode
    {
        get => _isGridMode;
        set { _isGridMode = value; Notify(nameof(IsGridMode)); }
    }

    private string _headerText = "";
    public string HeaderText
    {
        get => _headerText;
        private set { _headerText = value; Notify(nameof(HeaderText)); }
    }

    public string BreadcrumbMovie => _selectedMovie?.Title ?? "";

    // -------------------------------------------------------------------------
    // Search / filter
    // -------------------------------------------------------------------------
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Each assignment refilters immediately, so every change of the search box reruns the
        // whole query.
        set { _searchText = value; Notify(nameof(SearchText)); Notify(nameof(IsSearchActive)); ApplyFilters(); }
    }

    public bool IsSearchActive => !string.IsNullOrEmpty(_searchText);

    private string _sortMode = "Name";
    public string SortMode
    {
        get => _sortMode;
        // "Year" sorts by year and then title. Any other value sorts by title alone. The setter
        // raises no change event for SortMode itself.
        set { _sortMode = value; ApplyFilters(); }
    }

    private string _statusFilter = "All"; // All | Identified | Unidentified
    public string StatusFilter
    {
        get => _statusFilter;
        // "Identified" and "Unidentified" narrow the list. Any other string keeps all movies, yet
        // IsFilterActive still reports true for anything other than "All".
        set { _statusFilter = value; ApplyFilters(); }
    }

    private int? _yearFrom;
    public int? YearFrom
    {
        get => _yearFrom;
        // Year setters do not raise their own property names. ApplyFilters raises only
        // IsFilterActive.
        set { _yearFrom = value; ApplyFilters(); }
    }

    private int? _yearTo;
    public int? YearTo
    {
        get => _yearTo;
        set { _yearTo = value; ApplyFilters(); }
    }

    /// <summary>
    /// Genre matching ignores case, so "action" and "Action" count as the same selected genre.
    /// </summary>
    private readonly HashSet<string> _selectedGenres = new(StringComparer.OrdinalIgnoreCase);

    public bool IsFilterActive =>
        !string.IsNullOrEmpty(_searchText) ||
        _yearFrom.HasValue ||
        _yearTo.HasValue ||
        _statusFilter != "All" ||
        _selectedGenres.Count > 0;

    public void ToggleGenreFilter(string genre)
    {
        // Remove returns false when the genre is absent, and it is then added. A second toggle of
        // the same genre, in any casing, deselects it.
        if (!_selectedGenres.Remove(genre)) _selectedGenres.Add(genre);
        ApplyFilters();
    }

    public void ClearFilters()
    {
        // The fields are reset directly, without running ApplyFilters. The final SearchText
        // assignment then refilters once with all the cleared values, so it must stay last. Sort
        // mode is not reset.
        _selectedGenres.Clear();
        _yearFrom   = null;
        _yearTo     = null;
        _statusFilter = "All";
        SearchText  = "";
    }

    // -------------------------------------------------------------------------
    // Data loading
    // -------------------------------------------------------------------------
    public async Task LoadMoviesAsync()
    {
        // All three collections are emptied before the await, so bound views show nothing while
        // the load is in flight.
        Movies.Clear();
        FilteredMovies.Clear();
        AvailableGenres.Clear();

        var entries = await _ops.LoadMoviesAsync();
        foreach (var e in entries)
            Movies.Add(new MovieCardViewModel { SourceEntry = e });

        // Build genre list from loaded movies
        foreach (var genre in Movies
                     .Where(m => !string.IsNullOrWhiteSpace(m.Genre))
                     .Select(m => m.Genre!)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g))
        {
            // Distinct ignores case and keeps the first spelling it meets. The list is then sorted
            // ascending.
            AvailableGenres.Add(genre);
        }

        // Existing filter state is reapplied to the new data, including genre selections that may
        // no longer match any loaded movie.
        ApplyFilters();
        _log($"[MovieLibrary] Loaded {Movies.Count} movies");
    }

    public void NavigateToDetail(MovieCardViewModel movie)
    {
        // The movie and direction are set before CurrentLevel, so anything reacting to the level
        // change already sees the new selection and direction.
        SelectedMovie      = movie;
        NavigationDirection = MovieNavDirection.Forward;
        CurrentLevel        = MovieLevel.Detail;
    }

    public void NavigateToRoot()
    {
        // Direction is set first and the selection cleared before the level changes, mirroring
        // NavigateToDetail.
        NavigationDirection = MovieNavDirection.Back;
        SelectedMovie       = null;
        CurrentLevel        = MovieLevel.Grid;
    }

    // -------------------------------------------------------------------------
    // Filtering / sorting
    // -------------------------------------------------------------------------
    public void ApplyFilters()
    {
        IEnumerable<MovieCardViewModel> query = Movies.AsEnumerable();

        // A whitespace-only search is skipped here, although IsSearchActive and IsFilterActive
        // still report true for it. The term matches as a case-insensitive substring of title,
        // director or first genre only.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            query = query.Where(m =>
                m.Title.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (m.Director?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Genre?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        if (_statusFilter is "Identified")
            query = query.Where(m => m.IsIdentified);
        else if (_statusFilter is "Unidentified")
            query = query.Where(m => !m.IsIdentified);

        // Both bounds are inclusive, and movies without a year pass both. With 2000 to 2010, years
        // 1999 and 2011 are dropped while 2010 and unknown years stay. If the lower bound exceeds
        // the upper, only undated movies remain.
        if (_yearFrom.HasValue)
            query = query.Where(m => m.Year == null || m.Year >= _yearFrom);
        if (_yearTo.HasValue)
            query = query.Where(m => m.Year == null || m.Year <= _yearTo);

        // Selected genres combine as "any of", and they are tested against the first genre only.
        if (_selectedGenres.Count > 0)
            query = query.Where(m => m.Genre != null && _selectedGenres.Contains(m.Genre));

        // In "Year" mode movies without a year sort first, because null orders before any value.
        // Ties fall back to the case-insensitive sort title.
        query = _sortMode switch
        {
            "Year" => query.OrderBy(m => m.Year).ThenBy(m => MediaParser.GetSortTitle(m.Title, _ops.MovePrefixesToEnd), StringComparer.OrdinalIgnoreCase),
            _      => query.OrderBy(m => MediaParser.GetSortTitle(m.Title, _ops.MovePrefixesToEnd), StringComparer.OrdinalIgnoreCase),
        };

        // Materialized once, so the rebuild and the count below use the same result and the filter
        // lambdas run a single time.
        var filtered = query.ToList();

        FilteredMovies.Clear();
        foreach (var m in filtered) FilteredMovies.Add(m);

        var total   = Movies.Count;
        var shown   = filtered.Count;
        // For example, 12 matches out of 40 gives "Movie Library — 12 of 40 movies". When every
        // movie is shown, only the total appears.
        HeaderText  = shown == total
            ? $"Movie Library — {total} movies"
            : $"Movie Library — {shown} of {total} movies";

        // IsFilterActive depends on fields whose setters never raise it, so it is raised after
        // every filter pass.
        Notify(nameof(IsFilterActive));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
