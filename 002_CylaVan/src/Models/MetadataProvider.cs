namespace CylaVan.Models;

/// <summary>
/// The metadata source preferred for TV series and movies.
/// </summary>
public enum MetadataProvider
{
    TMDB,
    TVDB
}
