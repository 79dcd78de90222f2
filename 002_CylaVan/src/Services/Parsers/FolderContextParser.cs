/*
 * Derives comic series name, volume number, start year and sub-series from the folder names above
 * a comic file. Parse collects at most five directories from the file's folder upward, stopping
 * early at the drive root or the configured comic root. It then examines them nearest first. Each
 * folder is tried against the most specific pattern first: inline series with volume, then volume
 * with year, then bare volume, then plain name. Once one applies, it moves on to the next folder.
 * Only the nearest two levels are matched, though a volume-with-year folder can take the series
 * from its parent, and ??= means nearer folders win.
 */
using System.Text.RegularExpressions;

namespace CylaVan.Services.Parsers;

/// <summary>
/// Holds what Parse found; fields remain null or false when no folder matched.
/// </summary>
public sealed class FolderContext
{
    public string? SeriesName      { get; set; }
    public int?    VolumeNumber    { get; set; }
    public int?    StartYear       { get; set; }
    public bool    IsSubSeries     { get; set; }
    public string? SubSeriesName   { get; set; }
}

public sealed class FolderContextParser
{
    /// <summary>
    /// Compared against whole, trimmed folder names ignoring case, so "Marvel Comics" matches but
    /// "Marvel Comics Presents" does not.
    /// </summary>
    private static readonly string[] _knownPublishers =
    [
        "Marvel Comics", "Marvel", "DC Comics", "DC", "Image Comics", "Image",
        "Dark Horse Comics", "Dark Horse", "IDW Publishing", "IDW",
        "BOOM! Studios", "BOOM", "Dynamite Entertainment", "Dynamite",
        "Fantagraphics", "Drawn & Quarterly", "Vertigo", "Icon", "MAX"
    ];

