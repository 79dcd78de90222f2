/*
 * Plain data holders for a ComicVine volume's series details, issue count and brief per-issue
 * entries.
 */
namespace CylaVan.Services;

public sealed class ComicVineBulkResult
{
    public int VolumeId { get; set; }
    public string SeriesName { get; set; } = "";
    public string? Publisher { get; set; }
    public int? StartYear { get; set; }
    public int IssueCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<ComicVineIssueBrief> Issues { get; set; } = [];
}

public sealed class ComicVineIssueBrief
{
    public int CvIssueId { get; set; }
    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public string? CoverDate { get; set; }
    public string? CoverUrl { get; set; }
}
