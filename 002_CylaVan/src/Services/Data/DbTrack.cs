using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

/// <summary>
/// One audio file of an album. It is matched to its album by folder, and removed with its library
/// folder on either path.
/// </summary>
[Table("Tracks")]
public class DbTrack
{
    [Key]
    public int Id { get; set; }
    public string? FolderPath { get; set; }
    public string? FilePath { get; set; }
    // Music library: the track's tags as last read from the file.
    public int? AlbumId { get; set; }
    public string Title { get; set; } = "";
    public string? Artist { get; set; }
    public int? TrackNumber { get; set; }
    public int? DiscNumber { get; set; }
    public int? DurationSeconds { get; set; }
    public long FileSizeBytes { get; set; }
}
