using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CylaVan.Services;

/// <summary>
/// Reads ready-made local metadata: Kodi-style .nfo sidecars (movie.nfo /
/// tvshow.nfo) and the series.xml / movie.xml files when those sit next to
/// the media. No network, no matching — the folder/remote resolution happens
/// elsewhere; this just turns metadata files into the normalized NfoMetadata.
///
/// Parsing is deliberately tolerant: real-world NFO trees vary by scraper and
/// by tool version, and a single malformed file must never fail a folder.
/// </summary>
public static class NfoReaderService
{
    // Root file names by convention. Checked in order, nfo first.
    public static readonly string[] MovieNfoNames = { "movie.nfo", "movie.xml" };
    public static readonly string[] SeriesNfoNames = { "tvshow.nfo", "series.xml" };

    /// <summary>Root metadata file present in the folder, or null.</summary>
    public static string? FindNfo(string folderPath, bool isTv)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return null;

        foreach (var name in isTv ? SeriesNfoNames : MovieNfoNames)
        {
            var candidate = Path.Combine(folderPath, name);
            if (File.Exists(candidate))
                return candidate;
        }

        // Kodi: any single .nfo in the folder names the video; but exclude the
        // per-season .nfo files (Season 05.nfo etc.).
        try
        {
            // The first .nfo returned by enumeration wins, and that order is not sorted. Any name
            // starting with "season" is skipped, so "Season 05.nfo" and "season.nfo" are never
            // picked. A failure while listing the folder yields null, the same as "nothing found".
            return Directory.EnumerateFiles(folderPath, "*.nfo")
                .FirstOrDefault(f => !Path.GetFileName(f).StartsWith("season", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Season and Episode come from the file name, never from the file's contents.
    /// </summary>
    public sealed record EpisodeMetadata(
        int Season, int Episode, string? Title, string? Plot, string? AirDate, double? Rating);

    // Per-episode metadata files anywhere under the series folder. The filename
    // carries the season/episode as SxxEyy; the file's own root is parsed with
    // Parse. The first file found for an episode wins.
    public static List<EpisodeMetadata> FindEpisodeMetadata(string seriesFolderPath)
    {
        var result = new List<EpisodeMetadata>();
        if (string.IsNullOrWhiteSpace(seriesFolderPath) || !Directory.Exists(seriesFolderPath))
            return result;

        IEnumerable<string> files;
        try
        {
            // .xml files are listed before .nfo files. Because the grouping below keeps the first
            // entry, an episode that has both an .xml and an .nfo file takes the .xml one.
            files = Directory.EnumerateFiles(seriesFolderPath, "*.xml", SearchOption.AllDirectories)
                .Concat(Directory.EnumerateFiles(seriesFolderPath, "*.nfo", SearchOption.AllDirectories))
                .ToList();
        }
        catch { return result; }

        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            // Series-level files are not episode metadata.
            if (name.Equals("series.xml", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("tvshow.nfo", StringComparison.OrdinalIgnoreCase))
                continue;

            // SxxEyy anywhere in the filename = per-episode metadata file.
            var loc = ParseSxxExx(name);
            // A regex match never gives a negative number, so -1 only means "no SxxEyy". Season 0
            // is kept.
            if (loc.Season < 0)
                continue;

            NfoMetadata? m;
            try { m = Parse(File.ReadAllText(path)); }
            catch { continue; }
            if (m == null) continue;

            // AirDate takes Premiered, which falls back through releasedate, aired and FirstAired.
            result.Add(new EpisodeMetadata(loc.Season, loc.Episode, m.Title, m.Plot, m.Premiered, m.Rating));
        }

        // GroupBy keeps the files in the order they were found, so First() applies the "first file
        // wins" rule. The result is then sorted by season, then by episode.
        return result
            .GroupBy(e => (e.Season, e.Episode))
            .Select(g => g.First())
            .OrderBy(e => e.Season).ThenBy(e => e.Episode)
            .ToList();
    }

    private static (int Season, int Episode) ParseSxxExx(string fileName)
    {
        // Matches "Show.S01E02.nfo" as (1, 2) and "show s2 e10.xml" as (2, 10). At most one space,
        // '.', '_' or '-' may sit between the season and episode parts. The digit limits keep both
        // numbers well inside int range.
        var m = Regex.Match(fileName, @"[Ss](\d{1,3})[ ._-]?[Ee](\d{1,4})");
        return m.Success
            ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
            : (-1, -1);
    }

    /// <summary>Parse file content; null when it yields nothing usable.</summary>
    public static NfoMetadata? Read(string nfoPath)
    {
        if (string.IsNullOrWhiteSpace(nfoPath) || !File.Exists(nfoPath))
            return null;
        try { return Parse(File.ReadAllText(nfoPath)); }
        catch { return null; }
    }

    public static NfoMetadata? Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        // Tolerant root extraction: strip stray leading/trailing non-XML garbage
        // by cutting from the first '<' to the last '>'.
        var root = TryParseRoot(content);
        if (root == null)
            return null;

        var meta = new NfoMetadata();

        // ── title: title first, then originaltitle. Series files may carry
        // their name under <SeriesName>, movies under <LocalTitle>; episode
        // <EpisodeName> catches episode-level files.
        meta.Title = Str(root, "title") ?? Str(root, "originaltitle") ?? Str(root, "SeriesName")
                  ?? Str(root, "LocalTitle") ?? Str(root, "EpisodeName");

        meta.Year = Int(root, "year") ?? Int(root, "ProductionYear");

        meta.Plot = Str(root, "plot") ?? Str(root, "outline") ?? Str(root, "Overview");

        meta.Rating = Rating(root);

        meta.Director = Str(root, "director") ?? PersonNamed(root, "Director");

        meta.Runtime = Int(root, "runtime") ?? Int(root, "RunningTime");

        // Plain scalar ids first, then Kodi <uniqueid type="…">; a bare <id>
        // is the last fallback for the TVDB id.
        meta.ImdbId = Str(root, "imdbid") ?? IdOfType(root, "imdb");
        meta.TmdbId = Int(root, "tmdbid") ?? IntOfType(root, "tmdb");
        // The bare <id> fallback applies to movie files as well as series files.
        meta.TvdbId = Int(root, "tvdbid") ?? IntOfType(root, "tvdb")
                   ?? IntElement(root, "id");

        meta.Premiered = Str(root, "premiered") ?? Str(root, "releasedate") ?? Str(root, "aired") ?? Str(root, "FirstAired");
        meta.Studio = Str(root, "studio") ?? Str(root, "Network") ?? Deep(root, "studio");
        meta.Mpaa = Str(root, "mpaa") ?? Str(root, "ContentRating") ?? Str(root, "MPAARating");
        meta.Tagline = Str(root, "tagline");
        meta.Status = Str(root, "status");

        meta.Genres = Genres(root);

        // year may be absent while a release date exists — derive one rather
        // than leaving the year blank.
        if (!meta.Year.HasValue && meta.Premiered?.Length >= 4 &&
            int.TryParse(meta.Premiered.Substring(0, 4), out var derivedYear))
        {
            // Premiered "2009-07-14" gives 2009. A day-first date such as "14/07/2009" gives
            // "14/0", which fails to parse, so Year stays null.
            meta.Year = derivedYear;
        }

        // A file that parses but yields no field is reported as null, the same as an unreadable
        // file.
        return meta.HasAnything ? meta : null;
    }

    // ── XML helpers (namespace-agnostic — NFO files are non-namespaced in
    // practice, but match by local name regardless) ───────────────────────────

    private static XElement? TryParseRoot(string content)
    {
        int start = content.IndexOf('<');
        int end = content.LastIndexOf('>');
        if (start < 0 || end <= start) return null;

        try
        {
            // For "junk<movie>…</movie>tail" only "<movie>…</movie>" is parsed. Anything left
            // between the first '<' and the last '>' that is not XML still makes the parse fail,
            // and the result is null.
            var span = content[start..(end + 1)];
            return XDocument.Parse(span).Root;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Any-depth local-named descendant, for metadata nested under
    /// wrapper elements.</summary>
    private static string? Deep(XElement root, string name)
    {
        var node = root.Descendants()
            .FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        var v = node?.Value.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>Deep <Person><Type>Director</Type><Name>…</Name></Person>.</summary>
    private static string? PersonNamed(XElement root, string type)
    {
        // Only the first <Person> whose <Type> matches is used. If that person has no <Name>, the
        // result is null and later persons are not tried.
        var person = root.Descendants()
            .Where(e => string.Equals(e.Name.LocalName, "Person", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(p => string.Equals(
                p.Elements().FirstOrDefault(c => string.Equals(c.Name.LocalName, "Type", StringComparison.OrdinalIgnoreCase))?.Value.Trim(),
                type, StringComparison.OrdinalIgnoreCase));
        var v = person?.Elements().FirstOrDefault(c => string.Equals(c.Name.LocalName, "Name", StringComparison.OrdinalIgnoreCase))?.Value.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>First direct child element with this local name, trimmed,
    /// null when absent or empty. Direct child only — Kodi title-type keys sit
    /// at the root; nested <thumb> etc. must not leak in as a title.</summary>
    private static string? Str(XElement root, string name)
    {
        var el = root.Elements()
            .FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        var v = el?.Value.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    private static int? Int(XElement root, string name)
    {
        var s = Str(root, name);
        return s != null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>Local-named numeric child element.</summary>
    private static int? IntElement(XElement root, string name)
    {
        var s = Str(root, name);
        return s != null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static double? Rating(XElement root)
    {
        // Prefer the ratings block: <ratings><rating><value>.
        var ratings = root.Elements()
            .FirstOrDefault(e => string.Equals(e.Name.LocalName, "ratings", StringComparison.OrdinalIgnoreCase));
        // Only the first child of <ratings> is read, whatever its name or attributes. If it has no
        // <value>, the legacy tags below are used.
        string? raw = ratings?.Elements().FirstOrDefault()?
            .Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, "value", StringComparison.OrdinalIgnoreCase))?.Value;

        // Kodi legacy <rating>, then <IMDBrating>.
        raw ??= Str(root, "rating") ?? Str(root, "IMDBrating");

        // "7.8" gives 7.8. "0" or a negative value gives null, so a zero placeholder counts as
        // unrated. Float style does not allow a thousands separator, so "7,5" gives null.
        return double.TryParse(raw, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    }

    private static string? IdOfType(XElement root, string type)
    {
        var el = root.Elements()
            .Where(e => string.Equals(e.Name.LocalName, "uniqueid", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(e => string.Equals((string?)e.Attribute("type"), type, StringComparison.OrdinalIgnoreCase));
        // The "type" attribute is matched case-insensitively. The first matching <uniqueid> is
        // used even if a later one also matches.
        return el?.Value.Trim();
    }

    private static int? IntOfType(XElement root, string type)
    {
        var s = IdOfType(root, type);
        return s != null && int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// &lt;genre&gt;Action/Adventure&lt;/genre&gt; plus &lt;genre&gt;action&lt;/genre&gt; gives
    /// "Action, Adventure". Duplicates are dropped case-insensitively, and the first spelling seen
    /// is kept.
    /// </summary>
    private static string? Genres(XElement root)
    {
        // Genre elements are matched at any depth; each may hold several
        // values separated by ',', '/' or '|'.
        var names = root.Descendants()
            .Where(e => string.Equals(e.Name.LocalName, "genre", StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => e.Value.Split(new[] { ',', '/', '|' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(g => g.Trim())
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return names.Count > 0 ? string.Join(", ", names) : null;
    }
}
