using System.Text.RegularExpressions;

namespace CylaVan.Services;

public static class ComicVariantText
{
    private static readonly Regex ScraperTag = new(
        @"\[\s*(?:CMXDB|CVDB|ASIN)[A-Za-z0-9_\- ]*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ToolNote = new(
        @"^\s*(?:scraped\s+metadata|tagged\s+with)\b|comictagger",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches an empty string too, so leftovers such as "-" or " / " count as no variant.
    /// </summary>
    private static readonly Regex OnlyPunctuation = new(@"^[\p{P}\p{S}\s]*$", RegexOptions.Compiled);

    public static string? Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var s = raw.Trim();
        if (ScraperTag.IsMatch(s))
        {
            // The value either is the scraper tag or carries one. A variant
            // title of "[CMXDB]" must not be stored as a title - CMXDB is the source,
            // it is not a variant. Strip the tag, then trim whatever separator it
            // left behind; an empty remainder means there was no real variant here.
            s = ScraperTag.Replace(s, " ");
            // For example, "Cover B [CVDB123]," becomes "Cover B".
            s = Regex.Replace(s, @"\s{2,}", " ").Trim().Trim(',', ';', '.').Trim();
        }

        // The tool-note check runs on the whole remainder, so any value mentioning comictagger
        // anywhere is dropped.
        if (s.Length == 0 || OnlyPunctuation.IsMatch(s) || ToolNote.IsMatch(s))
            return null;
        return s;
    }
}
