/*
 * Looks up audiobooks in two steps: a catalog search by title and optional author yields
 * candidates keyed by ASIN, and an ASIN is then resolved to a full record from a second service.
 * Both services are called through one HttpClient that the instance owns and Dispose releases. The
 * catalog JSON is read as snake_case and the record JSON as camelCase. The art method reuses both
 * lookups: the record's cover comes first, then search covers not already listed. The private
 * classes map only the JSON fields that are read.
 */
using System.Globalization;
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan.Providers;

/// <summary>
/// The registry's "audiobook" provider: searches the Audible catalog for ASINs
/// (AppSettings.AudibleBaseUrl) and reads full records from Audnexus (AppSettings.AudnexusBaseUrl).
/// No key needed. Also an audiobook cover source.
/// </summary>
public sealed class AudiobookMetadataProvider : IAudiobookMetadataProvider, ICanProvideAudiobookArt, IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    /// <summary>
    /// Created per instance and shared by every request this provider makes; Dispose releases it.
    /// </summary>
    private readonly HttpClient _http = WebJson.CreateClient();

    public AudiobookMetadataProvider(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public string ProviderKey => "audiobook";
    public string DisplayName => "Audiobooks";
    /// <summary>
    /// No key is needed, so the provider reports itself configured unconditionally.
    /// </summary>
    public bool IsConfigured => true;

    /// <summary>Audible catalog products matching the title (and author), in Audible's relevance order.</summary>
    public async Task<List<AudiobookCandidate>> SearchAudiobookAsync(string query, string? author)
    {
        // Both values are URL-escaped, and the author filter is appended only when non-blank, with
        // at most ten results asked for. Example: query "Dune" with no author gives
        // title=Dune&num_results=10&products_sort_by=Relevance plus the response groups, and no
        // author parameter.
        var path = $"1.0/catalog/products?title={Uri.EscapeDataString(query)}&num_results=10&products_sort_by=Relevance"
                   + "&response_groups=contributors,media,product_attrs,product_desc"
                   + (string.IsNullOrWhiteSpace(author) ? "" : $"&author={Uri.EscapeDataString(author)}");
        var result = await WebJson.GetAsync<AudibleSearch>(_http, WebJson.Url(_settings.AudibleBaseUrl, path),
                                                           WebJson.SnakeCase, _log, "Audible");
        // A null response gives an empty list. Products without an ASIN are dropped because the
        // ASIN is the id later passed to the details lookup. The cover is the image under the
        // "500" key, or null when that key is absent.
        return (result?.Products ?? []).Where(p => !string.IsNullOrEmpty(p.Asin)).Select(p => new AudiobookCandidate
        {
            ProviderKey = ProviderKey,
            ProviderId = p.Asin!,
            Title = p.Title,
            Author = Names(p.Authors),
            Narrator = Names(p.Narrators),
            Year = TmdbClient.YearOf(p.ReleaseDate),
            Overview = p.MerchandisingSummary is null ? null : DescriptionText.Clean(p.MerchandisingSummary),
            CoverUrl = p.ProductImages?.GetValueOrDefault("500"),
        }).ToList();
    }

    /// <summary>The Audnexus record for an ASIN; genres only (tags are left out).</summary>
    public async Task<AudiobookDetails?> GetAudiobookDetailsAsync(string audiobookId)
    {
        // The ASIN is trimmed and upper-cased before escaping, so " b00abc " requests
        // books/B00ABC.
        var b = await WebJson.GetAsync<AudnexusBook>(_http,
            WebJson.Url(_settings.AudnexusBaseUrl, $"books/{Uri.EscapeDataString(audiobookId.Trim().ToUpperInvariant())}"),
            WebJson.CamelCase, _log, "Audnexus");
        // A record without an ASIN is treated the same as a null response: not found.
        if (b is null || string.IsNullOrEmpty(b.Asin)) return null;
        // The series position is parsed with the invariant culture, so "1.5" gives 1.5 in any
        // locale; a missing or unparsable position gives null. Summary is preferred over
        // Description for the overview.
        return new AudiobookDetails
        {
            Asin = b.Asin,
            Title = b.Title,
            Author = Names(b.Authors),
            Narrator = Names(b.Narrators),
            Year = TmdbClient.YearOf(b.ReleaseDate),
            Publisher = b.PublisherName,
            RuntimeMinutes = b.RuntimeLengthMin,
            Series = b.SeriesPrimary?.Name,
            SeriesPosition = double.TryParse(b.SeriesPrimary?.Position, NumberStyles.Float, CultureInfo.InvariantCulture, out var pos) ? pos : null,
            Overview = DescriptionText.Clean(b.Summary ?? b.Description),
            CoverUrl = b.Image,
            Genres = (b.Genres ?? []).Where(g => g.Type == "genre" && !string.IsNullOrEmpty(g.Name)).Select(g => g.Name!).ToList(),
        };
    }

    /// <summary>The Audnexus cover for a known ASIN, then the covers of the catalog search hits.</summary>
    public async Task<List<ArtCandidate>> GetAudiobookArtCandidatesAsync(string title, string? author, string? asin, CancellationToken ct = default)
    {
        var list = new List<ArtCandidate>();
        // The details lookup runs only for a non-blank ASIN, and its cover is kept only when
        // non-empty.
        if (!string.IsNullOrWhiteSpace(asin) && (await GetAudiobookDetailsAsync(asin))?.CoverUrl is { Length: > 0 } cover)
            list.Add(new ArtCandidate(cover, cover, "Audnexus", null, 0, 0));
        // A search cover whose URL is already in the list is skipped, so a cover equal to the
        // record's appears once.
        foreach (var c in await SearchAudiobookAsync(title, author))
            if (!string.IsNullOrEmpty(c.CoverUrl) && list.All(a => a.Url != c.CoverUrl))
                list.Add(new ArtCandidate(c.CoverUrl, c.CoverUrl, "Audible", null, 0, 0));
        return list;
    }

    /// <summary>
    /// Returns null rather than an empty string when no non-blank names remain, so callers see a
    /// missing value instead of "".
    /// </summary>
    private static string? Names(List<NamedPerson>? people)
    {
        var names = (people ?? []).Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    public void Dispose() => _http.Dispose();

    private sealed class NamedPerson
    {
        public string? Name { get; set; }
    }

    private sealed class AudibleSearch
    {
        public List<AudibleProduct> Products { get; set; } = [];
    }

    private sealed class AudibleProduct
    {
        public string? Asin { get; set; }
        public string? Title { get; set; }
        public List<NamedPerson>? Authors { get; set; }
        public List<NamedPerson>? Narrators { get; set; }
        public string? ReleaseDate { get; set; }
        public string? MerchandisingSummary { get; set; }
        public Dictionary<string, string>? ProductImages { get; set; }
    }

    private sealed class AudnexusBook
    {
        public string? Asin { get; set; }
        public string? Title { get; set; }
        public List<NamedPerson>? Authors { get; set; }
        public List<NamedPerson>? Narrators { get; set; }
        public string? Description { get; set; }
        public string? Summary { get; set; }
        public string? PublisherName { get; set; }
        public string? ReleaseDate { get; set; }
        public int? RuntimeLengthMin { get; set; }
        public string? Image { get; set; }
        public AudnexusSeries? SeriesPrimary { get; set; }
        public List<AudnexusGenre>? Genres { get; set; }
    }

    private sealed class AudnexusSeries
    {
        public string? Name { get; set; }
        public string? Position { get; set; }
    }

    private sealed class AudnexusGenre
    {
        public string? Name { get; set; }
        public string? Type { get; set; }
    }
}
