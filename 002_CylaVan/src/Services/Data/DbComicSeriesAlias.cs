/*
 * Maps one alias comic series name to a canonical name, both required, with optional start year,
 * publisher and notes, and a creation time stamped in UTC on construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("ComicSeriesAliases")]
public class DbComicSeriesAlias
{
    [Key]
    public int Id { get; set; }
    [Required]
    public string AliasName { get; set; } = "";
    [Required]
    public string CanonicalName { get; set; } = "";
    public int? StartYear { get; set; }
    public string? Publisher { get; set; }
    public string? Notes { get; set; }
    public bool IsBuiltIn { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
