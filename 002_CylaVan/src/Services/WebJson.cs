using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVan.Services;

/// <summary>
/// GET-and-read-JSON for the metadata web clients. A failed request (error status, network error,
/// unreadable body) is logged and gives null, so a client answers "nothing found" rather than
/// throwing; cancellation still throws.
/// </summary>
internal static class WebJson
{
    /// <summary>snake_case JSON (TMDB, Deezer, Discogs, Open Library, Comic Vine, Audible, Indicia).</summary>
    public static readonly JsonSerializerOptions SnakeCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>camelCase JSON (TheTVDB, Audnexus).</summary>
    public static readonly JsonSerializerOptions CamelCase = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0");
        return http;
    }

    /// <summary>Joins a base address setting and a relative path with exactly one slash.</summary>
    public static string Url(string baseUrl, string path) => baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

    public static async Task<T?> GetAsync<T>(HttpClient http, string url, JsonSerializerOptions options,
        Action<string> log, string tag, CancellationToken ct = default, Action<HttpRequestMessage>? prepare = null)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            prepare?.Invoke(request);
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                log($"[{tag}] HTTP {(int)response.StatusCode} for {PathHelper.SanitizeLogUri(url)}");
                return default;
            }
            var json = await response.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<T>(json, options);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log($"[{tag}] Request failed for {PathHelper.SanitizeLogUri(url)}: {ex.Message}");
            return default;
        }
    }
}
