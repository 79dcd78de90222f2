using System.Net.Http;
using System.Text;
using System.Text.Json;
using CylaVan.Models;
using CylaVan.Services.Torrent;

namespace CylaVan.Services.DownloadQueue;

/// <summary>
/// Reads the active download queue from whichever downloader clients are configured on the desktop
/// (qBittorrent and Usenet). One method per client keeps the per-client logic in one place so it
/// doesn't scatter across the web UI project.
/// </summary>
public sealed class DownloadQueueService
{
    /// <summary>
    /// Window within which repeated polls get the previous result back instead of querying the
    /// clients again.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(2);

    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private QBittorrentClient _qbt;
    /// <summary>
    /// Null until the first poll finishes. After that every caller inside the cache window receives
    /// this same instance.
    /// </summary>
    private DownloadQueueResult _cached;
    private DateTime _cachedAt;
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    private string _qbtKey = "";
    private readonly Dictionary<string, string> _lastError = new Dictionary<string, string>();

    public DownloadQueueService(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Queues poll each client on an interval; two polls landing at once would fire two HTTP round
    /// trips at the client for the same data. This keeps the result for a couple of seconds and
    /// makes overlapping calls wait on each other instead.
    /// </summary>
    public async Task<DownloadQueueResult> GetQueueAsync(CancellationToken ct = default)
    {
        // Acquired before the try so that Release only runs when the wait succeeded. If ct is
        // cancelled while waiting, this throws and no permit is taken.
        await _gate.WaitAsync(ct);
        try
        {
            // The freshness check and the refresh both happen under the gate, so overlapping
            // callers wait for one refresh and then reuse its result.
            if (_cached != null && DateTime.UtcNow - _cachedAt < CacheFor)
                return _cached;

            var result = new DownloadQueueResult();

            // The two backends are independent; run them in parallel so one slow host doesn't
            // delay the other.
            await Task.WhenAll(ReadTorrentsAsync(result, ct), ReadUsenetAsync(result, ct));

            // Downloading items first, then alphabetical - so a long finished history doesn't push
            // the active transfers down the page.
            result.Items = result.Items
                .OrderBy(i => i.State == "Downloading" ? 0 : 1)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Sorting by name keeps the list order stable no matter which of the two readers
            // finished first.
            result.Sources = result.Sources.OrderBy(s => s.Name).ToList();

            _cached = result;
            _cachedAt = DateTime.UtcNow;
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReadTorrentsAsync(DownloadQueueResult result, CancellationToken ct)
    {
        var ds = _settings.DownloaderSettings;
        if (ds.ActiveClient != TorrentClientType.QBittorrent) return;

        var source = new DownloadQueueSource { Name = "qBittorrent" };
        try
        {
            // The password is part of the key, so changing the URL, user or password in settings
            // creates a new client on the next poll.
            var key = $"{ds.QBittorrentUrl}|{ds.QBittorrentUsername}|{ds.QBittorrentPassword}";
            if (_qbt == null || key != _qbtKey)
            {
                _qbt = new QBittorrentClient(ds, _log);
                _qbtKey = key;
            }

            // QBittorrentClient's HTTP client already has a timeout, but only on transport
            // failure - a wedged-but-connected qBittorrent would hang this poll otherwise.
            var torrents = await _qbt.GetQueueAsync().WaitAsync(TimeSpan.FromSeconds(10), ct);
            // Both readers append to the same lists at the same time, so every write to result is
            // locked.
            lock (result) result.Items.AddRange(torrents);
            source.Ok = true;
            // Clearing the last error after a success means a later failure with the same message
            // is logged again.
            lock (_lastError) _lastError.Remove(source.Name);
        }
        catch (Exception ex)
        {
            LogOnce("qBittorrent", ex.Message);
            source.Error = "Couldn't reach qBittorrent.";
        }
        // Added on success and on failure alike, so the page can show an error row for a client
        // that failed.
        lock (result) result.Sources.Add(source);
    }

    private async Task ReadUsenetAsync(DownloadQueueResult result, CancellationToken ct)
    {
        var cfg = _settings.UsenetSettings.Client;
        // A blank host means no Usenet source is added at all, not even as an error.
        if (string.IsNullOrWhiteSpace(cfg.Host)) return;  // Usenet isn't set up yet
        if (cfg.ClientType is not (UsenetClientType.NzbGet or UsenetClientType.SABnzbd)) return;

        // This name is also the LogOnce key, so the Remove after a success matches the entry that
        // a failure wrote.
        var source = new DownloadQueueSource { Name = cfg.ClientType.ToString() };
        try
        {
            var items = cfg.ClientType == UsenetClientType.NzbGet
                ? await ReadNzbGetAsync(cfg, ct)
                : await ReadSabnzbdAsync(cfg, ct);
            lock (result) result.Items.AddRange(items);
            source.Ok = true;
            lock (_lastError) _lastError.Remove(source.Name);
        }
        catch (Exception ex)
        {
            LogOnce(cfg.ClientType.ToString(), ex.Message);
            source.Error = $"Couldn't reach {cfg.ClientType}.";
        }
        lock (result) result.Sources.Add(source);
    }

    /// <summary>
    /// The web tab polls every few seconds, so an unreachable client would otherwise log the same
    /// failure over and over. Log the first time and when the failure changes.
    /// </summary>
    private void LogOnce(string client, string message)
    {
        lock (_lastError)
        {
            // Only an unchanged message for the same client is suppressed. A different message
            // replaces the stored one and is logged.
            if (_lastError.TryGetValue(client, out var last) && last == message) return;
            _lastError[client] = message;
        }
        // Logged outside the lock so the log callback never runs while _lastError is held.
        _log("[Web] " + client + " queue read failed: " + message);
    }

    private async Task<List<DownloadQueueItem>> ReadNzbGetAsync(UsenetClientConfig cfg, CancellationToken ct)
    {
        var url = $"{(cfg.UseSSL ? "https" : "http")}://{cfg.Host}:{cfg.Port}/jsonrpc";
        // A listgroups failure propagates and marks the whole source as failed. Only the status
        // call below is allowed to fail.
        var json = await RpcAsync(url, cfg, "listgroups", "[0]", ct);
        // status gives the download rate; listgroups doesn't. Best effort - without it items just
        // show size + state, which is still useful.
        long? rate = null;
        // Runs after listgroups. Any exception here, including cancellation, leaves rate null and
        // the items are still returned.
        try { rate = QueueParsers.ParseNzbGetRate(await RpcAsync(url, cfg, "status", "[]", ct)); }
        catch { /* rate is optional */ }
        return QueueParsers.ParseNzbGet(json, rate);
    }

    private async Task<string> RpcAsync(string url, UsenetClientConfig cfg, string method, string paramsJson, CancellationToken ct)
    {
        // The method name and params are inserted into the JSON unescaped. The callers here pass
        // fixed literals.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent($"{{\"method\":\"{method}\",\"params\":{paramsJson}}}",
                Encoding.UTF8, "application/json")
        };
        AddBasicAuth(req, cfg);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    private async Task<List<DownloadQueueItem>> ReadSabnzbdAsync(UsenetClientConfig cfg, CancellationToken ct)
    {
        // Falls back to the default path when none is set. A trailing slash is trimmed so the
        // query string can follow directly.
        var apiPath = string.IsNullOrWhiteSpace(cfg.SabApiPath) ? "/sabnzbd/api" : cfg.SabApiPath.TrimEnd('/');
        // The API key is escaped because it becomes a query-string value.
        var url = $"{(cfg.UseSSL ? "https" : "http")}://{cfg.Host}:{cfg.Port}{apiPath}?mode=queue&output=json&apikey={Uri.EscapeDataString(cfg.ApiKey)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddBasicAuth(req, cfg);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return QueueParsers.ParseSabnzbd(await resp.Content.ReadAsStringAsync(ct));
    }

    private static void AddBasicAuth(HttpRequestMessage req, UsenetClientConfig cfg)
    {
        // With no username, no Authorization header is sent.
        if (string.IsNullOrEmpty(cfg.Username)) return;
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Username + ":" + cfg.Password));
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", token);
    }
}
