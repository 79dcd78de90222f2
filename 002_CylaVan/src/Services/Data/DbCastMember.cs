/*
 * Entity Framework entity for one credited actor, mapped to the CastMembers table and ordered
 * within its title by BillingOrder.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("CastMembers")]
public class DbCastMember : IActorLike
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Both keys are nullable and each matches a navigation property below, so nothing in this
    /// class forces exactly one of them to be set.
    /// </summary>
    public int? MovieId { get; set; }
    public int? ShowId { get; set; }
    public string? ImdbNameId { get; set; }

    [Required]
    public string Name { get; set; } = "";

    public string? Character { get; set; }
    public int BillingOrder { get; set; }
    public string? ProfileImageUrl { get; set; }

    [ForeignKey("MovieId")]
    public virtual DbMovie? Movie { get; set; }

    [ForeignKey("ShowId")]
    public virtual DbTvShow? Show { get; set; }
}
