namespace CylaVan.Services;

/// <summary>
/// The names art is saved under beside a movie or series: poster.jpg is written, and older folders may
/// hold folder.jpg or cover.jpg instead.
/// </summary>
public static class ArtFileNames
{
    private static readonly string[] PosterNames = ["poster.jpg", "poster.png", "folder.jpg", "cover.jpg"];

    public static string VideoPosterPath(string folder) => Path.Combine(folder, "poster.jpg");

    /// <summary>The first poster found in the folder, or null.</summary>
    public static string? FindVideoPoster(string? folder)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        return PosterNames.Select(n => Path.Combine(folder, n)).FirstOrDefault(File.Exists);
    }
}
