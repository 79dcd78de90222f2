using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.ViewModels.Tv;

/// <summary>
/// One row of the episode list. Source is the episode as the library operations report it.
/// </summary>
public class TvEpisodeRowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public TvEpisodeRow Source { get; init; } = new();

    public int  Season  => Source.Season;
    public int  Episode => Source.Episode;
    public bool Missing => Source.Missing;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));

    private QualityIssueSeverity _qualitySeverity;
    public QualityIssueSeverity QualitySeverity
    {
        get => _qualitySeverity;
        set { _qualitySeverity = value; Notify(nameof(QualitySeverity)); }
    }
}
