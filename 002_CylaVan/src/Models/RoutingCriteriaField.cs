namespace CylaVan.Models;

/// <summary>
/// What a routing criterion compares.
/// </summary>
public enum RoutingCriteriaField
{
    Genre,
    Language,
    Resolution,
    ContentType
}
