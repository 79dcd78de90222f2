using System.Globalization;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// The ffmpeg command line for each job type, and the run that reports its progress.
/// </summary>
internal static class FfmpegRunner
{
    /// <summary>
    /// The main video, every audio and subtitle stream and any attachments go to the output,
    /// copied unless the job type re-encodes them. MP4 text subtitles (mov_text) cannot go into
    /// MKV as they are, so they become SRT. A Remux job is a plain copy.
    /// </summary>
    public static List<string> Args(TranscodeJob job, ProbeResult src, string outPath)
    {
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats" };
        if (job.Type == TranscodeJobType.Repair) args.AddRange(["-fflags", "+genpts", "-err_detect", "ignore_err"]);
        args.AddRange(["-i", job.SourcePath]);
        if (src.VideoStreamIndex >= 0) args.AddRange(["-map", "0:" + src.VideoStreamIndex]);
        args.AddRange(["-map", "0:a?", "-map", "0:s?", "-map", "0:t?", "-c", "copy"]);
        for (int k = 0; k < src.SubtitleTracks.Count; k++)
            if (src.SubtitleTracks[k].Codec == "mov_text") args.AddRange([$"-c:s:{k}", "srt"]);

        if (job.Type == TranscodeJobType.Transcode)
        {
            var (crf, tune) = ContentProfileHelper.X265For(job.Profile);
            args.AddRange(["-c:v", "libx265", "-preset", "medium", "-crf", crf.ToString(CultureInfo.InvariantCulture)]);
            if (tune != null) args.AddRange(["-tune", tune]);
        }
        else if (job.Type == TranscodeJobType.NormalizeAudio)
        {
            // One-pass EBU R128 loudness normalisation; loudnorm upsamples, so the rate is set back to 48 kHz.
            args.AddRange(["-af", "loudnorm=I=-23:TP=-2:LRA=7", "-ar", "48000"]);
            for (int k = 0; k < src.AudioTracks.Count; k++)
                args.AddRange(src.AudioTracks[k].Channels > 2
                    ? [$"-c:a:{k}", "eac3", $"-b:a:{k}", "640k"]
                    : [$"-c:a:{k}", "aac", $"-b:a:{k}", "192k"]);
        }
        args.Add(outPath);
        return args;
    }

    /// <summary>
    /// True when ffmpeg exits 0 and wrote outPath. A failed or cancelled run leaves no output.
    /// Progress is reported in percent of durationSeconds.
    /// </summary>
    public static async Task<bool> RunAsync(string ffmpeg, List<string> args, double durationSeconds,
        Action<double> progress, Action<string> log, string outPath, CancellationToken ct)
    {
        log($"[ffmpeg] {ffmpeg} {string.Join(" ", args)}");
        try
        {
            var (exit, _, err) = await ToolProcess.RunAsync(ffmpeg, args, ct, line =>
            {
                // -progress writes key=value lines; out_time_us is the position written so far.
                if (durationSeconds > 0 && line.StartsWith("out_time_us=") &&
                    long.TryParse(line[12..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
                    progress(Math.Clamp(us / 1_000_000.0 / durationSeconds * 100, 0, 100));
            });
            if (exit == 0 && File.Exists(outPath)) return true;
            log($"[WARN] [ffmpeg] Exit {exit} writing {Path.GetFileName(outPath)}: {err}");
        }
        catch (OperationCanceledException)
        {
            TryDelete(outPath);
            throw;
        }
        TryDelete(outPath);
        return false;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
