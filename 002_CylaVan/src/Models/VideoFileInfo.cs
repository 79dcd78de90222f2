namespace CylaVan.Models;

/// <summary>
/// What ffprobe tells about a video file: its size class, codec, audio languages and whether it is HDR
/// or 3D.
/// </summary>
public class VideoFileInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string VideoCodec { get; set; } = "";
    public bool HasHdr { get; set; }
    public bool Is3D { get; set; }
    /// <summary>ISO 639 codes of the audio tracks, in stream order.</summary>
    public List<string> AudioLanguages { get; set; } = [];

    /// <summary>The size class by height, with some room for cropped frames.</summary>
    public ResolutionCategory Resolution => Height switch
    {
        >= 1500 => ResolutionCategory.UHD_4K,
        >= 900 => ResolutionCategory.FHD_1080p,
        >= 650 => ResolutionCategory.HD_720p,
        _ => ResolutionCategory.SD
    };

    public string ResolutionLabel => Resolution switch
    {
        ResolutionCategory.UHD_4K => "2160p",
        ResolutionCategory.FHD_1080p => "1080p",
        ResolutionCategory.HD_720p => "720p",
        _ => "SD"
    };
}

public enum ResolutionCategory
{
    SD,
    HD_720p,
    FHD_1080p,
    UHD_4K
}
