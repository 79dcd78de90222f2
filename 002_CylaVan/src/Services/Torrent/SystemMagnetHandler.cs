using System.Diagnostics;

namespace CylaVan.Services.Torrent;

/// <summary>
/// The fallback torrent client: opens the link with whatever program the system has registered for
/// magnet links (or the browser for a .torrent URL).
/// </summary>
public sealed class SystemMagnetHandler : ITorrentClient
{
    private readonly Action<string> _log;

    public SystemMagnetHandler(Action<string> log)
    {
        _log = log;
    }

    public Task<bool> AddMagnetAsync(string magnet)
    {
        // Only magnet, http and https links reach the shell; any other scheme or a local path would
        // be launched by whatever handler is registered for it.
        if (!Uri.TryCreate(magnet, UriKind.Absolute, out var uri)
            || (uri.Scheme != "magnet" && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log("[Torrent] Not a magnet or http link, not opened: " + magnet);
            return Task.FromResult(false);
        }

        try
        {
            Process.Start(new ProcessStartInfo(magnet) { UseShellExecute = true });
            _log("[Torrent] Opened with the system handler.");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _log("[Torrent] The system handler could not open the link: " + ex.Message);
            return Task.FromResult(false);
        }
    }
}
