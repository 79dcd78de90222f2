/*
 * Turns what is known about one file (a TV episode, movie, music track, audiobook, book or comic)
 * into a case-insensitive map from token name to text, and MovieConvention renders the Movie
 * template from such a map through INamingConventionService. Each builder starts from New() and
 * adds values only through the Put helpers. Because of that, a blank value leaves its key out and
 * numbers use the invariant culture. Several numbers also get a two-digit "Padded" twin, so a
 * template can use either form.
 */
using System.Globalization;

namespace CylaVan.Services.NamingConventions;

/// <summary>
/// Builds the token values (the keys NamingConventionService lists for each content type) that a
/// naming template is rendered with. A value that is not known is left out, so optional blocks drop.
/// </summary>
public static class ConventionMetadata
{
    /// <summary>
    /// The movie's relative path from the Movie template; a template that renders to nothing falls
    /// back to "Title (Year)/Title (Year)".
    /// </summary>
    public static string MovieConvention(INamingConventionService naming, Dictionary<string, string> meta)
    {
        // A non-blank render wins. An empty or whitespace-only result means the template produced
        // nothing, so the fixed pattern below is used instead.
        var sub = naming.BuildSubfolderStructure("Movie", meta);
        if (!string.IsNullOrWhiteSpace(sub)) return sub;
        meta.TryGetValue("Title", out var title);
        meta.TryGetValue("Year", out var year);
        // With Title "Alien" and Year "1979" the name is "Alien (1979)", giving "Alien
        // (1979)/Alien (1979)". Without a year the result is "Alien/Alien".
        var name = string.IsNullOrEmpty(year) ? title ?? "" : $"{title} ({year})";
        return $"{name}/{name}";
    }

    /// <summary>
    /// Season and episode are written even when zero, unlike the PutNumber tokens elsewhere. Season
    /// 0, episode 3 gives Season "0", SeasonPadded "00", Episode "3" and EpisodePadded "03".
    /// Numbers of three digits stay as they are ("123").
    /// </summary>
    public static Dictionary<string, string> TvEpisode(Func<string, int?, string> formatTitle, string title, int? year,
        int? tmdbId, int? tvdbId, int season, int episode, string episodeCode, string episodeName,
        string? codec, int? height)
    {
        var m = New();
        // The raw title goes through CleanTvTitle, then FixTitleCasing, then formatTitle with a
        // null year; Year is stored as its own token.
        Put(m, "SeriesTitle", formatTitle(MediaParser.FixTitleCasing(MediaParser.CleanTvTitle(title)), null));
        Put(m, "Year", year?.ToString(CultureInfo.InvariantCulture));
        Put(m, "Season", season.ToString(CultureInfo.InvariantCulture));
        Put(m, "SeasonPadded", season.ToString("00", CultureInfo.InvariantCulture));
        Put(m, "Episode", episode.ToString(CultureInfo.InvariantCulture));
        Put(m, "EpisodePadded", episode.ToString("00", CultureInfo.InvariantCulture));
        Put(m, "EpisodeCode", episodeCode);
        Put(m, "EpisodeName", episodeName);
        PutVideo(m, codec, height);
        PutIds(m, tmdbId, tvdbId);
        return m;
    }

    public static Dictionary<string, string> Movie(Func<string, int?, string> formatTitle, string title, int? year,
        string? genre, string? codec, int? height, int? tmdbId, int? tvdbId, string? edition)
    {
        var m = New();
        Put(m, "Title", formatTitle(MediaParser.FixTitleCasing(title), null));
        Put(m, "Year", year?.ToString(CultureInfo.InvariantCulture));
        Put(m, "Genre", genre);
        // MovieEditionTag's result goes through Put, so an edition that yields a blank tag adds no
        // Edition token.
        Put(m, "Edition", PathBuilderService.MovieEditionTag(edition));
        PutVideo(m, codec, height);
        PutIds(m, tmdbId, tvdbId);
        return m;
    }

