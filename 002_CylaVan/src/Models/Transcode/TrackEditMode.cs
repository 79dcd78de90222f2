namespace CylaVan.Models.Transcode;

/// <summary>
/// What the track editor's choices are for. Remux: the kept tracks are copied into a new MKV.
/// </summary>
public enum TrackEditMode
{
    Remux
}
