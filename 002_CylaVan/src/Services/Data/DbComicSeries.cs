/*
 * Maps a comic series to the ComicSeries table, with series-level metadata, a local folder and the
 * series identifiers from outside catalogues.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("ComicSeries")]
public class DbComicSeries
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string SeriesName { get; set; } = "";

    public string? Publisher { get; set; }
    public int? StartYear { get; set; }
    public int? Volume { get; set; }
    public string? Genre { get; set; }
    public string? Description { get; set; }
    public string? MetronSeriesId { get; set; }
    public string? ComicVineSeriesId { get; set; }
    public string? IndiciaSeriesId { get; set; }
    public string? CoverLocal { get; set; }
    public string? FolderPath { get; set; }
    public bool IsManagedManually { get; set; }
    /// <summary>
    /// SizeBytes is nullable, so an unknown size stays distinct from a size of 0.
    /// </summary>
    public long? SizeBytes { get; set; }

    /// <summary>
    /// The default is set when the object is built, and nothing here updates it later.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
