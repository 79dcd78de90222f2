/*
 * Entity for one season of a show, keyed to the show by the required ShowId and numbered by
 * SeasonNumber. Episodes have no reference to this row and carry their own Season number instead.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("TvSeasons")]
public class DbTvSeason
{
    [Key]
    public int Id { get; set; }

    [Required]
    [ForeignKey("Show")]
    public int ShowId { get; set; }
    public int SeasonNumber { get; set; }
    public string? Name { get; set; }
    public string? Overview { get; set; }
    public string? AirDate { get; set; }
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }

    public virtual DbTvShow? Show { get; set; }
}
