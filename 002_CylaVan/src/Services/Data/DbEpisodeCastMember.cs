/*
 * Entity for an actor credited on one TV episode. The required EpisodeId is tied to the Episode
 * navigation, and the class implements IActorLike just as the movie and show cast does.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("EpisodeCastMembers")]
public class DbEpisodeCastMember : IActorLike
{
    [Key]
    public int Id { get; set; }

    [Required]
    [ForeignKey("Episode")]
    public int EpisodeId { get; set; }

    [Required]
    public string Name { get; set; } = "";

    public string? Character { get; set; }
    public int BillingOrder { get; set; }
    public string? ProfileImageUrl { get; set; }

    public virtual DbTvEpisode? Episode { get; set; }
}
