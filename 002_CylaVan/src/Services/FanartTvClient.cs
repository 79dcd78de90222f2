/*
 * Fetches fanart.tv art for a movie or a series and turns each image list into ranked art-picker
 * candidates. Every candidate method fetches its record through GetMovieArtAsync or
 * GetSeriesArtAsync, which call GetAsync to build the keyed URL and have WebJson read the JSON
 * into FanartTvMovieArt or FanartTvSeriesArt. Candidates then drops images without a URL and
 * orders the rest through Ranked. Nothing is cached, so each candidate call makes its own request.
 * Without an API key no request is made and every candidate list comes back empty, because a null
 * record gives a null list and Ranked treats that as empty.
 */
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// fanart.tv v3 client: movie art by TMDB id, series art by TVDB id (api_key query parameter, base
/// address from AppSettings.FanartTvBaseUrl). Also a movie/TV art source for the art picker.
/// </summary>
public sealed class FanartTvClient : ICanProvideMovieArt, ICanProvideTvArt, IDisposable
{
    /// <summary>
    /// A blank or whitespace key makes IsConfigured false, and the fetch methods then return null
    /// without a request.
    /// </summary>
    private readonly string _apiKey;
    /// <summary>
    /// FanartTvBaseUrl is read on each request, not captured here.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    /// <summary>
    /// The client belongs to this instance and is released in Dispose.
    /// </summary>
    private readonly HttpClient _http = WebJson.CreateClient();

    public FanartTvClient(string apiKey, AppSettings settings, Action<string> log)
    {
        _apiKey = apiKey;
        _settings = settings;
        _log = log;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_apiKey);

    public Task<FanartTvMovieArt?> GetMovieArtAsync(int tmdbId, CancellationToken ct = default)
        => IsConfigured ? GetAsync<FanartTvMovieArt>($"movies/{tmdbId}", ct) : Task.FromResult<FanartTvMovieArt?>(null);

    public Task<FanartTvSeriesArt?> GetSeriesArtAsync(int tvdbId, CancellationToken ct = default)
        => IsConfigured ? GetAsync<FanartTvSeriesArt>($"tv/{tvdbId}", ct) : Task.FromResult<FanartTvSeriesArt?>(null);

    /// <summary>
    /// The key is escaped and added as the only query parameter, so the path passed in must not
    /// carry a "?" of its own.
    /// </summary>
    private Task<T?> GetAsync<T>(string path, CancellationToken ct)
        => WebJson.GetAsync<T>(_http, WebJson.Url(_settings.FanartTvBaseUrl, path) + "?api_key=" + Uri.EscapeDataString(_apiKey),
                               WebJson.SnakeCase, _log, "FanartTv", ct);

    /// <summary>
    /// The most-liked image in the wanted language, else in English, else without language
    /// ("00" or blank), else any; null for an empty list.
    /// </summary>
    public static string? BestUrl(List<FanartTvImage>? images, string? lang)
        => Ranked(images, lang).FirstOrDefault()?.Url;

    /// <summary>BestUrl among the posters of one season (fanart.tv gives the season as text).</summary>
    public static string? BestSeasonPosterUrl(List<FanartTvImage>? images, int season, string? lang)
        => BestUrl(images?.Where(i => i.Season == season.ToString()).ToList(), lang);

    /// <summary>
    /// Orders images by tier, then by most likes; OrderBy is stable, so equal tiers and likes keep
    /// the server's order. For example, with lang "de" and images de (5 likes), fr (30), "00" (20)
    /// and en (9), the order is de, en, "00", fr. A null lang skips the first tier, so English
    /// comes first.
    /// </summary>
    private static IEnumerable<FanartTvImage> Ranked(IEnumerable<FanartTvImage>? images, string? lang)
        => (images ?? [])
            .Where(i => !string.IsNullOrEmpty(i.Url))
            .OrderBy(i => lang is not null && string.Equals(i.Lang, lang, StringComparison.OrdinalIgnoreCase) ? 0
                        : string.Equals(i.Lang, "en", StringComparison.OrdinalIgnoreCase) ? 1
                        : string.IsNullOrEmpty(i.Lang) || i.Lang == "00" ? 2 : 3)
            .ThenByDescending(i => i.Likes);

    /// <summary>
    /// Without a lang, as for fanart, banners and logos, English images rank first. The URL fills
    /// both of ArtCandidate's first two fields, and the last is always 0.
    /// </summary>
    private static List<ArtCandidate> Candidates(IEnumerable<FanartTvImage>? images, string? lang = null)
        => Ranked(images, lang).Select(i => new ArtCandidate(i.Url!, i.Url, "Fanart.tv", i.Lang, i.Likes, 0)).ToList();

    // ── ICanProvideMovieArt / ICanProvideTvArt ────────────────────────────────

    public async Task<List<ArtCandidate>> GetMoviePosterCandidatesAsync(int tmdbId, string? lang, CancellationToken ct = default)
        => Candidates((await GetMovieArtAsync(tmdbId, ct))?.MoviePoster, lang);

