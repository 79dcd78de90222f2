using System.Collections.ObjectModel;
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
            ok = await FfmpegRunner.RunAsync(ts.FfmpegPath, FfmpegRunner.Args(job, src, temp), src.DurationSeconds,
                p => job.Progress = p, _log, temp, ct);
        }
        if (!ok) return job.Type == TranscodeJobType.Remux ? "mkvmerge failed. Check the log." : "ffmpeg failed. Check the log.";

        return await files.FinalizeAsync(job, job.SourcePath, temp, new SyncProgress<string>(m => job.Message = m))
            ? null : "The new file did not pass the check; the original was kept. Check the log.";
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
