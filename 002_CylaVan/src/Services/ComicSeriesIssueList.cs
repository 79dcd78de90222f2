using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// Loads all known issues of one comic series from whichever caches hold it and merges
/// them by numeric value into one list, each issue with its cover date, title and ids
/// (<see cref="SeriesIssue"/>). A source holding no row for an issue contributes none.
/// </summary>
public static class ComicSeriesIssueList
{
    // Indicia and Metron always arrive before ComicVine, so they have first call on each
    // issue's gap-filler values; ComicVine only ever fills what the others left blank.
    public static List<SeriesIssue> Load(MediaDbContext db,
                                         string? indiciaVolumeId,
                                         int? metronSeriesId,
                                         int? comicVineVolumeId)
    {
        // The list and the index change together: index holds each merge key and that row's
        // position in result.
        List<SeriesIssue> result = [];
        // Keys compare case-insensitively; numeric keys are already lower-cased by Normalise, and
        // variant labels are lower-cased before they go into a key.
        Dictionary<string, int> index = new(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(indiciaVolumeId))
        {
            // Ordering by Id keeps a stable order within each source, so which row wins a key, and
            // the order of the returned list, stays the same from one load to the next.
            foreach (DbIndiciaIssue i in db.IndiciaIssues.AsNoTracking()
                         .Where(i => i.VolumeId == indiciaVolumeId)
                         .OrderBy(i => i.Id)
                         .ToList())
            {
                Add(new SeriesIssue(i.IssueNumber,
                                    Normalise(i.IssueNumber),
                                    Clean(i.IssueTitle),
                                    Clean(i.CoverDate),
                                    null,
                                    null,
                                    i.IndiciaId,
                                    i.GcdId,
                                    i.MetronId,
                                    i.ComicVineId,
                                    "Indicia")
                {
                    Variant              = ComicVariantText.Clean(i.Variant),
                    IsVariant            = ComicVariantText.Clean(i.Variant) != null,
                    IssueTitleSource     = Clean(i.IssueTitle) != null ? "Indicia" : null,
                    CoverDateSource      = Clean(i.CoverDate)  != null ? "Indicia" : null,
                    ComicVineIdSource    = i.ComicVineId.HasValue ? "Indicia" : null
                });
            }
        }

        // Metron rows fill in only the fields the Indicia row for the same key left null.
        if (metronSeriesId.HasValue)
        {
            foreach (DbMetronIssue i in db.MetronIssues.AsNoTracking()
                         .Where(i => i.MetronSeriesId == metronSeriesId.Value)
                         .OrderBy(i => i.Id)
                         .ToList())
            {
                // A null Metron number becomes "" for display, but Normalise returns "" for it
                // too, so Add drops the row.
                Add(new SeriesIssue(i.IssueNumber ?? "",
                                    Normalise(i.IssueNumber),
                                    Clean(i.IssueTitle),
                                    Clean(i.CoverDate),
                                    Clean(i.CoverUrl),
                                    Clean(i.Description),
                                    null,
                                    null,
                                    i.MetronIssueId,
                                    i.ComicVineId,
                                    "Metron")
                {
                    Variant = ComicVariantText.Clean(i.Variant),
                    IsVariant = ComicVariantText.Clean(i.Variant) != null,
                    MetronCoverUrl = Clean(i.CoverUrl),
                    IssueTitleSource  = Clean(i.IssueTitle) != null ? "Metron" : null,
                    CoverDateSource   = Clean(i.CoverDate)  != null ? "Metron" : null,
                    CoverUrlSource    = Clean(i.CoverUrl)   != null ? "Metron" : null,
                    ComicVineIdSource = i.ComicVineId.HasValue ? "Metron" : null,
                    Writer            = i.Writer,
                    Penciller         = i.Penciller,
                    Inker             = i.Inker,
                    Colorist          = i.Colorist,
                    Letterer          = i.Letterer,
                    CoverArtist       = i.CoverArtist,
                    Editor            = i.Editor,
                    Characters        = i.Characters,
                    StoryArc          = i.StoryArc,
                    Teams             = i.Teams,
                    PageCount         = i.PageCount
                });
            }
        }

        // ComicVine is merged last, so it supplies a value only where both earlier sources left it
        // empty.
        if (comicVineVolumeId.HasValue)
        {
            foreach (DbComicVineIssue i in db.ComicVineIssues.AsNoTracking()
                         .Where(i => i.VolumeId == comicVineVolumeId.Value)
                         .OrderBy(i => i.Id)
                         .ToList())
            {
                // ComicVine rows never set Variant, so IsVariant stays at its default on them and
                // each one lands on the plain key for its number; a ComicVine variant cover folds
                // into the canonical row.
                Add(new SeriesIssue(i.IssueNumber ?? "",
                                    Normalise(i.IssueNumber),
                                    Clean(i.IssueTitle),
                                    Clean(i.CoverDate),
                                    Clean(i.CoverUrl),
                                    null,
                                    null,
                                    null,
                                    null,
                                    i.CvIssueId,
                                    "ComicVine")
                {
                    ComicVineCoverUrl   = Clean(i.CoverUrl),
                    IssueTitleSource    = Clean(i.IssueTitle) != null ? "ComicVine" : null,
                    CoverDateSource     = Clean(i.CoverDate)  != null ? "ComicVine" : null,
                    CoverUrlSource      = Clean(i.CoverUrl)   != null ? "ComicVine" : null,
                    ComicVineIdSource   = "ComicVine"
                });
            }
        }

        // An empty result means no source was given or none held a row with a usable number.
        return result;

        void Add(SeriesIssue issue)
        {
            // A row whose number normalises to empty is dropped before keying, so blank,
            // whitespace-only and bare "#" numbers never reach the list.
            if (issue.NormalisedNumber.Length == 0) return;

            // Merging is by number — a variant never folds into the canonical row for the
            // same number, which would make its cover overwrite the canonical one.
            string key = issue.IsVariant
                ? issue.NormalisedNumber + "|variant|" + issue.Variant!.Trim().ToLowerInvariant()
                : issue.NormalisedNumber;

            // The first row to claim a key keeps its position and every value it already holds;
            // later rows for that key only fill its nulls through Fill, so list order follows
            // first appearance across the sources.
            if (index.TryGetValue(key, out int existing))
                result[existing] = Fill(result[existing], issue);
            else
            {
                // The index maps each key to the row's position in result, so a repeated key
                // replaces the row in place rather than appending a duplicate.
                index[key] = result.Count;
                result.Add(issue);
            }
        }
    }

