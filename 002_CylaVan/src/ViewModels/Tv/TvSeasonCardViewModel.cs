using System.Windows.Media.Imaging;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Tv;

/// <summary>
/// View model for a season card of the open series. Source is the season as the library
/// operations report it; its PosterPath is set when a season poster is downloaded or assigned.
/// </summary>
public class TvSeasonCardViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public TvSeasonInfo Source { get; init; } = new();

    public int     Season           => Source.Season;
    public string  SeasonLabel      => Source.SeasonLabel;
    public string  SeasonFolderPath => Source.SeasonFolderPath;
    public string? PosterPath       => Source.PosterPath;
    public string  ProgressLabel    => Source.ProgressLabel;

    /// <summary>Owned share of the season's episodes, 0 to 100; 0 for a season without episodes.</summary>
    public double ProgressPercent => Source.EpisodeCount > 0 ? 100.0 * Source.OwnedCount / Source.EpisodeCount : 0;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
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
