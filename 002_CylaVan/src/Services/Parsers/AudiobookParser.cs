/*
 * Builds audiobook metadata for one file in up to three steps: TagLib tags first, then the folder
 * layout or file name for whatever the tags lack, then, only when the tag score is below 80, the
 * first audiobook search result and its provider details. Tag values for book and author always
 * win over provider values. The provider fills narrator, year, cover, series, ASIN and description
 * only where they are still empty, and sets genres when its details list any. Tag-read and look-up
 * failures are logged, and the result is still returned with whatever was gathered.
 */
using System.Text.RegularExpressions;
using CylaVan.Interfaces;
using CylaVan.Models;

namespace CylaVan.Services.Parsers;

/// <summary>
/// Parses an audiobook file (or one part of it): the book from the tags (album = book, title =
/// part, album artist or artist = author, composer = narrator), else from the folders ("Author/
/// Book/01 - Part.mp3") or the name ("Author - Book"). Below 80 tag points the audiobook providers
/// are searched for the rest.
/// </summary>
public sealed class AudiobookParser : IContentTypeParser
{
    private readonly MetadataService _metadata;
    private readonly Action<string> _log;

    public ContentType ContentType => ContentType.Audiobook;

    public AudiobookParser(AppSettings settings, MetadataService metadata, Action<string> log)
    {
        _metadata = metadata;
        _log = log;
    }

    public async Task<ParsedMediaBase> ParseAsync(string filePath) => await ParseAudiobookAsync(filePath);

    public async Task<ParsedAudiobookMedia> ParseAudiobookAsync(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        string? book = null, part = null, author = null, narrator = null;
        int? year = null, track = null, trackCount = null;
        try
        {
            // The TagLib file is disposed when this block ends. Any failure while opening or
            // reading it is logged below, and parsing goes on from the path with every tag value
            // still null.
            using var tfile = TagLib.File.Create(filePath);
            var t = tfile.Tag;
            book = Blank(t.Album);
            part = Blank(t.Title);
            // The album artist is preferred over the first performer. Blank turns whitespace-only
            // tags into null, so the later ?? fallbacks to folder and provider values still apply.
            author = t.AlbumArtists.Length > 0 ? Blank(t.AlbumArtists[0]) : t.Performers.Length > 0 ? Blank(t.Performers[0]) : null;
            narrator = t.Composers.Length > 0 ? Blank(t.Composers[0]) : null;
            // TagLib reports an unset year or track as 0; it is mapped to null here so that a
            // provider value can replace it.
            year = t.Year > 0 ? (int)t.Year : null;
            track = t.Track > 0 ? (int)t.Track : null;
            trackCount = t.TrackCount > 0 ? (int)t.TrackCount : null;
        }
        catch (Exception ex)
        {
            _log($"[Parser] Could not read tags from \"{fileName}\": {ex.Message}");
        }

        var (folderAuthor, folderBook) = FromPath(filePath);
        var result = new ParsedAudiobookMedia
        {
            OriginalName = filePath,
            Title = book ?? folderBook,
            TrackTitle = part,
            TrackNumber = track,
            TrackCount = trackCount,
            Author = author ?? folderAuthor,
            Narrator = narrator,
            Year = year,
        };
        // The album slot is passed as null, so an audiobook scores at most 90. It reaches 80 only
        // when book, author and year tags are all present: 40 + 30 + 20 = 90, while book and
        // author alone give 70.
        result.Confidence = ParserUtilities.ScoreTagCompleteness(ContentType.Audiobook, book, author, null, year);
        if (result.Confidence >= 80)
        {
            result.DebugInfo = $"Tags: \"{result.Title}\" by {result.Author} ({result.Year})";
            _log($"[Parser] Audiobook \"{fileName}\" → \"{result.Title}\" confidence={result.Confidence} (tags)");
            return result;
        }

        try
        {
            // The search runs on the tag values or, where they are missing, on the folder and name
            // guesses. Only the first candidate is used.
            var candidates = await _metadata.SearchAudiobookAsync(result.Title, result.Author);
            if (candidates.Count > 0)
            {
                var best = candidates[0];
                if (book == null && !string.IsNullOrWhiteSpace(best.Title)) result.Title = best.Title;
                // The author tag wins, then the provider's author, then the folder guess already
                // in the result.
                result.Author = author ?? best.Author ?? result.Author;
                result.Narrator ??= best.Narrator;
                result.Year ??= best.Year;
                result.CoverUrl ??= best.CoverUrl;
                // The score can only rise. For example, tags scoring 70 and a folder book name
                // that is 85 % alike to the provider title give 85.
                result.Confidence = Math.Max(result.Confidence, ParserUtilities.ScoreNonVideoConfidence(folderBook, best.Title ?? ""));
                result.DebugInfo = $"Audiobook API: \"{best.Title}\" by {best.Author} ({best.Year})";

                // A second call fetches details for the chosen candidate by its provider key and
                // id. A null result leaves these fields as they are.
                var details = await _metadata.GetAudiobookDetailsAsync(best.ProviderKey, best.ProviderId);
                if (details != null)
                {
                    result.Series ??= details.Series;
                    result.SeriesPosition ??= details.SeriesPosition;
                    result.Asin ??= details.Asin;
                    result.Description ??= details.Overview;
                    result.CoverUrl ??= details.CoverUrl;
                    if (details.Genres.Count > 0) result.Genres = details.Genres;
                }
            }
        }
        catch (Exception ex)
        {
            _log($"[Parser] Audiobook enrichment failed for \"{fileName}\": {ex.Message}");
            result.DebugInfo = $"API error: {ex.Message}";
        }
        // DebugInfo is still empty here only when the search returned no candidates and did not
        // throw.
        if (string.IsNullOrEmpty(result.DebugInfo)) result.DebugInfo = "No metadata provider returned results";
        _log($"[Parser] Audiobook \"{fileName}\" → \"{result.Title}\" by {result.Author ?? "n/a"} confidence={result.Confidence}");
        return result;
    }

