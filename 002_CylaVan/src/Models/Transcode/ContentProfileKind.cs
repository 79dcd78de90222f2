namespace CylaVan.Models.Transcode;

/// <summary>
/// The kind of content an encode is tuned for.
/// </summary>
public enum ContentProfileKind
{
    Movie,
    Tv,
    Animation
}
