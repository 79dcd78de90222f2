/*
 * Entity for one crew credit on a single episode, with a required EpisodeId. Unlike DbCrewMember,
 * it records only a name and a job, with no department or image.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("EpisodeCrewMembers")]
public class DbEpisodeCrewMember
{
    [Key]
    public int Id { get; set; }

    [Required]
    [ForeignKey("Episode")]
    public int EpisodeId { get; set; }

    [Required]
    public string Name { get; set; } = "";

    public string? Job { get; set; }

    public virtual DbTvEpisode? Episode { get; set; }
}
