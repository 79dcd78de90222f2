/*
 * Tests download search, sending and the queue against a local StandInServer, which records the
 * requests it receives. The constructor copies the Newznab plugin DLL into PluginManager's fixed
 * plugins folder, and Dispose deletes it. LoadNewznab trusts the DLL's SHA-256 hash and enables it
 * with an endpoint and key before loading. DownloadSearchService returns raw results. ConvertBatch
 * splits them into torrent and NZB rows, and DownloaderQualityScorer marks those rows in place.
 * DownloadQueueService reads back what the torrent and Usenet clients report, which lets the tests
 * compare what was sent with what the clients show.
 */
using System.Security.Cryptography;
using CylaVan.Models;
using CylaVan.Plugins;
using CylaVan.Services;
using CylaVan.Services.DownloadQueue;
using CylaVan.Services.Torrent;
using CylaVan.Services.Usenet;
using CylaVan.StandIn;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// Download search through the Newznab plugin loaded by PluginManager, sending to the torrent and Usenet
/// clients, and the download queue, against the stand-in server. The plugin DLL is placed in the
/// program's plugins folder (PluginManager's folder is fixed beside the program).
/// </summary>
public class DownloadsTests : IDisposable
{
    /// <summary>
    /// This is the key the server's newznab route accepts. Any other value, such as "wrong-key"
    /// below, gets an error response.
    /// </summary>
    private const string NewznabKey = "standin-newznab-key";
    /// <summary>
    /// Log locks this list, so calls from concurrent tasks cannot corrupt it.
    /// </summary>
    private readonly List<string> _log = [];
    /// <summary>
    /// The path sits in the shared plugins folder beside the program, not in a temp folder. Every
    /// test therefore writes the same file and removes it afterwards.
    /// </summary>
    private readonly string _pluginPath = Path.Combine(PluginManager.PluginsDirectory, "CylaVanNewznab.dll");

    public DownloadsTests()
    {
        Directory.CreateDirectory(PluginManager.PluginsDirectory);
        // overwrite is true so that a copy left by an earlier test does not make File.Copy throw.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "newznab", "CylaVanNewznab.dll"), _pluginPath, overwrite: true);
    }

    public void Dispose() => File.Delete(_pluginPath);

    private void Log(string line) { lock (_log) _log.Add(line); }

