namespace CylaVan.ViewModels.Music;

/// <summary>The three levels of the music library: artists, an artist's albums, an album's tracks.</summary>
public enum MusicLevel
{
    Artists,
    Albums,
    Tracks,
}

/// <summary>Which way the view slides when the level changes.</summary>
public enum MusicNavDirection
{
    Forward,
    Back,
}
