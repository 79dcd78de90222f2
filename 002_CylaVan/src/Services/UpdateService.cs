using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Reads the update feed (AppSettings.UpdateFeedUrl) to learn whether a newer release exists, and
/// downloads a release's installer.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = CreateHttpClient();
    private readonly AppSettings _settings;

    public UpdateService(AppSettings settings) => _settings = settings;

    private static HttpClient CreateHttpClient()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0");
        return h;
    }

    /// <summary>
    /// Fetches the feed and compares its newest release with currentVersion ("1.4.2"). A current version
    /// that can't be read counts as older than any release. Network and feed errors are thrown.
    /// </summary>
    public async Task<UpdateCheckResult?> CheckForUpdateAsync(string currentVersion)
    {
        var json = await Http.GetStringAsync(_settings.UpdateFeedUrl);
        var feed = JsonSerializer.Deserialize<UpdateFeed>(json);
        var newest = (feed?.Releases ?? [])
            .Select(r => (Release: r, Version: Version.TryParse(r.Version, out var v) ? v : null))
            .Where(r => r.Version != null)
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();
        if (newest.Release == null)
            return null;

        var current = Version.TryParse(currentVersion, out var c) ? c : new Version(0, 0);
        return new UpdateCheckResult(
            UpdateAvailable: newest.Version! > current,
            CurrentVersion: currentVersion,
            LatestVersion: newest.Release.Version,
            ReleaseDate: newest.Release.Date,
            Notes: newest.Release.Notes ?? "",
            DownloadUrl: newest.Release.Url ?? "");
    }

    /// <summary>
    /// Saves the release's installer into folder under the name the download address ends in, and
    /// returns the saved file's path.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateCheckResult update, string folder)
    {
        var name = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var bytes = await Http.GetByteArrayAsync(update.DownloadUrl);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    private sealed class UpdateFeed
    {
        [JsonPropertyName("releases")] public List<UpdateFeedRelease>? Releases { get; set; }
    }

    private sealed class UpdateFeedRelease
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("date")] public string? Date { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }
}

/// <summary>The outcome of an update check: the newest release in the feed and whether it is newer than ours.</summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string? ReleaseDate,
    string Notes,
    string DownloadUrl);
