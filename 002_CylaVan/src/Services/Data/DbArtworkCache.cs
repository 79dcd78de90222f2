/*
 * Records one cached artwork image, linking a remote URL and local file path to an owner
 * identified by the OwnerType and OwnerId pair, not a foreign key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("ArtworkCache")]
public class DbArtworkCache
{
    [Key]
    public int Id { get; set; }
    public string OwnerType { get; set; } = "";
    public int OwnerId { get; set; }
    public string ArtworkType { get; set; } = "";
    public string? TmdbUrl { get; set; }
    public string? LocalCachePath { get; set; }
    public string? ImageLanguage { get; set; } // ISO 639-1 language code
    public DateTime DownloadedDate { get; set; } = DateTime.UtcNow;
}
