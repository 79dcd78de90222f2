/*
 * Entity for one episode air time, with a required EpisodeId, ShowId and DateTime AirDate. The
 * show title and the season and episode numbers are stored on the row itself, with no declared
 * foreign keys.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("EpisodeAirDates")]
public class EpisodeAirDate
{
    [Key]
    public int Id { get; set; }
    [Required]
    public int EpisodeId { get; set; }
    [Required]
    public int ShowId { get; set; }
    public string? ShowTitle { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    [Required]
    public DateTime AirDate { get; set; }
    public string? EpisodeTitle { get; set; }
}
