/*
 * Drives a three-level audiobook browser: all authors, one author's books, and a Detail level for
 * one book whose part rows are supplied from outside. Author cards are loaded once into Authors.
 * ApplyFilters rebuilds FilteredAuthors and the header count from them whenever the search text or
 * sort mode changes. Forward navigation sets the selection, direction and level before fetching,
 * so the view switches at once. Back navigation clears what the level being left was showing. Each
 * card wraps one source entry, reads its display values straight from it, and holds a settable
 * cover that announces both the image and HasCover.
 */
using System.Collections.ObjectModel;
using System.Runtime;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Audiobooks;

/// <summary>Presentation-only view model for an author card in the Audiobook Library tab.</summary>
public class AudiobookAuthorCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.Imaging.BitmapImage? _coverImage;

    public AudiobookAuthorEntry SourceEntry { get; init; } = new();

    public string Name         => SourceEntry.FolderName;
    public string FolderPath   => SourceEntry.FolderPath;
    public int    BookCount    => SourceEntry.BookCount;
    public string SizeDisplay  => SourceEntry.SizeDisplay;
    /// <summary>
    /// Pluralizes on the count: 1 gives "1 book", while 0 or 3 give "0 books" and "3 books".
    /// </summary>
    public string Caption      => $"{BookCount} book{(BookCount == 1 ? "" : "s")}";

    public System.Windows.Media.Imaging.BitmapImage? CoverImage
    {
        get => _coverImage;
        // HasCover is computed from the same field and has no setter of its own, so it is
        // announced here too; otherwise bindings on it would keep showing the old value.
        set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
    }
    public bool HasCover => _coverImage != null;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Presentation-only view model for a book card in the Audiobook Library tab.</summary>
