/*
 * Maps one comic issue to the Comics table. It holds descriptive text, creator credits, where the
 * file sits on disk, and the identifiers the issue has in outside catalogues.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Comics")]
public class DbComic
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string SeriesName { get; set; } = "";

    /// <summary>
    /// This is nullable, so an issue can exist without a series row; SeriesName is still required
    /// in that case. Removing the series row removes its issues (MediaDbContext).
    /// </summary>
    public int? ComicSeriesId { get; set; }
    public string? Publisher { get; set; }
    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public int? Volume { get; set; }
    /// <summary>
    /// CoverYear holds the year as a number, while CoverDate is free text, so nothing here enforces
    /// a date format or keeps the two in agreement.
    /// </summary>
    public int? CoverYear { get; set; }
    public string? CoverDate { get; set; }
    public string? Genre { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// CoverUrl and CoverLocal are separate columns, so a remote cover address and a local cover
    /// reference can be stored side by side.
    /// </summary>
    public string? CoverUrl { get; set; }
    public string? CoverLocal { get; set; }
    public string? FolderPath { get; set; }
    public string? FilePath { get; set; }
    /// <summary>
    /// Credit and content fields such as Writer or Characters are single nullable strings, so
    /// several names have to share one text value.
    /// </summary>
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
    public string? Locations { get; set; }
    public string? ComicFormat { get; set; }
    public string? Variant { get; set; }
    public int? PageCount { get; set; }
    public string? LanguageISO { get; set; }

    /// <summary>
    /// Issue identifiers are ints, but the ComicVine and Metron series identifiers are strings,
    /// unlike the int ComicSeriesId.
    /// </summary>
    public int? ComicVineId { get; set; }
    public int? MetronId { get; set; }
    public int? GcdId { get; set; }
    public int? IndiciaId { get; set; }
    public string? ComicVineSeriesId { get; set; }
    public string? MetronSeriesId { get; set; }

    /// <summary>
    /// The default is the UTC time when the object is built. Loading a row replaces it with the
    /// stored value, and nothing in this class refreshes it when fields change.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
