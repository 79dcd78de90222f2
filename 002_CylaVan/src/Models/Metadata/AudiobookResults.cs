/*
 * Holds the two shapes an audiobook provider returns: an AudiobookCandidate for each search hit,
 * with the ASIN in ProviderId, and an AudiobookDetails for the full record, which adds the
 * publisher, runtime, series, series position and genres to the same basic fields.
 */
namespace CylaVan.Models.Metadata;

/// <summary>One audiobook found by an audiobook provider; ProviderId is the ASIN.</summary>
public sealed class AudiobookCandidate
{
    public string ProviderKey { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Narrator { get; set; }
    public int? Year { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }
}

public sealed class AudiobookDetails
{
    public string? Asin { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Narrator { get; set; }
    public int? Year { get; set; }
    public string? Publisher { get; set; }
    public int? RuntimeMinutes { get; set; }
    public string? Series { get; set; }
    /// <summary>
    /// A double, so a fractional position such as 1.5 fits.
    /// </summary>
    public double? SeriesPosition { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }
    public List<string> Genres { get; set; } = [];
}
