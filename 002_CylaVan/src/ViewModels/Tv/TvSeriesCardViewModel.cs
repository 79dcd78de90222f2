/*
 * Presents one TV library entry as a grid card, reading every display value straight from the
 * init-only SourceEntry. Genre and Caption are computed on each read. CoverImage and
 * QualitySeverity are the only settable values, and they raise PropertyChanged so bound views
 * refresh when a cover loads or a severity is assigned.
 */
using System.Windows.Media.Imaging;
using CylaVan.Models;

namespace CylaVan.ViewModels.Tv;

/// <summary>
/// View model for a single series card in the TV library grid.
/// </summary>
public class TvSeriesCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public TvLibraryEntry SourceEntry { get; init; } = new();

    /// <summary>
    /// Falls back to the folder name when the entry carries no title.
    /// </summary>
    public string  Title             => SourceEntry.Title ?? SourceEntry.FolderName;
    public int?    Year              => SourceEntry.Year;
    public double? Rating            => SourceEntry.Rating;
    public string  FolderPath        => SourceEntry.FolderPath;
    public string? PosterPath        => SourceEntry.PosterPath;
    public bool    IsIdentified      => SourceEntry.IsIdentified;
    public bool    IsUpgradeLocked   => SourceEntry.IsUpgradeLocked;
    public bool    IsManagedManually => SourceEntry.IsManagedManually;

    /// <summary>First genre only, e.g. "Drama" from "Drama, Crime".</summary>
    public string? Genre
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SourceEntry.Genres)) return null;
            // Both separators count, and empty pieces are skipped: " ;Drama, Crime" splits to " ",
            // "Drama", " Crime" and yields "Drama". A value made only of separators, like ",;",
            // gives null.
            return SourceEntry.Genres.Split([',', ';'])
                .Select(g => g.Trim())
                .FirstOrDefault(g => g.Length > 0);
        }
    }

    /// <summary>Year and status for the card caption, e.g. "2008 · Ended"; "—" when neither is known.</summary>
    public string Caption
    {
        get
        {
            // Year 2008 with a blank or whitespace Status keeps only "2008", so the caption shows
            // no dangling separator.
            var parts = new[] { Year?.ToString(), SourceEntry.Status }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            return parts.Count == 0 ? "—" : string.Join(" · ", parts);
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only the two settable properties call this; the pass-through values cannot change after
    /// init, so they never notify.
    /// </summary>
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));

    private BitmapImage? _coverImage;
    public BitmapImage? CoverImage
    {
        get => _coverImage;
        set { _coverImage = value; Notify(nameof(CoverImage)); }
    }

    private QualityIssueSeverity _qualitySeverity;
    public QualityIssueSeverity QualitySeverity
    {
        get => _qualitySeverity;
        set { _qualitySeverity = value; Notify(nameof(QualitySeverity)); }
    }
}
