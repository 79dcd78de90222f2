using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using CylaVan.Models;
using SharpCompress.Archives;

namespace CylaVan.Services;

/// <summary>
/// Writes a comic's metadata into its archive as ComicInfo.xml (the ComicRack schema). Values already in
/// the archive's ComicInfo.xml are kept unless the parse has a value for them. A ZIP (.cbz) is updated in
/// place; a RAR, 7-Zip or TAR archive cannot be written, so it is rewritten as a .cbz beside it.
/// </summary>
public sealed class ComicInfoService
{
    private const string EntryName = "ComicInfo.xml";

    /// <summary>The element order of the ComicInfo schema (a sequence, so readers may insist on it).</summary>
    private static readonly string[] SchemaOrder =
    [
        "Title", "Series", "Number", "Count", "Volume", "AlternateSeries", "AlternateNumber", "AlternateCount",
        "Summary", "Notes", "Year", "Month", "Day", "Writer", "Penciller", "Inker", "Colorist", "Letterer",
        "CoverArtist", "Editor", "Publisher", "Imprint", "Genre", "Web", "PageCount", "LanguageISO", "Format",
        "BlackAndWhite", "Manga", "Characters", "Teams", "Locations", "ScanInformation", "StoryArc",
        "SeriesGroup", "AgeRating", "Pages", "CommunityRating", "MainCharacterOrTeam", "Review"
    ];

    private readonly Action<string> _log;

    public ComicInfoService(Action<string> log, AppSettings settings)
    {
        _log = log;
    }

