using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>A library's name and root folder.</summary>
public record LibraryFolder(string Name, string Path);

/// <summary>
/// The root folders of the configured libraries of one kind.
/// </summary>
public static class LibraryFolders
{
    public static IReadOnlyList<LibraryFolder> For(IEnumerable<LibrarySetting> libraries, string type) =>
        libraries.Where(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(l.Path))
                 .Select(l => new LibraryFolder(l.Name, l.Path))
                 .ToList();
}
