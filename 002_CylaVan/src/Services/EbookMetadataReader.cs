using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>What an ebook's own metadata says: title, author, year and the cover saved to disk.</summary>
public sealed class EbookMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public int? Year { get; set; }
    public string? CoverLocal { get; set; }
}

/// <summary>
/// Reads an ebook's metadata from a Calibre metadata.opf beside it, else from the OPF package inside
/// an .epub. The cover (Calibre's cover.jpg, or the epub's cover image) is given as a local file;
/// an epub's cover is saved under the app data folder's "covers" folder.
/// </summary>
public class EbookMetadataReader
{
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private readonly Action<string> _log;

    public EbookMetadataReader(Action<string> log) => _log = log;

    /// <summary>Null when the file has no readable metadata.</summary>
    public EbookMetadata? ReadMetadata(string filePath)
    {
        var folder = Path.GetDirectoryName(filePath) ?? "";
        var calibre = Path.Combine(folder, "metadata.opf");
        if (File.Exists(calibre))
        {
            var meta = FromPackage(XDocument.Load(calibre));
            var cover = Path.Combine(folder, "cover.jpg");
            if (File.Exists(cover)) meta.CoverLocal = cover;
            _log($"[Ebook] Calibre metadata.opf read for {Path.GetFileName(filePath)}");
            return meta;
        }

        if (!filePath.EndsWith(".epub", StringComparison.OrdinalIgnoreCase) || !File.Exists(filePath)) return null;

        using var zip = ZipFile.OpenRead(filePath);
        var container = zip.GetEntry("META-INF/container.xml");
        if (container == null) return null;
        string? opfPath;
        using (var s = container.Open())
            opfPath = XDocument.Load(s).Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value;
        var opfEntry = opfPath == null ? null : zip.GetEntry(opfPath);
        if (opfEntry == null) return null;

        XDocument package;
        using (var s = opfEntry.Open()) package = XDocument.Load(s);
        var result = FromPackage(package);
        result.CoverLocal = ExtractCover(zip, package, opfPath!, filePath);
        return result;
    }

    private static EbookMetadata FromPackage(XDocument package)
    {
        string? First(string name) => package.Descendants(Dc + name).Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0);
        var date = First("date");
        var year = date != null ? Regex.Match(date, @"\b(1[5-9]|20)\d{2}\b") : Match.Empty;
        return new EbookMetadata
        {
            Title = First("title"),
            Author = First("creator"),
            Year = year.Success ? int.Parse(year.Value) : null,
        };
    }

    /// <summary>
    /// The manifest item marked "cover-image" (EPUB 3), else the one a &lt;meta name="cover"&gt;
    /// points at (EPUB 2).
    /// </summary>
    private string? ExtractCover(ZipArchive zip, XDocument package, string opfPath, string filePath)
    {
        var items = package.Descendants(Opf + "item").ToList();
        var item = items.FirstOrDefault(i => (i.Attribute("properties")?.Value ?? "").Split(' ').Contains("cover-image"));
        if (item == null)
        {
            var coverId = package.Descendants(Opf + "meta").FirstOrDefault(m => m.Attribute("name")?.Value == "cover")?.Attribute("content")?.Value;
            item = items.FirstOrDefault(i => i.Attribute("id")?.Value == coverId);
        }
        var href = item?.Attribute("href")?.Value;
        if (string.IsNullOrEmpty(href)) return null;

        var baseDir = Path.GetDirectoryName(opfPath)?.Replace('\\', '/') ?? "";
        var entryName = string.IsNullOrEmpty(baseDir) ? href : baseDir + "/" + href;
        var entry = zip.GetEntry(Uri.UnescapeDataString(entryName));
        if (entry == null) return null;

        var dir = Path.Combine(AppSettings.AppDataFolder, "covers");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(filePath) + Path.GetExtension(href));
        entry.ExtractToFile(dest, overwrite: true);
        _log($"[Ebook] Cover extracted to {dest}");
        return dest;
    }
}
