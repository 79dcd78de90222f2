namespace CylaVan.Services;

/// <summary>
/// Remembers which library roots could not be reached at the last refresh, so the screens can mark the
/// entries under them offline without touching the disk for each one.
/// </summary>
public sealed class LibraryReachabilityCache
{
    private volatile string[] _unreachable = [];

    public IReadOnlyList<string> UnreachableRoots => _unreachable;

    /// <summary>Changes whenever the set of unreachable roots changes; screens compare it to know when to redraw.</summary>
    public string OfflineKey => string.Join("|", _unreachable);

    /// <summary>Checks each root off the UI thread; exists replaces Directory.Exists (tests).</summary>
    public async Task RefreshAsync(IEnumerable<LibraryFolder> roots, Func<string, bool>? exists = null)
    {
        var check = exists ?? Directory.Exists;
        var list = roots.ToList();
        _unreachable = await Task.Run(() => list.Where(r => !check(r.Path))
            .Select(r => r.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    /// <summary>True when the path lies under a root that could not be reached.</summary>
    public bool IsOffline(string? path) => _unreachable.Any(r => LibraryPaths.IsUnderRoot(path, r));

    /// <summary>True unless the path lies under an unreachable root.</summary>
    public bool Exists(string path) => !IsOffline(path);
}
