/*
 * Serves as the TMDB movie and TV metadata provider and art source, and also exposes TMDB's raw
 * search, details and images calls. Each call builds its URL through GetAsync from the current
 * settings and reads snake_case JSON into the Tmdb* types through WebJson. The interface methods
 * wrap those calls and map the results into the registry's provider-neutral candidates and
 * details, treating a null reply as no result. The art methods pass image lists through
 * Candidates, which ranks them and turns each relative file path into a full-size and a thumbnail
 * URL. Settings are read on every call, so a changed key or base URL applies at once; the one
 * HttpClient lives until Dispose.
 */
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan;

/// <summary>
/// TMDB v3 client (api_key query parameter, base address from AppSettings.TmdbBaseUrl). Besides
/// the raw calls the TV, movie and art code use, it is the "tmdb" TV and movie provider of the
/// metadata registry and a movie/TV art source (posters, backdrops, logos).
/// </summary>
public sealed class TmdbClient : ITvMetadataProvider, IMovieMetadataProvider, ICanProvideMovieArt, ICanProvideTvArt, IDisposable
{
    /// <summary>
    /// Built on each access from the configured image base: "X/" and "X" both give "X/original".
    /// Each image's FilePath is appended to it as is.
    /// </summary>
    private string ImageOriginal => _settings.TmdbImageBaseUrl.TrimEnd('/') + "/original";
    private string ImageThumb => _settings.TmdbImageBaseUrl.TrimEnd('/') + "/w300";

    /// <summary>
    /// Only read, never changed here, so edits to the settings object take effect on the next
    /// request.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    /// <summary>
    /// One client is made per instance and reused for every request; Dispose releases it.
    /// </summary>
    private readonly HttpClient _http = WebJson.CreateClient();

