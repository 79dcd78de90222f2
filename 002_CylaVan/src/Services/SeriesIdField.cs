namespace CylaVan.Services;

/// <summary>
/// Which of the three series id boxes a provider pick writes to.
/// </summary>
public enum SeriesIdField
{
    None,
    Metron,
    ComicVine,
    Indicia
}
