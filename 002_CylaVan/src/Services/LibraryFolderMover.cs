namespace CylaVan.Services;

/// <summary>
/// Moves files inside the libraries. A rename that only changes letter case goes through a
/// temporary name, as Windows sees the old and new names as the same file.
/// </summary>
public static class LibraryFolderMover
{
    /// <summary>True when the two paths differ only in letter case.</summary>
    public static bool IsCaseOnlyRename(string from, string to) =>
        !string.Equals(from, to, StringComparison.Ordinal) &&
        string.Equals(from, to, StringComparison.OrdinalIgnoreCase);

    /// <summary>Moves a file, creating the target's folder when it is missing. Never overwrites.</summary>
    public static void MoveFile(string from, string to)
    {
        var dir = Path.GetDirectoryName(to);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (IsCaseOnlyRename(from, to))
        {
            var temp = from + ".case" + Guid.NewGuid().ToString("N")[..8];
            File.Move(from, temp);
            File.Move(temp, to);
            return;
        }
        File.Move(from, to);
    }
}
