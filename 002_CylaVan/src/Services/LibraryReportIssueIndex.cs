using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// The quality severity of each assessed file this session, by path (case-insensitive), which the
/// library views show as a glow. Changed is raised, on the caller's thread, after each update.
/// </summary>
public static class LibraryReportIssueIndex
{
    private static readonly Dictionary<string, QualityIssueSeverity> _byPath = new(StringComparer.OrdinalIgnoreCase);

    public static event Action? Changed;

    /// <summary>
    /// Repairable when any issue can be repaired (the repair is offered first), else ManualOnly
    /// when any issue needs the user, else None.
    /// </summary>
    public static QualityIssueSeverity ComputeSeverity(IEnumerable<LibraryReportIssue> issues)
    {
        var list = issues.ToList();
        if (list.Any(i => i.Severity == QualityIssueSeverity.Repairable)) return QualityIssueSeverity.Repairable;
        if (list.Any(i => i.Severity == QualityIssueSeverity.ManualOnly)) return QualityIssueSeverity.ManualOnly;
        return QualityIssueSeverity.None;
    }

    public static void SetSingle(string path, QualityIssueSeverity severity)
    {
        lock (_byPath) _byPath[path] = severity;
        Changed?.Invoke();
    }

    /// <summary>
    /// The worst severity among the assessed files under a folder (the TV cards' glow); None when
    /// none was assessed.
    /// </summary>
    public static QualityIssueSeverity WorstUnder(string folder)
    {
        List<QualityIssueSeverity> found;
        lock (_byPath) found = _byPath.Where(kv => LibraryPaths.IsUnderRoot(kv.Key, folder)).Select(kv => kv.Value).ToList();
        if (found.Contains(QualityIssueSeverity.Repairable)) return QualityIssueSeverity.Repairable;
        return found.Contains(QualityIssueSeverity.ManualOnly) ? QualityIssueSeverity.ManualOnly : QualityIssueSeverity.None;
    }

    /// <summary>None for a file that was never assessed.</summary>
    public static QualityIssueSeverity Get(string path)
    {
        lock (_byPath) return _byPath.TryGetValue(path, out var s) ? s : QualityIssueSeverity.None;
    }
}
