/*
 * Two tables cache Metron data: series rows with their fetch status, and issue rows with
 * descriptive fields and credits. They are linked by matching MetronSeriesId values, with no
 * declared relationship.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("MetronSeries")]
public class DbMetronSeries
{
    [Key]
    public int Id { get; set; }

    public string SeriesName { get; set; } = "";

    /// <summary>
    /// MetronSeriesId is an int here but a string on DbComic and DbComicSeries, so comparing across
    /// those tables needs a conversion.
    /// </summary>
    public int MetronSeriesId { get; set; }
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    public string? Genres { get; set; }
    public int? YearBegan { get; set; }
    public int? Volume { get; set; }
    public int IssueCount { get; set; }
    public bool FullyFetched { get; set; }
    /// <summary>
    /// FetchedAt is text rather than DateTime and is empty by default, while FullyFetched starts
    /// false.
    /// </summary>
    public string FetchedAt { get; set; } = "";
}

[Table("MetronIssues")]
public class DbMetronIssue
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// This has the same name and type as DbMetronSeries.MetronSeriesId. It is an outside value,
    /// not the local Id of a series row.
    /// </summary>
    public int MetronSeriesId { get; set; }
    public int MetronIssueId { get; set; }
    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public string? CoverDate { get; set; }
    public string? CoverUrl { get; set; }
    public string? Description { get; set; }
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
    public string? Variant { get; set; }
    public int? PageCount { get; set; }
    /// <summary>
    /// An optional cross-reference to a ComicVine issue identifier; it stays null when none is
    /// stored.
    /// </summary>
    public int? ComicVineId { get; set; }
    public bool CredentialsFetched { get; set; }
}