    public async Task<List<ArtCandidate>> GetMovieFanartCandidatesAsync(int tmdbId, CancellationToken ct = default)
        => Candidates((await GetMovieArtAsync(tmdbId, ct))?.MovieBackground);

    public async Task<List<ArtCandidate>> GetMovieLogoCandidatesAsync(int tmdbId, CancellationToken ct = default)
    {
        var art = await GetMovieArtAsync(tmdbId, ct);
        // HD logos come before standard ones, and each group is ranked on its own, so a much-liked
        // standard logo still follows every HD logo.
        return [.. Candidates(art?.HdMovieLogo), .. Candidates(art?.MovieLogo)];
    }

    public async Task<List<ArtCandidate>> GetMovieBannerCandidatesAsync(int tmdbId, CancellationToken ct = default)
        => Candidates((await GetMovieArtAsync(tmdbId, ct))?.MovieBanner);

    public async Task<List<ArtCandidate>> GetMovieClearArtCandidatesAsync(int tmdbId, CancellationToken ct = default)
    {
        var art = await GetMovieArtAsync(tmdbId, ct);
        // HD clear art is listed before the plain movie art, each group ranked separately.
        return [.. Candidates(art?.HdClearArt), .. Candidates(art?.MovieArt)];
    }

    /// <summary>fanart.tv keys series by TVDB id, so without one there is nothing.</summary>
    public async Task<List<ArtCandidate>> GetTvPosterCandidatesAsync(int tmdbId, int? tvdbId, string? lang, CancellationToken ct = default)
        => tvdbId is null ? [] : Candidates((await GetSeriesArtAsync(tvdbId.Value, ct))?.TvPoster, lang);

    /// <summary>
    /// A missing TVDB id returns an empty list without a request.
    /// </summary>
    public async Task<List<ArtCandidate>> GetTvFanartCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => tvdbId is null ? [] : Candidates((await GetSeriesArtAsync(tvdbId.Value, ct))?.ShowBackground);

    public async Task<List<ArtCandidate>> GetTvLogoCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
    {
        if (tvdbId is null) return [];
        var art = await GetSeriesArtAsync(tvdbId.Value, ct);
        // HD TV logos come first, then those from the "clearlogo" list, each group ranked on its
        // own.
        return [.. Candidates(art?.HdTvLogo), .. Candidates(art?.TvLogo)];
    }

    public async Task<List<ArtCandidate>> GetTvBannerCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => tvdbId is null ? [] : Candidates((await GetSeriesArtAsync(tvdbId.Value, ct))?.TvBanner);

    public async Task<List<ArtCandidate>> GetTvClearArtCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => tvdbId is null ? [] : Candidates((await GetSeriesArtAsync(tvdbId.Value, ct))?.HdClearArt);

    /// <summary>
    /// The season is matched as text against seasonNumber.ToString(), so season 1 matches "1" but
    /// not "01".
    /// </summary>
    public async Task<List<ArtCandidate>> GetSeasonPosterCandidatesAsync(int tmdbId, int? tvdbId, int seasonNumber, string? lang, CancellationToken ct = default)
        => tvdbId is null ? []
            : Candidates((await GetSeriesArtAsync(tvdbId.Value, ct))?.SeasonPoster?.Where(i => i.Season == seasonNumber.ToString()), lang);

    public void Dispose() => _http.Dispose();
}

/// <summary>One fanart.tv image; Likes and Season come as text in the JSON.</summary>
public sealed class FanartTvImage
{
    public string? Id { get; set; }
    public string? Url { get; set; }
    public string? Lang { get; set; }
    public int Likes { get; set; }
    /// <summary>
    /// Kept as text, so season filters compare strings.
    /// </summary>
    public string? Season { get; set; }
}

/// <summary>GET /movies/{tmdbId}.</summary>
public sealed class FanartTvMovieArt
{
    /// <summary>
    /// Each property reads the fanart.tv JSON key named in its attribute, not the snake-case form
    /// of its own name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("movieposter")] public List<FanartTvImage>? MoviePoster { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("moviebackground")] public List<FanartTvImage>? MovieBackground { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hdmovielogo")] public List<FanartTvImage>? HdMovieLogo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("movielogo")] public List<FanartTvImage>? MovieLogo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("moviebanner")] public List<FanartTvImage>? MovieBanner { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hdmovieclearart")] public List<FanartTvImage>? HdClearArt { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("movieart")] public List<FanartTvImage>? MovieArt { get; set; }
}

/// <summary>GET /tv/{tvdbId}.</summary>
public sealed class FanartTvSeriesArt
{
    [System.Text.Json.Serialization.JsonPropertyName("tvposter")] public List<FanartTvImage>? TvPoster { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("showbackground")] public List<FanartTvImage>? ShowBackground { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hdtvlogo")] public List<FanartTvImage>? HdTvLogo { get; set; }
    /// <summary>
    /// TvLogo takes its images from the "clearlogo" key.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("clearlogo")] public List<FanartTvImage>? TvLogo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tvbanner")] public List<FanartTvImage>? TvBanner { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hdclearart")] public List<FanartTvImage>? HdClearArt { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("seasonposter")] public List<FanartTvImage>? SeasonPoster { get; set; }
}
