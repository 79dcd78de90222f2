using System.Collections.ObjectModel;
using System.Globalization;
using CylaVan.Models;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// The encode queue: jobs run one at a time in the order they were added. ffmpeg does Transcode,
/// NormalizeAudio and Repair jobs and mkvmerge does Remux jobs; each writes a temp file that
/// TranscodeFileManager then puts in the source's place. The tool paths are read from the settings
/// when each job starts.
/// </summary>
public sealed class TranscodeQueueManager : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _shutdown = new();
    private Task? _worker;
    private TranscodeJob? _running;
    private CancellationTokenSource? _runningCts;

    /// <summary>Every job of this session, oldest first. Lock SyncRoot to read it off the worker.</summary>
    public ObservableCollection<TranscodeJob> Jobs { get; } = new();
    public object SyncRoot { get; } = new();

    /// <summary>Raised on the worker thread when a job is done, failed or cancelled.</summary>
    public event Action<TranscodeJob>? JobFinished;

    public TranscodeQueueManager(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Adds a job the user asked for and starts the worker if it is idle.</summary>
    public void EnqueueManual(TranscodeJob job)
    {
        lock (SyncRoot)
        {
            job.Status = TranscodeJobStatus.Queued;
            job.Progress = 0;
            job.Message = "Queued";
            Jobs.Add(job);
            _worker ??= Task.Run(WorkAsync);
        }
    }

    /// <summary>A queued job is marked cancelled; the running one has its program stopped.</summary>
    public void Cancel(TranscodeJob job)
    {
        lock (SyncRoot)
        {
            if (job == _running) { _runningCts?.Cancel(); return; }
            if (job.Status != TranscodeJobStatus.Queued) return;
            job.Status = TranscodeJobStatus.Cancelled;
            job.Message = "Cancelled";
        }
        JobFinished?.Invoke(job);
    }

    /// <summary>Removes the jobs that are done, failed or cancelled from the list.</summary>
    public void ClearFinished()
    {
        lock (SyncRoot)
        {
            foreach (var j in Jobs.Where(j => j.Status is not (TranscodeJobStatus.Queued or TranscodeJobStatus.Running)).ToList())
                Jobs.Remove(j);
        }
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            TranscodeJob? job;
            lock (SyncRoot)
            {
                job = Jobs.FirstOrDefault(j => j.Status == TranscodeJobStatus.Queued);
                // Cleared under the lock, so an EnqueueManual after this starts a new worker.
                if (job == null || _shutdown.IsCancellationRequested) { _worker = null; return; }
                _running = job;
                _runningCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                job.Status = TranscodeJobStatus.Running;
            }

            try
            {
                string? failure = await RunJobAsync(job, _runningCts.Token);
                job.Status = failure == null ? TranscodeJobStatus.Done : TranscodeJobStatus.Failed;
                job.Message = failure ?? "Done";
                if (failure == null) job.Progress = 100;
            }
            catch (OperationCanceledException)
            {
                job.Status = TranscodeJobStatus.Cancelled;
                job.Message = "Cancelled";
            }
            catch (Exception ex)
            {
                job.Status = TranscodeJobStatus.Failed;
                job.Message = ex.Message;
            }
            _log($"[EncodeQueue] {job.Type} {job.FileName}: {job.Message}");
            lock (SyncRoot) { _running = null; _runningCts.Dispose(); _runningCts = null; }
            JobFinished?.Invoke(job);
        }
    }

    /// <summary>Null on success, else why the job failed.</summary>
    private async Task<string?> RunJobAsync(TranscodeJob job, CancellationToken ct)
    {
        var ts = _settings.TranscodeSettings;
        var probe = new ProbeService(ts, _log);
        var files = new TranscodeFileManager(ts, probe, _log);
        job.Message = "Reading the file…";
        var src = await probe.ProbeAsync(job.SourcePath, ct);
        if (src == null) return "The file is missing or cannot be read.";

        var temp = files.GetTempOutputPath(job.SourcePath);
        job.Message = job.Type switch
        {
            TranscodeJobType.Transcode => "Encoding to x265…",
            TranscodeJobType.NormalizeAudio => "Normalizing the audio…",
            TranscodeJobType.Remux => "Writing the chosen tracks…",
            _ => "Rewriting the file…",
        };
        bool ok;
        if (job.Type == TranscodeJobType.Remux)
        {
            ok = await new MkvmergeService(ts, _log).RemuxAsync(job.SourcePath, job.Tracks, temp,
                new SyncProgress<double>(p => job.Progress = p), ct);
        }
        else
        {
            ok = await RunFfmpegAsync(ts.FfmpegPath, FfmpegArgs(job, src, temp), src.DurationSeconds, job, temp, ct);
        }
        if (!ok) return job.Type == TranscodeJobType.Remux ? "mkvmerge failed. Check the log." : "ffmpeg failed. Check the log.";

        return await files.FinalizeAsync(job, job.SourcePath, temp, new SyncProgress<string>(m => job.Message = m))
            ? null : "The new file did not pass the check; the original was kept. Check the log.";
    }

    /// <summary>
    /// The main video, every audio and subtitle stream and any attachments go to the output. MP4
    /// text subtitles (mov_text) cannot go into MKV as they are, so they become SRT.
    /// </summary>
    internal static List<string> FfmpegArgs(TranscodeJob job, ProbeResult src, string outPath)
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

    private async Task<bool> RunFfmpegAsync(string ffmpeg, List<string> args, double durationSeconds,
        TranscodeJob job, string outPath, CancellationToken ct)
    {
        _log($"[EncodeQueue] {ffmpeg} {string.Join(" ", args)}");
        try
        {
            var (exit, _, err) = await ToolProcess.RunAsync(ffmpeg, args, ct, line =>
            {
                // -progress writes key=value lines; out_time_us is the position written so far.
                if (durationSeconds > 0 && line.StartsWith("out_time_us=") &&
                    long.TryParse(line[12..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
                    job.Progress = Math.Clamp(us / 1_000_000.0 / durationSeconds * 100, 0, 100);
            });
            if (exit == 0 && File.Exists(outPath)) return true;
            _log($"[WARN] [EncodeQueue] ffmpeg exit {exit} on {job.FileName}: {err}");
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

    /// <summary>Cancels the running job and stops the worker; queued jobs are not started.</summary>
    public void Dispose()
    {
        _shutdown.Cancel();
    }

    /// <summary>Reports on the calling thread (Progress&lt;T&gt; would post to the thread pool and reorder updates).</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
