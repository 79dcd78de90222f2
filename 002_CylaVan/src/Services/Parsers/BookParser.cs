/*
 * Builds a ParsedBookMedia for one file by layering metadata sources in a fixed order. First come
 * embedded tags read with TagLib, then ebook package metadata that fills only still-empty title,
 * author and year, then a metadata-service search and a details fetch. A tag completeness score
 * decides whether the network phases run: at 80 or above the result returns straight after the
 * local phases. Values taken from tags or ebook metadata are never replaced by API data, but the
 * filename-derived title is. Each phase catches and logs its own exceptions, so a failing source
 * leaves the partial result intact.
 */
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;

namespace CylaVan.Services.Parsers;

public sealed class BookParser : IContentTypeParser
{
    private readonly MetadataService   _metadata;
    /// <summary>
    /// May hold null despite its non-nullable type; ParseBookAsync tests it and skips the ebook
    /// phase when no reader was supplied.
    /// </summary>
    private readonly EbookMetadataReader _ebookReader;
    private readonly Action<string>    _log;

    public ContentType ContentType => ContentType.Book;

    public BookParser(AppSettings settings, MetadataService metadata, Action<string> log, EbookMetadataReader? ebookReader = null)
    {
        _metadata   = metadata;
        _log        = log;
        _ebookReader = ebookReader!;
    }

    /// <summary>
    /// Meets the interface by upcasting the finished ParsedBookMedia in a continuation.
    /// </summary>
    public Task<ParsedMediaBase> ParseAsync(string filePath)
        => ParseBookAsync(filePath).ContinueWith(t => (ParsedMediaBase)t.Result);

    public async Task<ParsedBookMedia> ParseBookAsync(string filePath)
    {
        var rawFilename = Path.GetFileName(filePath);
        // The cleaned filename is the fallback display title and search query whenever neither
        // tags nor ebook metadata supply a title.
        var cleanedName = ParserUtilities.CleanNonVideoTitle(Path.GetFileNameWithoutExtension(filePath));
        _log($"[Parser] ── Book parse start: \"{rawFilename}\"");
        _log($"[Parser] Cleaned filename query: \"{cleanedName}\"");

        // Phase 1: TagLib
        string? tagTitle = null;
        int? tagYear = null;
        string? tagAuthor = null;
        try
        {
            // TagLib throws for formats it cannot open; the catch below logs that and the parse
            // continues with filename and ebook data.
            using var tagFile = TagLib.File.Create(filePath);
            var tag = tagFile.Tag;
            // Blank titles and a zero year are turned into null so the ebook and API phases treat
            // them as missing. The author is the first performer, else the first composer.
            tagTitle  = string.IsNullOrWhiteSpace(tag.Title)           ? null : tag.Title.Trim();
            tagYear   = tag.Year > 0                                   ? (int)tag.Year : null;
            tagAuthor = tag.Performers.Length > 0                      ? tag.Performers[0].Trim()
                       : tag.Composers.Length > 0                      ? tag.Composers[0].Trim()
                       : null;
            _log($"[Parser] Tags read — title=\"{tagTitle ?? "(none)"}\" author=\"{tagAuthor ?? "(none)"}\" year={tagYear?.ToString() ?? "(none)"}");
        }
        catch (Exception ex)
        {
            _log($"[Parser] Could not read tags from \"{rawFilename}\": {ex.Message}");
        }

        // Phase 1b: Ebook-specific metadata (epub OPF / Calibre)
        string? ebookCoverLocal = null;
        if (_ebookReader != null)
        {
            _log($"[Parser] Attempting ebook metadata read (epub OPF / Calibre) for \"{rawFilename}\"");
            try
            {
                var ebookMeta = _ebookReader.ReadMetadata(filePath);
                if (ebookMeta != null)
                {
                    var supplemented = new List<string>();
                    // Ebook values only fill gaps left by tags. For example, tags with a title but
                    // no author plus ebook data with both adds only the author, and the log lists
                    // just that field.
                    if (tagTitle == null && ebookMeta.Title != null)
                    {
                        tagTitle = ebookMeta.Title;
                        supplemented.Add($"title=\"{ebookMeta.Title}\"");
                    }
                    if (tagAuthor == null && ebookMeta.Author != null)
                    {
                        tagAuthor = ebookMeta.Author;
                        supplemented.Add($"author=\"{ebookMeta.Author}\"");
                    }
                    if (tagYear == null && ebookMeta.Year.HasValue)
                    {
                        tagYear = ebookMeta.Year;
                        supplemented.Add($"year={ebookMeta.Year}");
                    }
                    // Taken as-is because no earlier phase can set a local cover.
                    ebookCoverLocal = ebookMeta.CoverLocal;
                    if (!string.IsNullOrEmpty(ebookMeta.CoverLocal))
                    {
                        supplemented.Add($"coverLocal=\"{ebookMeta.CoverLocal}\"");
                    }
                    _log(supplemented.Count > 0
                        ? $"[Parser] Ebook metadata supplemented: {string.Join(", ", supplemented)}"
                        : $"[Parser] Ebook metadata read but all fields already populated from tags");
                }
                else
                {
                    _log($"[Parser] No ebook metadata found for \"{rawFilename}\"");
                }
            }
            catch (Exception ex)
            {
                _log($"[Parser] Ebook metadata read failed for \"{rawFilename}\": {ex.Message}");
            }
        }

        // Phase 2: Build preliminary result and score
        var result = new ParsedBookMedia
        {
            OriginalName = filePath,
            Title        = tagTitle ?? cleanedName,
            Year         = tagYear,
            Author       = tagAuthor,
            CoverLocal   = ebookCoverLocal
        };
        // The score uses only title, author and year; the fourth scored input is passed as null.
        result.Confidence = ParserUtilities.ScoreTagCompleteness(
            ContentType.Book, tagTitle, tagAuthor, null, tagYear);
        _log($"[Parser] Tag completeness score: {result.Confidence} (displayTitle=\"{tagTitle ?? "(none)"}\" creator=\"{tagAuthor ?? "(none)"}\" year={tagYear?.ToString() ?? "(none)"})");

        // At 80 or more the API is never called, so Series, Isbn, Description, CoverUrl and Genres
        // stay unset. With title "Dune", author "X" and year 1965, DebugInfo reads Tags: "Dune" by
        // X (1965).
        if (result.Confidence >= 80)
        {
            var a = result.Author ?? "";
            result.DebugInfo = $"Tags: \"{result.Title}\"{(a.Length > 0 ? " by " + a : "")} ({result.Year})";
            _log($"[Parser] Tag confidence {result.Confidence} ≥ 80 — skipping API lookup");
            _log($"[Parser] Book \"{rawFilename}\" → \"{result.Title}\" confidence={result.Confidence} (tags)");
            return result;
        }

        // Phase 3: API enrichment
        var searchQuery = tagTitle ?? cleanedName;
        _log($"[Parser] Tag confidence {result.Confidence} < 80 — proceeding to API lookup with query \"{searchQuery}\"{(tagAuthor != null ? $" author \"{tagAuthor}\"" : "")}");

