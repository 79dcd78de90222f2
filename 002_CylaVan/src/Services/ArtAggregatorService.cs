/*
 * Sends one art request to every registered provider for a media kind, runs those providers
 * concurrently and joins their candidate lists into one. Each public query method chooses the
 * provider list for its media type. It then passes AggregateAsync a lambda that calls the matching
 * provider method. AggregateAsync runs that lambda once per provider, turns any provider exception
 * into a log line and an empty list, and concatenates the results in provider order.
 * AutoPickAndDownloadAsync takes the first candidate of such a list and downloads it through
 * ArtCacheService.
 */
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Aggregates art candidates from all configured providers for each media type.
/// Call GetXxxCandidatesAsync and present the results to the user.
/// </summary>
public sealed class ArtAggregatorService
{
    /// <summary>
    /// There is one provider list per media kind. When a list is empty, every query for that kind
    /// returns a new empty list without calling anything. Within a list, the order of the providers
    /// fixes the order of the merged candidates.
    /// </summary>
    private readonly IReadOnlyList<ICanProvideArtistArt>    _artistArt;
    private readonly IReadOnlyList<ICanProvideAlbumArt>     _albumArt;
    private readonly IReadOnlyList<ICanProvideMovieArt>     _movieArt;
    private readonly IReadOnlyList<ICanProvideTvArt>        _tvArt;
    private readonly IReadOnlyList<ICanProvideBookArt>      _bookArt;
    private readonly IReadOnlyList<ICanProvideAudiobookArt> _audiobookArt;
    private readonly IReadOnlyList<ICanProvideComicArt>     _comicArt;
    /// <summary>
    /// Receives one message per failing provider in AggregateAsync, and is handed on to downloads
    /// in AutoPickAndDownloadAsync.
    /// </summary>
    private readonly Action<string>                         _log;

