using System.Text.RegularExpressions;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Tidies the folder a file was renamed out of: once no media is left in it, the leftovers of a
/// download (samples, .nfo, .txt, .sfv, images, links) and the folder itself are deleted.
/// </summary>
public class WatchFolderCleanupService
{
    /// <summary>A sample clip's name: "sample", "movie-sample", "Movie.Sample.1080p"…</summary>
    public static readonly Regex SamplePattern = new(@"(?:^|[-._ \(\[])sample(?:$|[-._ \)\]\d])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Plex's extras folders, in the order they are listed.</summary>
    public static readonly string[] ExtrasSubfolderNames =
        ["Trailers", "Featurettes", "Behind The Scenes", "Deleted Scenes", "Interviews", "Scenes", "Shorts", "Other"];

    private static readonly string[] MediaExtensions =
        [.. AppSettings.VideoExtensions, .. AppSettings.AudioExtensions, ".epub", ".mobi", ".azw", ".azw3", ".pdf", ".cbz", ".cbr", ".cb7", ".cbt"];

    private readonly Action<string> _log;

    public WatchFolderCleanupService(Action<string> log) => _log = log;

    /// <summary>
    /// Deletes the folder of <paramref name="sourceFile"/> with what is left in it, when nothing left
    /// is media other than samples. A drive root is never deleted.
    /// </summary>
    public void CleanupSourceFolder(string sourceFile)
    {
        var folder = Path.GetDirectoryName(sourceFile);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        if (Path.GetPathRoot(folder)?.TrimEnd('\\', '/') == folder.TrimEnd('\\', '/')) return;

        var remainingMedia = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => MediaExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                     && !SamplePattern.IsMatch(Path.GetFileNameWithoutExtension(f))
                     && !Path.GetDirectoryName(f)!.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            .Any(d => d.Equals("sample", StringComparison.OrdinalIgnoreCase) || d.Equals("samples", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (remainingMedia.Count > 0)
        {
            _log($"[Cleanup] Kept {folder}: {remainingMedia.Count} media file(s) still in it");
            return;
        }

        Directory.Delete(folder, recursive: true);
        _log($"[Cleanup] Removed source folder {folder}");
    }
}
