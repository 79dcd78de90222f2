namespace CylaVan.Services.Torrent;

/// <summary>
/// Where a torrent is sent: the configured client, or the system's magnet handler when there is none.
/// </summary>
public interface ITorrentClient
{
    /// <summary>Hands over a magnet link (or a .torrent URL); true when it was accepted.</summary>
    Task<bool> AddMagnetAsync(string magnet);
}
