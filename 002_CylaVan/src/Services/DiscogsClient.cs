using System.Net.Http;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Discogs API client (base address from AppSettings.DiscogsBaseUrl): an artist's releases for the
/// discography tracker. The artist endpoints need no token.
/// </summary>
public sealed class DiscogsClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http = WebJson.CreateClient();

    public DiscogsClient(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Every release listed for the artist, following the pages (100 a page).</summary>
    public async Task<List<DiscogsRelease>> GetArtistReleasesAsync(string artistId, CancellationToken ct = default)
    {
        var all = new List<DiscogsRelease>();
        for (var page = 1; ; page++)
        {
            var url = WebJson.Url(_settings.DiscogsBaseUrl, $"artists/{Uri.EscapeDataString(artistId)}/releases?per_page=100&page={page}");
            var result = await WebJson.GetAsync<DiscogsReleasePage>(_http, url, WebJson.SnakeCase, _log, "Discogs", ct);
            if (result is null) break;
            all.AddRange(result.Releases);
            if (page >= (result.Pagination?.Pages ?? 1)) break;
        }
        _log($"[Discogs] {all.Count} release(s) for artist {artistId}");
        return all;
    }

    public void Dispose() => _http.Dispose();

    private sealed class DiscogsReleasePage
    {
        public DiscogsPagination? Pagination { get; set; }
        public List<DiscogsRelease> Releases { get; set; } = [];
    }

    private sealed class DiscogsPagination
    {
        public int Pages { get; set; }
    }
}

/// <summary>One entry of an artist's Discogs release list ("master" or "release").</summary>
public sealed class DiscogsRelease
{
    public long Id { get; set; }
    public string? Title { get; set; }
    public int? Year { get; set; }
    public string? Format { get; set; }
    public string? Type { get; set; }
}
