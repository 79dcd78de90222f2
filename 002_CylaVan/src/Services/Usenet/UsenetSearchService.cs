using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVan.Models;

namespace CylaVan.Services.Usenet;

/// <summary>
/// Hands NZBs to the Usenet client set in UsenetSettings: NZBGet by its JSON-RPC "append", SABnzbd by
/// its API's "addurl". Both clients fetch the NZB from the URL themselves. Also fetches an NZB's bytes
/// for saving it locally.
/// </summary>
public sealed class UsenetSearchService
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public UsenetSearchService(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Sends the NZB URL to the configured client under the given name. Returns (true, "") when the
    /// client took it, else (false, the reason).
    /// </summary>
    public async Task<(bool Success, string Error)> QueueNzbAsync(string nzbUrl, string name, CancellationToken ct = default)
    {
        var cfg = _settings.UsenetSettings.Client;
        if (string.IsNullOrWhiteSpace(cfg.Host))
            return (false, "No Usenet client host is set.");

        try
        {
            var (ok, error) = cfg.ClientType switch
            {
                UsenetClientType.NzbGet => await AppendToNzbGetAsync(cfg, nzbUrl, name, ct),
                UsenetClientType.SABnzbd => await AddUrlToSabnzbdAsync(cfg, nzbUrl, name, ct),
                _ => (false, "No Usenet client type is set.")
            };
            _log(ok ? $"[Usenet] Queued on {cfg.ClientType}: {name}" : $"[Usenet] {cfg.ClientType} refused {name}: {error}");
            return (ok, error);
        }
        catch (HttpRequestException ex)
        {
            _log($"[Usenet] {cfg.ClientType} unreachable: {ex.Message}");
            return (false, ex.Message);
        }
        catch (JsonException ex)
        {
            return (false, $"Unreadable answer from {cfg.ClientType}: {ex.Message}");
        }
    }

    /// <summary>Fetches the NZB file itself; a non-success status throws.</summary>
    public async Task<byte[]> DownloadNzbAsync(string nzbUrl, CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync(nzbUrl, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    private static string BaseAddress(UsenetClientConfig cfg) => $"{(cfg.UseSSL ? "https" : "http")}://{cfg.Host}:{cfg.Port}";

    /// <summary>
    /// NZBGet's append takes (NZBFilename, Content, Category, Priority, AddToTop, AddPaused, DupeKey,
    /// DupeScore, DupeMode, PPParameters); a URL as Content makes NZBGet fetch it. The result is the new
    /// NZB id, or 0 or less on failure.
    /// </summary>
    private async Task<(bool, string)> AppendToNzbGetAsync(UsenetClientConfig cfg, string nzbUrl, string name, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["method"] = "append",
            ["params"] = new JsonArray(name, nzbUrl, "", 0, false, false, "", 0, "SCORE", new JsonArray())
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseAddress(cfg) + "/jsonrpc")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        AddBasicAuth(req, cfg);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            return (false, $"NZBGet answered {(int)resp.StatusCode} {resp.ReasonPhrase}");

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            return (false, err.TryGetProperty("message", out var m) ? m.GetString() ?? "error" : "error");
        return doc.RootElement.TryGetProperty("result", out var id) && id.ValueKind == JsonValueKind.Number && id.GetInt64() > 0
            ? (true, "")
            : (false, "NZBGet did not add the NZB.");
    }

    /// <summary>SABnzbd's mode=addurl answers {"status": true, "nzo_ids": [...]} or status false with an error.</summary>
    private async Task<(bool, string)> AddUrlToSabnzbdAsync(UsenetClientConfig cfg, string nzbUrl, string name, CancellationToken ct)
    {
        var apiPath = string.IsNullOrWhiteSpace(cfg.SabApiPath) ? "/sabnzbd/api" : cfg.SabApiPath.TrimEnd('/');
        var url = $"{BaseAddress(cfg)}{apiPath}?mode=addurl&name={Uri.EscapeDataString(nzbUrl)}" +
                  $"&nzbname={Uri.EscapeDataString(name)}&output=json&apikey={Uri.EscapeDataString(cfg.ApiKey)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddBasicAuth(req, cfg);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            return (false, $"SABnzbd answered {(int)resp.StatusCode} {resp.ReasonPhrase}");

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "error" : "SABnzbd did not add the NZB.");
    }

    private static void AddBasicAuth(HttpRequestMessage req, UsenetClientConfig cfg)
    {
        if (string.IsNullOrEmpty(cfg.Username)) return;
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Username + ":" + cfg.Password));
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", token);
    }
}
