using System.Diagnostics;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Kill errors are swallowed because the process may exit between the HasExited check and Kill.
/// </summary>
internal static class ProcessCancellation
{
    /// <summary> Ties a Process's lifetime to a CancellationToken: cancelling kills the process and its whole process tree if it is still running. Register in a using. </summary>
    public static CancellationTokenRegistration KillOnCancel(this Process proc, CancellationToken ct)
        => ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });
}
