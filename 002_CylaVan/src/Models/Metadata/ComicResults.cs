namespace CylaVan.Models.Metadata;

/// <summary>
/// One comic series found by a comic provider; ProviderId is the provider's series (volume) id.
/// Confidence (0–1) is set by providers that rank their hits.
/// </summary>
public sealed class ComicCandidate
{
    public string ProviderKey { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? SeriesName { get; set; }
    public string? Publisher { get; set; }
    public int? StartYear { get; set; }
    public int? IssueCount { get; set; }
    public double? Confidence { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }
}

/// <summary>
/// Issue details (or series-level details when no issue was asked for). The Description* fields
/// hold each source's own summary next to the general Description.
/// </summary>
public sealed class ComicDetails
{
    public int? MetronId { get; set; }
    public int? ComicVineId { get; set; }
    public string? SeriesName { get; set; }
    public string? Publisher { get; set; }
    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public int? Volume { get; set; }
    public int? StartYear { get; set; }
    public int? CoverYear { get; set; }
    public string? CoverDate { get; set; }
    public string? CoverUrl { get; set; }
    public string? Variant { get; set; }
    public int? PageCount { get; set; }
    public string? Description { get; set; }
    public string? DescriptionGcd { get; set; }
    public string? DescriptionMetron { get; set; }
    public string? DescriptionComicVine { get; set; }
    public List<string> Genres { get; set; } = [];
    public string? Writer { get; set; }
    public string? Penciller { get; set; }
    public string? Inker { get; set; }
    public string? Colorist { get; set; }
    public string? Letterer { get; set; }
    public string? CoverArtist { get; set; }
    public string? Editor { get; set; }
    public string? Characters { get; set; }
    public string? StoryArc { get; set; }
    public string? Teams { get; set; }
}