    /// <summary>
    /// Track and Disc go through PutNumber, so a missing or zero number adds neither key, and track
    /// 5 gives Track "5" and TrackPadded "05". The totals get only a plain form. A blank Year
    /// string is still dropped by Put.
    /// </summary>
    public static Dictionary<string, string> Music(string? artist, string? album, string? albumArtist, string title,
        string year, int? trackNumber, int? discNumber, int? totalTracks, int? totalDiscs)
    {
        var m = New();
        Put(m, "Artist", artist);
        Put(m, "Album", album);
        Put(m, "AlbumArtist", albumArtist);
        Put(m, "TrackTitle", title);
        Put(m, "Year", year);
        PutNumber(m, "Track", trackNumber);
        PutNumber(m, "Disc", discNumber);
        Put(m, "TotalTracks", totalTracks?.ToString(CultureInfo.InvariantCulture));
        Put(m, "TotalDiscs", totalDiscs?.ToString(CultureInfo.InvariantCulture));
        return m;
    }

    /// <summary>
    /// The part number is the chapter when known, else the disc/track number of a multi-file book.
    /// </summary>
    public static Dictionary<string, string> Audiobook(string? author, string? narrator, string? series,
        double? seriesPosition, string title, int? chapter, string year, int? diskNumber, string? chapterTitle,
        string? format, string? language, string? bitrate, string? asin)
    {
        var m = New();
        Put(m, "Author", author);
        Put(m, "Narrator", narrator);
        Put(m, "SeriesName", series);
        PutSeriesNumber(m, seriesPosition);
        Put(m, "Title", title);
        // The chapter is used whenever it has a value. Chapter 7 with disk 2 gives TrackNumber "7"
        // and TrackNumberPadded "07"; with no chapter, disk 2 gives "2" and "02".
        PutNumber(m, "TrackNumber", chapter ?? diskNumber);
        Put(m, "TrackTitle", chapterTitle);
        Put(m, "Year", year);
        Put(m, "Format", format);
        Put(m, "Language", language);
        Put(m, "Bitrate", bitrate);
        Put(m, "Asin", asin);
        return m;
    }

    public static Dictionary<string, string> Book(string? author, string title, string? subtitle, string? series,
        double? seriesPosition, string year, string? format, string? language, string? isbn, string? genre,
        string? publisher)
    {
        var m = New();
        Put(m, "Author", author);
        Put(m, "Title", title);
        Put(m, "Subtitle", subtitle);
        // Books use the key Series for the series name, where audiobooks use SeriesName. Both
        // write SeriesNumber and SeriesNumberPadded.
        Put(m, "Series", series);
        PutSeriesNumber(m, seriesPosition);
        Put(m, "Year", year);
        Put(m, "Format", format);
        Put(m, "Language", language);
        Put(m, "ISBN", isbn);
        Put(m, "Genre", genre);
        Put(m, "Publisher", publisher);
        return m;
    }

    /// <summary>
    /// IssuePadded pads the whole-number part to three digits ("7" → "007", "7.5" → "007.5");
    /// CoverDate reads an ISO date ("1963-01-01") as "Jan 1963".
    /// </summary>
    public static Dictionary<string, string> Comic(string? publisher, string title, int? volume, string? issueNumber,
        string? issueTitle, string year, string? coverDate, int? startYear, string? format, string? genre,
        string? writer, string? storyArc, string? comicFormat, string? comicVariant, string? scanVersion,
        int? limitedSeriesTotal)
    {
        var m = New();
        Put(m, "Publisher", publisher);
        Put(m, "Series", title);
        PutNumber(m, "Volume", volume);
        Put(m, "Issue", issueNumber);
        if (!string.IsNullOrWhiteSpace(issueNumber))
        {
            // Surrounding spaces and any leading '#' are removed first, so "#7" is handled as "7".
            var issue = issueNumber.Trim().TrimStart('#');
            var digits = issue.TakeWhile(char.IsDigit).Count();
            // Only the leading digits are padded and the rest is kept. "7.5" has one leading
            // digit, giving "007" + ".5". "1234" stays "1234" because PadLeft never shortens. "A1"
            // has no leading digit and is kept as is.
            Put(m, "IssuePadded", digits > 0 ? issue[..digits].PadLeft(3, '0') + issue[digits..] : issue);
        }
        Put(m, "IssueTitle", issueTitle);
        Put(m, "Year", year);
        // A date read with the invariant culture becomes month and year, e.g. "2001-03-15" → "Mar
        // 2001". Text that does not parse is kept as written, and a null cover date adds nothing.
        if (DateTime.TryParse(coverDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var cover))
            Put(m, "CoverDate", cover.ToString("MMM yyyy", CultureInfo.InvariantCulture));
        else
            Put(m, "CoverDate", coverDate);
        Put(m, "SeriesFirstYear", startYear?.ToString(CultureInfo.InvariantCulture));
        Put(m, "Format", format);
        Put(m, "Genre", genre);
        Put(m, "Writer", writer);
        Put(m, "StoryArc", storyArc);
        Put(m, "Edition", comicFormat);
        Put(m, "Variant", comicVariant);
        Put(m, "Version", scanVersion);
        return m;
    }

