/*
 * Holds one book record mapped to the Books table: a required title with optional catalog
 * metadata, plus scanner fields tying it to a folder, a size and an author record.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Books")]
public class DbBook
{
    [Key]
    public int Id { get; set; }
    [Required]
    public string Title { get; set; } = "";

    public string? Author { get; set; }
    public string? Isbn { get; set; }
    public string? Publisher { get; set; }
    public string? Series { get; set; }
    public int? SeriesIndex { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public string? Genre { get; set; }
    public double Rating { get; set; }
    public string? PlotSummary { get; set; }
    /// <summary>
    /// Defaults to "en" and is non-nullable, unlike the nullable Language on audiobooks.
    /// </summary>
    public string Language { get; set; } = "en";
    public int PageCount { get; set; }

    // ── Physical Scanner / Behaviors Tracking ──
    public int? AuthorId { get; set; }
    public string? FolderPath { get; set; }
    public long? SizeBytes { get; set; }
    public bool IsManagedManually { get; set; }

    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