    /// <summary>
    /// Requires a Vol or Volume prefix, digits, then an opening parenthesis and a 19xx or 20xx
    /// year. For example, "Vol. 3 (2014)" gives vol 3 and year 2014; no closing parenthesis is
    /// needed.
    /// </summary>
    private static readonly Regex VolYearPattern = new(
        @"(?:Vol(?:ume)?\.?\s*)(?<vol>\d+)\s*\((?<year>(?:19|20)\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Accepts a "v" token with digits and any non-parenthesis text before the year. For example,
    /// "v2 (2012)" gives vol 2 and year 2012.
    /// </summary>
    private static readonly Regex VShortPattern = new(
        @"\bv(?<vol>\d+)\b[^(]*\((?<year>(?:19|20)\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// For example, "Volume 4" gives vol 4; no year is read.
    /// </summary>
    private static readonly Regex VolBarePattern = new(
        @"(?:Vol(?:ume)?\.?\s*|v)(?<vol>\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lazy series group stops at the first whitespace followed by v and digits, and the year
    /// is optional. For example, "Batman v2 (2011)" gives series Batman, vol 2 and year 2011. The
    /// match ends after the year digits.
    /// </summary>
    private static readonly Regex SeriesInlinePattern = new(
        @"^(?<series>.+?)\s+v(?<vol>\d+)\b(?:[^(]*\((?<year>(?:19|20)\d{2}))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Runs on the text left after the inline match. For example, ") - Rebirth" gives "Rebirth",
    /// because the ')' satisfies the character before the spaced dash.
    /// </summary>
    private static readonly Regex SubSeriesPattern = new(
        @"(?:^|[\s\d)])\s+-\s+(?<sub>[A-Z][^(]+?)(?:\s*\(|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly Action<string> _log;

    public FolderContextParser(Action<string> log) => _log = log;

    /// <param name="filePath">Full path of the comic file being parsed.</param>
    /// <param name="comicRootFolder">The user's comic root folder (DestinationFolder setting).
    ///   When provided, directories above this root are skipped entirely — they are treated as
    ///   containing-folder noise.</param>
    public FolderContext Parse(string filePath, string? comicRootFolder = null)
    {
        var context = new FolderContext();
        var dir = Path.GetDirectoryName(filePath);
        // A bare filename with no directory yields an empty context.
        if (string.IsNullOrEmpty(dir)) return context;

        // Build ordered list from file's folder upward — stop at the root or 5 levels
        var dirs = new List<string>();
        var current = dir;
        while (!string.IsNullOrEmpty(current))
        {
            // Example: "C:\Comics\DC\Batman\Vol 1 (2011)\x.cbz" with root "C:\Comics" collects Vol
            // 1 (2011), Batman, DC and C:\Comics, then stops at the root.
            dirs.Add(current);
            // If we've reached or passed the comic root, include it as the last entry then stop
            if (!string.IsNullOrEmpty(comicRootFolder) &&
                string.Equals(current, comicRootFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                break;
            // The path-root test ends the walk at the drive root, since GetDirectoryName yields
            // null above it.
            if (dirs.Count >= 5 || current == Path.GetPathRoot(current)) break;
            current = Path.GetDirectoryName(current);
        }

        for (var i = 0; i < dirs.Count; i++)
        {
            var folderName = Path.GetFileName(dirs[i]) ?? "";
            // Skips entries whose last segment is empty, such as a drive root.
            if (string.IsNullOrWhiteSpace(folderName)) continue;

            _log($"[FolderContext] Level {i}: \"{folderName}\"");

            // Pattern: inline series + volume + year in same folder ("Batman v2 (2011)")
            var inlineMatch = SeriesInlinePattern.Match(folderName);
            if (inlineMatch.Success && i <= 1)
            {
                var series = inlineMatch.Groups["series"].Value.Trim();
                var vol    = int.Parse(inlineMatch.Groups["vol"].Value);
                int? year  = inlineMatch.Groups["year"].Success ? int.Parse(inlineMatch.Groups["year"].Value) : null;
                if (!string.IsNullOrWhiteSpace(series))
                {
                    context.SeriesName   ??= series;
                    context.VolumeNumber ??= vol;
                    context.StartYear    ??= year;
                    _log($"[FolderContext] Inline series+vol from \"{folderName}\": series=\"{series}\" vol={vol} year={year}");

                    // Check for sub-series suffix after the year/paren
                    var subMatch = SubSeriesPattern.Match(folderName.Substring(inlineMatch.Length));
                    if (subMatch.Success)
                    {
                        context.IsSubSeries    = true;
                        context.SubSeriesName  = subMatch.Groups["sub"].Value.Trim();
                        _log($"[FolderContext] Sub-series: \"{context.SubSeriesName}\"");
                    }
                    // Skipping the remaining patterns stops the volume regexes from re-reading the
                    // same folder.
                    continue;
                }
            }

            // Pattern: volume + year ("Vol 1 (2011)" or "v2 (2012)")
            var volYearMatch = VolYearPattern.Match(folderName);
            if (!volYearMatch.Success)
                volYearMatch = VShortPattern.Match(folderName);

            // Tracing the earlier example, level 0 gives vol 1 and year 2011, and parent "Batman"
            // becomes the series. A parent "DC" would be rejected as a publisher.
            if (volYearMatch.Success && i <= 1)
            {
                context.VolumeNumber ??= int.Parse(volYearMatch.Groups["vol"].Value);
                context.StartYear    ??= int.Parse(volYearMatch.Groups["year"].Value);
                _log($"[FolderContext] Vol+year from \"{folderName}\": vol={context.VolumeNumber} year={context.StartYear}");

                if (i + 1 < dirs.Count && context.SeriesName == null)
                {
                    var parentName = Path.GetFileName(dirs[i + 1]) ?? "";
                    if (!string.IsNullOrWhiteSpace(parentName) && !IsLikelyPublisher(parentName) && !IsLikelyRoot(parentName, comicRootFolder))
                    {
                        context.SeriesName = parentName.Trim();
                        _log($"[FolderContext] Series name from parent folder: \"{context.SeriesName}\"");
                    }
                }
                continue;
            }

            // Pattern: just "Vol 1" or "v2" with no year
            var volBareMatch = VolBarePattern.Match(folderName);
            // Bare volumes count only on the file's own folder.
            if (volBareMatch.Success && i == 0)
            {
                context.VolumeNumber ??= int.Parse(volBareMatch.Groups["vol"].Value);
                _log($"[FolderContext] Volume only from \"{folderName}\": vol={context.VolumeNumber}");
                continue;
            }

            // Deepest non-root, non-publisher folder → likely series name
            if (i <= 1 && context.SeriesName == null && !IsLikelyPublisher(folderName) && !IsLikelyRoot(folderName, comicRootFolder))
            {
                // At level 1 a plain name becomes the series only when a volume was already found.
                // For example, "Batman\Vol 2\x.cbz" takes Batman from level 1.
                if (context.VolumeNumber.HasValue || i == 0)
                {
                    context.SeriesName = folderName.Trim();
                    _log($"[FolderContext] Series name from folder level {i}: \"{context.SeriesName}\"");
                }
            }
        }

        return context;
    }

    private static bool IsLikelyPublisher(string name)
    {
        // Linear, case-insensitive scan over the fixed publisher list.
        foreach (var pub in _knownPublishers)
            if (string.Equals(name.Trim(), pub, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool IsLikelyRoot(string name, string? comicRoot)
    {
        if (string.IsNullOrEmpty(comicRoot)) return false;
        // Only the root's last segment is compared, so any folder sharing that name is rejected as
        // a series.
        var rootName = Path.GetFileName(comicRoot.TrimEnd('\\', '/'));
        return string.Equals(name, rootName, StringComparison.OrdinalIgnoreCase);
    }
}
