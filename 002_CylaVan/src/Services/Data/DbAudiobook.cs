/*
 * Holds one audiobook record mapped to the Audiobooks table: a required title with optional
 * catalog metadata, plus scanner fields tying it to a folder, a size and an author record.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Audiobooks")]
public class DbAudiobook
{
    [Key]
    public int Id { get; set; }
    [Required]
    public string Title { get; set; } = "";

    public string? Author { get; set; }
    public string? Narrator { get; set; }
    public string? Publisher { get; set; }
    public string? Series { get; set; }
    public int? SeriesIndex { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public string? Genre { get; set; }
    public double Rating { get; set; }
    public string? PlotSummary { get; set; }
    public string? Asin { get; set; }
    /// <summary>
    /// Stored as a whole number of hours, so any minutes beyond the last full hour cannot be kept
    /// here.
    /// </summary>
    public int DurationHours { get; set; }
    public string? Language { get; set; }

    // ── Physical Scanner / Behaviors Tracking ──
    public int? AuthorId { get; set; }
    public string? FolderPath { get; set; }
    public long? SizeBytes { get; set; }
    public bool IsManagedManually { get; set; }

    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
