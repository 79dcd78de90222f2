namespace CylaVan.Models.Transcode;

/// <summary>
/// What ffprobe tells about a media file: its container, first video stream, and its audio and
/// subtitle streams in stream order.
/// </summary>
public class ProbeResult
{
    public string FilePath { get; set; } = "";
    /// <summary>ffprobe's format name, e.g. "matroska,webm" or "mov,mp4,m4a,3gp,3g2,mj2".</summary>
    public string FormatName { get; set; } = "";
    public double DurationSeconds { get; set; }
    public long FileSizeBytes { get; set; }
    /// <summary>Stream index of the first video stream (cover pictures left out), -1 when none.</summary>
    public int VideoStreamIndex { get; set; } = -1;
    public string VideoCodec { get; set; } = "";
    public int VideoWidthPx { get; set; }
    public int VideoHeightPx { get; set; }
    /// <summary>True for a PQ (smpte2084) or HLG (arib-std-b67) transfer.</summary>
    public bool IsHdr { get; set; }
    /// <summary>True when the video carries stereo 3D side data or a stereo_mode tag.</summary>
    public bool Is3D { get; set; }
    public List<AudioTrack> AudioTracks { get; set; } = [];
    public List<SubtitleTrack> SubtitleTracks { get; set; } = [];
}
