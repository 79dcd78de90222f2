using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVan.Plugins;

/// <summary>
/// Represents a download provider plugin that can search for media.
/// </summary>
public interface IDownloadProvider : IPlugin
{
    /// <summary>
    /// Perform a search for the specified query.
    /// </summary>
    /// <param name="query">The search query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A list of download results.</returns>
    Task<List<DownloadResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the content types supported by this provider (e.g. "Movies", "Shows").
    /// </summary>
    string[] SupportedContentTypes => [];

    /// <summary>
    /// Gets a value indicating whether this provider requires FlareSolverr for Cloudflare bypass.
    /// </summary>
    bool RequiresFlareSolverr => false;
}

/// <summary>
/// The result object returned by a download provider search.
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Gets or sets the title of the release.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Gets or sets the download link or magnet link.
    /// </summary>
    public string DownloadLink { get; set; } = "";

    /// <summary>
    /// Gets or sets the human-readable size of the release.
    /// </summary>
    public string? Size { get; set; }

    /// <summary>
    /// Gets or sets the number of seeders.
    /// </summary>
    public int? Seeders { get; set; }

    /// <summary>
    /// Gets or sets the number of leechers.
    /// </summary>
    public int? Leechers { get; set; }

    /// <summary>
    /// Gets or sets the date the release was uploaded.
    /// </summary>
    public DateTime? UploadedDate { get; set; }

    /// <summary>
    /// Gets or sets the name of the provider that found this result.
    /// </summary>
    public string? ProviderName { get; set; }
}
