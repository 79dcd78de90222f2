/*
 * Two tables cache ComicVine data: one row per volume with its fetch status, and one row per
 * issue. They are linked only by matching VolumeId values, with no declared foreign key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("ComicVineSeries")]
public class DbComicVineSeries
{
    [Key]
    public int Id { get; set; }

    public string SeriesName { get; set; } = "";

    public int VolumeId { get; set; }
    public string? Publisher { get; set; }
    public int? StartYear { get; set; }
    public int IssueCount { get; set; }
    public bool FullyFetched { get; set; }
    /// <summary>
    /// FetchedAt is stored as text rather than DateTime and defaults to an empty string.
    /// </summary>
    public string FetchedAt { get; set; } = "";
}

[Table("ComicVineIssues")]
public class DbComicVineIssue
{
    [Key]
    public int Id { get; set; }

    public int VolumeId { get; set; }
    /// <summary>
    /// CvIssueId holds the ComicVine issue identifier; Id is only the local primary key.
    /// </summary>
    public int CvIssueId { get; set; }
    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public string? CoverDate { get; set; }
    public string? CoverUrl { get; set; }
}