        try
        {
            var candidates = await _metadata.SearchBookAsync(searchQuery, tagAuthor);
            if (candidates.Count > 0)
            {
                // Only the first candidate is used; any others are ignored.
                var best = candidates[0];
                // Confidence comes from the similarity between the query and the candidate title.
                // Math.Max below lets an API match raise the tag score but never lower it.
                var apiConf = ParserUtilities.ScoreNonVideoConfidence(searchQuery, best.Title ?? "");
                _log($"[Parser] Best book candidate: \"{best.Title}\" by {best.Author ?? "unknown"} ({best.Year}) — provider={best.ProviderKey} id={best.ProviderId} similarityScore→conf={apiConf}");

                // Merge: tags always win over API for displayed fields
                if (tagTitle == null) result.Title  = best.Title ?? result.Title;
                if (tagYear  == null) result.Year   = best.Year;
                // ??= keeps any author, series or cover already found and takes the candidate's
                // value only where nothing is set.
                result.Author     ??= best.Author;
                result.Series     ??= best.Series;
                result.CoverUrl   ??= best.CoverUrl;
                result.Confidence =   Math.Max(result.Confidence, apiConf);

                // Phase 4: Details fetch — only if we have an API ID to follow up with
                if (!string.IsNullOrEmpty(best.ProviderId))
                {
                    _log($"[Parser] Fetching full book details for id={best.ProviderId} via {best.ProviderKey}");
                    var full = await _metadata.GetBookDetailsAsync(best.ProviderKey, best.ProviderId);
                    if (full is not null)
                    {
                        result.Isbn         ??= full.Isbn;
                        result.Series       ??= full.Series;
                        result.SeriesPosition ??= full.SeriesPosition;
                        result.Description  ??= full.Description;
                        result.CoverUrl     ??= full.CoverUrl;
                        result.CoverLocal   ??= full.CoverLocal;
                        // Genres are replaced outright rather than null-coalesced, but an empty
                        // list from the provider leaves the existing value.
                        if (full.Genres.Count > 0) result.Genres = full.Genres;
                        // Prefers the detailed record's title and year, falling back to the search
                        // candidate's.
                        result.DebugInfo = $"Book: \"{full.Title ?? best.Title}\" ({full.Year ?? best.Year})";
                        _log($"[Parser] Book details applied — isbn={full.Isbn ?? "n/a"} series=\"{full.Series ?? "none"}\" seriesPos={full.SeriesPosition?.ToString() ?? "n/a"} genres=[{string.Join(", ", full.Genres)}] coverUrl={(!string.IsNullOrEmpty(full.CoverUrl) ? "yes" : "none")} coverLocal={(!string.IsNullOrEmpty(full.CoverLocal) ? full.CoverLocal : "none")}");
                    }
                    else
                    {
                        _log($"[Parser] Book details fetch returned null for id={best.ProviderId}");
                    }
                }
                else
                {
                    _log($"[Parser] No ProviderId on best candidate — skipping details fetch");
                }

                // Covers the case where no details were applied, so DebugInfo still names the
                // matched book.
                if (string.IsNullOrEmpty(result.DebugInfo)) result.DebugInfo = $"Book API: \"{best.Title}\" ({best.Year})";
            }
            else
            {
                _log($"[Parser] No book candidates returned for \"{searchQuery}\"");
            }
        }
        catch (Exception ex)
        {
            _log($"[Parser] Book enrichment failed for \"{rawFilename}\": {ex.Message}");
            if (string.IsNullOrEmpty(result.DebugInfo))
                result.DebugInfo = $"API error: {ex.Message}";
        }

        // Reached when the search returned no candidates, so the result always carries some
        // DebugInfo.
        if (string.IsNullOrEmpty(result.DebugInfo))
            result.DebugInfo = "No metadata provider returned results";

        _log($"[Parser] ── Book \"{rawFilename}\" complete → title=\"{result.Title}\" author=\"{result.Author ?? "n/a"}\" year={result.Year?.ToString() ?? "n/a"} confidence={result.Confidence}");
        return result;
    }
}
