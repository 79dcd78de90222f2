/*
 * Wraps one AlbumEntry as an album card, passing its display name, folder path and manual flag
 * straight through for binding.
 */
using CylaVan.Models;

namespace CylaVan.ViewModels.Music;

/// <summary>One album card under an artist.</summary>
public class MusicAlbumCardViewModel
{
    public AlbumEntry SourceEntry { get; init; } = new();

    public string DisplayName       => SourceEntry.DisplayName;
    public string FolderPath        => SourceEntry.FolderPath;
    public bool   IsManagedManually => SourceEntry.IsManagedManually;
}
