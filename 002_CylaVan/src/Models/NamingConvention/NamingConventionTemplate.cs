namespace CylaVan.Models.NamingConvention;

/// <summary>
/// A folder and file naming template for one content type, such as "{Title} ({Year})/{Title} ({Year})".
/// </summary>
public class NamingConventionTemplate
{
    public string ContentType { get; set; } = "";
    public string Template { get; set; } = "";
    public string? Description { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
}
