namespace CylaVan.Services;

/// <summary>
/// One row of the download search: a torrent or NZB release with what was read from its name, its
/// quality score and match badge, and whether it meets the download preferences.
/// </summary>
public sealed class DownloadResultViewModel
{
    public string Title { get; init; } = "";
    public string Size { get; init; } = "";
    /// <summary>The provider that found it.</summary>
    public string Source { get; init; } = "";
    /// <summary>"2160p", "1080p", "720p", "SD", or "" when the name does not say.</summary>
    public string Resolution { get; init; } = "";
    /// <summary>The magnet or torrent link for torrent rows, the NZB URL for NZB rows.</summary>
    public string MagnetUri { get; init; } = "";
    public ReleaseInfo Result { get; init; } = new();

    public int QualityScore { get; set; }
    /// <summary>"Green", "Amber" or "Red": how well the release fits the preferences.</summary>
    public string MatchBadge { get; set; } = "Red";
    /// <summary>False when a preference rules the release out; the window dims or hides it.</summary>
    public bool IsPreferred { get; set; } = true;
}

/// <summary>
/// What a release offers beyond its name: seeders (torrents only), upload date and release group.
/// </summary>
public sealed class ReleaseInfo
{
    public int? Seeders { get; init; }
    public DateTime? Uploaded { get; init; }
    public string? ReleaseGroup { get; init; }
}
