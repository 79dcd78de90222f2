namespace CylaVan.Models.Transcode;

/// <summary>
/// Where a job is in the encode queue.
/// </summary>
public enum TranscodeJobStatus
{
    Queued,
    Running,
    Done,
    Failed,
    Cancelled
}
