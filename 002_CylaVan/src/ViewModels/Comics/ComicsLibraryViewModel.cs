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
        // Done and Total both feed StatusText and Progress, so each setter also raises those
        // derived names. A new property derived from them must be raised here as well.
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
    /// Progress is a percentage from 0 to 100. With Total at 0 it stays 0 instead of dividing by
    /// zero. For example, Done 3 of Total 12 gives 25.0.
    /// </summary>
    public double Progress => _total > 0 ? (double)_done / _total * 100.0 : 0;
    /// <summary>
    /// Once IsComplete is true, only the done count is shown and Total and CurrentFile are ignored,
    /// e.g. "✅ Scan complete — 12 filed".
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
    /// <summary>
    /// Starts true, so a new card shows its loading state until the cover load clears it.
    /// </summary>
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
    /// The year is appended only when the flag is on and a year exists. "Saga" with 2012 gives
    /// "Saga (2012)"; without a year it stays "Saga".
    /// </summary>
    public string  DisplayTitle => _showYearInTitle && _coverYear.HasValue
        ? $"{_seriesName} ({_coverYear})"
        : _seriesName;

    public int?    CoverYear
    {
        get => _coverYear;
        set { _coverYear = value; Notify(nameof(CoverYear)); Notify(nameof(DisplayTitle)); Notify(nameof(YearIssueCaption)); }
    }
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
    /// Reads like "2019 · 12 issues", or "— · 12 issues" when no year is known. IssueCount is
    /// init-only, so only SeriesName and CoverYear changes raise this.
    /// </summary>
    public string YearIssueCaption => $"{(CoverYear.HasValue ? CoverYear.ToString() : "—")} · {IssueCount} issues";

    public Visibility GenrePillVisibility =>
        !string.IsNullOrWhiteSpace(Genre) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only the two listed statuses have text. StatusBadgeVisibility shows the badge for every
    /// status except Healthy, so a status added later needs a case here too.
    /// </summary>
    public string StatusBadgeText => Status switch
    {
        SeriesStatus.NeedsReview => "Needs Review",
        SeriesStatus.NoMetadata  => "No Metadata",
        _                        => "",
    };

    public Visibility StatusBadgeVisibility =>
        Status != SeriesStatus.Healthy ? Visibility.Visible : Visibility.Collapsed;

    internal ComicLibraryEntry SourceEntry { get; init; } = new();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
