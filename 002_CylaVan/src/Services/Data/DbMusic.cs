/*
 * Two music tables. Albums describes albums with their files, metadata and MusicBrainz and Discogs
 * IDs. MusicReleases lists releases fetched for an artist from an outside source, with IsInLibrary
 * and MatchedAlbumId fields to record a match.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data;

[Table("Albums")]
public class DbAlbum
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Title { get; set; } = "";

    public string? Artist { get; set; }
    /// <summary>
    /// The Artist text and ArtistId are both kept and both nullable, so either one can be missing.
    /// </summary>
    public int? ArtistId { get; set; }
    public int? ReleaseYear { get; set; }
    public string? Genre { get; set; }
    public double Rating { get; set; }
    public int TrackCount { get; set; }
    /// <summary>
    /// DiscCount defaults to 1, while TrackCount starts at 0.
    /// </summary>
    public int DiscCount { get; set; } = 1;
    public long? FileSizeBytes { get; set; }
    public bool HasCoverArt { get; set; }
    public string? Label { get; set; }
    public string? FolderPath { get; set; }
    public bool IsManagedManually { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// MusicBrainz and Discogs identifiers are all stored as strings.
    /// </summary>
    public string? MusicBrainzAlbumId { get; set; }
    public string? MusicBrainzAlbumArtistId { get; set; }
    public string? MusicBrainzReleaseGroupId { get; set; }
    public string? DiscogsAlbumId { get; set; }
    public string? DiscogsUrl { get; set; }
    public string? Description { get; set; }
    public string? Style { get; set; }
    public string? Mood { get; set; }
    public string? ReleaseDate { get; set; }
    public bool Compilation { get; set; }
    public string? AlbumType { get; set; }
}

[Table("MusicReleases")]
public class DbMusicRelease
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// ArtistId is non-nullable here, unlike the nullable ArtistId on DbAlbum.
    /// </summary>
    public int ArtistId { get; set; }
    public string ArtistName { get; set; } = "";
    public string Title { get; set; } = "";
    public string? MusicBrainzReleaseGroupId { get; set; }
    public string? DiscogsId { get; set; }
    public string? ReleaseDate { get; set; }
    public int? ReleaseYear { get; set; }
    /// <summary>
    /// AlbumType and Source fall back to "Album" and "MusicBrainz" when a new row is built without
    /// them.
    /// </summary>
    public string AlbumType { get; set; } = "Album";
    public string Source { get; set; } = "MusicBrainz";
    public string? CoverUrl { get; set; }
    /// <summary>
    /// FetchedAt is a DateTime here, unlike the text FetchedAt on the comic cache tables.
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
    public bool IsInLibrary { get; set; }
    /// <summary>
    /// MatchedAlbumId is nullable and has no declared foreign key. Nothing in this class keeps it
    /// in step with IsInLibrary.
    /// </summary>
    public int? MatchedAlbumId { get; set; }
}
