using CylaVan.Services.Data;

namespace CylaVan.Models;

/// <summary>One album of an artist as the music library shows it, copied from its Albums row.</summary>
public class AlbumEntry
{
    public int     DbAlbumId         { get; init; }
    public string  Title             { get; init; } = "";
    public string? Artist            { get; init; }
    public int?    Year              { get; init; }
    public string? Genre             { get; init; }
    public string? Label             { get; init; }
    public int     TrackCount        { get; init; }
    public string  FolderPath        { get; init; } = "";
    public bool    IsManagedManually { get; set; }

    /// <summary>"Title (Year)", or the title alone when the year is unknown.</summary>
    public string DisplayName => Year.HasValue ? $"{Title} ({Year})" : Title;

    public static AlbumEntry FromDb(DbAlbum a) => new()
    {
        DbAlbumId         = a.Id,
        Title             = a.Title,
        Artist            = a.Artist,
        Year              = a.ReleaseYear,
        Genre             = a.Genre,
        Label             = a.Label,
        TrackCount        = a.TrackCount,
        FolderPath        = a.FolderPath ?? "",
        IsManagedManually = a.IsManagedManually,
    };
}