    /// <summary>
    /// Writes the parse into the archive's ComicInfo.xml and returns the path of the archive that now
    /// holds it: the same path for a ZIP, a new .cbz for any other format (the original is deleted
    /// unless <paramref name="keepCopy"/>). Returns null when the archive could not be written.
    /// </summary>
    public string? UpsertComicInfo(string archivePath, ParsedComicMedia parsed, bool keepCopy)
    {
        try
        {
            var format = ArchiveFormatDetector.Detect(archivePath);
            if (format == ArchiveFormat.Zip)
            {
                using var zip = ZipFile.Open(archivePath, ZipArchiveMode.Update);
                var existing = zip.Entries.FirstOrDefault(IsComicInfo);
                XDocument? old = null;
                if (existing != null)
                {
                    using (var s = existing.Open()) old = TryLoad(s);
                    existing.Delete();
                }
                var entry = zip.CreateEntry(EntryName, CompressionLevel.Optimal);
                using (var w = entry.Open()) Build(old, parsed).Save(w);
                _log($"[ComicInfo] Wrote ComicInfo.xml into {Path.GetFileName(archivePath)}");
                return archivePath;
            }
            if (format == ArchiveFormat.Unknown)
            {
                _log($"[ComicInfo] {Path.GetFileName(archivePath)} is not a readable archive — ComicInfo.xml not written");
                return null;
            }
            return ConvertToCbz(archivePath, parsed, keepCopy);
        }
        catch (Exception ex)
        {
            _log($"[ComicInfo] Could not write ComicInfo.xml into {Path.GetFileName(archivePath)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copies every file of a RAR/7z/TAR archive into a new ZIP with the ComicInfo.xml, written to a
    /// temporary name first so a failure leaves no half archive under the real one.
    /// </summary>
    private string? ConvertToCbz(string archivePath, ParsedComicMedia parsed, bool keepCopy)
    {
        var target = Path.ChangeExtension(archivePath, ".cbz");
        var sameFile = string.Equals(Path.GetFullPath(target), Path.GetFullPath(archivePath), StringComparison.OrdinalIgnoreCase);
        if (!sameFile && File.Exists(target))
        {
            _log($"[ComicInfo] {Path.GetFileName(target)} already exists — {Path.GetFileName(archivePath)} not converted");
            return null;
        }

        var temp = target + ".tmp";
        try
        {
            using (var source = ArchiveFactory.Open(archivePath))
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                XDocument? old = null;
                foreach (var e in source.Entries.Where(e => !e.IsDirectory && !string.IsNullOrEmpty(e.Key)))
                {
                    if (string.Equals(Path.GetFileName(e.Key), EntryName, StringComparison.OrdinalIgnoreCase))
                    {
                        using var s = e.OpenEntryStream();
                        old = TryLoad(s);
                        continue;
                    }
                    var copy = zip.CreateEntry(e.Key!.Replace('\\', '/'), CompressionLevel.Optimal);
                    using var input = e.OpenEntryStream();
                    using var output = copy.Open();
                    input.CopyTo(output);
                }
                using var w = zip.CreateEntry(EntryName, CompressionLevel.Optimal).Open();
                Build(old, parsed).Save(w);
            }
            File.Move(temp, target, overwrite: sameFile);
        }
        catch
        {
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }

        if (!sameFile && !keepCopy) File.Delete(archivePath);
        _log($"[ComicInfo] Converted {Path.GetFileName(archivePath)} → {Path.GetFileName(target)} with ComicInfo.xml");
        return target;
    }

    private static bool IsComicInfo(ZipArchiveEntry e) =>
        string.Equals(e.FullName, EntryName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The archive's own ComicInfo.xml, or null when it is not readable XML.</summary>
    private static XDocument? TryLoad(Stream s)
    {
        try { return XDocument.Load(s); }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// The merged document: the old elements, with each value the parse has replacing its element,
    /// laid out in schema order (unknown elements last, as they came).
    /// </summary>
    internal static XDocument Build(XDocument? old, ParsedComicMedia p)
    {
        var xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
        var xsd = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        var root = old?.Root is { Name.LocalName: "ComicInfo" } r
            ? new XElement(r)
            : new XElement("ComicInfo", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(XNamespace.Xmlns + "xsd", xsd));

        DateTime? cover = DateTime.TryParse(p.CoverDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        var values = new (string Name, string? Value)[]
        {
            ("Title", p.IssueTitle),
            ("Series", p.Title),
            ("Number", p.IssueNumber),
            ("Count", p.LimitedSeriesTotal?.ToString(CultureInfo.InvariantCulture)),
            ("Volume", p.ComicVolume?.ToString(CultureInfo.InvariantCulture)),
            ("Summary", p.Description),
            ("Notes", ComicIdTags.Compose(p.ComicVariant, p.IndiciaId, p.GcdId)),
            ("Year", (cover?.Year ?? p.Year)?.ToString(CultureInfo.InvariantCulture)),
            ("Month", cover?.Month.ToString(CultureInfo.InvariantCulture)),
            ("Day", cover?.Day.ToString(CultureInfo.InvariantCulture)),
            ("Writer", p.Writer),
            ("Penciller", p.Penciller),
            ("Inker", p.Inker),
            ("Colorist", p.Colorist),
            ("Letterer", p.Letterer),
            ("CoverArtist", p.CoverArtist),
            ("Editor", p.Editor),
            ("Publisher", p.Publisher),
            ("Genre", p.Genres.Count > 0 ? string.Join(", ", p.Genres) : null),
            ("PageCount", p.PageCount?.ToString(CultureInfo.InvariantCulture)),
            ("LanguageISO", p.LanguageISO),
            ("Format", p.ComicFormat),
            ("Characters", p.Characters),
            ("Teams", p.Teams),
            ("Locations", p.Locations),
            ("ScanInformation", p.ScanVersion),
            ("StoryArc", p.StoryArc),
        };
        foreach (var (name, value) in values)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            root.Elements(name).Remove();
            root.Add(new XElement(name, value.Trim()));
        }

        var ordered = root.Elements()
            .OrderBy(e => Array.IndexOf(SchemaOrder, e.Name.LocalName) is var i && i < 0 ? int.MaxValue : i)
            .ToList();
        root.ReplaceNodes(ordered);
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }
}
