using CylaVan.Models.Transcode;
using CylaVan.Services.Transcode;

namespace CylaVan.Services;

/// <summary>
/// Converts a video file to MKV without re-encoding: mkvmerge copies every track into a new .mkv
/// beside it, the result is checked with a probe, and then the original is deleted.
/// </summary>
public sealed class ConvertToMkvService
{
    /// <summary>Containers mkvmerge reads; .mkv itself and ASF/WMV are not among them.</summary>
    private static readonly HashSet<string> RemuxableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".ts", ".m2ts", ".mts", ".mpg", ".mpeg", ".vob", ".webm", ".flv", ".ogm"
    };

    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public ConvertToMkvService(TranscodeSettings ts, Action<string> log)
    {
        _ts = ts;
        _log = log;
    }

    /// <summary>By extension only, as menus call it while they are built.</summary>
    public static bool IsRemuxable(string path) => RemuxableExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Returns the new .mkv path, or null when the file is not remuxable, the user chose not to
    /// convert, or the conversion failed (the original then stays).
    /// </summary>
    public async Task<string?> ConvertAsync(string sourcePath, CancellationToken ct = default)
    {
        if (!IsRemuxable(sourcePath) || !File.Exists(sourcePath)) return null;
        var target = Path.ChangeExtension(sourcePath, ".mkv");
        if (File.Exists(target))
        {
            _log($"[WARN] [ConvertToMkv] Skipped {Path.GetFileName(sourcePath)}: {Path.GetFileName(target)} already exists.");
            return null;
        }

        var probe = new ProbeService(_ts, _log);
        var temp = new TranscodeFileManager(_ts, probe, _log).GetTempOutputPath(sourcePath);
        if (!await new MkvmergeService(_ts, _log).RemuxAsync(sourcePath, [], temp, null, ct)) return null;

        var src = await probe.ProbeAsync(sourcePath, ct);
        var output = await probe.ProbeAsync(temp, ct);
        if (output == null || (src?.DurationSeconds > 0 && output.DurationSeconds < src.DurationSeconds * 0.9))
        {
            _log($"[WARN] [ConvertToMkv] The converted file failed its check; kept {Path.GetFileName(sourcePath)}.");
            File.Delete(temp);
            return null;
        }

        File.Move(temp, target, overwrite: true);
        File.Delete(sourcePath);
        _log($"[ConvertToMkv] {Path.GetFileName(sourcePath)} → {Path.GetFileName(target)}");
        return target;
    }
}
