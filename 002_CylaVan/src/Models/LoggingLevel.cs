namespace CylaVan.Models;

/// <summary>
/// How much the log shows; Minimal keeps only errors, warnings and the main events.
/// </summary>
public enum LoggingLevel
{
    Minimal,
    Extra,
    Full
}
