using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

/// <summary>
/// Represents a single media file on disk. Multiple entries can share an OwnerId+OwnerType
/// to support multi-file items.
/// </summary>
[Table("MediaFiles")]
public class MediaFileEntry
{
    /// <summary>
    /// OwnerId and OwnerType are not a foreign key, so the database neither checks that the owner
    /// exists nor removes these rows with it. An unknown FileSizeBytes reads as 0.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// The full path to the media file on disk.
    /// </summary>
    [Required]
    public string FilePath { get; set; } = "";

    /// <summary>
    /// The ID of the owning record.
    /// </summary>
    public int OwnerId { get; set; }

    /// <summary>
    /// The type of the owning record.
    /// </summary>
    public string OwnerType { get; set; } = "";

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Hash of the file content.
    /// </summary>
    public string? FileHash { get; set; }

    /// <summary>
    /// When this file entry was first indexed.
    /// </summary>
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When the file was last scanned.
    /// </summary>
    public DateTime? LastScanned { get; set; }
}
