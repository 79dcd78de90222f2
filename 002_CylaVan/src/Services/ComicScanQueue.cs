using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Parses every comic archive in a folder, one at a time on a background thread, and reports each
/// result and the progress through events (raised on that thread). Cancel stops it after the file in
/// hand.
/// </summary>
public sealed class ComicScanQueue
{
    private static readonly string[] Extensions = [".cbz", ".cbr", ".cb7", ".cbt"];

    private readonly MediaParser _parser;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;

    /// <summary>One scanned file: its parse, or the reason there is none.</summary>
    public sealed class ScanResult
    {
        public string FilePath { get; init; } = "";
        public ParsedComicMedia? Parsed { get; init; }
        public string? Error { get; init; }
    }

    public event Action<ScanResult>? FileScanned;
    public event Action<int, int>? ProgressChanged;
    public event Action? ScanCompleted;

    public bool IsRunning { get; private set; }

    public ComicScanQueue(MediaParser parser, Action<string> log)
    {
        _parser = parser;
        _log = log;
    }

    /// <summary>Scans the folder (and its subfolders when asked); the task ends when the scan does.</summary>
    public Task StartScan(string folder, bool includeSubfolders)
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsRunning = true;
        return Task.Run(async () =>
        {
            try
            {
                var files = Directory.EnumerateFiles(folder, "*",
                        includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                _log($"[ComicScan] {files.Count} comic file(s) in \"{folder}\"");
                ProgressChanged?.Invoke(0, files.Count);

                for (int i = 0; i < files.Count && !ct.IsCancellationRequested; i++)
                {
                    FileScanned?.Invoke(await ScanOneAsync(files[i]));
                    ProgressChanged?.Invoke(i + 1, files.Count);
                }
                if (ct.IsCancellationRequested) _log("[ComicScan] Scan cancelled");
            }
            catch (Exception ex)
            {
                _log($"[ComicScan] Scan of \"{folder}\" failed: {ex.Message}");
            }
            finally
            {
                IsRunning = false;
                ScanCompleted?.Invoke();
            }
        });
    }

    public void Cancel() => _cts?.Cancel();

    private async Task<ScanResult> ScanOneAsync(string file)
    {
        try
        {
            var parsed = await _parser.ParseAndEnrichAsync(file);
            return parsed is ParsedComicMedia comic
                ? new ScanResult { FilePath = file, Parsed = comic }
                : new ScanResult { FilePath = file, Error = "Not recognised as a comic" };
        }
        catch (Exception ex)
        {
            _log($"[ComicScan] {Path.GetFileName(file)}: {ex.Message}");
            return new ScanResult { FilePath = file, Error = ex.Message };
        }
    }
}
