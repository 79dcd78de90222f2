using System.Net.Http;
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Plugins;
using CylaVan.Services.Torrent;
using CylaVan.Services.Usenet;

namespace CylaVan.Services;

/// <summary>
/// Searches the loaded download plugins, turns their results into torrent and NZB rows scored against
/// the download preferences, and sends a release to the torrent client or the Usenet client.
/// </summary>
public sealed class DownloadSearchService
{
    private readonly PluginManager _plugins;
    private readonly AppSettings _settings;
    private readonly UsenetSearchService? _usenet;
    /// <summary>Kept between sends so its login session is reused; rebuilt when the URL or account changes.</summary>
    private QBittorrentClient? _qbt;
    private string _qbtKey = "";

    public DownloadSearchService(PluginManager plugins, AppSettings settings, Action<string> log, UsenetSearchService? usenet = null)
    {
        _plugins = plugins;
        _settings = settings;
        _usenet = usenet;
        TorrentLog = new DownloadActivityLog(settings, log);
    }

    /// <summary>The live downloader settings, so edits in the settings window apply to the next search.</summary>
    public DownloaderSettings Settings => _settings.DownloaderSettings;

    public DownloadActivityLog TorrentLog { get; }

    /// <summary>The download plugins that are loaded (trusted, enabled and initialized).</summary>
    public List<IDownloadProvider> GetProviders() => _plugins.GetPluginsOfType<IDownloadProvider>();

    /// <summary>
    /// Searches every provider that serves the content type (null: all) at once, reporting each
    /// provider's results as they arrive. A failing provider is logged and the rest go on; when every
    /// provider fails, the errors are thrown together. Returns all results.
    /// </summary>
    public async Task<List<DownloadResult>> SearchAsync(string query, CancellationToken ct = default,
        string? contentType = null, IProgress<List<DownloadResult>>? progress = null)
    {
        var providers = GetProviders().Where(p => Serves(p, contentType)).ToList();
        if (providers.Count == 0)
        {
            TorrentLog.Write($"[Downloader] No download provider is loaded for \"{query}\" — enable one under Settings → Plugins.");
            return [];
        }

        TorrentLog.Write($"[Downloader] Searching {providers.Count} provider(s) for \"{query}\"{(contentType is null ? "" : $" ({contentType})")}");
        var all = new List<DownloadResult>();
        var errors = new List<string>();

        await Task.WhenAll(providers.Select(async provider =>
        {
            try
            {
                var results = await provider.SearchAsync(query, ct);
                foreach (var r in results.Where(r => string.IsNullOrWhiteSpace(r.ProviderName)))
                    r.ProviderName = provider.DisplayName;
                lock (all) all.AddRange(results);
                TorrentLog.Write($"[Downloader] {provider.DisplayName}: {results.Count} result(s)");
                progress?.Report(results);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                lock (errors) errors.Add($"{provider.DisplayName}: {ex.Message}");
                TorrentLog.Write($"[Downloader] {provider.DisplayName} failed: {ex.Message}");
            }
        }));

        if (errors.Count == providers.Count)
            throw new InvalidOperationException(string.Join(" | ", errors));
        return all;
    }

