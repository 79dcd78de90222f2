using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Runs one of the outside programs (ffprobe, ffmpeg, mkvmerge) with its arguments passed one by
/// one, so paths with spaces or quotes need no escaping.
/// </summary>
internal static class ToolProcess
{
    /// <summary>
    /// Exit code -1 with the reason in StdErr when the program could not be started. Each stdout
    /// line is passed to onStdoutLine as it arrives; StdErr keeps the last lines for messages.
    /// Cancelling kills the process and throws OperationCanceledException.
    /// </summary>
    public static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(
        string exe, IEnumerable<string> args, CancellationToken ct = default, Action<string>? onStdoutLine = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new Queue<string>();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (stdout) stdout.AppendLine(e.Data);
            onStdoutLine?.Invoke(e.Data);
        };
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (stderr) { stderr.Enqueue(e.Data); if (stderr.Count > 5) stderr.Dequeue(); }
        };

        try { p.Start(); }
        catch (Win32Exception ex) { return (-1, "", $"could not start {exe}: {ex.Message}"); }

        using var _ = p.KillOnCancel(ct);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync(ct);
        // WaitForExitAsync returns after the streams are drained, so both buffers are complete.
        lock (stderr) return (p.ExitCode, stdout.ToString(), string.Join(" | ", stderr));
    }
}
