using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Transcode;

namespace CylaVan.Services;

/// <summary>
/// What the renamer's routing rules need to know about a video file: ProbeService's ffprobe reading
/// turned into a VideoFileInfo (size class, codec, audio languages, HDR, 3D).
/// </summary>
public class FfprobeService
{
    private readonly ProbeService _probe;

    public FfprobeService(TranscodeSettings settings, Action<string> log) => _probe = new ProbeService(settings, log);

    /// <summary>The file's video facts, or null when ffprobe cannot read it or it has no video.</summary>
    public async Task<VideoFileInfo?> ProbeAsync(string filePath)
    {
        var probe = await _probe.ProbeAsync(filePath);
        if (probe == null || probe.VideoStreamIndex < 0) return null;
        return new VideoFileInfo
        {
            Width = probe.VideoWidthPx,
            Height = probe.VideoHeightPx,
            VideoCodec = probe.VideoCodec,
            HasHdr = probe.IsHdr,
            Is3D = probe.Is3D,
            AudioLanguages = probe.AudioTracks.Select(a => a.Language).ToList(),
        };
    }
}
