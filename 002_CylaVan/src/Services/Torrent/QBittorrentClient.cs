using System.Net;
using System.Net.Http;
using CylaVan.Models;
using CylaVan.Services.DownloadQueue;

namespace CylaVan.Services.Torrent;

/// <summary>
/// qBittorrent's Web API (v2): logs in with the user and password from DownloaderSettings (the session
/// cookie is kept), adds magnets and reads the torrent list for the download queue.
/// </summary>
public sealed class QBittorrentClient : ITorrentClient
{
    private readonly DownloaderSettings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http;
    private bool _loggedIn;

    public QBittorrentClient(DownloaderSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    private string BaseUrl => _settings.QBittorrentUrl.TrimEnd('/');

    /// <summary>
    /// Posts the user and password; qBittorrent answers "Ok." and sets the session cookie, or "Fails.".
    /// With no user set there is nothing to log in with (qBittorrent may allow local access without).
    /// </summary>
    public async Task<bool> LoginAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_settings.QBittorrentUsername))
            return true;

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = _settings.QBittorrentUsername,
            ["password"] = _settings.QBittorrentPassword
        });
        using var resp = await _http.PostAsync(BaseUrl + "/api/v2/auth/login", content, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        _loggedIn = resp.IsSuccessStatusCode && body.Trim() == "Ok.";
        if (!_loggedIn)
            _log($"[qBittorrent] Login refused ({(int)resp.StatusCode}): {body.Trim()}");
        return _loggedIn;
    }

    public async Task<bool> AddMagnetAsync(string magnet)
    {
        using var resp = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/v2/torrents/add")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["urls"] = magnet })
        }, CancellationToken.None);
        var body = await resp.Content.ReadAsStringAsync();
        bool ok = resp.IsSuccessStatusCode && body.Trim() == "Ok.";
        _log(ok ? "[qBittorrent] Torrent added." : $"[qBittorrent] Torrent not added ({(int)resp.StatusCode}): {body.Trim()}");
        return ok;
    }

    /// <summary>Every torrent qBittorrent holds, as download queue rows.</summary>
    public async Task<List<DownloadQueueItem>> GetQueueAsync(CancellationToken ct = default)
    {
        using var resp = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/v2/torrents/info"), ct);
        resp.EnsureSuccessStatusCode();
        return QueueParsers.ParseQBittorrent(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Logs in first if needed; a 403 means the session ran out, so it logs in again and retries once.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, CancellationToken ct)
    {
        if (!_loggedIn)
            await LoginAsync(ct);
        using (var first = request())
        {
            var resp = await _http.SendAsync(first, ct);
            if (resp.StatusCode != HttpStatusCode.Forbidden || string.IsNullOrEmpty(_settings.QBittorrentUsername))
                return resp;
            resp.Dispose();
        }
        await LoginAsync(ct);
        using var second = request();
        return await _http.SendAsync(second, ct);
    }
}