    /// <summary>
    /// The lowercase hex SHA-256 of the copied DLL is the value LoadNewznab adds to
    /// TrustedPluginHashes. The theory below shows the plugin is not loaded without it.
    /// </summary>
    private string PluginHash() => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_pluginPath)));

    private static AppSettings NewSettings() => new() { EnableFileLogging = false };

    private PluginManager LoadNewznab(AppSettings settings, string endpoint, string apiKey)
    {
        settings.TrustedPluginHashes.Add(PluginHash());
        // The entry is keyed by the plugin name "NewznabDownloadPlugin". Config carries the
        // endpoint and key the plugin needs to start.
        settings.Plugins["NewznabDownloadPlugin"] = new PluginConfig
        {
            Enabled = true,
            Config = { ["Name"] = "Stand-in", ["ApiEndpoint"] = endpoint, ["ApiKey"] = apiKey }
        };
        var plugins = new PluginManager(Log);
        plugins.LoadAllPlugins(settings);
        return plugins;
    }

    /// <summary>
    /// Reports synchronously under a lock. Progress&lt;T&gt; posts through the captured
    /// synchronization context, but this class does not, so the list is complete as soon as
    /// SearchAsync returns.
    /// </summary>
    private sealed class Collect<T>(List<T> into) : IProgress<T>
    {
        public void Report(T value) { lock (into) into.Add(value); }
    }

    [Fact]
    public async Task Search_through_the_loaded_Newznab_plugin_returns_the_matching_releases_scored_and_filtered()
    {
        await using var server = await StandInServer.StartAsync();
        var settings = NewSettings();
        var search = new DownloadSearchService(LoadNewznab(settings, server.Url("newznab"), NewznabKey), settings, Log);
        var batches = new List<List<DownloadResult>>();

        // Only one indexer is loaded, and the test expects exactly one batch.
        var raw = await search.SearchAsync("Quiet Field 2023", default, "Movie", new Collect<List<DownloadResult>>(batches));
        // torrents stays empty because each indexer result here is an NZB link, not a magnet.
        var (torrents, nzbs) = search.ConvertBatch(raw, search.Settings, "Movie");
        // ApplyPreferenceFilter sets MatchBadge and IsPreferred on the rows in place.
        new DownloaderQualityScorer(search.Settings).ApplyPreferenceFilter(nzbs, Log);

        Assert.Single(batches);
        Assert.Empty(torrents);
        Assert.Equal(3, nzbs.Count);
        Assert.All(nzbs, r => Assert.Contains("Quiet.Field", r.Title));
        var bluray = nzbs.Single(r => r.Title.Contains("BluRay"));
        Assert.Equal(("1080p", "SPARKS", "Green", true), (bluray.Resolution, bluray.Result.ReleaseGroup, bluray.MatchBadge, bluray.IsPreferred));
        // For an NZB row, MagnetUri holds the indexer's get URL with the release id, not a magnet
        // link.
        Assert.StartsWith(server.Url("newznab") + "/api?t=get&id=qf2023a", bluray.MagnetUri);
        Assert.Equal("Amber", nzbs.Single(r => r.Title.Contains("WEBRip")).MatchBadge);
        Assert.False(nzbs.Single(r => r.Title.Contains("HDCAM")).IsPreferred);
    }

    /// <summary>
    /// Each row leaves exactly one condition unmet. A plugin loads only when it is trusted, enabled
    /// and given a key.
    /// </summary>
    [Theory]
    [InlineData(false, true, true)]   // untrusted: the trust prompt cannot be answered here, so it is skipped
    [InlineData(true, false, true)]   // trusted but disabled
    [InlineData(true, true, false)]   // trusted and enabled, but Initialize refuses a config without the key
    public void A_plugin_that_is_untrusted_disabled_or_misconfigured_is_not_loaded(bool trusted, bool enabled, bool withKey)
    {
        var settings = NewSettings();
        if (trusted) settings.TrustedPluginHashes.Add(PluginHash());
        settings.Plugins["NewznabDownloadPlugin"] = new PluginConfig
        {
            Enabled = enabled,
            Config = { ["ApiEndpoint"] = "http://127.0.0.1:9/newznab", ["ApiKey"] = withKey ? NewznabKey : "" }
        };

        var plugins = new PluginManager(Log);
        plugins.LoadAllPlugins(settings);

        Assert.Empty(plugins.LoadedPlugins);
        // A DLL is discovered only once its hash is trusted, so the untrusted case discovers
        // nothing. The two trusted cases discover the plugin but do not load it.
        Assert.Equal(trusted ? 1 : 0, plugins.DiscoveredPlugins.Count);
        // An untrusted DLL is never trusted silently.
        Assert.Equal(trusted ? 1 : 0, settings.TrustedPluginHashes.Count);
    }

    [Fact]
    public async Task A_search_the_indexer_refuses_reports_its_error()
    {
        await using var server = await StandInServer.StartAsync();
        var settings = NewSettings();
        var search = new DownloadSearchService(LoadNewznab(settings, server.Url("newznab"), "wrong-key"), settings, Log);

        // The indexer's refusal comes back as an InvalidOperationException carrying the indexer's
        // message, not as an empty result list.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => search.SearchAsync("Quiet Field"));
        Assert.Contains("Incorrect user credentials", ex.Message);
    }

    [Theory]
    [InlineData(UsenetClientType.NzbGet)]
    [InlineData(UsenetClientType.SABnzbd)]
    public async Task An_NZB_queued_on_the_Usenet_client_shows_in_the_download_queue(UsenetClientType type)
    {
        await using var server = await StandInServer.StartAsync();
        var address = new Uri(server.BaseUrl);
        var settings = NewSettings();
        // With no torrent client active, the queue has a single source, the Usenet client.
        settings.DownloaderSettings.ActiveClient = TorrentClientType.None;
        // The NzbGet type signs in with a username and password, while the SABnzbd type uses an
        // API key. Both point at the local server's host and port.
        settings.UsenetSettings.Client = type == UsenetClientType.NzbGet
            ? new UsenetClientConfig { ClientType = type, Host = address.Host, Port = address.Port, Username = "nzbget", Password = "standin-pass" }
            : new UsenetClientConfig { ClientType = type, Host = address.Host, Port = address.Port, ApiKey = "standin-sab-key" };

        // The NZB is handed over as an indexer get URL that carries the key, plus a separate .nzb
        // file name. The queue later shows that name without the extension.
        var (ok, error) = await new UsenetSearchService(settings, Log).QueueNzbAsync(
            server.Url("newznab") + $"/api?t=get&id=nh0102a&apikey={NewznabKey}", "Night.Harbor.S01E02.1080p.WEB-DL.x264-NTb.nzb");
        var queue = await new DownloadQueueService(settings, Log).GetQueueAsync();

        // xUnit prints error as the failure message when ok is false.
        Assert.True(ok, error);
        Assert.True(queue.Sources.Single().Ok);
        Assert.Contains(queue.Items, i => i.Name == "Night.Harbor.S01E02.1080p.WEB-DL.x264-NTb" && i.Kind == "usenet" && i.State == "Queued");
    }

    [Fact]
    public async Task A_magnet_sent_to_qBittorrent_shows_in_the_download_queue()
    {
        await using var server = await StandInServer.StartAsync();
        var settings = NewSettings();
        settings.DownloaderSettings.QBittorrentUrl = server.Url("qbittorrent");
        settings.DownloaderSettings.QBittorrentUsername = "admin";
        settings.DownloaderSettings.QBittorrentPassword = "standin-pass";
        // The PluginManager has no plugins loaded, because only the client lookup is used here.
        var search = new DownloadSearchService(new PluginManager(Log), settings, Log);

        // With accepted credentials this returns a QBittorrentClient. The next test shows that a
        // refused login yields SystemMagnetHandler instead.
        var client = await search.GetClientWithFallbackAsync();
        var added = await client.AddMagnetAsync("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Night.Harbor.S01E03.1080p.WEB-DL.x264-NTb");
        var queue = await new DownloadQueueService(settings, Log).GetQueueAsync();

        Assert.IsType<QBittorrentClient>(client);
        Assert.True(added);
        // The queue names the new torrent after the magnet's dn value. It reports the torrent as
        // "Fetching metadata".
        Assert.Contains(queue.Items, i => i.Name == "Night.Harbor.S01E03.1080p.WEB-DL.x264-NTb" && i.State == "Fetching metadata");
    }

    [Fact]
    public async Task A_refused_qBittorrent_login_falls_back_to_the_system_magnet_handler()
    {
        await using var server = await StandInServer.StartAsync();
        var settings = NewSettings();
        settings.DownloaderSettings.QBittorrentUrl = server.Url("qbittorrent");
        settings.DownloaderSettings.QBittorrentUsername = "admin";
        settings.DownloaderSettings.QBittorrentPassword = "wrong";

        var client = await new DownloadSearchService(new PluginManager(Log), settings, Log).GetClientWithFallbackAsync();

        Assert.IsType<SystemMagnetHandler>(client);
    }

    [Fact]
    public async Task Download_all_queues_the_best_release_of_each_missing_episode_and_skips_those_without_one()
    {
        await using var server = await StandInServer.StartAsync();
        var address = new Uri(server.BaseUrl);
        var settings = NewSettings();
        settings.UsenetSettings.Client = new UsenetClientConfig
        {
            ClientType = UsenetClientType.NzbGet, Host = address.Host, Port = address.Port, Username = "nzbget", Password = "standin-pass"
        };
        var usenet = new UsenetSearchService(settings, Log);
        // The UsenetSearchService is passed in so that Download All can send the chosen NZBs to
        // the NzbGet client.
        var search = new DownloadSearchService(LoadNewznab(settings, server.Url("newznab"), NewznabKey), settings, Log, usenet);
        List<MissingEpisodeItem> missing =
        [
            new() { SeriesTitle = "Night Harbor", Season = 1, Episode = 2 },
            new() { SeriesTitle = "Night Harbor", Season = 1, Episode = 5 }
        ];

        // Episode 2 has a release on the indexer and is queued. Episode 5 has none and is skipped,
        // giving (1, 1).
        var (queued, skipped) = await search.RunDownloadAllAsync(missing, null);

        Assert.Equal((1, 1), (queued, skipped));
        // Only one jsonrpc call is recorded, so a skipped episode sends nothing to the client. The
        // payload names the release that was chosen.
        var sent = Assert.Single(server.State.Recorded("jsonrpc"));
        Assert.Contains("\"name\":\"Night.Harbor.S01E02.1080p.WEB-DL.x264-NTb\"", sent);
    }

    [Fact]
    public void A_torrent_with_too_few_seeders_is_dimmed_and_a_resolution_one_step_off_scores_Amber()
    {
        var settings = NewSettings();
        var search = new DownloadSearchService(new PluginManager(Log), settings, Log);
        var raw = new List<DownloadResult>
        {
            new() { Title = "Night.Harbor.S01E02.2160p.WEB-DL.x265-GRP", DownloadLink = "magnet:?xt=urn:btih:abc", Seeders = 0, ProviderName = "T" }
        };

        // The magnet link sends this result to torrents.
        var (torrents, nzbs) = search.ConvertBatch(raw, settings.DownloaderSettings, "TV");
        new DownloaderQualityScorer(settings.DownloaderSettings).ApplyPreferenceFilter(torrents, Log);

        Assert.Empty(nzbs);
        var row = Assert.Single(torrents);
        // ReleaseGroup is taken from the "-GRP" suffix of the title. Under default downloader
        // settings, 2160p scores Amber, and with Seeders 0 the row is not preferred.
        Assert.Equal(("2160p", "GRP", "Amber", false), (row.Resolution, row.Result.ReleaseGroup, row.MatchBadge, row.IsPreferred));
    }
}
