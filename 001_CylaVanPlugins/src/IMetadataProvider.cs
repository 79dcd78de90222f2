using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVan.Plugins;

/// <summary>
/// Represents metadata information about a specific episode.
/// </summary>
public class EpisodeInfo
{
    /// <summary>
    /// Gets or sets the episode number.
    /// </summary>
    public int EpisodeNumber { get; set; }

    /// <summary>
    /// Gets or sets the title of the episode.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Gets or sets the air date of the episode.
    /// </summary>
    public DateTime? AirDate { get; set; }

    /// <summary>
    /// Gets or sets the description of the episode.
    /// </summary>
    public string? Description { get; set; }
}

/// <summary>
/// Represents a metadata provider plugin that fetches media details.
/// </summary>
public interface IMetadataProvider : IPlugin
{
    /// <summary>
    /// Searches for TV series matches.
    /// </summary>
    /// <param name="title">The title to search for.</param>
    /// <param name="year">The airing year.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A list of series results.</returns>
    Task<List<SeriesSearchResult>> SearchSeriesAsync(string title, int? year = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches for movie matches.
    /// </summary>
    /// <param name="title">The title to search for.</param>
    /// <param name="year">The release year.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A list of movie results.</returns>
    Task<List<MovieSearchResult>> SearchMovieAsync(string title, int? year = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the list of episodes for a specific season.
    /// </summary>
    /// <param name="seriesId">The show ID.</param>
    /// <param name="seasonNumber">The season number.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A list of episode details.</returns>
    Task<List<EpisodeInfo>> GetSeasonEpisodesAsync(string seriesId, int seasonNumber, CancellationToken cancellationToken = default);
}
