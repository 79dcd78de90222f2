using CylaVan.Models.Metadata;

namespace CylaVan.Interfaces;

/// <summary>
/// A built-in metadata source the registry can list: its key in metadata-providers.json, the name
/// shown to the user, and whether it has what it needs (an API key, an account) to answer.
/// Not the plugin contract CylaVan.Plugins.IMetadataProvider.
/// </summary>
public interface IMetadataProvider
{
    string ProviderKey { get; }
    string DisplayName { get; }
    bool IsConfigured { get; }
}

/// <summary>TV series search, series details and single-episode lookups.</summary>
public interface ITvMetadataProvider : IMetadataProvider
{
    Task<List<TvSeriesCandidate>> SearchSeriesAsync(string query, int? year);
    Task<TvEpisodeResult?> GetEpisodeAsync(int seriesId, int season, int episode);
    Task<TvSeriesDetails?> GetSeriesDetailsAsync(int seriesId);
}

/// <summary>Movie search and details.</summary>
public interface IMovieMetadataProvider : IMetadataProvider
{
    Task<List<MovieCandidate>> SearchMovieAsync(string query, int? year);
    Task<MovieDetails?> GetMovieDetailsAsync(int movieId);
}

/// <summary>Album search (by album title, optionally narrowed by artist) and album details.</summary>
public interface IMusicMetadataProvider : IMetadataProvider
{
    Task<List<MusicAlbumCandidate>> SearchAlbumAsync(string query, string? artist);
    Task<MusicAlbumDetails?> GetAlbumDetailsAsync(string albumId);
}

/// <summary>Book search (by title, optionally narrowed by author) and book details.</summary>
public interface IBookMetadataProvider : IMetadataProvider
{
    Task<List<BookCandidate>> SearchBookAsync(string query, string? author);
    Task<BookDetails?> GetBookDetailsAsync(string bookId);
}

/// <summary>Audiobook search (by title, optionally narrowed by author) and audiobook details.</summary>
public interface IAudiobookMetadataProvider : IMetadataProvider
{
    Task<List<AudiobookCandidate>> SearchAudiobookAsync(string query, string? author);
    Task<AudiobookDetails?> GetAudiobookDetailsAsync(string audiobookId);
}

/// <summary>
/// Comic series search and issue details. A blank issue number asks for series-level details.
/// </summary>
public interface IComicMetadataProvider : IMetadataProvider
{
    Task<List<ComicCandidate>?> SearchComicAsync(string query, CancellationToken ct = default);
    Task<ComicDetails?> GetComicDetailsAsync(string volumeId, string issueNumber, CancellationToken ct = default);
}

/// <summary>A comic source that can also give a whole series record and its issue list.</summary>
public interface IComicSeriesProvider
{
    Task<ComicSeriesDetails?> GetSeriesAsync(string volumeId, CancellationToken ct = default);
    Task<ComicIssueList?> GetSeriesIssuesAsync(string volumeId, CancellationToken ct = default);
}
