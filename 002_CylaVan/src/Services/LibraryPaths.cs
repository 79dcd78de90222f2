namespace CylaVan.Services;

/// <summary>
/// Path tests for library roots, ignoring case, the kind of separator and trailing separators.
/// </summary>
public static class LibraryPaths
{
    public static string Normalize(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');

    /// <summary>True when the path is the root or lies below it; a null or empty path or root never is.</summary>
    public static bool IsUnderRoot(string? path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        var p = Normalize(path);
        var r = Normalize(root);
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
