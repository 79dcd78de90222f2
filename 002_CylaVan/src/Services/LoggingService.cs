/*
 * Stamps each message with the local time of day and filters it by the configured logging level. A
 * kept line goes to the UI callback. It is also appended to the log file when file logging is on
 * or the message looks severe. Filtering happens first, so a message dropped at Minimal level
 * reaches neither the UI nor the file.
 */
using System;
using System.IO;
using CylaVan.Models;

namespace CylaVan.Services;

public sealed class LoggingService
{
    private readonly AppSettings _settings;
    private readonly Action<string> _appendToUi;

    public LoggingService(AppSettings settings, Action<string> appendToUi)
    {
        _settings = settings;
        _appendToUi = appendToUi;
    }

    public void Log(string message)
    {
        if (!ShouldLog(message)) return;

        // For example, "Started" logged at 14:05:09 becomes "[14:05:09] Started".
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _appendToUi(line);

        // Severe lines reach the file even with file logging off, but only after passing
        // ShouldLog. At Minimal level they always pass, because IsMinimalMessage matches "ERROR"
        // and "CRITICAL".
        if (!_settings.EnableFileLogging && !IsSevere(message)) return;
        try
        {
            // The directory is created before appending so that a fresh log path works. Any
            // failure here is swallowed, including a path with no directory part, and never
            // reaches the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(_settings.LogFilePath)!);
            RawLogFile.AppendRaw(_settings.LogFilePath, line + Environment.NewLine);
        }
        catch { }
    }

    private static bool IsSevere(string message) =>
        message.Contains("[ERROR]", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("CRITICAL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Minimal filters anything; Full, Extra and any other value keep every message.
    /// </summary>
    private bool ShouldLog(string message) => _settings.LoggingLevel switch
    {
        LoggingLevel.Full    => true,
        LoggingLevel.Extra   => true,
        LoggingLevel.Minimal => IsMinimalMessage(message),
        _                    => true
    };

    private static bool IsMinimalMessage(string msg)
    {
        // Keyword checks ignore case, so "Upload FAILED" or "Cannot open file" pass at Minimal
        // level whatever their tag.
        if (msg.Contains("ERROR",    StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("CRITICAL", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("failed",   StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("could not",StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("cannot",   StringComparison.OrdinalIgnoreCase))
            return true;

        // From here the checks are case-sensitive, so "[watcher] Detected new file" in different
        // casing does not match them.
        if (msg.Contains("[ERROR]")) return true;
        if (msg.Contains("[WARN]"))  return true;

        if (msg.Contains("[AUTO] Renamed:")) return true;
        if (msg.Contains("[AUTO] Failed"))   return true;
        if (msg.Contains("[AUTO] Auto-rename")) return true;

        if (msg.Contains("[Manual] Moving"))    return true;
        if (msg.Contains("[Manual] done"))      return true;
        if (msg.Contains("[Manual] Failed"))    return true;
        if (msg.Contains("[Manual] Album done"))return true;

        if (msg.Contains("[HISTORY]"))           return true;

        if (msg.Contains("[Queue] Job"))              return true;
        if (msg.Contains("[Watcher] Detected new file")) return true;
        if (msg.Contains("[Watcher] Ignored"))           return true;
        if (msg.Contains("[Watcher] Skipped"))           return true;
        if (msg.Contains("[Watcher] File ready"))        return true;
        if (msg.Contains("[Watcher] Deleted"))           return true;
        if (msg.Contains("[Watcher] Cannot start"))      return true;
        if (msg.Contains("[Watcher] Started watching"))  return true;
        if (msg.Contains("[Watcher] Stopped"))           return true;

        if (msg.Contains("[Web] Watcher") || msg.Contains("[Web] Auto-rename")) return true;
        if (msg.Contains("[WEB-AUDIT]")) return true;

        if (msg.Contains("[CLEANUP] Deleted") || msg.Contains("[CLEANUP] Discarding")) return true;

        if (msg.Contains("[Queue] Reassessed")) return true;
        if (msg.Contains("[Hold] Reassess"))    return true;

        if (msg.Contains("Automatic mode:")) return true;

        // Anything unmatched is dropped at Minimal level, for example "[Queue] Started scan".
        return false;
    }
}
