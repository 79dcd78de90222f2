namespace CylaVan.ViewModels.Music;

/// <summary>A release of the artist's discography that is not in the library (a DbMusicRelease row).</summary>
public class MissingAlbumViewModel
{
    public int     DbReleaseId               { get; set; }
    public string  ArtistName                { get; set; } = "";
    public string  AlbumTitle                { get; set; } = "";
    public int?    ReleaseYear               { get; set; }
    public string  AlbumType                 { get; set; } = "Album";
    public string? CoverUrl                  { get; set; }
    public string? MusicBrainzReleaseGroupId { get; set; }
}
