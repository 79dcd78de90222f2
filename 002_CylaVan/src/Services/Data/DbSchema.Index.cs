/*
 * Entity Framework Core maps one row per movie and file name, holding an optional edition label
 * and an exclusion flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services.Data;

[Table("MovieEditionLinks")]
[Index(nameof(MovieId), nameof(FileName), IsUnique = true)]
public class DbMovieEditionLink
{
    [Key]
    public int Id { get; set; }
    public int MovieId { get; set; }
    [Required]
    public string FileName { get; set; } = "";
    public string? Edition { get; set; }
    public bool Excluded { get; set; }
}