    /// <summary>
    /// Splits raw results into torrent rows (magnet or .torrent links, or results with seeders) and NZB
    /// rows, reading resolution and release group from the names and scoring each row.
    /// </summary>
    public (List<DownloadResultViewModel> Torrents, List<DownloadResultViewModel> Nzbs) ConvertBatch(
        List<DownloadResult> raw, DownloaderSettings settings, string? contentType)
    {
        var scorer = new DownloaderQualityScorer(settings);
        var torrents = new List<DownloadResultViewModel>();
        var nzbs = new List<DownloadResultViewModel>();

        foreach (var r in raw)
        {
            if (string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.DownloadLink))
                continue;
            var vm = new DownloadResultViewModel
            {
                Title = r.Title,
                Size = r.Size ?? "",
                Source = r.ProviderName ?? "",
                Resolution = DownloaderQualityScorer.ParseResolution(r.Title),
                MagnetUri = r.DownloadLink,
                Result = new ReleaseInfo
                {
                    Seeders = r.Seeders,
                    Uploaded = r.UploadedDate,
                    ReleaseGroup = DownloaderQualityScorer.ParseReleaseGroup(r.Title)
                }
            };
            scorer.Score(vm, contentType);
            (IsTorrent(r) ? torrents : nzbs).Add(vm);
        }
        return (torrents, nzbs);
    }

    /// <summary>
    /// The torrent client to send to: qBittorrent when it is the active client and accepts the login;
    /// otherwise the system's magnet handler, so the link still reaches a program.
    /// </summary>
    public async Task<ITorrentClient> GetClientWithFallbackAsync()
    {
        var log = TorrentLog.AsAction();
        var ds = Settings;
        if (ds.ActiveClient == TorrentClientType.QBittorrent && !string.IsNullOrWhiteSpace(ds.QBittorrentUrl))
        {
            var key = $"{ds.QBittorrentUrl}|{ds.QBittorrentUsername}|{ds.QBittorrentPassword}";
            if (_qbt == null || key != _qbtKey)
            {
                _qbt = new QBittorrentClient(ds, log);
                _qbtKey = key;
            }
            var client = _qbt;
            try
            {
                if (await client.LoginAsync())
                    return client;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                log($"[Torrent] qBittorrent unreachable at {ds.QBittorrentUrl}: {ex.Message}");
            }
            log("[Torrent] Falling back to the system magnet handler.");
        }
        return new SystemMagnetHandler(log);
    }

    /// <summary>
    /// For each missing episode, searches "{series} SxxEyy" among TV providers and sends the best
    /// release: one whose name holds the episode code, that meets the preferences and whose badge is
    /// not Red, highest score first, then most seeders, then newest. Torrents go to the torrent
    /// client, NZBs to the Usenet client (NZBs only when there is one). Returns how many were queued
    /// and how many were skipped for want of a result or because the send failed.
    /// </summary>
    public async Task<(int Queued, int Skipped)> RunDownloadAllAsync(List<MissingEpisodeItem> items,
        IProgress<string>? progress, CancellationToken ct = default)
    {
        var log = TorrentLog.AsAction();
        var scorer = new DownloaderQualityScorer(Settings);
        ITorrentClient? torrentClient = null;
        int queued = 0, skipped = 0;

        for (int i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = items[i];
            var query = $"{item.SeriesTitle} {item.Code}";
            progress?.Report($"Searching {query} ({i + 1}/{items.Count})…");

            List<DownloadResult> raw;
            try
            {
                raw = await SearchAsync(query, ct, "TV");
            }
            catch (InvalidOperationException ex)
            {
                log($"[Downloader] {query}: search failed — {ex.Message}");
                skipped++;
                continue;
            }

            var (torrents, nzbs) = ConvertBatch(raw, Settings, "TV");
            scorer.ApplyPreferenceFilter(torrents, log);
            scorer.ApplyPreferenceFilter(nzbs, log);
            var code = new Regex($@"(?<![A-Za-z0-9])S0*{item.Season}E0*{item.Episode}(?!\d)", RegexOptions.IgnoreCase);
            var best = torrents.Concat(_usenet != null ? nzbs : [])
                .Where(r => r.IsPreferred && r.MatchBadge != "Red" && code.IsMatch(r.Title))
                .OrderByDescending(r => r.QualityScore)
                .ThenByDescending(r => r.Result.Seeders ?? -1)
                .ThenByDescending(r => r.Result.Uploaded ?? DateTime.MinValue)
                .FirstOrDefault();
            if (best == null)
            {
                log($"[Downloader] {query}: no suitable result.");
                skipped++;
                continue;
            }

            bool sent;
            if (torrents.Contains(best))
            {
                torrentClient ??= await GetClientWithFallbackAsync();
                sent = await torrentClient.AddMagnetAsync(best.MagnetUri);
            }
            else
            {
                sent = (await _usenet!.QueueNzbAsync(best.MagnetUri, best.Title, ct)).Success;
            }

            log($"[Downloader] {query}: {(sent ? "sent" : "send failed for")} {best.Title}");
            if (sent) queued++;
            else skipped++;
        }
        return (queued, skipped);
    }

    private static bool IsTorrent(DownloadResult r) =>
        r.DownloadLink.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)
        || r.Seeders.HasValue
        || (Uri.TryCreate(r.DownloadLink, UriKind.Absolute, out var uri)
            && uri.AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A provider that names no content types serves all. Otherwise the names are compared loosely:
    /// "Movies"/"Films" serve Movie, "Shows"/"Series"/"Episodes" serve TV, "Audio" serves Music.
    /// </summary>
    private static bool Serves(IDownloadProvider provider, string? contentType)
    {
        var supported = provider.SupportedContentTypes;
        if (string.IsNullOrWhiteSpace(contentType) || supported.Length == 0)
            return true;
        var wanted = ContentKind(contentType);
        return supported.Any(s => ContentKind(s) == wanted);
    }

    private static string ContentKind(string name)
    {
        var n = name.Trim().ToLowerInvariant().TrimEnd('s');
        return n switch
        {
            "show" or "serie" or "episode" or "tv" => "tv",
            "film" => "movie",
            "audio" => "music",
            _ => n
        };
    }
}
