using CylaVan.Models;

namespace CylaVan.Interfaces;

// Art sources that ArtAggregatorService asks for picker candidates. Each returns an empty list
// when it has nothing for the item.

public interface ICanProvideArtistArt
{
    Task<List<ArtCandidate>> GetArtistArtCandidatesAsync(string artistName, CancellationToken ct = default);
}

/// <summary>An artist art source that can look the artist up by its own id instead of the name.</summary>
public interface ICanProvideArtistArtById
{
    Task<List<ArtCandidate>> GetArtistArtCandidatesByIdAsync(string artistId, CancellationToken ct = default);
}

public interface ICanProvideAlbumArt
{
    Task<List<ArtCandidate>> GetAlbumArtCandidatesAsync(string albumTitle, string? artist, CancellationToken ct = default);
}

/// <summary>Movie art, keyed by the TMDB movie id.</summary>
public interface ICanProvideMovieArt
{
    Task<List<ArtCandidate>> GetMoviePosterCandidatesAsync(int tmdbId, string? lang, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetMovieFanartCandidatesAsync(int tmdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetMovieLogoCandidatesAsync(int tmdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetMovieBannerCandidatesAsync(int tmdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetMovieClearArtCandidatesAsync(int tmdbId, CancellationToken ct = default);
}

/// <summary>TV art, keyed by the TMDB series id and, where known, the TVDB id.</summary>
public interface ICanProvideTvArt
{
    Task<List<ArtCandidate>> GetTvPosterCandidatesAsync(int tmdbId, int? tvdbId, string? lang, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetTvFanartCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetTvLogoCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetTvBannerCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetTvClearArtCandidatesAsync(int tmdbId, int? tvdbId, CancellationToken ct = default);
    Task<List<ArtCandidate>> GetSeasonPosterCandidatesAsync(int tmdbId, int? tvdbId, int seasonNumber, string? lang, CancellationToken ct = default);
}

public interface ICanProvideBookArt
{
    Task<List<ArtCandidate>> GetBookArtCandidatesAsync(string title, string? author, string? isbn, CancellationToken ct = default);
}

public interface ICanProvideAudiobookArt
{
    Task<List<ArtCandidate>> GetAudiobookArtCandidatesAsync(string title, string? author, string? asin, CancellationToken ct = default);
}

public interface ICanProvideComicArt
{
    Task<List<ArtCandidate>> GetComicArtCandidatesAsync(string seriesName, int? issueNumber, CancellationToken ct = default);
}
