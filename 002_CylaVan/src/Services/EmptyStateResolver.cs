namespace CylaVan.Services;

/// <summary>What an empty library list says: a title, a hint, and whether to offer "Clear search".</summary>
public record EmptyState(string Title, string Hint, bool OffersClearSearch);

/// <summary>
/// Works out why a library list is empty (still loading, a search that matches nothing, no
/// library folder, the folder's drive not reachable, or simply nothing there yet) and the words
/// for it, the same way for every library.
/// </summary>
public static class EmptyStateResolver
{
    /// <param name="medium">Plural name of the items, e.g. "books" or "TV series".</param>
    /// <param name="singularNoun">Name of the library kind, e.g. "book" or "TV".</param>
    /// <param name="libraryFolders">The library's configured root folders.</param>
    /// <param name="isLoading">True while the list is still being loaded.</param>
    /// <param name="searchText">The search box's text, if the list has one.</param>
    /// <param name="folderExists">Tells whether a folder can be reached; Directory.Exists when not given.</param>
    public static EmptyState Resolve(string medium, string singularNoun, IEnumerable<LibraryFolder> libraryFolders,
        bool isLoading, string? searchText = null, Func<string, bool>? folderExists = null)
    {
        if (isLoading)
            return new EmptyState($"Loading {medium}…", "", false);
        if (!string.IsNullOrWhiteSpace(searchText))
            return new EmptyState($"No {medium} match \"{searchText.Trim()}\"",
                "Check the spelling, or clear the search to see everything.", true);

        var folders = libraryFolders.Select(f => f.Path).ToList();
        if (folders.Count == 0)
            return new EmptyState($"No {singularNoun} library folder yet",
                $"Add a {singularNoun} library folder in Settings → Libraries.", false);
        folderExists ??= Directory.Exists;
        if (!folders.Any(folderExists))
            return new EmptyState($"The {singularNoun} library folder can't be reached",
                "Connect the drive that holds it, or check the path in Settings → Libraries: "
                + string.Join(", ", folders), false);
        return new EmptyState($"No {medium} yet",
            $"Add files to the {singularNoun} library folder and scan it to see them here.", false);
    }
}
