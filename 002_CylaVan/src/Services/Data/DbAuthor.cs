/*
 * Holds one author record mapped to the Authors table: a required name with optional identifiers,
 * biography, photo and work-summary fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Authors")]
public class DbAuthor
{
    [Key]
    public int Id { get; set; }
    [Required]
    public string Name { get; set; } = "";
    public string? OpenLibraryId { get; set; }
    public string? Asin { get; set; }
    public string? Bio { get; set; }
    /// <summary>
    /// Birth and death dates are plain strings, so values are kept as given, with no date parsing.
    /// </summary>
    public string? BirthDate { get; set; }
    public string? DeathDate { get; set; }
    public string? PhotoPath { get; set; }
    public string? PhotoUrl { get; set; }
    public string? Website { get; set; }
    public string? TopWork { get; set; }
    public int? WorkCount { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