    /// <summary>
    /// Turns an issue number into the form used for matching: trimmed, #-stripped,
    /// lower-cased, with ½ written as <c>1/2</c>. Plain decimal numbers are reduced to
    /// their value — <c>1</c>, <c>1.0</c> and <c>001</c> all become <c>1</c>.
    /// Non-numeric numbers (<c>Annual 1</c>, <c>1/2</c>) match after trim/lower-case.
    /// </summary>
    public static string Normalise(string? issueNumber)
    {
        // Null, empty and whitespace-only input all return "", which callers treat as "no number".
        if (string.IsNullOrWhiteSpace(issueNumber)) return "";

        string s = issueNumber.Trim();
        // Only one leading '#' is removed, so "##1" keeps a '#' and does not parse as a number.
        if (s.StartsWith('#')) s = s[1..].Trim();
        if (s.Length == 0) return "";

        // Lower-casing comes before the ½ swap, so "½" and "1/2" both end as "1/2" and then match
        // each other.
        s = s.ToLowerInvariant().Replace("½", "1/2");

        // Decimal-point style: numbers that parse as decimals are reduced to the same
        // value form so 1, 1.0 and 001 group as one issue row.
        if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                             CultureInfo.InvariantCulture, out decimal value))
            return value.ToString("0.############################", CultureInfo.InvariantCulture);

        // Text that is not a plain decimal, such as "annual 1" or "1/2", is matched as lower-cased
        // text only, so "Annual 1" and "annual  1" stay apart.
        return s;
    }

    /// <summary>
    /// Finds the item with the given (raw or normalised) issue number. Variants never
    /// match — a file number resolves to the canonical issue.
    /// </summary>
    public static SeriesIssue? Find(IEnumerable<SeriesIssue> list, string? issueNumber)
    {
        // A raw or an already-normalised number both reach the same key here, because normalising
        // a normalised number gives it back unchanged.
        string key = Normalise(issueNumber);
        if (key.Length == 0) return null;

        // This is a linear scan that returns the first non-variant row; Load keeps one such row
        // per key, so a list built by Load gives at most one match.
        return list.FirstOrDefault(i => !i.IsVariant
                                        && string.Equals(i.NormalisedNumber, key, StringComparison.Ordinal));
    }

    /// <summary>Fills <paramref name="a"/>'s missing values (and its per-field sources) from <paramref name="b"/>'s.</summary>
    private static SeriesIssue Fill(SeriesIssue a, SeriesIssue b) => a with
    {
        IssueTitle          = a.IssueTitle   ?? b.IssueTitle,
        CoverDate           = a.CoverDate    ?? b.CoverDate,
        CoverUrl            = a.CoverUrl     ?? b.CoverUrl,
        IssueTitleSource    = a.IssueTitle != null ? a.IssueTitleSource : b.IssueTitleSource,
        CoverDateSource     = a.CoverDate != null ? a.CoverDateSource : b.CoverDateSource,
        CoverUrlSource      = a.CoverUrl != null ? a.CoverUrlSource : b.CoverUrlSource,
        ComicVineIdSource   = a.ComicVineId != null ? a.ComicVineIdSource : b.ComicVineIdSource,
        MetronCoverUrl      = a.MetronCoverUrl      ?? b.MetronCoverUrl,
        ComicVineCoverUrl   = a.ComicVineCoverUrl   ?? b.ComicVineCoverUrl,
        Variant             = a.Variant             ?? b.Variant,
        Description         = a.Description         ?? b.Description,
        IndiciaId           = a.IndiciaId           ?? b.IndiciaId,
        GcdId               = a.GcdId               ?? b.GcdId,
        MetronId            = a.MetronId            ?? b.MetronId,
        ComicVineId         = a.ComicVineId         ?? b.ComicVineId,
        Writer              = a.Writer              ?? b.Writer,
        Penciller           = a.Penciller           ?? b.Penciller,
        Inker               = a.Inker               ?? b.Inker,
        Colorist            = a.Colorist            ?? b.Colorist,
        Letterer            = a.Letterer            ?? b.Letterer,
        CoverArtist         = a.CoverArtist         ?? b.CoverArtist,
        Editor              = a.Editor              ?? b.Editor,
        Characters          = a.Characters          ?? b.Characters,
        StoryArc            = a.StoryArc            ?? b.StoryArc,
        Teams               = a.Teams               ?? b.Teams,
        PageCount           = a.PageCount           ?? b.PageCount,
    };

    /// <summary>
    /// Blank and whitespace-only strings become null, so a blank value never blocks a later source
    /// from filling that field in Fill.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
