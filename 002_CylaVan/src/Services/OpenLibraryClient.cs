/*
 * Talks to Open Library's JSON API for the book-metadata and book-art provider roles and for
 * author lookups. Every request goes through GetAsync. GetAsync joins a relative path onto
 * OpenLibraryBaseUrl and hands it to WebJson with the SnakeCase options, the log and an
 * "OpenLibrary" label. CoverUrl builds cover and photo links on the covers base without making a
 * request. Responses land in private shape classes and are mapped into BookCandidate, BookDetails,
 * ArtCandidate and the two public records. One HttpClient serves the object's whole life and is
 * released by Dispose.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;

namespace CylaVan.Services;

/// <summary>
/// Open Library client (no key; base addresses from AppSettings.OpenLibraryBaseUrl and
/// OpenLibraryCoversBaseUrl): book search and work details for the "openlibrary" book provider,
/// author search and author records, and book covers.
/// </summary>
public sealed class OpenLibraryClient : IBookMetadataProvider, ICanProvideBookArt, IDisposable
{
    private readonly Action<string> _log;
    private readonly AppSettings _settings;
    private readonly HttpClient _http = WebJson.CreateClient();

    /// <summary>Without settings it reads the program's (App.Settings).</summary>
    public OpenLibraryClient(Action<string> log, AppSettings? settings = null)
    {
        _log = log;
        // A null settings argument reads App.Settings. Otherwise the passed settings supply both
        // base URLs.
        _settings = settings ?? ProgramSettings();
    }

    // Kept in its own method so that a caller passing settings never touches App.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static AppSettings ProgramSettings() => App.Settings;

    public string ProviderKey => "openlibrary";
    public string DisplayName => "Open Library";
    public bool IsConfigured => true;

    // ── Books ─────────────────────────────────────────────────────────────────

    /// <summary>Works matching the title (and author); ProviderId is the work id, e.g. "OL45883W".</summary>
    public async Task<List<BookCandidate>> SearchBookAsync(string query, string? author)
    {
        // Both terms are escaped, so query "Dune" with author "Frank Herbert" requests
        // "search.json?title=Dune&limit=10&author=Frank%20Herbert". A blank author adds no author
        // filter.
        var path = $"search.json?title={Uri.EscapeDataString(query)}&limit=10"
                   + (string.IsNullOrWhiteSpace(author) ? "" : $"&author={Uri.EscapeDataString(author)}");
        var result = await GetAsync<OlSearch<OlWorkDoc>>(path);
        // A failed or empty search gives an empty list. Hits without a key are skipped, and
        // "/works/OL45883W" becomes "OL45883W". Popularity is the edition count, and a cover id
        // gives a medium-size cover URL.
        return (result?.Docs ?? []).Where(d => d.Key is not null).Select(d => new BookCandidate
        {
            ProviderKey = ProviderKey,
            ProviderId = d.Key!.Replace("/works/", ""),
            Title = d.Title,
            Author = d.AuthorName?.FirstOrDefault(),
            Year = d.FirstPublishYear,
            Popularity = d.EditionCount,
            CoverUrl = d.CoverI is int c ? CoverUrl("id", c.ToString(), "M") : null,
        }).ToList();
    }

    /// <summary>The work record, its first author's name and its first edition's ISBN and publisher.</summary>
    public async Task<BookDetails?> GetBookDetailsAsync(string bookId)
    {
        var work = await GetAsync<OlWork>($"works/{Uri.EscapeDataString(bookId)}.json");
        // A missing or unreadable work ends the lookup with null, and no author or edition request
        // is made.
        if (work is null) return null;
        // At most ten subjects become genres. The first positive cover id gives a large cover URL;
        // ids of zero or below are passed over.
        var details = new BookDetails
        {
            Title = work.Title,
            Description = TextOf(work.Description),
            Genres = (work.Subjects ?? []).Take(10).ToList(),
            CoverUrl = work.Covers?.FirstOrDefault(c => c > 0) is int cover and > 0 ? CoverUrl("id", cover.ToString(), "L") : null,
            Year = TmdbClient.YearOf(work.FirstPublishDate),
        };
        // The first author entry that has a key is used, e.g. "/authors/OL23919A", and its leading
        // slash is trimmed to form "authors/OL23919A.json". A failed author request leaves Author
        // null.
        var authorKey = work.Authors?.Select(a => a.Author?.Key).FirstOrDefault(k => k is not null);
        if (authorKey is not null)
            details.Author = (await GetAsync<OlAuthor>($"{authorKey.TrimStart('/')}.json"))?.Name;
        var editions = await GetAsync<OlEditions>($"works/{Uri.EscapeDataString(bookId)}/editions.json?limit=5");
        // Of up to five editions, the first one with any ISBN is preferred. If none has one, the
        // first edition still supplies publisher and year.
        var edition = editions?.Entries.FirstOrDefault(e => (e.Isbn13?.Count ?? 0) + (e.Isbn10?.Count ?? 0) > 0)
                      ?? editions?.Entries.FirstOrDefault();
        if (edition is not null)
        {
            // ISBN-13 is taken before ISBN-10.
            details.Isbn = edition.Isbn13?.FirstOrDefault() ?? edition.Isbn10?.FirstOrDefault();
            details.Publisher = edition.Publishers?.FirstOrDefault();
            // The edition's date fills Year only when the work gave none.
            details.Year ??= TmdbClient.YearOf(edition.PublishDate);
        }
        return details;
    }

    public async Task<List<ArtCandidate>> GetBookArtCandidatesAsync(string title, string? author, string? isbn, CancellationToken ct = default)
    {
        var list = new List<ArtCandidate>();
        // A known ISBN puts direct ISBN cover links, large then medium, ahead of the search
        // results.
        if (!string.IsNullOrWhiteSpace(isbn))
            list.Add(new ArtCandidate(CoverUrl("isbn", isbn, "L"), CoverUrl("isbn", isbn, "M"), "Open Library", null, 0, 0));
        foreach (var c in await SearchBookAsync(title, author))
            if (c.CoverUrl is not null)
                list.Add(new ArtCandidate(c.CoverUrl.Replace("-M.jpg", "-L.jpg"), c.CoverUrl, "Open Library", null, 0, 0));
        return list;
    }

    // ── Authors ───────────────────────────────────────────────────────────────

    /// <summary>Authors matching a name, best match first.</summary>
    public async Task<List<OpenLibraryAuthorResult>> SearchAuthorsAsync(string name, CancellationToken ct = default)
    {
        var result = await GetAsync<OlSearch<OlAuthorDoc>>($"search/authors.json?q={Uri.EscapeDataString(name)}&limit=10", ct);
        // Keys lose their "/authors/" prefix, so "/authors/OL23919A" → "OL23919A".
        return (result?.Docs ?? []).Where(d => d.Key is not null).Select(d => new OpenLibraryAuthorResult(
            d.Key!.Replace("/authors/", ""), d.Name, d.BirthDate, d.DeathDate, d.TopWork, d.WorkCount)).ToList();
    }

    /// <summary>The author record (bio, dates, first link, photo URL) by Open Library id, e.g. "OL23919A".</summary>
    public async Task<OpenLibraryAuthorDetails?> GetAuthorAsync(string olid, CancellationToken ct = default)
    {
        var a = await GetAsync<OlAuthor>($"authors/{Uri.EscapeDataString(olid)}.json", ct);
        if (a is null) return null;
        // The first positive photo id, if any, becomes a large image under the covers server's "a"
        // path, as ".../a/id/<id>-L.jpg". Website is the first link with a non-empty URL.
        var photo = a.Photos?.FirstOrDefault(p => p > 0);
        return new OpenLibraryAuthorDetails(olid, a.Name, TextOf(a.Bio), a.BirthDate, a.DeathDate,
            a.Links?.Select(l => l.Url).FirstOrDefault(u => !string.IsNullOrEmpty(u)),
            photo is int p and > 0 ? CoverUrl("id", p.ToString(), "L", "a") : null);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static readonly Regex MarkdownLink = new(@"\[([^\]]*)\]\((?:[^)]*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches "[text][1]" reference links, keeping the text.
    /// </summary>
    private static readonly Regex ReferenceLink = new(@"\[([^\]]*)\]\[\d+\]", RegexOptions.Compiled);
    /// <summary>
    /// Matches whole footnote lines of the form "[1]:" followed by a URL, so they can be removed.
    /// </summary>
    private static readonly Regex ReferenceDefinition = new(@"^\s*\[\d+\]:\s*\S+.*$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Matches lines made only of three or more dashes, with optional surrounding spaces.
    /// </summary>
    private static readonly Regex Rule = new(@"^\s*-{3,}\s*$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Matches "(source)" or "([source])" in any letter case, with optional inner spaces.
    /// </summary>
    private static readonly Regex SourceNote = new(@"\(\s*\[?source\]?\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Plain text from an Open Library description: HTML and entities as DescriptionText cleans
    /// them, markdown links reduced to their text, and link footnotes, "([source][1])" notes and
    /// horizontal rules dropped.
    /// </summary>
    public static string StripMarkup(string text)
    {
        // Line endings are unified to \n first, so the per-line patterns see a single line-break
        // form.
        var c = text.Replace("\r\n", "\n");
        c = ReferenceDefinition.Replace(c, "");
        c = Rule.Replace(c, "");
        // Inline links keep only their text, e.g. "[here](url)" → "here".
        c = MarkdownLink.Replace(c, "$1");
        // This must run before SourceNote: "([source][1])" becomes "(source)" here and is then
        // removed on the next line.
        c = ReferenceLink.Replace(c, "$1");
        c = SourceNote.Replace(c, "");
        return DescriptionText.Clean(c);
    }

    /// <summary>A covers URL, e.g. kind "isbn", key "9780..." size "L" → .../b/isbn/9780...-L.jpg.</summary>
    private string CoverUrl(string kind, string key, string size, string what = "b")
        => WebJson.Url(_settings.OpenLibraryCoversBaseUrl, $"{what}/{kind}/{Uri.EscapeDataString(key)}-{size}.jpg");

    /// <summary>Descriptions and bios come either as a string or as {"type": ..., "value": ...}.</summary>
    private static string? TextOf(JsonElement? e) => e switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString(),
        { ValueKind: JsonValueKind.Object } o when o.TryGetProperty("value", out var v) => v.GetString(),
        _ => null,
    };

    private Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
        => WebJson.GetAsync<T>(_http, WebJson.Url(_settings.OpenLibraryBaseUrl, path), WebJson.SnakeCase, _log, "OpenLibrary", ct);

    public void Dispose() => _http.Dispose();

    private sealed class OlSearch<T>
    {
        /// <summary>
        /// Defaults to an empty list, so a response without docs maps to no results.
        /// </summary>
        public List<T> Docs { get; set; } = [];
    }

    private sealed class OlWorkDoc
    {
        public string? Key { get; set; }
        public string? Title { get; set; }
        public List<string>? AuthorName { get; set; }
        public int? FirstPublishYear { get; set; }
        public int? CoverI { get; set; }
        /// <summary>
        /// Non-nullable, so a hit without an edition count reads as 0.
        /// </summary>
        public int EditionCount { get; set; }
    }

    private sealed class OlWork
    {
        public string? Title { get; set; }
        /// <summary>
        /// JsonElement because a description arrives either as a string or as an object, and TextOf
        /// reads both.
        /// </summary>
        public JsonElement? Description { get; set; }
        public List<string>? Subjects { get; set; }
        public List<int>? Covers { get; set; }
        public string? FirstPublishDate { get; set; }
        public List<OlWorkAuthor>? Authors { get; set; }
    }

    private sealed class OlWorkAuthor
    {
        /// <summary>
        /// Each author entry nests its key one level down, under an author object.
        /// </summary>
        public OlKey? Author { get; set; }
    }

    private sealed class OlKey
    {
        public string? Key { get; set; }
    }

    private sealed class OlEditions
    {
        /// <summary>
        /// Empty by default, so a response without entries yields no edition.
        /// </summary>
        public List<OlEdition> Entries { get; set; } = [];
    }

    private sealed class OlEdition
    {
        /// <summary>
        /// Named explicitly so these properties bind to the isbn_13 and isbn_10 keys.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("isbn_13")] public List<string>? Isbn13 { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("isbn_10")] public List<string>? Isbn10 { get; set; }
        public List<string>? Publishers { get; set; }
        public string? PublishDate { get; set; }
    }

    private sealed class OlAuthorDoc
    {
        public string? Key { get; set; }
        public string? Name { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? TopWork { get; set; }
        public int? WorkCount { get; set; }
    }

    private sealed class OlAuthor
    {
        public string? Name { get; set; }
        public JsonElement? Bio { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public List<int>? Photos { get; set; }
        public List<OlLink>? Links { get; set; }
    }

    private sealed class OlLink
    {
        public string? Url { get; set; }
    }
}

/// <summary>One hit of an Open Library author search; Olid is e.g. "OL23919A".</summary>
public sealed record OpenLibraryAuthorResult(string Olid, string? Name, string? BirthDate, string? DeathDate,
    string? TopWork, int? WorkCount);

/// <summary>An Open Library author record; PhotoUrl is the large photo on the covers server.</summary>
public sealed record OpenLibraryAuthorDetails(string Olid, string? Name, string? Bio, string? BirthDate,
    string? DeathDate, string? Website, string? PhotoUrl);
