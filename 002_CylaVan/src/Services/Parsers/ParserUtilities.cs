using System.Text.RegularExpressions;
using CylaVan.Models;

namespace CylaVan.Services.Parsers;

/// <summary>
/// Title comparison and scoring shared by the parsers and the look-up windows.
/// </summary>
public static class ParserUtilities
{
    private static readonly Regex Brackets = new(@"[\[\{][^\]\}]*[\]\}]", RegexOptions.Compiled);
    private static readonly Regex LeadingTrackNumber = new(@"^\s*(?:\d{1,3}|[A-D]\d{1,2})\s*(?:[-.)_]\s*|\s+)", RegexOptions.Compiled);
    private static readonly Regex FileTags = new(
        @"\b(?:mp3|flac|aac|m4a|m4b|ogg|opus|wav|\d{2,3}\s?kbps|vbr|cbr|epub|mobi|azw3?|pdf|retail|ebook|audiobook|unabridged|abridged|web)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Jaro-Winkler similarity from 0 (nothing alike) to 1 (equal), with the usual 0.1 prefix bonus
    /// over at most four leading characters.
    /// </summary>
    public static double JaroWinkler(string a, string b)
    {
        if (a == b) return 1.0;
        if (a.Length == 0 || b.Length == 0) return 0.0;

        int range = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
        var aMatched = new bool[a.Length];
        var bMatched = new bool[b.Length];
        int matches = 0;
        for (int i = 0; i < a.Length; i++)
        {
            int from = Math.Max(0, i - range), to = Math.Min(b.Length - 1, i + range);
            for (int j = from; j <= to; j++)
            {
                if (bMatched[j] || a[i] != b[j]) continue;
                aMatched[i] = bMatched[j] = true;
                matches++;
                break;
            }
        }
        if (matches == 0) return 0.0;

        int transpositions = 0, k = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (!aMatched[i]) continue;
            while (!bMatched[k]) k++;
            if (a[i] != b[k]) transpositions++;
            k++;
        }
        double m = matches;
        double jaro = (m / a.Length + m / b.Length + (m - transpositions / 2.0) / m) / 3.0;

        int prefix = 0;
        while (prefix < Math.Min(4, Math.Min(a.Length, b.Length)) && a[prefix] == b[prefix]) prefix++;
        return jaro + prefix * 0.1 * (1 - jaro);
    }

    /// <summary>
    /// True when two titles name the same thing: equal once case, punctuation and a leading article
    /// are set aside, or at least <paramref name="threshold"/> alike by Jaro-Winkler.
    /// </summary>
    public static bool IsCacheTitleMatch(string a, string b, double threshold)
    {
        var na = NormalizeTitle(a);
        var nb = NormalizeTitle(b);
        if (na.Length == 0 || nb.Length == 0) return false;
        return na == nb || JaroWinkler(na, nb) >= threshold;
    }

    /// <summary>
    /// Turns a music, book or audiobook file name into a search query: separators become spaces, and
    /// bracketed tags, a leading track number and format words go.
    /// </summary>
    public static string CleanNonVideoTitle(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = name.Replace('_', ' ');
        // Dots are separators only in names written without spaces ("Artist.-.Title").
        if (!s.Contains(' ')) s = s.Replace('.', ' ');
        s = Brackets.Replace(s, " ");
        s = LeadingTrackNumber.Replace(s, "");
        s = FileTags.Replace(s, " ");
        s = Regex.Replace(s, @"\(\s*\)", " ");
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();
        return s.Trim(' ', '-', '.');
    }

    /// <summary>
    /// How complete a file's own tags are, 0-100. Music weighs title, artist and album 30 each and the
    /// year 10; books and audiobooks weigh title 40, author 30, year 20 and series 10. At 80 or more
    /// the parsers trust the tags and skip the online look-up.
    /// </summary>
    public static int ScoreTagCompleteness(ContentType type, string? title, string? creator, string? album, int? year)
    {
        bool music = type == ContentType.Music;
        int score = 0;
        if (!string.IsNullOrWhiteSpace(title)) score += music ? 30 : 40;
        if (!string.IsNullOrWhiteSpace(creator)) score += 30;
        if (!string.IsNullOrWhiteSpace(album)) score += music ? 30 : 10;
        if (year is > 0) score += music ? 10 : 20;
        return score;
    }

    /// <summary>
    /// The album search query for a music file: the album tag, else the title tag, else the cleaned
    /// file name. The artist travels separately as the search's artist hint.
    /// </summary>
    public static string BuildMusicSearchQuery(string? title, string? artist, string? album, string cleaned)
    {
        if (!string.IsNullOrWhiteSpace(album)) return album.Trim();
        if (!string.IsNullOrWhiteSpace(title)) return title.Trim();
        // Without tags the file name often reads "Artist - Title"; the artist part is dropped when it
        // is known, since it is sent on its own.
        if (!string.IsNullOrWhiteSpace(artist) && cleaned.StartsWith(artist + " - ", StringComparison.OrdinalIgnoreCase))
            return cleaned[(artist.Length + 3)..].Trim();
        return cleaned;
    }

    /// <summary>
    /// Confidence 0-100 that a provider's title is the one searched for: the Jaro-Winkler
    /// similarity of the normalised titles, in percent.
    /// </summary>
    public static int ScoreNonVideoConfidence(string query, string title)
    {
        var q = NormalizeTitle(query);
        var t = NormalizeTitle(title);
        if (q.Length == 0 || t.Length == 0) return 0;
        return (int)Math.Round(JaroWinkler(q, t) * 100);
    }

    /// <summary>Lower case, punctuation to spaces, "&amp;" to "and", without a leading article.</summary>
    internal static string NormalizeTitle(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var n = s.ToLowerInvariant().Replace("&", " and ");
        n = Regex.Replace(n, @"[^\p{L}\p{N}]+", " ").Trim();
        n = Regex.Replace(n, @"^(?:the|a|an)\s+", "");
        return n;
    }
}
