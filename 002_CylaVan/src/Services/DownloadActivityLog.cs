using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// The log of download searches and sends: each line goes to the program's log and, when file logging
/// is on, also to downloads.log beside the program's log file, so what was searched and sent can be
/// read back on its own.
/// </summary>
public sealed class DownloadActivityLog
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;

    public DownloadActivityLog(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public string FilePath => Path.Combine(Path.GetDirectoryName(_settings.LogFilePath) ?? AppSettings.AppDataFolder, "downloads.log");

    public void Write(string line)
    {
        _log(line);
        if (!_settings.EnableFileLogging) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            RawLogFile.AppendRaw(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The log as the plain log action the other services take.</summary>
    public Action<string> AsAction() => Write;
}
