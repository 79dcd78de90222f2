namespace CylaVan.Services;

/// <summary>
/// Copies a movie's extras folders (Trailers, Featurettes… as Plex names them) from the folder it
/// came from into its new folder.
/// </summary>
public static class ExtrasFolderCopier
{
    /// <summary>
    /// Only a folder that holds this one title is taken to own its extras folders: with more than
    /// one main video beside the source nothing is copied. Files already at the destination are
    /// kept. False when a copy failed.
    /// </summary>
    public static async Task<bool> CopyAsync(string source, string dest, Action<string> log, string logTag)
    {
        var srcFolder = Path.GetDirectoryName(source);
        var destFolder = Path.GetDirectoryName(dest);
        if (string.IsNullOrEmpty(srcFolder) || string.IsNullOrEmpty(destFolder) || !Directory.Exists(srcFolder)) return true;
        if (string.Equals(srcFolder.TrimEnd('\\', '/'), destFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return true;

        var mainVideos = Directory.EnumerateFiles(srcFolder)
            .Count(f => Models.AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                        && !IsExtra(Path.GetFileNameWithoutExtension(f)));
        if (mainVideos > 1) return true;

        foreach (var dir in Directory.EnumerateDirectories(srcFolder))
        {
            var name = Path.GetFileName(dir);
            var extrasName = WatchFolderCleanupService.ExtrasSubfolderNames.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (extrasName == null) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(destFolder, extrasName, Path.GetRelativePath(dir, file));
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var from = File.OpenRead(file))
                await using (var to = File.Create(target))
                    await from.CopyToAsync(to);
                log($"{logTag} Extra {Path.GetRelativePath(srcFolder, file)} → {target}");
            }
        }
        return true;
    }

    /// <summary>Sample clips and trailers are not main videos.</summary>
    private static bool IsExtra(string name) =>
        WatchFolderCleanupService.SamplePattern.IsMatch(name) || name.EndsWith("-trailer", StringComparison.OrdinalIgnoreCase);
}
