namespace CylaVan.Models.Metadata;

/// <summary>One album found by a music provider; ProviderId is the provider's own album id.</summary>
public sealed class MusicAlbumCandidate
{
    public string ProviderKey { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public int? Year { get; set; }
    public double Popularity { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }
}

/// <summary>Album details: credits, label, genres and the tracklist when the provider gives one.</summary>
public sealed class MusicAlbumDetails
{
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public int? Year { get; set; }
    public string? Label { get; set; }
    public string? CoverUrl { get; set; }
    public List<string> Genres { get; set; } = [];
    public List<MusicAlbumTrack> Tracks { get; set; } = [];
}

public sealed class MusicAlbumTrack
{
    public int DiscNumber { get; set; } = 1;
    public int TrackNumber { get; set; }
    public string Title { get; set; } = "";
}
