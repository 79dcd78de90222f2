namespace CylaVan.Services.NamingConventions;

/// <summary>
/// Renders a content type's naming template with one file's values into a relative path whose
/// levels are separated by '/'.
/// </summary>
public interface INamingConventionService
{
    string BuildSubfolderStructure(string contentType, Dictionary<string, string> metadata);
}
