/*
 * Entity for one TV episode. It must belong to a show through ShowId, is placed within that show
 * by its Season and Episode numbers, and also carries metadata and the local file it maps to.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("TvEpisodes")]
public class DbTvEpisode
{
    [Key]
    public int Id { get; set; }

    [Required]
    [ForeignKey("Show")]
    public int ShowId { get; set; }
    /// <summary>
    /// Season and Episode are plain ints, so nothing in this class stops two rows in one show from
    /// having the same pair.
    /// </summary>
    public int Season { get; set; }
    public int Episode { get; set; }

    [Required]
    public string Title { get; set; } = "";

    /// <summary>
    /// AirDate is free text here, whereas EpisodeAirDate holds air dates as DateTime.
    /// </summary>
    public string? AirDate { get; set; }
    public string? Description { get; set; }
    public int? TvdbId { get; set; }
    public int? TmdbId { get; set; }
    public string? StillPath { get; set; }
    /// <summary>
    /// Rating is nullable here, unlike the non-nullable show-level Rating.
    /// </summary>
    public double? Rating { get; set; }
    public bool ExcludeFromScans { get; set; }

    public string? FilePath { get; set; }
    public string? VideoCodec { get; set; }
    public string? Resolution { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? OriginalFilename { get; set; }
    public DateTime? UpgradeBlockedUntil { get; set; }

    public virtual DbTvShow? Show { get; set; }
}
