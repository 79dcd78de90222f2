namespace CylaVan.Services;

/// <summary>
/// Tells which unreachable roots are new since the last update, so each outage is reported once. A root
/// that comes back is forgotten, and going away again is a new outage.
/// </summary>
public sealed class LibraryOutageTracker
{
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Update(IEnumerable<string> unreachable)
    {
        var now = unreachable.ToList();
        var fresh = now.Where(r => !_known.Contains(r)).ToList();
        _known.Clear();
        _known.UnionWith(now);
        return fresh;
    }
}