    /// <summary>
    /// OrdinalIgnoreCase lets a template token match its key in any letter case, e.g. "title" finds
    /// "Title".
    /// </summary>
    private static Dictionary<string, string> New() => new(StringComparer.OrdinalIgnoreCase);

    private static void Put(Dictionary<string, string> m, string key, string? value)
    {
        // Whitespace-only values add no key, so the template's optional block for that token
        // drops. Kept values are trimmed, and a later Put for the same key overwrites an earlier
        // one.
        if (!string.IsNullOrWhiteSpace(value)) m[key] = value.Trim();
    }

    private static void PutNumber(Dictionary<string, string> m, string key, int? value)
    {
        // Null, zero and negative numbers all return here, so neither the key nor its padded twin
        // is written.
        if (value is not > 0) return;
        m[key] = value.Value.ToString(CultureInfo.InvariantCulture);
        // Format "00" pads to two digits: 7 → "07", 12 → "12", 123 → "123".
        m[key + "Padded"] = value.Value.ToString("00", CultureInfo.InvariantCulture);
    }

    private static void PutSeriesNumber(Dictionary<string, string> m, double? position)
    {
        // Unlike PutNumber, only null is skipped; a position of 0 is written as "0" and "00".
        if (position is null) return;
        var p = position.Value;
        // Up to two decimals are kept and trailing zeros dropped: 2 → "2", 2.5 → "2.5". The padded
        // form puts at least two digits before the point, so 2.5 → "02.5".
        m["SeriesNumber"] = p.ToString("0.##", CultureInfo.InvariantCulture);
        m["SeriesNumberPadded"] = p.ToString("00.##", CultureInfo.InvariantCulture);
    }

    /// <summary>ffprobe's codec names read as people write them ("hevc" → "H.265"); the height as is.</summary>
    private static void PutVideo(Dictionary<string, string> m, string? codec, int? height)
    {
        // Matching is on the lowercased name. Any other codec is upper-cased, e.g. "av1" → "AV1".
        // A null, empty or blank name gives no Codec key, through Put.
        Put(m, "Codec", codec?.ToLowerInvariant() switch
        {
            "hevc" or "h265" or "h.265" or "x265" => "H.265",
            "h264" or "avc" or "h.264" or "x264" => "H.264",
            null or "" => null,
            _ => codec.ToUpperInvariant()
        });
        // Resolution is the bare pixel height, e.g. "1080". A zero or missing height leaves it
        // out.
        if (height is > 0) m["Resolution"] = height.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Plex's match tags: "{tmdb-603}", "{tvdb-81189}".</summary>
    private static void PutIds(Dictionary<string, string> m, int? tmdbId, int? tvdbId)
    {
        // Doubled braces in the interpolated string are literal, so id 603 gives "{tmdb-603}".
        // Missing ids, or ids of zero or below, add no key.
        if (tmdbId is > 0) m["TmdbId"] = $"{{tmdb-{tmdbId}}}";
        if (tvdbId is > 0) m["TvdbId"] = $"{{tvdb-{tvdbId}}}";
    }
}