public class AudiobookCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.Imaging.BitmapImage? _coverImage;

    public AudiobookLibraryEntry SourceEntry { get; init; } = new();

    /// <summary>
    /// Falls back to the folder name only when Title is null; an empty title is shown as empty.
    /// </summary>
    public string  DisplayName       => SourceEntry.Title ?? SourceEntry.FolderName;
    public string  FolderPath        => SourceEntry.FolderPath;
    public bool    IsManagedManually => SourceEntry.IsManagedManually;
    public string? Series            => SourceEntry.Series;
    public string? SeriesNumber      => SourceEntry.SeriesNumber;
    public int?    Year              => SourceEntry.Year;
    public string? Asin              => SourceEntry.Asin;
    public string  Format            => SourceEntry.Format;
    public int?    TrackCount        => SourceEntry.TrackCount;
    public string  SizeDisplay       => SourceEntry.SizeDisplay;

    public string Caption
    {
        get
        {
            // A series takes priority over the year. Series "Dune" with number "2" gives "Dune
            // #2", and a blank number gives "Dune". With no series, year 1999 gives "1999", and
            // with neither a dash is shown.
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

// ─── AudiobookLibraryViewModel ────────────────────────────────────────────────

/// <summary>
/// View model for the Audiobook Library tab: a three-level
/// Author → Books → Detail navigation stack. The Detail level's part list is
/// filled through <see cref="SetParts"/>.
/// </summary>
public class AudiobookLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly AudiobookLibraryOperations _ops;
    private readonly Action<string>             _log;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    private AudiobookLevel      _currentLevel;
    private AudiobookNavDirection _navDirection;
    private AudiobookAuthorCardViewModel? _selectedAuthor;
    private AudiobookCardViewModel?       _selectedBook;
    private string _searchText = "";
    private string _sortMode   = "Name";
    private bool   _isGridModeAuthors = true;
    private string _authorHeaderText = "";

    /// <summary>
    /// Authors holds every loaded card. FilteredAuthors is the searched and sorted subset that
    /// ApplyFilters rebuilds, and it holds the same card instances.
    /// </summary>
    public ObservableCollection<AudiobookAuthorCardViewModel> Authors        { get; } = new();
    public ObservableCollection<AudiobookAuthorCardViewModel> FilteredAuthors { get; } = new();
    public ObservableCollection<AudiobookCardViewModel>       Books           { get; } = new();
    public ObservableCollection<AudiobookPartRowViewModel>    Parts           { get; } = new();

    public AudiobookLibraryViewModel(AudiobookLibraryOperations ops, Action<string> log, System.Windows.Threading.Dispatcher dispatcher)
    {
        _ops      = ops;
        _log      = log;
        _dispatcher = dispatcher;
    }

    public AudiobookLevel CurrentLevel
    {
        get => _currentLevel;
        private set { _currentLevel = value; Notify(nameof(CurrentLevel)); }
    }

    public AudiobookNavDirection NavigationDirection
    {
        get => _navDirection;
        private set { _navDirection = value; Notify(nameof(NavigationDirection)); }
    }

    public AudiobookAuthorCardViewModel? SelectedAuthor
    {
        get => _selectedAuthor;
        // BreadcrumbAuthor is read from _selectedAuthor, so it is announced together with the
        // selection.
        private set { _selectedAuthor = value; Notify(nameof(SelectedAuthor)); Notify(nameof(BreadcrumbAuthor)); }
    }
    public AudiobookCardViewModel? SelectedBook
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
        // Each change reruns ApplyFilters synchronously. IsSearchActive uses IsNullOrEmpty, so
        // whitespace-only text counts as active, while ApplyFilters ignores it and shows every
        // author.
        set { _searchText = value; Notify(nameof(SearchText)); Notify(nameof(IsSearchActive)); ApplyFilters(); }
    }
    public bool IsSearchActive => !string.IsNullOrEmpty(_searchText);

    public string SortMode
    {
        get => _sortMode;
        // Raises no notice for SortMode itself; only FilteredAuthors and AuthorHeaderText change
        // as a result.
        set { _sortMode = value; ApplyFilters(); }
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    public async Task LoadAuthorsAsync()
    {
        // Both lists are emptied before the await, so the view shows nothing while the load runs.
        Authors.Clear();
        FilteredAuthors.Clear();
        var authors = await _ops.LoadAuthorsAsync();
        foreach (var a in authors)
            Authors.Add(new AudiobookAuthorCardViewModel { SourceEntry = a });
        // Filtering runs once, after all cards are added, so the current search text and sort mode
        // also apply to the reloaded list.
        ApplyFilters();
        _log($"[AudiobookLibrary] Loaded {Authors.Count} authors");
    }

    public async Task NavigateToAuthorAsync(AudiobookAuthorCardViewModel author)
    {
        // Selection, direction and level are set before the await, so the Books level appears at
        // once with an empty list.
        SelectedAuthor     = author;
        NavigationDirection = AudiobookNavDirection.Forward;
        CurrentLevel        = AudiobookLevel.Books;
        Books.Clear();
        var entries = await _ops.GetBooksAsync(author.SourceEntry);
        // If another author was opened, or the user went back, while this fetch ran, the selection
        // no longer matches and these results are dropped. Example: open A, then B before A's
        // books arrive; A's continuation sees B selected and returns.
        if (_selectedAuthor != author) return;
        // Cleared again so anything added to Books during the await is not kept next to these
        // entries.
        Books.Clear();
        foreach (var e in entries)
            Books.Add(new AudiobookCardViewModel { SourceEntry = e });
        _log($"[AudiobookLibrary] Author → Books: \"{author.Name}\" ({Books.Count} books)");
    }

    public void NavigateToBook(AudiobookCardViewModel book)
    {
        SelectedBook        = book;
        NavigationDirection  = AudiobookNavDirection.Forward;
        CurrentLevel         = AudiobookLevel.Detail;
        // Empties the previous book's rows; the Detail list stays empty until SetParts is called
        // for this book.
        Parts.Clear();
    }

    /// <summary>Replaces the Detail level's part list.</summary>
    public void SetParts(IEnumerable<AudiobookPartInfo> parts)
    {
        // The list is replaced as a whole; an empty sequence leaves it empty.
        Parts.Clear();
        foreach (var p in parts)
            Parts.Add(new AudiobookPartRowViewModel { Source = p });
    }

    public async Task RefreshBooksAsync()
    {
        // With no author selected, for example at the Authors level, there is nothing to reload.
        if (_selectedAuthor == null) return;
        Books.Clear();
        var entries = await _ops.GetBooksAsync(_selectedAuthor.SourceEntry);
        foreach (var e in entries)
            Books.Add(new AudiobookCardViewModel { SourceEntry = e });
    }

    public void NavigateBack()
    {
        NavigationDirection = AudiobookNavDirection.Back;
        // At the Authors level no case matches, so only the direction changes.
        switch (_currentLevel)
        {
            case AudiobookLevel.Books:
                CurrentLevel   = AudiobookLevel.Authors;
                Books.Clear();
                SelectedAuthor  = null;
                break;
            case AudiobookLevel.Detail:
                CurrentLevel  = AudiobookLevel.Books;
                Parts.Clear();
                SelectedBook  = null;
                break;
        }
    }

    public void NavigateToRoot()
    {
        // The direction is set before the level, so anything reacting to CurrentLevel already sees
        // Back.
        NavigationDirection = AudiobookNavDirection.Back;
        Parts.Clear();
        Books.Clear();
        SelectedBook   = null;
        SelectedAuthor  = null;
        CurrentLevel    = AudiobookLevel.Authors;
    }

    // ── Sort / filter ─────────────────────────────────────────────────────────

    public void ApplyFilters()
    {
        IEnumerable<AudiobookAuthorCardViewModel> query = Authors;

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            query = query.Where(a =>
                a.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // "Books" puts the most books first and breaks ties by name. "Size" puts the largest first
        // and keeps Authors order for ties, because LINQ ordering is stable. Any other value,
        // "Name" included, sorts by name.
        query = _sortMode switch
        {
            "Books" => query.OrderByDescending(a => a.BookCount).ThenBy(a => a.Name),
            "Size"  => query.OrderByDescending(a => a.SourceEntry.SizeBytes),
            _       => query.OrderBy(a => a.Name),
        };

        // Materialized once, so the filtered count and the rebuilt collection come from the same
        // pass.
        var list = query.ToList();
        FilteredAuthors.Clear();
        foreach (var a in list) FilteredAuthors.Add(a);

        int total    = Authors.Count;
        int filtered = list.Count;
        // Example: with 12 authors loaded and 3 matching, the header reads "3 of 12 authors". With
        // no search both counts are 12 and it reads "12 authors".
        AuthorHeaderText = filtered == total
            ? $"Audiobook Library — {total} authors"
            : $"Audiobook Library — {filtered} of {total} authors";
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>One part row in the Detail level's track-list tree.</summary>
public class AudiobookPartRowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Wraps one part. Its values are read through from Source and never change after init.
    /// </summary>
    public AudiobookPartInfo Source { get; init; } = new();

    public string PartLabel => Source.PartLabel;
    public string Title     => Source.Title;
    public string Duration  => Source.Duration;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
