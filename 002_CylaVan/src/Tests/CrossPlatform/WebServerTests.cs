using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.DownloadQueue;
using CylaVan.Services.Usenet;
using CylaVan.Web;
using CylaVan.StandIn;
using CylaVan.Web.Security;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The web player run as MainWindow runs it: the server on 127.0.0.1 at a free port over a temporary
/// database and library folder, reached through HTTP with a cookie-keeping client. The NZB test places the
/// Newznab plugin in the program's plugins folder, which the download tests also use, so this class runs
/// apart from the others.
/// </summary>
[CollectionDefinition("Plugins folder", DisableParallelization = true)]
public sealed class PluginsFolderCollection;

[Collection("Plugins folder")]
public sealed class WebServerTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("cylavan-web-").FullName;
    private string Library => Path.Combine(_root, "library");
    private MediaDbContextFactory _factory = null!;
    private AppSettings _settings = null!;
    private WebAccountService _accounts = null!;
    /// <summary>
    /// Created with the test instance and passed to the DownloadSearchService the server uses, so
    /// plugins loaded later in the NZB test reach the server's search.
    /// </summary>
    private readonly PluginManager _plugins = new(_ => { });
    private WebServer _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // AppDataFolder is static and is set before the database factory is built. The
        // non-parallel collection keeps tests in this collection from running at the same time.
        AppSettings.AppDataFolder = Path.Combine(_root, "appdata");
        Directory.CreateDirectory(AppSettings.AppDataFolder);
        _factory = new MediaDbContextFactory(Path.Combine(AppSettings.AppDataFolder, "media.db"));
        // Builds the schema from the model, because the fresh database file starts empty.
        using (var db = _factory.Create()) db.Database.EnsureCreated();

        var show = Path.Combine(Library, "TV", "Show");
        Directory.CreateDirectory(Path.Combine(show, "Season 01"));
        // Ten bytes, matching FileSizeBytes = 10 on the episode row below.
        File.WriteAllBytes(Path.Combine(show, "Season 01", "Show S01E01.mkv"), [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
        var film = Path.Combine(Library, "Movies", "Film (2020)");
        Directory.CreateDirectory(film);
        File.WriteAllBytes(Path.Combine(film, "Film (2020).mkv"), [1, 2, 3]);
        using (var db = _factory.Create())
        {
            var row = new DbTvShow { Title = "Show", FolderPath = show };
            db.TvShows.Add(row);
            // This first save assigns row.Id, which the episode row needs as its ShowId.
            db.SaveChanges();
            db.TvEpisodes.Add(new DbTvEpisode { ShowId = row.Id, Season = 1, Episode = 1, Title = "Pilot",
                FilePath = Path.Combine(show, "Season 01", "Show S01E01.mkv"), FileSizeBytes = 10 });
            db.Movies.Add(new DbMovie { Title = "Film", FolderPath = film, FileSizeBytes = 3 });
            db.SaveChanges();
        }

        _settings = new AppSettings
        {
            Libraries =
            [
                new LibrarySetting { Name = "TV", Path = Path.Combine(Library, "TV"), Type = "TV" },
                new LibrarySetting { Name = "Movies", Path = Path.Combine(Library, "Movies"), Type = "Movie" },
            ],
            WebServerEnabled = true,
            WebServerAddress = "127.0.0.1",
            WebServerPort = 0,
        };
        _accounts = new WebAccountService(_factory);
        _server = new WebServer(_settings, _factory, _ => { },
            new DownloadSearchService(_plugins, _settings, _ => { }), new UsenetSearchService(_settings, _ => { }),
            new DownloadQueueService(_settings, _ => { }));
        // Applies the settings, which brings the server up. Url is read right after and is
        // expected to be non-null.
        await _server.ApplySettingsAsync();
        // The cookie container keeps the session cookie from /api/login, so every later request is
        // signed in. A second sign-in replaces that session.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            { BaseAddress = new Uri(_server.Url!) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        // Pooled SQLite connections can keep media.db open, which would make the recursive delete
        // fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Sends remember = false on every sign-in.
    /// </summary>
    private Task<HttpResponseMessage> SignInAsync(string user, string password)
        => _http.PostAsJsonAsync("/api/login", new { username = user, password, remember = false });

    private async Task<JsonElement> GetJsonAsync(string url)
    {
        var response = await _http.GetAsync(url);
        // Checks the status before parsing, so a refused request fails here rather than as a JSON
        // error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Signed_in_account_gets_the_tv_and_movie_lists_of_the_libraries()
    {
        await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        // Before any sign-in the list endpoints return 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/tv")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await SignInAsync("alice", "correct-horse-1")).StatusCode);

        var tv = Assert.Single((await GetJsonAsync("/api/tv")).EnumerateArray());
        Assert.Equal("Show", tv.GetProperty("name").GetString());
        Assert.Equal(1, tv.GetProperty("seasons").GetInt32());
        var season = Assert.Single((await GetJsonAsync("/api/tv/seasons?name=Show")).EnumerateArray());
        // The episode is listed by its file name, not by its database title "Pilot".
        Assert.Equal("Show S01E01.mkv", season.GetProperty("episodes")[0].GetProperty("name").GetString());
        var movie = Assert.Single((await GetJsonAsync("/api/movies")).EnumerateArray());
        Assert.Equal("Film", movie.GetProperty("name").GetString());

        await _http.PostAsync("/api/logout", null);
        // The same cookie jar is refused after logout, so the session no longer counts.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/movies")).StatusCode);
    }

    [Fact]
    public async Task Upcoming_lists_the_episodes_airing_within_a_week()
    {
        // Air dates are stored as invariant yyyy-MM-dd strings relative to today. "Next" (+3 days)
        // is within the week and "Later" (+60) is not. The seeded pilot has no air date, so only
        // "Next" is expected.
        string InDays(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        using (var db = _factory.Create())
        {
            var show = db.TvShows.Single();
            db.TvEpisodes.Add(new DbTvEpisode { ShowId = show.Id, Season = 1, Episode = 2, Title = "Next", AirDate = InDays(3) });
            db.TvEpisodes.Add(new DbTvEpisode { ShowId = show.Id, Season = 1, Episode = 9, Title = "Later", AirDate = InDays(60) });
            db.SaveChanges();
        }
        await _accounts.CreateAsync("bob", "battery-staple-2", WebRole.Admin);
        await SignInAsync("bob", "battery-staple-2");

        var next = Assert.Single((await GetJsonAsync("/api/upcoming")).EnumerateArray());
        Assert.Equal(("Show", 2, "Next"), (next.GetProperty("showTitle").GetString(), next.GetProperty("episode").GetInt32(),
            next.GetProperty("episodeTitle").GetString()));
    }

    [Fact]
    public async Task Wrong_password_and_disabled_account_are_refused_and_recorded()
    {
        await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        var bob = await _accounts.CreateAsync("bob", "battery-staple-2", WebRole.User);
        // The disabled account keeps its correct password, so the refusal below comes from the
        // disabled flag alone.
        await _accounts.SetDisabledAsync(bob.Id, true);

        Assert.Equal(HttpStatusCode.Unauthorized, (await SignInAsync("alice", "wrong-password")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SignInAsync("bob", "battery-staple-2")).StatusCode);

        using var db = _factory.Create();
        // Both refused attempts are logged as "login" rows with Allowed false, in attempt order.
        // The empty WebSessions table shows that neither attempt created a session.
        var logins = db.WebActivity.Where(a => a.Action == "login").OrderBy(a => a.Id).ToList();
        Assert.Equal(["alice", "bob"], logins.Select(a => a.Username));
        Assert.All(logins, a => Assert.False(a.Allowed));
        Assert.Empty(db.WebSessions);
    }

    [Fact]
    public async Task Files_are_served_with_ranges_only_under_a_library_root()
    {
        await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        await SignInAsync("alice", "correct-horse-1");
        // The file sits in the temporary root, outside every library path.
        File.WriteAllText(Path.Combine(_root, "secret.txt"), "secret");

        // Library/TV/../.. resolves to the temporary root, so this names secret.txt through a path
        // that starts under a library and leaves it. The server answers 403.
        var escape = Path.Combine(Library, "TV", "..", "..", "secret.txt");
        var refused = await _http.GetAsync("/api/file?path=" + Uri.EscapeDataString(escape));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        // An episode in "Season 00" is listed by the seasons endpoint under the name "Specials".
        var special = Path.Combine(Library, "TV", "Show", "Season 00", "Show S00E01.mkv");
        Directory.CreateDirectory(Path.GetDirectoryName(special)!);
        File.WriteAllBytes(special, [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
        using (var db = _factory.Create())
        {
            db.TvEpisodes.Add(new DbTvEpisode { ShowId = db.TvShows.Single().Id, Season = 0, Episode = 1, Title = "Special", FilePath = special, FileSizeBytes = 10 });
            db.SaveChanges();
        }
        // The page's play() joins the season's path with the episode's name.
        var specials = (await GetJsonAsync("/api/tv/seasons?name=Show")).EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Specials");
        // Builds the request path from the seasons endpoint's own output, so the test fails if
        // that path and the file endpoint's library check disagree.
        var episode = Path.Combine(specials.GetProperty("path").GetString()!, specials.GetProperty("episodes")[0].GetProperty("name").GetString()!);
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/file?path=" + Uri.EscapeDataString(episode));
        // An inclusive byte range 2–5, so the 206 response holds four bytes: 2, 3, 4, 5.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(2, 5);
        var served = await _http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, served.StatusCode);
        Assert.Equal([2, 3, 4, 5], await served.Content.ReadAsByteArrayAsync());

        using var activity = _factory.Create();
        var files = activity.WebActivity.Where(a => a.Action == "GET /api/file").OrderBy(a => a.Id).ToList();
        // The refused and the served request are each logged under "GET /api/file", in that order.
        Assert.Equal([false, true], files.Select(a => a.Allowed));
    }

    [Fact]
    public async Task Last_enabled_admin_cannot_be_demoted_disabled_or_deleted()
    {
        var alice = await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        var bob = await _accounts.CreateAsync("bob", "battery-staple-2", WebRole.User);

        // The first account is the only enabled admin, so demoting, disabling or deleting it each
        // throws.
        await Assert.ThrowsAsync<WebAccountException>(() => _accounts.SetRoleAsync(alice.Id, WebRole.User));
        await Assert.ThrowsAsync<WebAccountException>(() => _accounts.SetDisabledAsync(alice.Id, true));
        await Assert.ThrowsAsync<WebAccountException>(() => _accounts.DeleteAsync(alice.Id));

        // Promoting the second account gives the server another enabled admin, and only then does
        // deleting the first account succeed.
        await _accounts.SetRoleAsync(bob.Id, WebRole.Admin);
        await _accounts.DeleteAsync(alice.Id);
        Assert.Equal(["bob"], (await _accounts.ListAsync()).Select(a => a.Username));
    }

    [Fact]
    public async Task Short_password_is_refused()
    {
        var ex = await Assert.ThrowsAsync<WebAccountException>(() => _accounts.CreateAsync("alice", "short", WebRole.Admin));
        // The exception carries the policy's own message, and no account row is left behind.
        Assert.Equal(PasswordPolicy.CheckPassword("short"), ex.Message);
        Assert.Empty(await _accounts.ListAsync());
    }

    [Fact]
    public async Task A_user_is_refused_the_nzb_search_and_an_unknown_nzb_id_is_not_queued()
    {
        await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        await _accounts.CreateAsync("bob", "battery-staple-2", WebRole.User);

        await SignInAsync("bob", "battery-staple-2");
        // The User role gets 403 from the search endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync("/api/search?q=Quiet")).StatusCode);
        await SignInAsync("alice", "correct-horse-1");
        // An id with the link prefix that was never registered gets 410 Gone instead of being
        // queued.
        var queued = await _http.PostAsJsonAsync("/api/nzb/queue", new { id = "nzb:00000000000000000000000000000000", name = "x" });
        Assert.Equal(HttpStatusCode.Gone, queued.StatusCode);

        using var db = _factory.Create();
        // The refused search is logged with the user name and Allowed false.
        var search = db.WebActivity.Single(a => a.Action == "GET /api/search");
        Assert.Equal(("bob", false), (search.Username, search.Allowed));
    }

    [Fact]
    public async Task Nzb_search_hands_out_ids_and_queues_the_link_behind_one()
    {
        // Disposed at the end of the test. It answers both the indexer API and the download
        // client's JSON-RPC calls.
        await using var standIn = await StandInServer.StartAsync();
        var plugin = Path.Combine(PluginManager.PluginsDirectory, "CylaVanNewznab.dll");
        Directory.CreateDirectory(PluginManager.PluginsDirectory);
        // Copies the plugin from the build output into the shared plugins folder. This is why the
        // class runs in the non-parallel collection.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "newznab", "CylaVanNewznab.dll"), plugin, overwrite: true);
        try
        {
            // Records the lower-case hex SHA-256 of the copied file as trusted before loading, so
            // LoadAllPlugins accepts it.
            _settings.TrustedPluginHashes.Add(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(plugin))));
            _settings.Plugins["NewznabDownloadPlugin"] = new PluginConfig
            {
                Enabled = true,
                Config = { ["Name"] = "Stand-in", ["ApiEndpoint"] = standIn.Url("newznab"), ["ApiKey"] = "standin-newznab-key" }
            };
            _plugins.LoadAllPlugins(_settings);
        }
        finally { File.Delete(plugin); }
        var address = new Uri(standIn.BaseUrl);
        // Points an NzbGet client at the same host and port.
        _settings.UsenetSettings.Client = new UsenetClientConfig
            { ClientType = UsenetClientType.NzbGet, Host = address.Host, Port = address.Port, Username = "nzbget", Password = "standin-pass" };
        await _accounts.CreateAsync("alice", "correct-horse-1", WebRole.Admin);
        await SignInAsync("alice", "correct-horse-1");

        var response = await _http.GetAsync("/api/search?q=" + Uri.EscapeDataString("Quiet Field 2023") + "&type=Movie");
        var body = await response.Content.ReadAsStringAsync();
        var results = JsonDocument.Parse(body).RootElement.EnumerateArray().ToList();
        Assert.Equal(3, results.Count);
        // The indexer key must not appear anywhere in the response, because results carry opaque
        // ids in place of links.
        Assert.DoesNotContain("standin-newznab-key", body);
        var best = results[0];
        Assert.Contains("BluRay", best.GetProperty("title").GetString());
        Assert.StartsWith(NzbLinkStore.Prefix, best.GetProperty("id").GetString());

        var queued = await _http.PostAsJsonAsync("/api/nzb/queue", new { id = best.GetProperty("id").GetString(), name = best.GetProperty("title").GetString() });
        Assert.Equal(HttpStatusCode.OK, queued.StatusCode);
        // Queuing sends exactly one JSON-RPC call. Its content holds the indexer's get link for
        // the chosen item, which shows the id was resolved back to that link.
        var sent = Assert.Single(standIn.State.Recorded("jsonrpc"));
        Assert.Contains("t=get&id=qf2023a", JsonDocument.Parse(sent).RootElement.GetProperty("content").GetString());
    }

    [Fact]
    public void Nzb_link_id_resolves_only_while_it_lives()
    {
        var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The store takes a clock function, so the test moves time by changing the local variable.
        var store = new NzbLinkStore(() => now);
        var id = store.Register("http://indexer/api?t=get&id=1&apikey=k");

        Assert.StartsWith(NzbLinkStore.Prefix, id);
        Assert.DoesNotContain("apikey", id);
        // At exactly Lifetime after registration the id still resolves. One second later Resolve
        // returns null.
        now += NzbLinkStore.Lifetime;
        Assert.Equal("http://indexer/api?t=get&id=1&apikey=k", store.Resolve(id));
        now += TimeSpan.FromSeconds(1);
        Assert.Null(store.Resolve(id));
    }
}
