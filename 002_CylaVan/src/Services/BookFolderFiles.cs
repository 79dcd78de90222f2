using System.Runtime.CompilerServices;
using System.Windows;
using CylaVan.Models;
using CylaVan.Views;

namespace CylaVan.Services;

/// <summary>
/// The folder work the book and audiobook operations share: the media files of a folder, the library
/// root a folder sits in, moving a folder to its new place, and the cover file. The dialogs live in
/// their own methods, so the rest runs where WPF does not.
/// </summary>
internal static class BookFolderFiles
{
    /// <summary>The files directly in the folder with one of the extensions, by name; none when the folder can't be read.</summary>
    public static List<FileInfo> FilesIn(string folder, string[] extensions)
    {
        try
        {
            return new DirectoryInfo(folder).EnumerateFiles()
                .Where(f => extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>"EPUB, PDF": the distinct extensions of the files in capitals.</summary>
    public static string Formats(IEnumerable<FileInfo> files) =>
        string.Join(", ", files.Select(f => f.Extension.TrimStart('.').ToUpperInvariant()).Distinct());

    /// <summary>The root of the library of that type holding the folder, or null.</summary>
    public static string? RootOf(AppSettings settings, string type, string? folder) =>
        LibraryFolders.For(settings.Libraries, type).Select(l => l.Path).FirstOrDefault(r => LibraryPaths.IsUnderRoot(folder, r));

    /// <summary>
    /// The author folder (the first level below the root) of a book folder further down, or null when the
    /// folder is not at least two levels below the root.
    /// </summary>
    public static string? AuthorFolderOf(string root, string? folder)
    {
        if (!LibraryPaths.IsUnderRoot(folder, root)) return null;
        var relative = LibraryPaths.Normalize(folder!)[LibraryPaths.Normalize(root).Length..].TrimStart('\\');
        var cut = relative.IndexOf('\\');
        return cut <= 0 ? null : Path.Combine(root, relative[..cut]);
    }

    /// <summary>
    /// The path a rendered template ("Author/Title (1949)") gives under the root, each level made a valid
    /// folder name; null when nothing is left.
    /// </summary>
    public static string? FolderFor(string root, string relative)
    {
        var levels = relative.Split('/').Select(PathHelper.SanitizeFileName).Where(s => s.Length > 0).ToArray();
        return levels.Length == 0 ? null : Path.Combine([root, .. levels]);
    }

    /// <summary>
    /// Moves a folder, creating the new parent. A change of case only goes through a temporary name, which
    /// a case-insensitive disk needs. The old parents left empty are removed up to the root.
    /// </summary>
    public static void MoveFolder(string from, string to, string root)
    {
        if (string.Equals(from, to, StringComparison.Ordinal)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            var temp = from + ".moving";
            Directory.Move(from, temp);
            Directory.Move(temp, to);
        }
        else
        {
            Directory.Move(from, to);
        }
        RemoveEmptyParents(Path.GetDirectoryName(from), root);
    }

    private static void RemoveEmptyParents(string? dir, string root)
    {
        while (dir != null && LibraryPaths.IsUnderRoot(dir, root)
               && !LibraryPaths.Normalize(dir).Equals(LibraryPaths.Normalize(root), StringComparison.OrdinalIgnoreCase)
               && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir);
        }
    }

    /// <summary>Writes the image as cover.jpg in the folder, replacing any; bytes that are no image are refused.</summary>
    public static bool WriteCover(string folder, byte[] bytes, Action<string> log)
    {
        if (!ImageResizeHelper.IsValidImage(bytes))
        {
            log($"[Library] Not an image — cover not written to {folder}");
            return false;
        }
        try
        {
            ImageResizeHelper.WriteAllBytesAtomic(Path.Combine(folder, "cover.jpg"), bytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"[Library] Could not write cover.jpg in {folder}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Downloads the first candidate that gives an image to cover.jpg in the folder. Candidates come from
    /// each source in turn; a source that fails is logged and skipped.
    /// </summary>
    public static async Task<bool> DownloadCoverAsync(IEnumerable<Func<Task<List<ArtCandidate>>>> sources, string folder, Action<string> log)
    {
        var dest = Path.Combine(folder, "cover.jpg");
        foreach (var source in sources)
        {
            List<ArtCandidate> candidates;
            try { candidates = await source(); }
            catch (Exception ex)
            {
                log($"[Library] Cover art source failed: {ex.Message}");
                continue;
            }
            foreach (var c in candidates)
                if (await ArtCacheService.DownloadToFileAsync(c.Url, dest, null, log) != null)
                    return true;
        }
        return false;
    }

    /// <summary>An image file the user picks, read whole; null when cancelled or unreadable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static byte[]? PickImageBytes(Action<string> log)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a cover image",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|All files|*.*"
        };
        if (dialog.ShowDialog() != true) return null;
        try { return File.ReadAllBytes(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"[Library] Could not read {dialog.FileName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Tells the user why nothing was done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Warn(Window owner, string message, string title) =>
        ThemedMessageDialog.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
}
