using CylaVan.Services;

namespace CylaVan.ViewModels.Tv;

/// <summary>
/// View model for the episode detail panel.
/// </summary>
public class TvEpisodeDetailViewModel
{
    public TvEpisodeRow Source { get; init; } = new();

    public string  EpisodeCode => Source.EpisodeCode;
    public bool    Missing     => Source.Missing;
    public double? Rating      => Source.Rating;

    /// <summary>Falls back to the episode code when the episode has no title.</summary>
    public string Title => string.IsNullOrWhiteSpace(Source.Title) ? Source.EpisodeCode : Source.Title;

    public string AirDateDisplay  => string.IsNullOrWhiteSpace(Source.AirDate) ? "—" : Source.AirDate;
    public string OverviewDisplay => string.IsNullOrWhiteSpace(Source.Overview) ? "No description available." : Source.Overview;
    public string FilePathDisplay => string.IsNullOrEmpty(Source.FilePath) ? "—" : Source.FilePath;

    /// <summary>"—" when there is no file.</summary>
    public string SizeDisplay =>
        !string.IsNullOrEmpty(Source.FilePath) && File.Exists(Source.FilePath)
            ? ByteSize.Format(new FileInfo(Source.FilePath).Length) : "—";
}
