using System.Globalization;
using System.Text.RegularExpressions;
using CylaVan.Interfaces;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// The renamer's parser: it decides what kind of media a file is and hands it to the parser for that
/// kind. Its static helpers clean and format titles for the parsers, the path builder and the library
/// views.
/// </summary>
public sealed class MediaParser
{
    private readonly AppSettings _settings;
    private readonly Dictionary<ContentType, IContentTypeParser> _parsers;
    private readonly Action<string> _log;

    private static readonly string[] BookExtensions = [".epub", ".mobi", ".azw", ".azw3", ".pdf", ".fb2", ".djvu"];
    private static readonly string[] ComicExtensions = [".cbz", ".cbr", ".cb7", ".cbt"];

    /// <summary>SxxEyy, 1x02 or "Season 1 Episode 2": the marks of a TV episode name.</summary>
    private static readonly Regex TvMarker = new(
        @"(?:^|[^a-z0-9])(?:s\d{1,2}[ ._-]?e\d{1,3}|\d{1,2}x\d{2,3}|season[ ._-]?\d{1,2}[ ._-]*episode[ ._-]?\d{1,3})(?:[^0-9]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A release year, 1900-2099, standing alone or in brackets. Matched right to left, so the last
    /// year in a name wins: "Blade Runner 2049 (2017)" gives 2017.
    /// </summary>
    public static readonly Regex MovieYearPattern = new(
        @"(?<![0-9])[\(\[]?(?<year>(?:19|20)\d{2})[\)\]]?(?![0-9])",
        RegexOptions.Compiled | RegexOptions.RightToLeft);

    private static readonly Regex EditionTag = new(@"\{edition-(?<ed>[^}]+)\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly (Regex Pattern, string Name)[] Editions =
    [
        (new(@"\bdirector'?s[ ._-]?cut\b", RegexOptions.IgnoreCase), "Director's Cut"),
        (new(@"\bextended(?:[ ._-]?(?:cut|edition|version))?\b", RegexOptions.IgnoreCase), "Extended"),
        (new(@"\btheatrical(?:[ ._-]?(?:cut|edition|version))?\b", RegexOptions.IgnoreCase), "Theatrical"),
        (new(@"\bfinal[ ._-]?cut\b", RegexOptions.IgnoreCase), "Final Cut"),
        (new(@"\bultimate[ ._-]?(?:cut|edition)\b", RegexOptions.IgnoreCase), "Ultimate Edition"),
        (new(@"\bspecial[ ._-]?edition\b", RegexOptions.IgnoreCase), "Special Edition"),
        (new(@"\bcollector'?s[ ._-]?edition\b", RegexOptions.IgnoreCase), "Collector's Edition"),
        (new(@"\bcriterion\b", RegexOptions.IgnoreCase), "Criterion"),
        (new(@"\bimax\b", RegexOptions.IgnoreCase), "IMAX"),
        (new(@"\bunrated\b", RegexOptions.IgnoreCase), "Unrated"),
        (new(@"\buncut\b", RegexOptions.IgnoreCase), "Uncut"),
        (new(@"\bremastered\b", RegexOptions.IgnoreCase), "Remastered"),
    ];

    private static readonly Regex TechTags = new(
        @"\b(?:AAC(?:\d(?:\.\d)?)?|AC3|EAC3|DTS(?:-HD)?(?:[ .-]?MA)?|TRUEHD|ATMOS|DDP?(?:5\.1|7\.1)?|[257]CH|[57][ .]1|480p|576p|720p|1080[pi]|2160p|4k|8k|UHD|x26[45]|h\.?26[45]|hevc|avc|xvid|divx|10bit|8bit|hdr(?:10)?\+?|dv|dolby[ .]?vision|sdr|hdrip|webrip|web[ .-]?dl|web|bluray|blu-ray|brrip|bdrip|dvdrip|dvdscr|hdtv|remux|proper|repack|real|internal|multi|subbed|dubbed|limited)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] SmallWords =
        ["a", "an", "the", "and", "but", "or", "nor", "for", "of", "in", "on", "at", "to", "by", "as", "vs", "via", "from", "with", "into"];

    private static readonly string[] RomanNumerals = ["ii", "iii", "iv", "vi", "vii", "viii", "ix", "xi", "xii", "xiii", "xiv", "xv", "xx"];

    private static readonly string[] Articles = ["The", "A", "An"];

    public MediaParser(AppSettings settings, IEnumerable<IContentTypeParser> parsers, Action<string> log)
    {
        _settings = settings;
        _parsers = parsers.ToDictionary(p => p.ContentType);
        _log = log;
    }

    /// <summary>
    /// Parses one file with the parser for its kind, looking its metadata up on the way. A file of
    /// no known kind, or of a kind without a parser, comes back with ContentType Unknown and
    /// confidence 0.
    /// </summary>
    public async Task<ParsedMediaBase> ParseAndEnrichAsync(string filePath)
    {
        var type = DetectContentType(filePath);
        if (type != ContentType.Unknown && _parsers.TryGetValue(type, out var parser))
        {
            _log($"[MediaParser] {Path.GetFileName(filePath)} → {type}");
            return await parser.ParseAsync(filePath);
        }

        _log($"[MediaParser] {Path.GetFileName(filePath)}: no parser for {type}");
        return new ParsedMediaBase
        {
            OriginalName = filePath,
            Title = Path.GetFileNameWithoutExtension(filePath),
            ContentType = ContentType.Unknown,
            DebugInfo = $"No parser for {type} files"
        };
    }

    /// <summary>
    /// The kind of media a path holds, by its extension and name: videos are TV when the name has an
    /// episode mark and movies otherwise; audio is an audiobook when it is .m4b or lies under a
    /// folder named for audiobooks, music otherwise.
    /// </summary>
    public static ContentType DetectContentType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (AppSettings.VideoExtensions.Contains(ext))
            return TvMarker.IsMatch(Path.GetFileNameWithoutExtension(filePath)) ? ContentType.TV : ContentType.Movie;
        if (ext == ".m4b") return ContentType.Audiobook;
        if (AppSettings.AudioExtensions.Contains(ext))
        {
            var dir = Path.GetDirectoryName(filePath) ?? "";
            return dir.Contains("audiobook", StringComparison.OrdinalIgnoreCase) || dir.Contains("audio book", StringComparison.OrdinalIgnoreCase)
                ? ContentType.Audiobook
                : ContentType.Music;
        }
        if (BookExtensions.Contains(ext)) return ContentType.Book;
        if (ComicExtensions.Contains(ext)) return ContentType.Comic;
        return ContentType.Unknown;
    }

    /// <summary>
    /// The folder form of a title: with MovePrefixesToEnd set, a leading article moves to the end
    /// ("The Office" → "Office, The"); a year is added in brackets unless the title already ends
    /// with one.
    /// </summary>
    public string FormatTitleForStorage(string title, int? year)
    {
        var t = (title ?? "").Trim();
        if (_settings.MovePrefixesToEnd) t = MovePrefixToEnd(t);
        if (year.HasValue && t.Length > 0 && !Regex.IsMatch(t, $@"\({year}\)$"))
            t = $"{t} ({year})";
        return t;
    }

    /// <summary>
    /// The key a title sorts by: with <paramref name="movePrefixesToEnd"/> a leading article moves to
    /// the end so "The Matrix" sorts under M; otherwise the title as it is.
    /// </summary>
    public static string GetSortTitle(string title, bool movePrefixesToEnd) =>
        movePrefixesToEnd ? MovePrefixToEnd(title ?? "") : title ?? "";

    private static string MovePrefixToEnd(string title)
    {
        foreach (var article in Articles)
        {
            if (title.Length > article.Length + 1 && title.StartsWith(article + " ", StringComparison.OrdinalIgnoreCase))
                return $"{title[(article.Length + 1)..].Trim()}, {title[..article.Length]}";
        }
        return title;
    }

    /// <summary>
    /// The edition a movie file name names, as Plex spells it ("Director's Cut", "Extended"…), or
    /// the text of an {edition-…} tag; null when it names none.
    /// </summary>
    public static string? ExtractEdition(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var tag = EditionTag.Match(fileName);
        if (tag.Success) return tag.Groups["ed"].Value.Trim();
        foreach (var (pattern, name) in Editions)
            if (pattern.IsMatch(fileName)) return name;
        return null;
    }

    /// <summary>
    /// Title case for titles written all in lower or all in upper case, and small words ("of",
    /// "the"…) in lower case except at the start and after a colon or dash. Words with their own
    /// mixed case ("iPhone", "McQueen") and Roman numerals are kept.
    /// </summary>
    public static string FixTitleCasing(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return title ?? "";
        var letters = title.Where(char.IsLetter).ToList();
        bool allUpper = letters.Count > 0 && letters.All(char.IsUpper);
        var words = title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = CultureInfo.InvariantCulture.TextInfo;

        for (int i = 0; i < words.Length; i++)
        {
            var w = words[i];
            var bare = w.Trim('(', ')', '"', '\'', ',', ':', '.', '!', '?');
            if (bare.Length == 0) continue;
            var low = bare.ToLowerInvariant();

            if (RomanNumerals.Contains(low)) { words[i] = w.Replace(bare, bare.ToUpperInvariant()); continue; }
            // The first and last words and the first word after a colon or dash keep a capital.
            bool capitalAnyway = i == 0 || i == words.Length - 1 || words[i - 1].EndsWith(':') || words[i - 1] is "-" or "–" or "—";
            if (!capitalAnyway && SmallWords.Contains(low)) { words[i] = w.ToLowerInvariant(); continue; }

            bool lower = bare.All(c => !char.IsLetter(c) || char.IsLower(c));
            if (lower || allUpper && bare.Length > 1)
                words[i] = Capitalize(w.ToLowerInvariant(), text);
        }
        return string.Join(' ', words);

        static string Capitalize(string w, TextInfo text)
        {
            var idx = w.ToList().FindIndex(char.IsLetter);
            return idx < 0 ? w : w[..idx] + text.ToUpper(w[idx]) + w[(idx + 1)..];
        }
    }

    /// <summary>
    /// The movie title in a release name: everything before the release year, or without a year the
    /// name less its quality, source and codec tags, the scene tags, edition words and the release
    /// group.
    /// </summary>
    public static string CleanMovieTitle(string fileName, IEnumerable<string> sceneTags)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return "";
        var s = EditionTag.Replace(fileName, " ");
        s = Regex.Replace(s, @"\{(?:tmdb|tvdb|imdb)-[^}]*\}", " ", RegexOptions.IgnoreCase);
        // A leading "[Group]" names the release group, not the movie.
        s = Regex.Replace(s, @"^\s*\[[^\]]*\]\s*", "");

        var year = MovieYearPattern.Match(s);
        if (year.Success && year.Index > 0)
        {
            var before = s[..year.Index];
            if (Regex.IsMatch(before, @"[\p{L}\p{N}]")) s = before;
        }

        s = s.Replace('_', ' ');
        s = TechTags.Replace(s, " ");
        foreach (var tag in sceneTags ?? [])
        {
            if (string.IsNullOrWhiteSpace(tag)) continue;
            s = Regex.Replace(s, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(tag)}(?![\p{{L}}\p{{N}}])", " ", RegexOptions.IgnoreCase);
        }
        foreach (var (pattern, _) in Editions) s = pattern.Replace(s, " ");
        // Dots are separators in scene names; a dot inside an initialism ("S.W.A.T.") goes too.
        s = Regex.Replace(s, @"\.+", " ");
        s = Regex.Replace(s, @"\[[^\]]*\]|\([^)]*\)", " ");
        s = Regex.Replace(s, @"-[A-Za-z0-9]+\s*$", "");
        s = Regex.Replace(s, @"\s{2,}", " ").Trim(' ', '-', '(', '[');
        return s.Trim();
    }

    /// <summary>
    /// A series or episode title from a release name: dots and underscores of space-less names
    /// become spaces, a leading "[Group]" and a trailing "(year)" or separator go.
    /// </summary>
    public static string CleanTvTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        var s = title.Replace('_', ' ');
        if (!s.Trim().Contains(' ')) s = s.Replace('.', ' ');
        s = Regex.Replace(s, @"^\s*\[[^\]]*\]\s*", "");
        s = Regex.Replace(s, @"\s*\((?:19|20)\d{2}\)\s*$", "");
        s = Regex.Replace(s, @"\s{2,}", " ");
        return s.Trim(' ', '-', '.', '_');
    }

    /// <summary>
    /// "S01E02"; a file holding several episodes names the range to its last one: "S01E02-E04".
    /// </summary>
    public static string FormatEpisodeCode(int season, int episode, IReadOnlyCollection<int>? additional = null)
    {
        var code = $"S{season:00}E{episode:00}";
        if (additional is { Count: > 0 })
        {
            var last = additional.Max();
            if (last > episode) code += $"-E{last:00}";
        }
        return code;
    }
}