    private static readonly HttpClient _http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        var c = new HttpClient();
        c.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0");
        return c;
    }

    /// <summary>
    /// The lists are stored exactly as given, and their order later decides which candidate
    /// AutoPickAndDownloadAsync picks first.
    /// </summary>
    public ArtAggregatorService(
        IReadOnlyList<ICanProvideArtistArt>    artistArt,
        IReadOnlyList<ICanProvideAlbumArt>     albumArt,
        IReadOnlyList<ICanProvideMovieArt>     movieArt,
        IReadOnlyList<ICanProvideTvArt>        tvArt,
        IReadOnlyList<ICanProvideBookArt>      bookArt,
        IReadOnlyList<ICanProvideAudiobookArt> audiobookArt,
        IReadOnlyList<ICanProvideComicArt>     comicArt,
        Action<string>                         log)
    {
        _artistArt    = artistArt;
        _albumArt     = albumArt;
        _movieArt     = movieArt;
        _tvArt        = tvArt;
        _bookArt      = bookArt;
        _audiobookArt = audiobookArt;
        _comicArt     = comicArt;
        _log          = log;
    }

    // ── Artist ────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetArtistArtCandidatesAsync(string name, string? discogsArtistId = null, CancellationToken ct = default)
        => string.IsNullOrEmpty(discogsArtistId)
            ? AggregateAsync(_artistArt, p => p.GetArtistArtCandidatesAsync(name, ct))
            : AggregateAsync(_artistArt, p => p is ICanProvideArtistArtById byId
                ? byId.GetArtistArtCandidatesByIdAsync(discogsArtistId, ct)
                : p.GetArtistArtCandidatesAsync(name, ct));

    // ── Album ─────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetAlbumArtCandidatesAsync(string album, string artist, CancellationToken ct = default)
        => AggregateAsync(_albumArt, p => p.GetAlbumArtCandidatesAsync(album, artist, ct));

    // ── Movie ─────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetMoviePosterCandidatesAsync (int tmdbId, string? lang, CancellationToken ct = default)
        => AggregateAsync(_movieArt, p => p.GetMoviePosterCandidatesAsync(tmdbId, lang, ct));

    /// <summary>
    /// Fanart, logo, banner and clear-art queries all go to the same _movieArt providers and differ
    /// only in the provider method called. Unlike posters, they take no language.
    /// </summary>
    public Task<List<ArtCandidate>> GetMovieFanartCandidatesAsync (int tmdbId, CancellationToken ct = default)
        => AggregateAsync(_movieArt, p => p.GetMovieFanartCandidatesAsync(tmdbId, ct));

    public Task<List<ArtCandidate>> GetMovieLogoCandidatesAsync   (int tmdbId, CancellationToken ct = default)
        => AggregateAsync(_movieArt, p => p.GetMovieLogoCandidatesAsync(tmdbId, ct));

    public Task<List<ArtCandidate>> GetMovieBannerCandidatesAsync (int tmdbId, CancellationToken ct = default)
        => AggregateAsync(_movieArt, p => p.GetMovieBannerCandidatesAsync(tmdbId, ct));

    public Task<List<ArtCandidate>> GetMovieClearArtCandidatesAsync(int tmdbId, CancellationToken ct = default)
        => AggregateAsync(_movieArt, p => p.GetMovieClearArtCandidatesAsync(tmdbId, ct));

    // ── TV ────────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetTvPosterCandidatesAsync(int tmdbId, int? tvdbId, string? lang, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetTvPosterCandidatesAsync(tmdbId, tvdbId, lang, ct));

    /// <summary>
    /// TV queries pass the TMDB id and also the optional tvdbId, so each provider receives both and
    /// uses what it supports.
    /// </summary>
    public Task<List<ArtCandidate>> GetTvFanartCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetTvFanartCandidatesAsync(tmdbId, tvdbId, ct));

    public Task<List<ArtCandidate>> GetTvLogoCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetTvLogoCandidatesAsync(tmdbId, tvdbId, ct));

    public Task<List<ArtCandidate>> GetTvBannerCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetTvBannerCandidatesAsync(tmdbId, tvdbId, ct));

    public Task<List<ArtCandidate>> GetTvClearArtCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetTvClearArtCandidatesAsync(tmdbId, tvdbId, ct));

    /// <summary>
    /// Season posters go to the same _tvArt providers, with the season number and language added to
    /// the show ids.
    /// </summary>
    public Task<List<ArtCandidate>> GetSeasonPosterCandidatesAsync(int tmdbId, int? tvdbId, int seasonNumber, string? lang, CancellationToken ct = default)
        => AggregateAsync(_tvArt, p => p.GetSeasonPosterCandidatesAsync(tmdbId, tvdbId, seasonNumber, lang, ct));

    // ── Book ──────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetBookArtCandidatesAsync(string title, string? author, string? isbn, CancellationToken ct = default)
        => AggregateAsync(_bookArt, p => p.GetBookArtCandidatesAsync(title, author, isbn, ct));

    // ── Audiobook ─────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetAudiobookArtCandidatesAsync(string title, string? author, string? asin, CancellationToken ct = default)
        => AggregateAsync(_audiobookArt, p => p.GetAudiobookArtCandidatesAsync(title, author, asin, ct));

    // ── Comic ─────────────────────────────────────────────────────────────────

    public Task<List<ArtCandidate>> GetComicArtCandidatesAsync(string series, int? issue, CancellationToken ct = default)
        => AggregateAsync(_comicArt, p => p.GetComicArtCandidatesAsync(series, issue, ct));

    // ── Auto-pick ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Downloads the first (best) candidate from a list directly to a local file.
    /// </summary>
    public async Task<string?> AutoPickAndDownloadAsync(IEnumerable<ArtCandidate> candidates, string localPath, int? resizeHeight = null)
    {
        // The pick depends entirely on the caller's ordering. For output from AggregateAsync it is
        // the first candidate of the first provider that returned any. For example, providers [A,
        // B] returning [] and [b1, b2] pick b1.
        var best = candidates.FirstOrDefault();
        // An empty candidate sequence yields null, and nothing is downloaded or written.
        if (best == null) return null;
        // The result is whatever DownloadToFileAsync returns for the chosen URL. resizeHeight is
        // passed through unchanged, and the last argument is null.
        return await ArtCacheService.DownloadToFileAsync(best.Url, localPath, resizeHeight, _log, null);
    }

    // ── Internal helper ───────────────────────────────────────────────────────

    private async Task<List<ArtCandidate>> AggregateAsync<T>(
        IReadOnlyList<T> providers,
        Func<T, Task<List<ArtCandidate>>> query)
    {
        // With no providers, this returns at once with a fresh list, so callers never receive
        // null.
        if (providers.Count == 0) return new List<ArtCandidate>();
        // Select starts every provider query before WhenAll awaits them, so the queries overlap.
        // The results array keeps provider order no matter which query finishes first.
        var results = await Task.WhenAll(providers.Select(async p =>
        {
            // Catching inside each lambda stops one failing provider from faulting the whole
            // WhenAll. This catch also covers cancellation exceptions, so a cancelled query is
            // logged and contributes an empty list rather than propagating.
            try   { return await query(p); }
            catch (Exception ex) { _log($"[ArtAggregator] {typeof(T).Name} error: {ex.Message}"); return new List<ArtCandidate>(); }
        }));
        // Lists are flattened in provider order and then by each provider's own order. Duplicate
        // URLs from different providers are kept.
        return results.SelectMany(x => x).ToList();
    }
}
