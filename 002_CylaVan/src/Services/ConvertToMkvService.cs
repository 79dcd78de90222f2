using CylaVan.Models.Transcode;
using CylaVan.Services.Transcode;
using CylaVan.Views;

namespace CylaVan.Services;

/// <summary>
/// Converts a video file to MKV without re-encoding: ffmpeg copies every track into a new .mkv
/// beside it (MP4 text subtitles, which mkvmerge drops, become SRT), the result is checked with a probe, and then the original is deleted. When a
/// different file already has the .mkv name, AskConflict decides (by default MkvConflictPrompt).
/// </summary>
public sealed class ConvertToMkvService
{
    /// <summary>Containers whose streams can be copied into MKV as they are.</summary>
    private static readonly HashSet<string> RemuxableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".ts", ".m2ts", ".mts", ".mpg", ".mpeg", ".vob", ".webm", ".flv", ".ogm"
    };

    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public ConvertToMkvService(TranscodeSettings ts, Action<string> log)
    {
        _ts = ts;
        _log = log;
    }

    /// <summary>Given the existing file's name, says whether to replace it, keep both, or skip.</summary>
    public Func<string, MkvConflictChoice> AskConflict { get; set; } = MkvConflictPrompt.Ask;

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
            var choice = AskConflict(Path.GetFileName(target));
            if (choice == MkvConflictChoice.Skip)
            {
                _log($"[ConvertToMkv] Skipped {Path.GetFileName(sourcePath)}: {Path.GetFileName(target)} already exists.");
                return null;
            }
            // Keep both: the converted file takes the first free "name (n).mkv".
            if (choice == MkvConflictChoice.KeepBoth)
                target = Enumerable.Range(2, int.MaxValue - 2)
                    .Select(n => Path.Combine(Path.GetDirectoryName(sourcePath) ?? "", $"{Path.GetFileNameWithoutExtension(sourcePath)} ({n}).mkv"))
                    .First(p => !File.Exists(p));
        }

        var probe = new ProbeService(_ts, _log);
        var src = await probe.ProbeAsync(sourcePath, ct);
        if (src == null) return null;
        var temp = new TranscodeFileManager(_ts, probe, _log).GetTempOutputPath(sourcePath);
        var job = new TranscodeJob { SourcePath = sourcePath, Type = TranscodeJobType.Remux };
        if (!await FfmpegRunner.RunAsync(_ts.FfmpegPath, FfmpegRunner.Args(job, src, temp), src.DurationSeconds, _ => { }, _log, temp, ct))
            return null;

        var output = await probe.ProbeAsync(temp, ct);
        if (output == null || (src.DurationSeconds > 0 && output.DurationSeconds < src.DurationSeconds * 0.9))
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
