namespace CylaVan.Services;

/// <summary>
/// Copies what belongs to a renamed file from the folder it came from: its subtitles (named after
/// it, or in a Subs/Subtitles folder) renamed to the new file's name, and the folder's cover image.
/// </summary>
public class SubtitleAndCoverRescueService
{
    private static readonly string[] SubtitleExtensions = [".srt", ".ass", ".ssa", ".sub", ".idx", ".vtt", ".sup"];
    private static readonly string[] SubtitleFolders = ["Subs", "Subtitles"];
    private static readonly string[] CoverNames = ["cover.jpg", "cover.png", "folder.jpg", "folder.png", "front.jpg", "poster.jpg"];

    private readonly Action<string> _log;

    public SubtitleAndCoverRescueService(Action<string> log) => _log = log;

    /// <summary>
    /// "Movie.2010.en.srt" beside "Movie.2010.mkv" becomes "Movie (2010).en.srt" beside the new file;
    /// "Subs/English.srt" becomes "Movie (2010).English.srt" when the source is the only video in its
    /// folder. Files already at the destination are kept unless <paramref name="replacedExisting"/>
    /// (the new file replaced an old one, whose sidecars are then replaced too). False when a copy
    /// failed; each failure is logged.
    /// </summary>
    public bool Rescue(string source, string dest, bool replacedExisting)
    {
        var srcFolder = Path.GetDirectoryName(source);
        var destFolder = Path.GetDirectoryName(dest);
        if (string.IsNullOrEmpty(srcFolder) || string.IsNullOrEmpty(destFolder) || !Directory.Exists(srcFolder)) return true;
        var srcBase = Path.GetFileNameWithoutExtension(source);
        var destBase = Path.GetFileNameWithoutExtension(dest);
        bool ok = true;

        foreach (var sub in Directory.EnumerateFiles(srcFolder).Where(IsSubtitle))
        {
            var name = Path.GetFileName(sub);
            if (!name.StartsWith(srcBase + ".", StringComparison.OrdinalIgnoreCase)) continue;
            ok &= Copy(sub, Path.Combine(destFolder, destBase + name[srcBase.Length..]), replacedExisting);
        }

        bool onlyVideo = Directory.EnumerateFiles(srcFolder).Count(f => Models.AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                                                                    && !WatchFolderCleanupService.SamplePattern.IsMatch(Path.GetFileNameWithoutExtension(f))) <= 1;
        foreach (var subFolder in SubtitleFolders.Select(f => Path.Combine(srcFolder, f)).Where(Directory.Exists))
        {
            // Season packs keep each episode's subtitles in Subs/<episode name>/.
            var own = Path.Combine(subFolder, srcBase);
            var folder = Directory.Exists(own) ? own : onlyVideo ? subFolder : null;
            if (folder == null) continue;
            foreach (var sub in Directory.EnumerateFiles(folder).Where(IsSubtitle))
                ok &= Copy(sub, Path.Combine(destFolder, $"{destBase}.{Path.GetFileName(sub).TrimStart('.')}"), replacedExisting);
        }

        foreach (var cover in CoverNames.Select(n => Path.Combine(srcFolder, n)).Where(File.Exists))
            ok &= Copy(cover, Path.Combine(destFolder, Path.GetFileName(cover)), false);
        return ok;
    }

    private static bool IsSubtitle(string path) => SubtitleExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private bool Copy(string from, string to, bool overwrite)
    {
        if (File.Exists(to) && !overwrite) return true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, overwrite: true);
            _log($"[Sidecar] {Path.GetFileName(from)} → {to}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[ERROR] {FileOpDiagnostics.Describe("Copying sidecar", ex, from, to)}");
            return false;
        }
    }
}
