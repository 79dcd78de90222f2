/*
 * Searches Deezer's public API for albums and artists and turns the replies into the program's
 * album candidates, album details and art candidates. Each public method builds a relative path,
 * and GetAsync sends it through the one shared HttpClient to the base address taken from settings,
 * deserializing into the private reply classes below. The art methods reuse the album search or
 * run an artist search, so each art lookup costs one request and album details cost two. A null
 * reply or list leaves an empty result rather than an error.
 */
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;

namespace CylaVan.Services;

/// <summary>
/// Deezer public API client (no key; base address from AppSettings.DeezerBaseUrl): album search
/// and album details with the tracklist. The registry's "deezer" music provider, and an album and
/// artist art source.
/// </summary>
public sealed class DeezerClient : IMusicMetadataProvider, ICanProvideAlbumArt, ICanProvideArtistArt, IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    /// <summary>
    /// Owned by this instance and released in Dispose; every request in the class goes through it.
    /// </summary>
    private readonly HttpClient _http = WebJson.CreateClient();

    public DeezerClient(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public string ProviderKey => "deezer";
    public string DisplayName => "Deezer";
    public bool IsConfigured => true;

    /// <summary>Albums matching the title, narrowed by artist when one is given.</summary>
    public async Task<List<MusicAlbumCandidate>> SearchAlbumMetadataAsync(string query, string? artist, CancellationToken ct = default)
    {
        // Example: "Abbey Road" by "The Beatles" becomes album:"Abbey Road" artist:"The Beatles",
        // and the whole string is then escaped into the URL.
        var q = string.IsNullOrWhiteSpace(artist) ? $"album:\"{query}\"" : $"album:\"{query}\" artist:\"{artist}\"";
        var page = await GetAsync<DeezerPage<DeezerAlbum>>($"search/album?q={Uri.EscapeDataString(q)}", ct);
        // A missing page or data list gives an empty list; the extra-large cover is preferred and
        // the big one is the fallback.
        return (page?.Data ?? []).Select(a => new MusicAlbumCandidate
        {
            ProviderKey = ProviderKey,
            ProviderId = a.Id.ToString(),
            Title = a.Title,
            Artist = a.Artist?.Name,
            Year = TmdbClient.YearOf(a.ReleaseDate),
            CoverUrl = a.CoverXl ?? a.CoverBig,
        }).ToList();
    }

    /// <summary>GET /album/{id} and its /tracks (which carry the disc and track numbers).</summary>
    public async Task<MusicAlbumDetails?> GetAlbumMetadataDetailsAsync(string albumId, CancellationToken ct = default)
    {
        var album = await GetAsync<DeezerAlbum>($"album/{Uri.EscapeDataString(albumId)}", ct);
        // An Id of 0 means the reply held no album, so it is treated as not found and the tracks
        // request is not sent.
        if (album is null || album.Id == 0) return null;
        // One request with limit=500 gets the whole tracklist without paging; a null reply leaves
        // the album with no tracks.
        var tracks = await GetAsync<DeezerPage<DeezerTrack>>($"album/{Uri.EscapeDataString(albumId)}/tracks?limit=500", ct);
        // A DiskNumber of 0 becomes disc 1; TrackPosition is copied as is.
        return new MusicAlbumDetails
        {
            Title = album.Title,
            Artist = album.Artist?.Name,
            Year = TmdbClient.YearOf(album.ReleaseDate),
            Label = album.Label,
            CoverUrl = album.CoverXl ?? album.CoverBig,
            Genres = (album.Genres?.Data ?? []).Select(g => g.Name).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList(),
            Tracks = (tracks?.Data ?? []).Select(t => new MusicAlbumTrack
            {
                DiscNumber = t.DiskNumber > 0 ? t.DiskNumber : 1,
                TrackNumber = t.TrackPosition,
                Title = t.Title ?? "",
            }).ToList(),
        };
    }

    /// <summary>
    /// The path is joined to the DeezerBaseUrl read at each call, so a changed setting applies to
    /// the next request.
    /// </summary>
    private Task<T?> GetAsync<T>(string path, CancellationToken ct)
        => WebJson.GetAsync<T>(_http, WebJson.Url(_settings.DeezerBaseUrl, path), WebJson.SnakeCase, _log, "Deezer", ct);

    // ── IMusicMetadataProvider ────────────────────────────────────────────────

    public Task<List<MusicAlbumCandidate>> SearchAlbumAsync(string query, string? artist) => SearchAlbumMetadataAsync(query, artist);
    /// <summary>
    /// These interface members take no token, so they pass the default, non-cancelling one.
    /// </summary>
    public Task<MusicAlbumDetails?> GetAlbumDetailsAsync(string albumId) => GetAlbumMetadataDetailsAsync(albumId);

    // ── Art ───────────────────────────────────────────────────────────────────

    public async Task<List<ArtCandidate>> GetAlbumArtCandidatesAsync(string albumTitle, string? artist, CancellationToken ct = default)
        => (await SearchAlbumMetadataAsync(albumTitle, artist, ct))
            .Where(c => !string.IsNullOrEmpty(c.CoverUrl))
            .Select(c => new ArtCandidate(c.CoverUrl!, c.CoverUrl, "Deezer", null, 0, 0))
            .ToList();

    /// <summary>
    /// Only artists whose name equals the search text, ignoring case, and who have an extra-large
    /// picture are kept; a search for "Queen" drops "Queens of the Stone Age".
    /// </summary>
    public async Task<List<ArtCandidate>> GetArtistArtCandidatesAsync(string artistName, CancellationToken ct = default)
    {
        var page = await GetAsync<DeezerPage<DeezerArtist>>($"search/artist?q={Uri.EscapeDataString(artistName)}", ct);
        return (page?.Data ?? [])
            .Where(a => string.Equals(a.Name, artistName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(a.PictureXl))
            .Select(a => new ArtCandidate(a.PictureXl!, a.PictureMedium ?? a.PictureXl, "Deezer", null, 0, 0))
            .ToList();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Wraps the list replies; Data starts empty so a reply without it still reads as an empty
    /// list.
    /// </summary>
    private sealed class DeezerPage<T>
    {
        public List<T> Data { get; set; } = [];
    }

    private sealed class DeezerAlbum
    {
        public long Id { get; set; }
        public string? Title { get; set; }
        public string? CoverBig { get; set; }
        public string? CoverXl { get; set; }
        public string? ReleaseDate { get; set; }
        public string? Label { get; set; }
        public DeezerArtist? Artist { get; set; }
        /// <summary>
        /// Genre entries reuse the artist class because only their Name is read.
        /// </summary>
        public DeezerPage<DeezerArtist>? Genres { get; set; }
    }

    private sealed class DeezerArtist
    {
        public string? Name { get; set; }
        public string? PictureMedium { get; set; }
        public string? PictureXl { get; set; }
    }

    private sealed class DeezerTrack
    {
        public string? Title { get; set; }
        public int TrackPosition { get; set; }
        public int DiskNumber { get; set; }
    }
}
