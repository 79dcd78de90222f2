using CylaVan.Models;
using CylaVan.Models.Transcode;

namespace CylaVan.Services;

/// <summary>
/// What the renamer's routing rules need to know about a video file, read with ffprobe.
/// </summary>
public class FfprobeService
{
    private readonly TranscodeSettings _settings;
    private readonly Action<string> _log;

    public FfprobeService(TranscodeSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>The file's video facts, or null when ffprobe cannot read it.</summary>
    public Task<VideoFileInfo?> ProbeAsync(string filePath) => throw new NotImplementedException();
}
