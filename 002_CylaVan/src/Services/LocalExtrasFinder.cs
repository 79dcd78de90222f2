/*
 * Collects video files kept beside a media item as extras. Files in the folder itself whose names
 * end with "-trailer" go under Trailers. Video files in each named extras subfolder go under that
 * subfolder's name. The trailer lookup reuses this list and takes its first Trailers entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaVan.Models;

namespace CylaVan.Services;

public sealed class LocalExtraFile
{
    public string Category { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string DisplayName => Path.GetFileNameWithoutExtension(FilePath);
}

public static class LocalExtrasFinder
{
    public static List<LocalExtraFile> FindLocalVideos(string folderPath)
    {
        var videos = new List<LocalExtraFile>();
        // A missing or empty path gives an empty list rather than an exception.
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return videos;

        // A failure listing the root folder only loses root trailers, and subfolders are still
        // scanned.
        try
        {
            // Extensions match ignoring case. With ".mkv" allowed, "Heat-trailer.mkv" matches, but
            // "trailer.mkv" does not, because the dash is required.
            var trailerFiles = Directory.EnumerateFiles(folderPath)
                .Where(f => AppSettings.VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)
                         && Path.GetFileNameWithoutExtension(f).EndsWith("-trailer", StringComparison.OrdinalIgnoreCase));
            foreach (var file in trailerFiles)
                videos.Add(new LocalExtraFile { Category = "Trailers", FilePath = file });
        }
        catch { }

        foreach (var subfolder in WatchFolderCleanupService.ExtrasSubfolderNames)
        {
            var subPath = Path.Combine(folderPath, subfolder);
            if (!Directory.Exists(subPath)) continue;
            // An error in one subfolder drops only that subfolder's files.
            try
            {
                foreach (var file in Directory.EnumerateFiles(subPath))
                {
                    if (AppSettings.VideoExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                        videos.Add(new LocalExtraFile { Category = subfolder, FilePath = file });
                }
            }
            catch { }
        }

        return videos;
    }

    public static string? FindPrimaryLocalTrailerPath(string folderPath)
    {
        var videos = FindLocalVideos(folderPath);
        // Root-level trailers are added first, so they win over files from any subfolder whose
        // name equals "Trailers" ignoring case.
        return videos.FirstOrDefault(v => v.Category.Equals("Trailers", StringComparison.OrdinalIgnoreCase))?.FilePath;
    }
}
