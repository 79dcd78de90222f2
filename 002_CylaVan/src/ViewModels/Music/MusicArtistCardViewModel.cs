using CylaVan.Models;

namespace CylaVan.ViewModels.Music;

/// <summary>One artist card: the artist's folder rolled up from the album rows.</summary>
public class MusicArtistCardViewModel
{
    public MusicLibraryEntry SourceEntry { get; init; } = new();

    /// <summary>The artist folder's name.</summary>
    public string Name        => SourceEntry.FolderName;
    public string FolderPath  => SourceEntry.FolderPath;
    public int    AlbumCount  => SourceEntry.AlbumCount;

    /// <summary>For example "12 albums · 1.50 GB".</summary>
    public string Caption => $"{AlbumCount} album{(AlbumCount == 1 ? "" : "s")} · {SourceEntry.SizeDisplay}";
}
