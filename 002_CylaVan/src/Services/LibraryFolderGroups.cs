using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Rolls stored rows up to the folders directly under each library root (an artist's or author's
/// folder), per configured library of one kind.
/// </summary>
internal static class LibraryFolderGroups
{
    /// <summary>
    /// Groups each row under the folder one level below its library's root; with exactDepth, under the
    /// folder that many levels below, and only rows lying exactly that deep count. Rows outside every
    /// library of the type are left out.
    /// </summary>
    public static List<FolderGroup> Group(IEnumerable<LibrarySetting> libraries, string type,
        IEnumerable<(string FolderPath, long Bytes, int Tracks)> items, int? exactDepth = null)
    {
        var libs = libraries.Where(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase)
                                        && !string.IsNullOrWhiteSpace(l.Path)).ToList();
        var depth = exactDepth ?? 1;
        var groups = new Dictionary<string, (string Folder, string Library, int Items, long Bytes, int Tracks)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folderPath, bytes, tracks) in items)
        {
            var lib = OwningLibrary(libs, folderPath, type);
            if (lib == null) continue;
            var root = LibraryPaths.Normalize(lib.Path);
            var rest = LibraryPaths.Normalize(folderPath).Substring(root.Length).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (rest.Length < depth || (exactDepth.HasValue && rest.Length != depth)) continue;
            var folder = Path.Combine([lib.Path.Trim(), .. rest.Take(depth)]);
            var g = groups.TryGetValue(folder, out var seen) ? seen : (Folder: folder, Library: lib.Name, Items: 0, Bytes: 0L, Tracks: 0);
            groups[folder] = (g.Folder, g.Library, g.Items + 1, g.Bytes + bytes, g.Tracks + tracks);
        }
        return groups.Values.Select(g => new FolderGroup(g.Folder, g.Library, g.Items, g.Bytes, g.Tracks)).ToList();
    }

    /// <summary>The library of the type whose root holds the folder (the deepest root when roots nest), or null.</summary>
    public static LibrarySetting? OwningLibrary(IEnumerable<LibrarySetting> libraries, string folder, string type) =>
        libraries.Where(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase)
                             && LibraryPaths.IsUnderRoot(folder, l.Path))
                 .OrderByDescending(l => LibraryPaths.Normalize(l.Path).Length)
                 .FirstOrDefault();
}
