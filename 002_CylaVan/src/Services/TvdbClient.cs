/*
 * Every public call goes through GetDataAsync, which gets a token from GetTokenAsync, sends one
 * GET and unwraps the response's "data" field into the requested type. The token is cached
 * together with the API key it was issued for, and a lock shares one login among concurrent
 * callers. Any failure (no key, failed login, HTTP error, exception) is logged where it occurs and
 * ends as null, or as an empty list for searches and episode lists. The explicit interface members
 * map the TVDB types to the registry's neutral candidate and detail types.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan;

/// <summary>
/// TheTVDB v4 client. It logs in with AppSettings.TvdbApiKey (POST /login) and sends the bearer
/// token it gets on every call, logging in again once when the token is refused. It is also the
/// "tvdb" TV and movie provider of the metadata registry.
/// </summary>
public sealed class TvdbClient : ITvMetadataProvider, IMovieMetadataProvider, IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http = WebJson.CreateClient();
    /// <summary>
    /// Lets only one login run at a time, so concurrent calls wait for and reuse a single token
    /// instead of each posting to login.
    /// </summary>
    private readonly SemaphoreSlim _loginLock = new(1, 1);
    private string? _token;
    /// <summary>
    /// The key the cached token came from; if the key in settings changes, the next call logs in
    /// again.
    /// </summary>
    private string? _tokenKey;

    public TvdbClient(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public string ProviderKey => "tvdb";
    public string DisplayName => "TheTVDB";
    /// <summary>
    /// A blank or whitespace-only key counts as not configured, and GetDataAsync then returns
    /// default without sending anything.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.TvdbApiKey);

    // ── Raw API calls ─────────────────────────────────────────────────────────

    public async Task<List<TvdbTvMatch>> SearchSeriesAsync(string query)
        => await GetDataAsync<List<TvdbTvMatch>>($"search?query={Uri.EscapeDataString(query)}&type=series") ?? [];

    /// <summary>
    /// The year is sent only for movies; series searches filter by year locally in the interface
    /// member below.
    /// </summary>
    public async Task<List<TvdbMovieMatch>> SearchMoviesAsync(string query, int? year = null)
        => await GetDataAsync<List<TvdbMovieMatch>>($"search?query={Uri.EscapeDataString(query)}&type=movie"
                                                     + (year.HasValue ? $"&year={year.Value}" : "")) ?? [];

    public Task<TvdbTvDetails?> GetSeriesDetailsAsync(int seriesId)
        => GetDataAsync<TvdbTvDetails>($"series/{seriesId}/extended");

    public Task<TvdbMovieDetails?> GetMovieDetailsAsync(int movieId)
        => GetDataAsync<TvdbMovieDetails>($"movies/{movieId}/extended");

    /// <summary>The episodes of one season in the given order ("official", "dvd", "absolute"...).</summary>
    public async Task<List<TvdbEpisode>> GetSeasonWithEpisodesAsync(int seriesId, int season, string seasonType)
        => (await GetDataAsync<TvdbEpisodePage>($"series/{seriesId}/episodes/{Uri.EscapeDataString(seasonType)}?season={season}"))?.Episodes ?? [];

    /// <summary>One episode by its number in the aired order, or null.</summary>
    public async Task<TvdbEpisode?> GetEpisodeAsync(int seriesId, int season, int episode)
        => (await GetDataAsync<TvdbEpisodePage>($"series/{seriesId}/episodes/official?season={season}&episodeNumber={episode}"))?
            .Episodes.FirstOrDefault(e => e.SeasonNumber == season && e.Number == episode);

    public Task<TvdbEpisodeExtended?> GetEpisodeExtendedAsync(int episodeId)
        => GetDataAsync<TvdbEpisodeExtended>($"episodes/{episodeId}/extended");

    /// <summary>
    /// The episodes endpoints put an object in "data"; only its episodes list is read, and it is
    /// empty when absent.
    /// </summary>
    private sealed class TvdbEpisodePage
    {
        public List<TvdbEpisode> Episodes { get; set; } = [];
    }

    /// <summary>
    /// Every TVDB response carries its payload in a top-level "data" field.
    /// </summary>
    private sealed class DataEnvelope<T>
    {
        public T? Data { get; set; }
    }

    /// <summary>GETs a path and unwraps its "data"; null when not configured or the call fails.</summary>
    private async Task<T?> GetDataAsync<T>(string path)
    {
        if (!IsConfigured) return default;
        var url = WebJson.Url(_settings.TvdbBaseUrl, path);
        try
        {
            // The first pass uses the cached token and the second forces a new login; a 401 on the
            // second pass falls through to the error branch, so there is at most one retry.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var token = await GetTokenAsync(forceNew: attempt > 0);
                if (token is null) return default;
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request);
                // A refused token (expired after a month, or the key changed) gets one fresh login.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
                if (!response.IsSuccessStatusCode)
                {
                    _log($"[TVDB] HTTP {(int)response.StatusCode} for {path}");
                    return default;
                }
                // Malformed JSON throws here and is caught below, so it is logged and gives
                // default.
                var envelope = JsonSerializer.Deserialize<DataEnvelope<T>>(await response.Content.ReadAsStringAsync(), WebJson.CamelCase);
                return envelope is null ? default : envelope.Data;
            }
        }
        catch (Exception ex)
        {
            _log($"[TVDB] Request failed for {path}: {ex.Message}");
        }
        // Reached only after a caught exception, because both passes of the loop return.
        return default;
    }

    private async Task<string?> GetTokenAsync(bool forceNew)
    {
        await _loginLock.WaitAsync();
        try
        {
            var key = _settings.TvdbApiKey;
            // For example, a token cached for key "A" is reused while the key stays "A"; once
            // settings hold "B", the key check fails and a new login runs.
            if (!forceNew && _token is not null && _tokenKey == key) return _token;
            using var response = await _http.PostAsJsonAsync(WebJson.Url(_settings.TvdbBaseUrl, "login"), new { apikey = key });
            if (!response.IsSuccessStatusCode)
            {
                _log($"[TVDB] Login failed: HTTP {(int)response.StatusCode}");
                // Dropping the token makes the next call try a fresh login instead of sending a
                // stale one.
                _token = null;
                return null;
            }
            var envelope = JsonSerializer.Deserialize<DataEnvelope<LoginData>>(await response.Content.ReadAsStringAsync(), WebJson.CamelCase);
            // A body without a token leaves _token null; GetDataAsync then returns default, and
            // the next call logs in again because the cache check needs a non-null token.
            _token = envelope?.Data?.Token;
            _tokenKey = key;
            return _token;
        }
        finally
        {
            _loginLock.Release();
        }
    }

    private sealed class LoginData
    {
        public string? Token { get; set; }
    }

    // ── ITvMetadataProvider / IMovieMetadataProvider ──────────────────────────

    async Task<List<TvSeriesCandidate>> ITvMetadataProvider.SearchSeriesAsync(string query, int? year)
    {
        var hits = await SearchSeriesAsync(query);
        // Hits without a numeric id are dropped, and a hit with no readable year is kept; with
        // year 2005, hits from 2005 or without a year stay and a 2010 hit goes.
        return hits.Where(h => h.NumericId.HasValue)
            .Where(h => year is null || YearOf(h.Year ?? h.FirstAirTime) is null || YearOf(h.Year ?? h.FirstAirTime) == year)
            .Select(h => new TvSeriesCandidate
            {
                ProviderKey = ProviderKey, ProviderId = h.NumericId!.Value, Title = h.Name,
                Year = YearOf(h.Year ?? h.FirstAirTime), Overview = h.Overview,
            }).ToList();
    }

    async Task<TvEpisodeResult?> ITvMetadataProvider.GetEpisodeAsync(int seriesId, int season, int episode)
    {
        var ep = await GetEpisodeAsync(seriesId, season, episode);
        // The air date is parsed with the invariant culture; a missing or unparseable date becomes
        // null rather than failing.
        return ep is null ? null : new TvEpisodeResult
        {
            Title = ep.Name,
            AirDate = DateTime.TryParse(ep.Aired, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : null,
        };
    }

    async Task<TvSeriesDetails?> ITvMetadataProvider.GetSeriesDetailsAsync(int seriesId)
    {
        var d = await GetSeriesDetailsAsync(seriesId);
        // Genre names that are null or empty are left out of the list.
        return d is null ? null : new TvSeriesDetails
        {
            Title = d.Name, Year = YearOf(d.FirstAired), Overview = d.Overview, Status = d.Status?.Name,
            NumberOfSeasons = d.OfficialSeasonCount,
            Genres = d.Genres.Select(g => g.Name).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList(),
        };
    }

    async Task<List<MovieCandidate>> IMovieMetadataProvider.SearchMovieAsync(string query, int? year)
    {
        var hits = await SearchMoviesAsync(query, year);
        // Hits whose id string is not a number are skipped, so the Parse call below cannot fail.
        return hits.Where(h => int.TryParse(h.TvdbId, out _))
            .Select(h => new MovieCandidate
            {
                ProviderKey = ProviderKey, ProviderId = int.Parse(h.TvdbId!), Title = h.Name,
                Year = YearOf(h.Year), Overview = h.Overview,
            }).ToList();
    }

    async Task<MovieDetails?> IMovieMetadataProvider.GetMovieDetailsAsync(int movieId)
    {
        var d = await GetMovieDetailsAsync(movieId);
        return d is null ? null : new MovieDetails
        {
            Title = d.Name, Year = YearOf(d.Year),
            Genres = d.Genres.Select(g => g.Name).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList(),
        };
    }

    /// <summary>
    /// Reads the leading four characters, so "2005-09-13" gives 2005; shorter or non-numeric text
    /// gives null.
    /// </summary>
    private static int? YearOf(string? date)
        => date is { Length: >= 4 } && int.TryParse(date[..4], out var y) ? y : null;

    /// <summary>
    /// Disposes the shared HttpClient and the login lock; the client cannot be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _loginLock.Dispose();
    }
}
