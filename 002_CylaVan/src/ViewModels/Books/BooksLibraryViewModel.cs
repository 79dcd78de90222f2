/*
 * Drives a Book Library browser with three levels: all authors, one author's books, and a Detail
 * level that only records which book is open. Author cards are loaded once into Authors.
 * ApplyFilters derives FilteredAuthors and the header text from them on each search or sort
 * change. Forward navigation sets the selection and level before awaiting books. A stale result is
 * discarded when the selected author has changed in the meantime. Cards read their text from a
 * wrapped entry and expose a settable cover image.
 */
using System.Collections.ObjectModel;
using System.Runtime;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Books;

/// <summary>Presentation-only view model for an author card in the Book Library tab.</summary>
public class BookAuthorCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.Imaging.BitmapImage? _coverImage;

    public BookAuthorEntry SourceEntry { get; init; } = new();

    public string Name         => SourceEntry.FolderName;
    public string FolderPath   => SourceEntry.FolderPath;
    public int    BookCount    => SourceEntry.BookCount;
    public string SizeDisplay  => SourceEntry.SizeDisplay;
    /// <summary>
    /// Example: 1 gives "1 book", and 0 or 4 give "0 books" and "4 books".
    /// </summary>
    public string Caption      => $"{BookCount} book{(BookCount == 1 ? "" : "s")}";

    public System.Windows.Media.Imaging.BitmapImage? CoverImage
    {
        get => _coverImage;
        // HasCover depends on this field, so both names are announced on each assignment.
        set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
    }
    public bool HasCover => _coverImage != null;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Presentation-only view model for a book card in the Book Library tab.</summary>
public class BookCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.Imaging.BitmapImage? _coverImage;

    public BookLibraryEntry SourceEntry { get; init; } = new();

    /// <summary>
    /// A null title falls back to the folder name; an empty one does not.
    /// </summary>
    public string  DisplayName       => SourceEntry.Title ?? SourceEntry.FolderName;
    public string  FolderPath        => SourceEntry.FolderPath;
    public bool    IsManagedManually => SourceEntry.IsManagedManually;
    public string? Series            => SourceEntry.Series;
    public string? SeriesNumber      => SourceEntry.SeriesNumber;
    public int?    Year              => SourceEntry.Year;
    public string? Isbn              => SourceEntry.Isbn;
    public string  Format            => SourceEntry.Format;
    public string  SizeDisplay       => SourceEntry.SizeDisplay;

    public string Caption
    {
        get
        {
            // Series "Foundation" with number "3" gives "Foundation #3", and a blank number drops
            // the suffix. With no series the year is shown, or a dash when the year is unknown.
            if (!string.IsNullOrWhiteSpace(Series))
                return Series + (string.IsNullOrWhiteSpace(SeriesNumber) ? "" : " #" + SeriesNumber);
            return Year.HasValue ? Year.ToString()! : "—";
        }
    }

    public System.Windows.Media.Imaging.BitmapImage? CoverImage
    {
        get => _coverImage;
        set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
    }
    public bool HasCover => _coverImage != null;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

// ─── BookLibraryViewModel ─────────────────────────────────────────────────────

