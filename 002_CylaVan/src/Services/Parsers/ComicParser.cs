/*
 * Reads metadata for one comic archive without any network access. The file name is parsed first,
 * then ComicInfo.xml overwrites what it holds, then the folder context fills only what is still
 * empty, with the raw file name as the last fallback title. Confidence is 90 when ComicInfo.xml
 * was read; otherwise it depends on whether the name held an issue number and a year. The work is
 * synchronous and is wrapped in a completed Task.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CylaVan.Interfaces;
using CylaVan.Models;
using SharpCompress.Archives;

namespace CylaVan.Services.Parsers;

/// <summary>
/// Reads a comic archive: the ComicInfo.xml inside it first, then the file name ("Batman v2 #013
/// (2012) (c2c).cbz"), then the folders above it (FolderContextParser) for what is still missing.
/// Nothing is looked up online here; the comics library does its own matching.
/// </summary>
public sealed class ComicParser : IContentTypeParser
{
    /// <summary>
    /// Matches one level of (…) or […] with no nesting. Both alternatives capture into the same
    /// group "p", so the loop in ParseFileName reads either kind alike.
    /// </summary>
    private static readonly Regex Bracketed = new(@"\((?<p>[^()]*)\)|\[(?<p>[^\[\]]*)\]", RegexOptions.Compiled);
    /// <summary>
    /// Accepts only years from 1900 to 2099, optionally followed by "-MM" or "-MM-DD", such as
    /// "2012" or "2012-05-01".
    /// </summary>
    private static readonly Regex YearOnly = new(@"^(?<y>(?:19|20)\d{2})(?:-\d{2}(?:-\d{2})?)?$", RegexOptions.Compiled);
    private static readonly Regex OfTotal = new(@"^of\s*(?<n>\d{1,3})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Traced on "Batman v2 #013 - Origins": series "Batman", volume 2 (also written "vol 2", "vol.
    /// 2" or "volume 2"), issue "013" and title "Origins". An issue may carry a decimal and a
    /// letter suffix, such as "1.5" or "12a", or be "½".
    /// </summary>
    private static readonly Regex CoreName = new(
        @"^(?<series>.+?)(?:\s+v(?:ol(?:ume)?)?\.?\s*(?<vol>\d{1,4}))?\s+#?(?<issue>\d{1,4}(?:\.\d+)?[a-z]?|½)(?:\s+-\s+(?<title>.+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VolumeOnly = new(@"^(?<series>.+?)\s+v(?:ol(?:ume)?)?\.?\s*(?<vol>\d{1,4})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The list is checked in order. The first matching word sets the format, and every matching
    /// word is removed from the name before the series is read.
    /// </summary>
    private static readonly (Regex Pattern, string Format)[] Formats =
    [
        (new(@"\bannual\b", RegexOptions.IgnoreCase), "Annual"),
        (new(@"\b(?:tpb|trade paperback)\b", RegexOptions.IgnoreCase), "Trade Paperback"),
        (new(@"\bomnibus\b", RegexOptions.IgnoreCase), "Omnibus"),
        (new(@"\bone[- ]shot\b", RegexOptions.IgnoreCase), "One-Shot"),
        (new(@"\b(?:hc|hardcover)\b", RegexOptions.IgnoreCase), "Hardcover"),
        (new(@"\bgn\b", RegexOptions.IgnoreCase), "Graphic Novel"),
    ];

    private readonly AppSettings _settings;
    private readonly FolderContextParser _folders;
    private readonly Action<string> _log;

    public ContentType ContentType => ContentType.Comic;

    public ComicParser(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        _folders = new FolderContextParser(log);
    }

    public async Task<ParsedMediaBase> ParseAsync(string filePath) => await ParseComicAsync(filePath);

    public Task<ParsedComicMedia> ParseComicAsync(string filePath)
    {
        var result = new ParsedComicMedia { OriginalName = filePath };
        // The file name is read before ComicInfo.xml so that the XML values, applied second,
        // overwrite it.
        var fromName = ParseFileName(Path.GetFileNameWithoutExtension(filePath), result);
        bool fromInfo = ApplyComicInfo(filePath, result);

        // Picks the first comic library whose path is a case-insensitive prefix of the file path.
        // The root is null when none matches.
        var root = _settings.Libraries.FirstOrDefault(l => l.Type == "Comic" && !string.IsNullOrEmpty(l.Path)
            && filePath.StartsWith(l.Path, StringComparison.OrdinalIgnoreCase))?.Path;
        var folder = _folders.Parse(filePath, root);
        if (string.IsNullOrWhiteSpace(result.Title) && folder.SeriesName != null) result.Title = folder.SeriesName;
        result.ComicVolume ??= folder.VolumeNumber;
        result.SeriesFirstYear ??= folder.StartYear;
        // Without any issue year, the series start year stands in for it.
        result.Year ??= result.SeriesFirstYear;

        if (string.IsNullOrWhiteSpace(result.Title)) result.Title = Path.GetFileNameWithoutExtension(filePath);
        // The ternary binds last, so ComicInfo.xml gives a flat 90. Otherwise the score is 50 when
        // the name held an issue number (else 20), plus 15 for a year and 15 for a publisher. For
        // example, "Batman #13 (2012)" without ComicInfo.xml scores 65.
        result.Confidence = fromInfo ? 90 : (fromName ? 50 : 20) + (result.Year.HasValue ? 15 : 0) + (result.Publisher != null ? 15 : 0);
        result.DebugInfo = $"{(fromInfo ? "ComicInfo.xml" : "File name")}: \"{result.Title}\" #{result.IssueNumber ?? "?"}"
                           + (result.ComicVolume is { } v ? $" v{v}" : "") + (result.Year is { } y ? $" ({y})" : "")
                           + (result.Publisher != null ? $" [{result.Publisher}]" : "");
        _log($"[ComicParser] {Path.GetFileName(filePath)} → {result.DebugInfo} confidence={result.Confidence}");
        return Task.FromResult(result);
    }

    /// <summary>
    /// Fills series, volume, issue, issue title, year, "(of N)", c2c/noads and variant from the file
    /// name. False when no issue number is found in it.
    /// </summary>
    internal static bool ParseFileName(string name, ParsedComicMedia result)
    {
        // Each bracket part is classed by the first test it passes. Only the first year found is
        // kept; a later "of N" overwrites an earlier one; parts that pass no test are dropped.
        foreach (Match m in Bracketed.Matches(name))
        {
            var part = m.Groups["p"].Value.Trim();
            var year = YearOnly.Match(part);
            var of = OfTotal.Match(part);
            if (year.Success) result.Year ??= int.Parse(year.Groups["y"].Value);
            else if (of.Success) result.LimitedSeriesTotal = int.Parse(of.Groups["n"].Value);
            else if (part.Equals("c2c", StringComparison.OrdinalIgnoreCase) || part.Equals("noads", StringComparison.OrdinalIgnoreCase))
                result.ScanVersion = part.ToLowerInvariant();
            else if (part.Contains("variant", StringComparison.OrdinalIgnoreCase) || part.Contains("cover", StringComparison.OrdinalIgnoreCase))
                result.ComicVariant = part;
        }

        // Bracket contents have already been read, so they are blanked here before the series and
        // issue are matched.
        var core = Bracketed.Replace(name, " ").Replace('_', ' ');
        // Dots count as separators only when the name has no spaces, so "Batman.v2.013" becomes
        // "Batman v2 013".
        if (!core.Trim().Contains(' ')) core = core.Replace('.', ' ');
        foreach (var (pattern, format) in Formats)
        {
            if (!pattern.IsMatch(core)) continue;
            result.ComicFormat ??= format;
            core = pattern.Replace(core, " ");
        }
        // Removing brackets and format words leaves runs of spaces and stray dashes; they are
        // collapsed and trimmed so the anchored patterns can match.
        core = Regex.Replace(core, @"\s{2,}", " ").Trim(' ', '-');

        var c = CoreName.Match(core);
        if (!c.Success)
        {
            var vol = VolumeOnly.Match(core);
            // With no issue number, "Saga v3" still gives title "Saga" and volume 3. Any other
            // name is kept whole as the title.
            result.Title = vol.Success ? vol.Groups["series"].Value.Trim() : core;
            if (vol.Success) result.ComicVolume = int.Parse(vol.Groups["vol"].Value);
            return false;
        }
        result.Title = c.Groups["series"].Value.Trim(' ', '-');
        if (c.Groups["vol"].Success) result.ComicVolume = int.Parse(c.Groups["vol"].Value);
        var issue = c.Groups["issue"].Value;
        // Leading zeros are stripped while one digit always remains: "013" becomes "13", "000"
        // becomes "0" and "0.5" stays "0.5".
        result.IssueNumber = issue == "½" ? "1/2" : Regex.Replace(issue, @"^0+(?=\d)", "");
        if (c.Groups["title"].Success) result.IssueTitle = c.Groups["title"].Value.Trim();
        return true;
    }

    /// <summary>ComicInfo.xml values win over the file name. False when the archive has none.</summary>
    private bool ApplyComicInfo(string filePath, ParsedComicMedia result)
    {
        XElement info;
        try
        {
            // A missing file returns false without logging. Errors while opening the archive or
            // parsing the XML are caught and logged below.
            if (!File.Exists(filePath)) return false;
            using var archive = ArchiveFactory.Open(filePath, new SharpCompress.Readers.ReaderOptions());
            // The first non-directory entry named ComicInfo.xml, in any folder of the archive and
            // in any case, is used.
            var entry = archive.Entries.FirstOrDefault(e => !e.IsDirectory
                && Path.GetFileName(e.Key ?? "").Equals("ComicInfo.xml", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;
            using var stream = entry.OpenEntryStream();
            info = XDocument.Load(stream).Root!;
        }
        catch (Exception ex)
        {
            _log($"[ComicParser] ComicInfo.xml not read from {Path.GetFileName(filePath)}: {ex.Message}");
            return false;
        }

        string? S(string n) => info.Element(n)?.Value.Trim() is { Length: > 0 } v ? v : null;
        int? I(string n) => int.TryParse(S(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

        result.Title = S("Series") ?? result.Title;
        result.IssueNumber = S("Number") ?? result.IssueNumber;
        result.IssueTitle = S("Title") ?? result.IssueTitle;
        // Publisher and the creator fields below are assigned outright, so an element absent from
        // the XML leaves them null.
        result.Publisher = S("Publisher");
        // ComicInfo's Volume is either a volume number or, as ComicVine writes it, the start year.
        if (I("Volume") is { } vol)
        {
            if (vol >= 1900) result.SeriesFirstYear = vol; else result.ComicVolume = vol;
        }
        result.Year = I("Year") ?? result.Year;
        if (result.Year is { } y)
            result.CoverDate = $"{y:0000}-{I("Month") ?? 1:00}-{I("Day") ?? 1:00}";
        result.LimitedSeriesTotal = I("Count") ?? result.LimitedSeriesTotal;
        result.Writer = S("Writer");
        result.Penciller = S("Penciller");
        result.Inker = S("Inker");
        result.Colorist = S("Colorist");
        result.Letterer = S("Letterer");
        result.CoverArtist = S("CoverArtist");
        result.Editor = S("Editor");
        result.Characters = S("Characters");
        result.StoryArc = S("StoryArc");
        result.Teams = S("Teams");
        result.Locations = S("Locations");
        result.PageCount = I("PageCount");
        result.LanguageISO = S("LanguageISO");
        result.Description = S("Summary");
        result.ComicFormat = S("Format") ?? result.ComicFormat;
        // The genre text is split on commas, and each entry is trimmed, with empty ones dropped.
        if (S("Genre") is { } genre)
            result.Genres = genre.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return true;
    }
}