    /// <summary>
    /// "…/Author/Book/01 - Part.mp3" gives (Author, Book); a single file named "Author - Book.m4b"
    /// gives the same. Otherwise the cleaned file name is the book.
    /// </summary>
    internal static (string? Author, string Book) FromPath(string filePath)
    {
        var name = ParserUtilities.CleanNonVideoTitle(Path.GetFileNameWithoutExtension(filePath));
        // The split happens at the first " - " whose left side contains no hyphen, so "Author -
        // Book" gives ("Author", "Book").
        var dash = Regex.Match(name, @"^(?<a>[^-]+?)\s+-\s+(?<b>.+)$");
        var folder = Path.GetDirectoryName(filePath);
        var bookFolder = Path.GetFileName(folder) ?? "";
        // The raw file name is tested rather than the cleaned one, since cleaning strips a leading
        // track number. "01 - Part", "Chapter 3" and "Disc 2" all mark a part file.
        bool partFile = Regex.IsMatch(Path.GetFileNameWithoutExtension(filePath), @"^\s*\d{1,3}\b|\b(?:part|chapter|disc|cd)\s*\d+", RegexOptions.IgnoreCase);
        // A folder whose name contains "audiobook" is taken as a collection folder, not a book,
        // and the name-based reading below is used instead.
        if (partFile && bookFolder.Length > 0 && !bookFolder.Contains("audiobook", StringComparison.OrdinalIgnoreCase))
        {
            var authorFolder = Path.GetFileName(Path.GetDirectoryName(folder)) ?? "";
            // The grandparent folder is the author unless it is empty or is itself an "audiobook"
            // collection folder, in which case the author is null.
            return (authorFolder.Length == 0 || authorFolder.Contains("audiobook", StringComparison.OrdinalIgnoreCase) ? null : authorFolder,
                    ParserUtilities.CleanNonVideoTitle(bookFolder));
        }
        return dash.Success ? (dash.Groups["a"].Value.Trim(), dash.Groups["b"].Value.Trim()) : (null, name);
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
