namespace CylaVan.ViewModels.Music;

/// <summary>One track as the track list shows it, read from the Tracks table.</summary>
public class MusicTrackInfo
{
    /// <summary>"3", or "2-03" on a multi-disc album.</summary>
    public string  TrackLabel { get; set; } = "";
    public string  Title      { get; set; } = "";
    /// <summary>"m:ss", or "" when unknown.</summary>
    public string  Duration   { get; set; } = "";
    public string  Artist     { get; set; } = "";
    public string? FilePath   { get; set; }
}