    public TmdbClient(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public string ProviderKey => "tmdb";
    public string DisplayName => "The Movie Database (TMDB)";
    /// <summary>
    /// Only checks that a key is present; a wrong key still counts as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.TmdbApiKey);

    // ── Raw API calls ─────────────────────────────────────────────────────────

    public Task<TmdbMovieSearchResult?> SearchMovieAsync(string query, bool includeAdult = false, int? year = null)
        => GetAsync<TmdbMovieSearchResult>("search/movie",
            $"query={Uri.EscapeDataString(query)}&include_adult={(includeAdult ? "true" : "false")}" +
            (year.HasValue ? $"&year={year.Value}" : ""));

    /// <summary>
    /// TV search filters by first air year (first_air_date_year), while movie search uses the plain
    /// year parameter.
    /// </summary>
    public Task<TmdbSeriesSearchResult?> SearchSeriesAsync(string query, int? year = null)
        => GetAsync<TmdbSeriesSearchResult>("search/tv",
            $"query={Uri.EscapeDataString(query)}" + (year.HasValue ? $"&first_air_date_year={year.Value}" : ""));

    /// <summary>
    /// append_to_response folds credits, external ids, keywords, release dates and videos into this
    /// single request.
    /// </summary>
    public Task<TmdbMovieFullDetails?> GetMovieDetailsAsync(int movieId)
        => GetAsync<TmdbMovieFullDetails>($"movie/{movieId}", "append_to_response=credits,external_ids,keywords,release_dates,videos");

    public Task<TmdbSeriesFullDetails?> GetSeriesDetailsAsync(int seriesId)
        => GetAsync<TmdbSeriesFullDetails>($"tv/{seriesId}", "append_to_response=credits,external_ids,keywords,content_ratings,videos");

    /// <summary>
    /// A null query adds nothing after the api key, so the URL ends at the key.
    /// </summary>
    public Task<TmdbSeasonDetails?> GetSeasonWithEpisodesAsync(int seriesId, int season)
        => GetAsync<TmdbSeasonDetails>($"tv/{seriesId}/season/{season}", null);

    public Task<TmdbEpisodeDetails?> GetEpisodeAsync(int seriesId, int season, int episode)
        => GetAsync<TmdbEpisodeDetails>($"tv/{seriesId}/season/{season}/episode/{episode}", "append_to_response=credits");

    public Task<TmdbImagesResult?> GetMovieImagesAsync(int movieId, CancellationToken ct = default)
        => GetAsync<TmdbImagesResult>($"movie/{movieId}/images", null, ct);

    public Task<TmdbImagesResult?> GetSeriesImagesAsync(int seriesId, CancellationToken ct = default)
        => GetAsync<TmdbImagesResult>($"tv/{seriesId}/images", null, ct);

    public Task<TmdbImagesResult?> GetSeasonImagesAsync(int seriesId, int season, CancellationToken ct = default)
        => GetAsync<TmdbImagesResult>($"tv/{seriesId}/season/{season}/images", null, ct);

    private Task<T?> GetAsync<T>(string path, string? query, CancellationToken ct = default)
    {
        // The api key always comes first and the caller's query follows after "&". For path
        // "tv/5/season/1" and query null, the URL is the base joined with that path, then
        // "?api_key=" and the escaped key. The caller must escape values in its own query text.
        var url = WebJson.Url(_settings.TmdbBaseUrl, path) + "?api_key=" + Uri.EscapeDataString(_settings.TmdbApiKey)
                  + (query is null ? "" : "&" + query);
        // "TMDB" is passed as the source label, and the call's token is passed on so art requests
        // can be cancelled.
        return WebJson.GetAsync<T>(_http, url, WebJson.SnakeCase, _log, "TMDB", ct);
    }

    // ── ITvMetadataProvider / IMovieMetadataProvider ──────────────────────────

    async Task<List<TvSeriesCandidate>> ITvMetadataProvider.SearchSeriesAsync(string query, int? year)
    {
        // This explicit implementation calls the public method of the same name, which does the
        // HTTP work.
        var found = await SearchSeriesAsync(query, year);
        // A null reply or a null Results list gives an empty list.
        return (found?.Results ?? []).Select(r => new TvSeriesCandidate
        {
            ProviderKey = ProviderKey, ProviderId = r.Id, Title = r.Name, Year = YearOf(r.FirstAirDate),
            Popularity = r.Popularity, Overview = r.Overview,
        }).ToList();
    }

    async Task<TvEpisodeResult?> ITvMetadataProvider.GetEpisodeAsync(int seriesId, int season, int episode)
    {
        var ep = await GetEpisodeAsync(seriesId, season, episode);
        // The air date text goes through DateOf, so a missing or unparseable date becomes null.
        return ep is null ? null : new TvEpisodeResult { Title = ep.Name, AirDate = DateOf(ep.AirDate) };
    }

    async Task<TvSeriesDetails?> ITvMetadataProvider.GetSeriesDetailsAsync(int seriesId)
    {
        var d = await GetSeriesDetailsAsync(seriesId);
        return d is null ? null : new TvSeriesDetails
        {
            Title = d.Name, Year = YearOf(d.FirstAirDate), Overview = d.Overview, Status = d.Status,
            NumberOfSeasons = d.NumberOfSeasons, Genres = GenreNames(d.Genres),
        };
    }

    async Task<List<MovieCandidate>> IMovieMetadataProvider.SearchMovieAsync(string query, int? year)
    {
        // year is passed by name because the second parameter is includeAdult; adult titles stay
        // excluded.
        var found = await SearchMovieAsync(query, year: year);
        return (found?.Results ?? []).Select(r => new MovieCandidate
        {
            ProviderKey = ProviderKey, ProviderId = r.Id, Title = r.Title, Year = YearOf(r.ReleaseDate),
            Popularity = r.Popularity, Overview = r.Overview,
        }).ToList();
    }

    async Task<MovieDetails?> IMovieMetadataProvider.GetMovieDetailsAsync(int movieId)
    {
        var d = await GetMovieDetailsAsync(movieId);
        // Only title, year and genres are carried over; the appended credits and other extras are
        // not used here.
        return d is null ? null : new MovieDetails { Title = d.Title, Year = YearOf(d.ReleaseDate), Genres = GenreNames(d.Genres) };
    }

    // ── Art ───────────────────────────────────────────────────────────────────

    public async Task<List<ArtCandidate>> GetMoviePosterCandidatesAsync(int tmdbId, string? lang, CancellationToken ct = default)
        => Candidates((await GetMovieImagesAsync(tmdbId, ct))?.Posters, lang);

    /// <summary>
    /// With lang null, ranking puts "en" backdrops first, those with no language second and all
    /// others third. Inside each group, a 7.2 vote comes before a 5.0.
    /// </summary>
    public async Task<List<ArtCandidate>> GetMovieFanartCandidatesAsync(int tmdbId, CancellationToken ct = default)
        => Candidates((await GetMovieImagesAsync(tmdbId, ct))?.Backdrops, null);

    public async Task<List<ArtCandidate>> GetMovieLogoCandidatesAsync(int tmdbId, CancellationToken ct = default)
        => Candidates((await GetMovieImagesAsync(tmdbId, ct))?.Logos, null);

    /// <summary>TMDB has no banners or clear art; fanart.tv supplies those.</summary>
    public Task<List<ArtCandidate>> GetMovieBannerCandidatesAsync(int tmdbId, CancellationToken ct = default) => Task.FromResult(new List<ArtCandidate>());
    /// <summary>
    /// Returns a finished empty list at once, with no request.
    /// </summary>
    public Task<List<ArtCandidate>> GetMovieClearArtCandidatesAsync(int tmdbId, CancellationToken ct = default) => Task.FromResult(new List<ArtCandidate>());

    /// <summary>A TMDB id of 0 (the item came from TVDB alone) gives nothing.</summary>
    public async Task<List<ArtCandidate>> GetTvPosterCandidatesAsync(int tmdbId, int? tvdbId, string? lang, CancellationToken ct = default)
        => tmdbId <= 0 ? [] : Candidates((await GetSeriesImagesAsync(tmdbId, ct))?.Posters, lang);

    /// <summary>
    /// An id of 0 or below returns empty without a request. The tvdbId argument is not used by this
    /// source.
    /// </summary>
    public async Task<List<ArtCandidate>> GetTvFanartCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => tmdbId <= 0 ? [] : Candidates((await GetSeriesImagesAsync(tmdbId, ct))?.Backdrops, null);

    public async Task<List<ArtCandidate>> GetTvLogoCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => tmdbId <= 0 ? [] : Candidates((await GetSeriesImagesAsync(tmdbId, ct))?.Logos, null);

    public Task<List<ArtCandidate>> GetTvBannerCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default) => Task.FromResult(new List<ArtCandidate>());
    public Task<List<ArtCandidate>> GetTvClearArtCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default) => Task.FromResult(new List<ArtCandidate>());

    /// <summary>
    /// The season number is put into the images path as given.
    /// </summary>
    public async Task<List<ArtCandidate>> GetSeasonPosterCandidatesAsync(int tmdbId, int? tvdbId, int seasonNumber, string? lang, CancellationToken ct = default)
        => tmdbId <= 0 ? [] : Candidates((await GetSeasonImagesAsync(tmdbId, seasonNumber, ct))?.Posters, lang);

    /// <summary>
    /// Images in the wanted language come first, then English, then those without language text,
    /// then the rest; each group by vote.
    /// </summary>
    private List<ArtCandidate> Candidates(List<TmdbImageItem>? images, string? lang)
        => (images ?? [])
            .Where(i => !string.IsNullOrEmpty(i.FilePath))
            .OrderBy(i => lang is not null && string.Equals(i.Iso6391, lang, StringComparison.OrdinalIgnoreCase) ? 0
                        : string.Equals(i.Iso6391, "en", StringComparison.OrdinalIgnoreCase) ? 1
                        : i.Iso6391 is null ? 2 : 3)
            .ThenByDescending(i => i.VoteAverage)
            .Select(i => new ArtCandidate(ImageOriginal + i.FilePath, ImageThumb + i.FilePath, "TMDB", i.Iso6391, 0, i.VoteAverage))
            .ToList();

    /// <summary>
    /// Drops genres with a null or empty name; the ! only tells the compiler the name is no longer
    /// null.
    /// </summary>
    private static List<string> GenreNames(List<TmdbGenre> genres)
        => genres.Select(g => g.Name).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();

    /// <summary>The year of a "yyyy-MM-dd" date, or null.</summary>
    internal static int? YearOf(string? date)
        => date is { Length: >= 4 } && int.TryParse(date[..4], out var y) ? y : null;

    /// <summary>
    /// Parsed with the invariant culture, so "2010-05-03" is May 3 2010 on any machine. Null, empty
    /// or bad text gives null.
    /// </summary>
    private static DateTime? DateOf(string? date)
        => DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Disposes the shared client; requests made after this go through a disposed client.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
