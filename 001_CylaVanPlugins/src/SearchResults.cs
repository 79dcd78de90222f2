namespace CylaVan.Plugins;

/// <summary>
/// Represents one TV series match returned by a metadata provider plugin.
/// </summary>
public class SeriesSearchResult
{
    /// <summary>
    /// Gets or sets the plugin's own id for the series; the host hands it back to the plugin.
    /// </summary>
    public string ProviderId { get; set; } = "";

    /// <summary>
    /// Gets or sets the title of the series.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Gets or sets the first airing year.
    /// </summary>
    public int? Year { get; set; }

    /// <summary>
    /// Gets or sets how sure the plugin is of the match, from 0 to 1.
    /// </summary>
    public double? Confidence { get; set; }

    /// <summary>
    /// Gets or sets the description of the series.
    /// </summary>
    public string? Description { get; set; }
}

/// <summary>
/// Represents one movie match returned by a metadata provider plugin.
/// </summary>
public class MovieSearchResult
{
    /// <summary>
    /// Gets or sets the plugin's own id for the movie; the host hands it back to the plugin.
    /// </summary>
    public string ProviderId { get; set; } = "";

    /// <summary>
    /// Gets or sets the title of the movie.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Gets or sets the release year.
    /// </summary>
    public int? Year { get; set; }

    /// <summary>
    /// Gets or sets how sure the plugin is of the match, from 0 to 1.
    /// </summary>
    public double? Confidence { get; set; }

    /// <summary>
    /// Gets or sets the description of the movie.
    /// </summary>
    public string? Description { get; set; }
}
