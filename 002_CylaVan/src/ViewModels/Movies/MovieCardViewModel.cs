/*
 * Wraps one movie library entry as a bindable grid card. Most properties read straight through to
 * SourceEntry and raise no change events. Only CoverImage and QualitySeverity are settable. Their
 * setters also notify the boolean properties derived from them, so bindings on HasCover and the
 * issue flags refresh along with the value.
 */
using System.Windows.Media.Imaging;
using CylaVan.Models;

namespace CylaVan.ViewModels.Movies;

/// <summary>
/// View model for a single movie card in the Movies library grid.
/// </summary>
public class MovieCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public MovieLibraryEntry SourceEntry { get; init; } = new();

    /// <summary>
    /// When the entry has no title, the folder name is shown instead.
    /// </summary>
    public string        Title      => SourceEntry.Title ?? SourceEntry.FolderName;
    public int?          Year       => SourceEntry.Year;
    public string        FolderName => SourceEntry.FolderName;
    public string        FolderPath => SourceEntry.FolderPath;
    public string?       PosterPath => SourceEntry.PosterPath;
    public string        SizeDisplay => SourceEntry.LocalSizeDisplay;
    public string?       Director    => SourceEntry.Director;
    public int?          TmdbId      => SourceEntry.TmdbId;
    public string?       VideoCodec  => SourceEntry.VideoCodec;
    public bool          IsIdentified => SourceEntry.IsIdentified;
    public bool          IsUpgradeLocked => SourceEntry.IsUpgradeLocked;
    public bool          IsManagedManually => SourceEntry.IsManagedManually;

    /// <summary>First genre only, e.g. "Action" from "Action, Thriller".</summary>
    public string? Genre
    {
        get
        {
            // Null or whitespace yields null. Otherwise the text is split on commas and
            // semicolons, each piece is trimmed, and the first non-empty piece is returned. For
            // example " ;Drama, War" splits into " ", "Drama", " War", giving "Drama". If every
            // piece is empty, the result is null.
            if (string.IsNullOrWhiteSpace(SourceEntry.Genres)) return null;
            return SourceEntry.Genres.Split([',', ';'])
                .Select(g => g.Trim())
                .FirstOrDefault(g => g.Length > 0);
        }
    }

    public string? Genres  => SourceEntry.Genres;
    public string? Edition => SourceEntry.Edition;

    /// <summary>Year text for card caption.</summary>
    public string Caption => Year.HasValue ? Year.ToString()! : "—";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));

    private BitmapImage? _coverImage;
    public BitmapImage? CoverImage
    {
        get => _coverImage;
        // HasCover is computed from _coverImage, so it must be notified here as well or bindings
        // to it would go stale.
        set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
    }
    public bool HasCover => _coverImage is not null;

    private QualityIssueSeverity _qualitySeverity;
    public QualityIssueSeverity QualitySeverity
    {
        get => _qualitySeverity;
        // Both flags are computed from this field, so all three names are raised. A severity other
        // than Repairable or ManualOnly leaves both flags false.
        set { _qualitySeverity = value; Notify(nameof(QualitySeverity)); Notify(nameof(HasQualityIssues)); Notify(nameof(HasManualOnlyIssue)); }
    }
    public bool HasQualityIssues  => _qualitySeverity == QualityIssueSeverity.Repairable;
    public bool HasManualOnlyIssue => _qualitySeverity == QualityIssueSeverity.ManualOnly;
}
