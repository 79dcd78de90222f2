namespace CylaVan.Models.Transcode;

/// <summary>
/// A subtitle stream as ffprobe reports it. StreamIndex is the stream's index in the file.
/// </summary>
public class SubtitleTrack
{
    public int StreamIndex { get; set; }
    public string Codec { get; set; } = "";
    /// <summary>ISO 639-2 code from the stream's language tag, "und" when it has none.</summary>
    public string Language { get; set; } = "und";
    public string Title { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsForced { get; set; }
}
