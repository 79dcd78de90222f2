namespace CylaVan.Models.Transcode;

/// <summary>
/// The track editor's choice for one audio or subtitle stream: keep it or not, its default flag,
/// language and title.
/// </summary>
public class TrackSelection
{
    public int StreamIndex { get; set; }
    /// <summary>True for a subtitle stream, false for audio.</summary>
    public bool IsSubtitle { get; set; }
    public string Codec { get; set; } = "";
    public bool Keep { get; set; } = true;
    public bool IsDefault { get; set; }
    public string Language { get; set; } = "und";
    public string Title { get; set; } = "";
}
