using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Where a job writes its output, and how the output takes the source's place: checked with a
/// probe first, then swapped in with the source kept aside until the move has worked.
/// </summary>
public sealed class TranscodeFileManager
{
    private readonly TranscodeSettings _ts;
    private readonly ProbeService _probe;
    private readonly Action<string> _log;

    public TranscodeFileManager(TranscodeSettings ts, ProbeService probe, Action<string> log)
    {
        _ts = ts;
        _probe = probe;
        _log = log;
    }

    /// <summary>
    /// An .mkv beside the source (same drive, so the final move is a rename), e.g. "Show.S01E01.mp4"
    /// gives "Show.S01E01.cylavan-tmp.mkv".
    /// </summary>
    public string GetTempOutputPath(string sourcePath)
        => Path.Combine(Path.GetDirectoryName(sourcePath) ?? "",
                        Path.GetFileNameWithoutExtension(sourcePath) + ".cylavan-tmp.mkv");

    /// <summary>
    /// Replaces sourcePath with outputPath, saved under the source's name with .mkv. The output
    /// must probe as readable, keep the video if the source had one and run at least 90% of the
    /// source's length; otherwise it is deleted and the source stays. A different file already
    /// holding the .mkv name is never overwritten. Sets job.OutputPath on success.
    /// </summary>
    public async Task<bool> FinalizeAsync(TranscodeJob job, string sourcePath, string outputPath, IProgress<string> progress)
    {
        progress.Report("Checking the new file…");
        var src = await _probe.ProbeAsync(sourcePath);
        var output = await _probe.ProbeAsync(outputPath);
        string? problem =
            output == null ? "the new file cannot be read" :
            src?.VideoStreamIndex >= 0 && output.VideoStreamIndex < 0 ? "the new file has no video" :
            src?.DurationSeconds > 0 && output.DurationSeconds < src.DurationSeconds * 0.9 ? "the new file is shorter than the original" :
            null;

        var finalPath = Path.ChangeExtension(sourcePath, ".mkv");
        if (problem == null && !PathsEqual(finalPath, sourcePath) && File.Exists(finalPath))
            problem = $"a different file named {Path.GetFileName(finalPath)} is already there";
        if (problem != null)
        {
            _log($"[WARN] [{job.Type}] Kept the original {Path.GetFileName(sourcePath)}: {problem}.");
            TryDelete(outputPath);
            return false;
        }

        progress.Report("Replacing the original…");
        var backup = sourcePath + ".cylavan-bak";
        try
        {
            File.Move(sourcePath, backup, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[WARN] [{job.Type}] Could not move the original aside: {ex.Message}");
            TryDelete(outputPath);
            return false;
        }
        try
        {
            File.Move(outputPath, finalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[WARN] [{job.Type}] Could not move the new file in place, restoring the original: {ex.Message}");
            File.Move(backup, sourcePath);
            TryDelete(outputPath);
            return false;
        }
        TryDelete(backup);
        job.OutputPath = finalPath;
        _log($"[{job.Type}] Replaced {Path.GetFileName(sourcePath)} with {Path.GetFileName(finalPath)}.");
        return true;
    }

    private static bool PathsEqual(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
