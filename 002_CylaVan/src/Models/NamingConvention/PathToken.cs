namespace CylaVan.Models.NamingConvention;

/// <summary>
/// One {Token} a naming template may use, with the text the template editor shows for it.
/// </summary>
public class PathToken
{
    public string TokenKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ExampleValue { get; set; } = "";
}
