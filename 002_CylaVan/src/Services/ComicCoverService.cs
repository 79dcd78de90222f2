using System.IO.Compression;
using CylaVan.Models;
using SharpCompress.Archives;

namespace CylaVan.Services;

/// <summary>
/// Issue covers for the comics library: the first page of an issue's archive, extracted once into the
/// cover cache under AppDataFolder and reused while the archive is unchanged.
/// </summary>
public sealed class ComicCoverService
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp"];

    private readonly Action<string> _log;

    public ComicCoverService(Action<string> log, AppSettings settings)
    {
        _log = log;
    }

    /// <summary>The cache folder of the extracted issue covers.</summary>
    private static string CacheFolder => Path.Combine(AppSettings.AppDataFolder, "cache", "comic-covers");

    /// <summary>
    /// The path of the issue's cover image (its first page by name), extracted into the cache when
    /// it is not there yet or the archive is newer. Null when the archive holds no image or cannot
    /// be read.
    /// </summary>
    public Task<string?> EnsureIssueCoverAsync(string archivePath, int dbId) => Task.Run(() =>
    {
        try
        {
            if (!File.Exists(archivePath)) return null;
            Directory.CreateDirectory(CacheFolder);
            var stamp = File.GetLastWriteTimeUtc(archivePath);
            var cached = Directory.EnumerateFiles(CacheFolder, dbId + ".*").FirstOrDefault();
            if (cached != null && File.GetLastWriteTimeUtc(cached) >= stamp) return cached;

            var (name, bytes) = FirstPage(archivePath);
            if (bytes == null)
            {
                _log($"[ComicCover] No page image in {Path.GetFileName(archivePath)}");
                return null;
            }
            if (cached != null) File.Delete(cached);
            var dest = Path.Combine(CacheFolder, dbId + Path.GetExtension(name!).ToLowerInvariant());
            File.WriteAllBytes(dest, bytes);
            return (string?)dest;
        }
        catch (Exception ex)
        {
            _log($"[ComicCover] Cover extraction failed for {Path.GetFileName(archivePath)}: {ex.Message}");
            return null;
        }
    });

    /// <summary>The first image entry by name (ordinal, ignoring case) and its bytes.</summary>
    private static (string? Name, byte[]? Bytes) FirstPage(string archivePath)
    {
        if (ArchiveFormatDetector.Detect(archivePath) == ArchiveFormat.Zip)
        {
            using var zip = ZipFile.OpenRead(archivePath);
            var entry = zip.Entries.Where(e => IsImage(e.FullName))
                .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (entry == null) return (null, null);
            using var s = entry.Open();
            return (entry.FullName, ReadAll(s));
        }
        using var archive = ArchiveFactory.Open(archivePath);
        var first = archive.Entries.Where(e => !e.IsDirectory && IsImage(e.Key))
            .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (first == null) return (null, null);
        using var es = first.OpenEntryStream();
        return (first.Key, ReadAll(es));
    }

    private static bool IsImage(string? name) =>
        ImageExtensions.Contains(Path.GetExtension(name ?? ""), StringComparer.OrdinalIgnoreCase);

    private static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
