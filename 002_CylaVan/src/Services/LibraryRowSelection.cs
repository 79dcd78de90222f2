namespace CylaVan.Services;

/// <summary>
/// Picks the rows that lie under a folder, one per stored folder path: where several rows share a path,
/// the one with metadata wins, then the lowest id.
/// </summary>
internal static class LibraryRowSelection
{
    public static IEnumerable<T> UnderFolder<T>(IEnumerable<T> rows, string folder, Func<T, string?> path,
        Func<T, bool> hasMetadata, Func<T, int> id) =>
        rows.Where(r => LibraryPaths.IsUnderRoot(path(r), folder))
            .GroupBy(r => LibraryPaths.Normalize(path(r)!), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(hasMetadata).ThenBy(id).First());
}
