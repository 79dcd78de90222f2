namespace CylaVan.Services;

/// <summary>
/// Finds the cover image beside a book, audiobook or author folder.
/// </summary>
public static class CoverFiles
{
    private static readonly string[] Names = ["cover.jpg", "cover.png", "folder.jpg", "poster.jpg", "author.jpg"];

    public static string? Find(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        return Names.Select(n => Path.Combine(folder, n)).FirstOrDefault(File.Exists);
    }
}