/// <summary>
/// View model for the Book Library tab: a three-level
/// Author → Books → Detail navigation stack with author search and sorting.
/// </summary>
public class BookLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly BookLibraryOperations _ops;
    private readonly Action<string>        _log;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    private BookLevel   _currentLevel;
    private BookNavDirection _navDirection;
    private BookAuthorCardViewModel? _selectedAuthor;
    private BookCardViewModel?       _selectedBook;
    private string _searchText = "";
    private string _sortMode   = "Name";
    private bool   _isGridModeAuthors = true;
    private string _authorHeaderText = "";

    /// <summary>
    /// FilteredAuthors always holds a subset of the instances in Authors, rebuilt by ApplyFilters.
    /// </summary>
    public ObservableCollection<BookAuthorCardViewModel> Authors        { get; } = new();
    public ObservableCollection<BookAuthorCardViewModel> FilteredAuthors { get; } = new();
    public ObservableCollection<BookCardViewModel>       Books           { get; } = new();

    public BookLibraryViewModel(BookLibraryOperations ops, Action<string> log, System.Windows.Threading.Dispatcher dispatcher)
    {
        _ops      = ops;
        _log      = log;
        _dispatcher = dispatcher;
    }

    public BookLevel CurrentLevel
    {
        get => _currentLevel;
        private set { _currentLevel = value; Notify(nameof(CurrentLevel)); }
    }

    public BookNavDirection NavigationDirection
    {
        get => _navDirection;
        private set { _navDirection = value; Notify(nameof(NavigationDirection)); }
    }

    public BookAuthorCardViewModel? SelectedAuthor
    {
        get => _selectedAuthor;
        private set { _selectedAuthor = value; Notify(nameof(SelectedAuthor)); Notify(nameof(BreadcrumbAuthor)); }
    }
    public BookCardViewModel? SelectedBook
    {
        get => _selectedBook;
        private set { _selectedBook = value; Notify(nameof(SelectedBook)); Notify(nameof(BreadcrumbBook)); }
    }

    public bool IsGridModeAuthors
    {
        get => _isGridModeAuthors;
        set { _isGridModeAuthors = value; Notify(nameof(IsGridModeAuthors)); }
    }

    public string AuthorHeaderText
    {
        get => _authorHeaderText;
        private set { _authorHeaderText = value; Notify(nameof(AuthorHeaderText)); }
    }

    public string BreadcrumbAuthor => _selectedAuthor?.Name    ?? "";
    public string BreadcrumbBook   => _selectedBook?.DisplayName ?? "";

    public string SearchText
    {
        get => _searchText;
        // Refiltering is synchronous on each change. Whitespace-only text sets IsSearchActive, yet
        // the filter treats it as no search.
        set { _searchText = value; Notify(nameof(SearchText)); Notify(nameof(IsSearchActive)); ApplyFilters(); }
    }
    public bool IsSearchActive => !string.IsNullOrEmpty(_searchText);

    public string SortMode
    {
        get => _sortMode;
        // Only the filtered list and header are updated; SortMode itself raises no notice.
        set { _sortMode = value; ApplyFilters(); }
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    public async Task LoadAuthorsAsync()
    {
        // Both lists are cleared before awaiting, so stale authors are not shown during the
        // reload.
        Authors.Clear();
        FilteredAuthors.Clear();
        var authors = await _ops.LoadAuthorsAsync();
        foreach (var a in authors)
            Authors.Add(new BookAuthorCardViewModel { SourceEntry = a });
        // Called after all adds, so the existing search and sort survive a reload.
        ApplyFilters();
        _log($"[BookLibrary] Loaded {Authors.Count} authors");
    }

    public async Task NavigateToAuthorAsync(BookAuthorCardViewModel author)
    {
        // The Books level is shown immediately and filled when the fetch completes.
        SelectedAuthor     = author;
        NavigationDirection = BookNavDirection.Forward;
        CurrentLevel        = BookLevel.Books;
        Books.Clear();
        var entries = await _ops.GetBooksAsync(author.SourceEntry);
        // Drops the result if the user opened another author or went back while awaiting. Example:
        // open A, then B; A's late result finds B selected and returns.
        if (_selectedAuthor != author) return;
        // Cleared again so nothing added during the await ends up mixed with this author's books.
        Books.Clear();
        foreach (var e in entries)
            Books.Add(new BookCardViewModel { SourceEntry = e });
        _log($"[BookLibrary] Author → Books: \"{author.Name}\" ({Books.Count} books)");
    }

    public void NavigateToBook(BookCardViewModel book)
    {
        // The Detail level here keeps only the selected book; no extra list is loaded.
        SelectedBook        = book;
        NavigationDirection  = BookNavDirection.Forward;
        CurrentLevel         = BookLevel.Detail;
    }

    public async Task RefreshBooksAsync()
    {
        // Nothing to refresh when no author is open.
        if (_selectedAuthor == null) return;
        Books.Clear();
        var entries = await _ops.GetBooksAsync(_selectedAuthor.SourceEntry);
        foreach (var e in entries)
            Books.Add(new BookCardViewModel { SourceEntry = e });
    }

    public void NavigateBack()
    {
        NavigationDirection = BookNavDirection.Back;
        // At the Authors level neither case matches, so only the direction is updated.
        switch (_currentLevel)
        {
            case BookLevel.Books:
                CurrentLevel   = BookLevel.Authors;
                Books.Clear();
                SelectedAuthor  = null;
                break;
            case BookLevel.Detail:
                CurrentLevel  = BookLevel.Books;
                SelectedBook  = null;
                break;
        }
    }

    public void NavigateToRoot()
    {
        NavigationDirection = BookNavDirection.Back;
        Books.Clear();
        SelectedBook   = null;
        SelectedAuthor  = null;
        CurrentLevel    = BookLevel.Authors;
    }

    // ── Sort / filter ─────────────────────────────────────────────────────────

    public void ApplyFilters()
    {
        IEnumerable<BookAuthorCardViewModel> query = Authors;

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            query = query.Where(a =>
                a.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // "Books" sorts by book count, highest first, with name as the tie-break. "Size" sorts by
        // bytes, largest first, keeping the original order for ties. Anything else sorts by name
        // ascending.
        query = _sortMode switch
        {
            "Books" => query.OrderByDescending(a => a.BookCount).ThenBy(a => a.Name),
            "Size"  => query.OrderByDescending(a => a.SourceEntry.SizeBytes),
            _       => query.OrderBy(a => a.Name),
        };

        // Materialized so the count and the rebuilt collection match.
        var list = query.ToList();
        FilteredAuthors.Clear();
        foreach (var a in list) FilteredAuthors.Add(a);

        int total    = Authors.Count;
        int filtered = list.Count;
        // Example: 20 authors with 5 matching gives "5 of 20 authors"; when all match it gives "20
        // authors".
        AuthorHeaderText = filtered == total
            ? $"Book Library — {total} authors"
            : $"Book Library — {filtered} of {total} authors";
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
