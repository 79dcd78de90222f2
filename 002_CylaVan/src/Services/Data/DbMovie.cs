/*
 * Entity for one movie. It holds metadata, local file details, upgrade controls and external IDs,
 * with cast and crew as child collections linked through their MovieId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Movies")]
public class DbMovie
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Title { get; set; } = "";

    public int? ReleaseYear { get; set; }
    public string? Description { get; set; }
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }
    public string? ImdbId { get; set; }
    /// <summary>
    /// ImdbRating and Rating are non-nullable doubles, so a missing rating reads as 0 rather than
    /// null.
    /// </summary>
    public double ImdbRating { get; set; }
    public string? Genre { get; set; }
    public double Rating { get; set; }
    public string? Director { get; set; }
    /// <summary>
    /// DurationMinutes is not nullable, so an unknown length is stored as 0.
    /// </summary>
    public int DurationMinutes { get; set; }
    public string? FolderPath { get; set; }
    public string? Edition { get; set; }
    public string? VideoCodec { get; set; }
    public string? Resolution { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? OriginalFilename { get; set; }
    /// <summary>
    /// IsUpgradeLocked is an open-ended flag, while UpgradeBlockedUntil is a nullable point in
    /// time. Nothing in this class ties the two together.
    /// </summary>
    public bool IsUpgradeLocked { get; set; }
    public bool IsManagedManually { get; set; }
    public DateTime? UpgradeBlockedUntil { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    public string? OriginalTitle { get; set; }
    public string? Tagline { get; set; }
    public string? Mpaa { get; set; }
    public string? Tags { get; set; }
    public string? TrailerUrl { get; set; }
    public int? CollectionId { get; set; }
    public string? CollectionName { get; set; }
    /// <summary>
    /// ReleaseDate is kept as text alongside the numeric ReleaseYear, and nothing here keeps the
    /// two in agreement.
    /// </summary>
    public string? ReleaseDate { get; set; }

    /// <summary>
    /// The collections start empty rather than null, so items can be added to a new movie without a
    /// null check.
    /// </summary>
    public virtual ICollection<DbCastMember> Cast { get; set; } = new List<DbCastMember>();
    public virtual ICollection<DbCrewMember> Crew { get; set; } = new List<DbCrewMember>();
}
