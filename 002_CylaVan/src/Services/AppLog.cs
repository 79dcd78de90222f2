using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// The log for code that has no log action handed to it. MainWindow points Sink at the logging service;
/// before that, lines go to the log file.
/// </summary>
public static class AppLog
{
    public static Action<string>? Sink { get; set; }

    public static void Error(string message, Exception ex)
    {
        var line = $"[ERROR] {message}: {ex.Message}";
        if (Sink != null) { Sink(line); return; }
        try
        {
            var path = Path.Combine(AppSettings.AppDataFolder, "logs", "cylavan.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            RawLogFile.AppendRaw(path, $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
