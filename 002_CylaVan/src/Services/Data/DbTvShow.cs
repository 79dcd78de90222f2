/*
 * Entity for a TV show with metadata, monitoring and upgrade settings. Episodes, cast and crew are
 * child collections linked through their ShowId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("TvShows")]
public class DbTvShow
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Title { get; set; } = "";

    public string? Description { get; set; }
    public int? TvdbId { get; set; }
    public int? TmdbId { get; set; }
    public string? ImdbId { get; set; }
    /// <summary>
    /// ImdbRating and Rating are non-nullable doubles, so an unknown rating reads as 0.
    /// </summary>
    public double ImdbRating { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Status { get; set; }
    public string? Genre { get; set; }
    public double Rating { get; set; }
    public string? Network { get; set; }
    public string? FolderPath { get; set; }

    /// <summary>
    /// NumberOfSeasons is stored on its own and is not worked out from the Episodes collection or
    /// from season rows.
    /// </summary>
    public int? NumberOfSeasons { get; set; }
    public string? SeasonOrderType { get; set; }
    /// <summary>
    /// New show objects start monitored because of this default, while a loaded row takes its
    /// stored value.
    /// </summary>
    public bool IsMonitored { get; set; } = true;
    public string? PreferredEpisodeProvider { get; set; }
    /// <summary>
    /// The show-level VideoCodec is separate from each episode's own VideoCodec, and nothing here
    /// keeps them in step.
    /// </summary>
    public string? VideoCodec { get; set; }
    public bool IsUpgradeLocked { get; set; }
    public bool IsManagedManually { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    public string? OriginalTitle { get; set; }
    public string? Tagline { get; set; }
    public string? Mpaa { get; set; }
    public string? Tags { get; set; }
    public string? TrailerUrl { get; set; }

    /// <summary>
    /// The collections start empty, so they are never null on a newly built show.
    /// </summary>
    public virtual ICollection<DbTvEpisode> Episodes { get; set; } = new List<DbTvEpisode>();
    public virtual ICollection<DbCastMember> Cast { get; set; } = new List<DbCastMember>();
    public virtual ICollection<DbCrewMember> Crew { get; set; } = new List<DbCrewMember>();
}
