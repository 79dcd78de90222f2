/*
 * Plain data holder for one comic series from a provider, with optional name, publisher, years,
 * counts, description and series ids.
 */
namespace CylaVan.Models.Metadata;

public sealed class ComicSeriesDetails
{
    /// <summary>
    /// These two default to empty strings, unlike the nullable fields below.
    /// </summary>
    public string ProviderKey { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? SeriesName { get; set; }
    public string? Publisher { get; set; }
    public int? StartYear { get; set; }
    public int? EndYear { get; set; }
    public int? Volume { get; set; }
    public int? IssueCount { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Series ids are held as strings here, while issue items store their ids as nullable ints.
    /// </summary>
    public string? MetronSeriesId { get; set; }
    public string? ComicVineSeriesId { get; set; }
    public string? GcdSeriesId { get; set; }
}
