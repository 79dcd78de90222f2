using System.Text.Json;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Plugins;
using CylaVan.Services.Data;
using CylaVan.Services.DownloadQueue;
using CylaVan.Services.Usenet;
using CylaVan.Web.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;

namespace CylaVan.Web;

/// <summary>
/// The LAN web player: a Kestrel server inside the program, listening on the address and port of the
/// settings while they enable it. It serves one page, sign-in and sign-out with a session cookie, the
/// library lists, a library's files for the player (with ranges), upcoming episodes, the download queue,
/// and for Admins the NZB search (each link handed out as an NzbLinkStore id) and queueing through the
/// Usenet client. Each API request's outcome is written to the WebActivity table.
/// </summary>
public sealed class WebServer : IAsyncDisposable
{
    public const string CookieName = "cylavan_session";

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly AppSettings _settings;
    private readonly MediaDbContextFactory _factory;
    private readonly Action<string> _log;
    private readonly WebAccountService _accounts;
    private readonly TokenService _tokens;
    private readonly EpisodeCalendarQueryService _calendar;
    private readonly DownloadQueueService _queue;
    private readonly DownloadSearchService _downloadSearch;
    private readonly UsenetSearchService _usenet;
    private readonly NzbLinkStore _nzbLinks = new();
    private readonly LibraryReachabilityCache _reachability = new();
    private WebApplication? _app;

    /// <summary>The address the server answers on while it runs (with the port Kestrel chose when the setting is 0), else null.</summary>
    public string? Url { get; private set; }

    public WebServer(AppSettings settings, MediaDbContextFactory factory, Action<string> log,
        DownloadSearchService downloadSearch, UsenetSearchService usenet, DownloadQueueService queue)
    {
        _settings = settings;
        _factory = factory;
        _log = log;
        _accounts = new WebAccountService(factory);
        _tokens = new TokenService(factory);
        _calendar = new EpisodeCalendarQueryService(factory, log);
        _queue = queue;
        _downloadSearch = downloadSearch;
        _usenet = usenet;
    }

    /// <summary>
    /// Stops the server, then starts it again on the current address and port when the settings enable it.
    /// Called at start and after the settings change; a failure to start is logged, not thrown.
    /// </summary>
    public async Task ApplySettingsAsync()
    {
        await StopAsync();
        if (!_settings.WebServerEnabled) return;
        try
        {
            await StartAsync();
        }
        catch (Exception ex)
        {
            _log($"[Web] [ERROR] The web player could not start on {_settings.WebServerAddress}:{_settings.WebServerPort}: {ex.Message}");
        }
    }

    /// <summary>Stops the server if it runs.</summary>
    public async Task StopAsync()
    {
        if (_app == null) return;
        var app = _app;
        _app = null;
        Url = null;
        await app.StopAsync();
        await app.DisposeAsync();
        _log("[Web] Web player stopped.");
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task StartAsync()
    {
        if (!string.IsNullOrEmpty(_settings.WebAdminPasswordHash))
            await _accounts.ImportLegacyAdminAsync(_settings.WebAdminPasswordHash);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{_settings.WebServerAddress}:{_settings.WebServerPort}");
        var app = builder.Build();
        Map(app);
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
        _app = app;
        Url = app.Urls.First().TrimEnd('/');
        _log($"[Web] Web player listening on {Url}");
        if (!await _accounts.AnyAccountsAsync())
            _log("[Web] [WARN] No enabled web account: add one in Settings to sign in.");
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Content(WebPage.Html, "text/html; charset=utf-8"));
        // Typed as Func so the answer is written; a bare method group would bind as a RequestDelegate and drop it.
        app.MapPost("/api/login", (Func<HttpContext, Task<IResult>>)LoginAsync);
        app.MapPost("/api/logout", (Func<HttpContext, Task<IResult>>)LogoutAsync);

        Api(app, "GET", "/api/me", false, (_, who) =>
            Task.FromResult(Results.Json(new { who.Username, Role = who.Role.ToString(), who.MeetsPasswordPolicy })));
        Api(app, "GET", "/api/tv", false, async (_, _) => Results.Json(await (await LibraryAsync()).TvAsync()));
        Api(app, "GET", "/api/tv/seasons", false, async (ctx, _) =>
        {
            var seasons = await (await LibraryAsync()).TvSeriesAsync(ctx.Request.Query["name"].ToString());
            return seasons == null ? Error(404, "No such series.") : Results.Json(seasons);
        });
        Api(app, "GET", "/api/movies", false, async (_, _) => Results.Json(await (await LibraryAsync()).MoviesAsync()));
        Api(app, "GET", "/api/music", false, async (_, _) => Results.Json(await (await LibraryAsync()).MusicAsync()));
        Api(app, "GET", "/api/audiobooks", false, async (_, _) => Results.Json(await (await LibraryAsync()).AudiobooksAsync()));
        Api(app, "GET", "/api/books", false, async (_, _) => Results.Json(await (await LibraryAsync()).BooksAsync()));
        Api(app, "GET", "/api/comics", false, async (_, _) => Results.Json(await (await LibraryAsync()).ComicsAsync()));
        Api(app, "GET", "/api/folder", false, (ctx, _) => Task.FromResult(Folder(ctx.Request.Query["path"])));
        Api(app, "GET", "/api/file", false, (ctx, _) => Task.FromResult(LibraryFile(ctx.Request.Query["path"])));
        Api(app, "GET", "/api/upcoming", false, async (_, _) =>
        {
            // The calendar index is built from the episode rows' air dates; nothing else fills it.
            await _calendar.RebuildCalendarIndexAsync();
            return Results.Json((await _calendar.GetUpcomingEpisodesAsync())
                .Select(e => new { e.ShowTitle, e.Season, e.Episode, e.EpisodeTitle, e.AirDate }));
        });
        Api(app, "GET", "/api/queue", false, async (ctx, _) => Results.Json(await _queue.GetQueueAsync(ctx.RequestAborted)));
        Api(app, "GET", "/api/search", true, SearchAsync);
        Api(app, "POST", "/api/nzb/queue", true, QueueNzbAsync);
    }

    /// <summary>
    /// Maps an API endpoint that needs a signed-in, enabled account (an Admin when <paramref name="adminOnly"/>),
    /// and writes the request's outcome to WebActivity: refused when the answer is 401 or 403.
    /// </summary>
    private void Api(WebApplication app, string method, string pattern, bool adminOnly,
        Func<HttpContext, WebAccountInfo, Task<IResult>> handler)
    {
        app.MapMethods(pattern, [method], async (HttpContext ctx) =>
        {
            var who = await SignedInAsync(ctx);
            IResult result;
            if (who == null) result = Error(401, "Sign in first.");
            else if (adminOnly && who.Role != WebRole.Admin) result = Error(403, "Only an Admin may do that.");
            else result = await handler(ctx, who);
            var status = (result as IStatusCodeHttpResult)?.StatusCode ?? 200;
            var target = ctx.Request.QueryString.HasValue ? Uri.UnescapeDataString(ctx.Request.QueryString.Value!.TrimStart('?')) : null;
            await RecordAsync(ctx, who?.Username ?? "", who?.Id, $"{method} {pattern}", target, status is not (401 or 403));
            return result;
        });
    }

    private sealed record LoginRequest(string? Username, string? Password, bool Remember);

    private async Task<IResult> LoginAsync(HttpContext ctx)
    {
        LoginRequest? req;
        try { req = await ctx.Request.ReadFromJsonAsync<LoginRequest>(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { req = null; }
        var username = req?.Username?.Trim() ?? "";
        var who = await _accounts.VerifyLoginAsync(username, req?.Password ?? "");
        await RecordAsync(ctx, username, who?.Id, "login", null, who != null, audit: true);
        if (who == null) return Error(401, "Wrong username or password.");

        var (token, expires) = await _tokens.StartSessionAsync(who.Id, req!.Remember, Address(ctx));
        ctx.Response.Cookies.Append(CookieName, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            // Without "remember me" the cookie ends with the browser session.
            Expires = req.Remember ? expires : null,
        });
        return Results.Json(new { who.Username, Role = who.Role.ToString(), who.MeetsPasswordPolicy });
    }

    private async Task<IResult> LogoutAsync(HttpContext ctx)
    {
        var who = await SignedInAsync(ctx);
        await _tokens.EndSessionAsync(ctx.Request.Cookies[CookieName]);
        ctx.Response.Cookies.Delete(CookieName);
        await RecordAsync(ctx, who?.Username ?? "", who?.Id, "logout", null, true, audit: true);
        return Results.Ok();
    }

    /// <summary>
    /// Searches the download providers as the download search window does and returns the NZB results,
    /// preferred and best-scored first, each link replaced by an NzbLinkStore id.
    /// </summary>
    private async Task<IResult> SearchAsync(HttpContext ctx, WebAccountInfo who)
    {
        var query = ctx.Request.Query["q"].ToString().Trim();
        if (query.Length == 0) return Error(400, "Type what to search for.");
        var contentType = ctx.Request.Query["type"].ToString() is { Length: > 0 } t ? t : null;
        List<DownloadResult> raw;
        try { raw = await _downloadSearch.SearchAsync(query, ctx.RequestAborted, contentType); }
        catch (InvalidOperationException ex) { return Error(502, ex.Message); }

        var (_, nzbs) = _downloadSearch.ConvertBatch(raw, _settings.DownloaderSettings, contentType);
        var settings = _downloadSearch.Settings;
        new DownloaderQualityScorer(settings).ApplyPreferenceFilter(nzbs, _downloadSearch.TorrentLog.AsAction());
        IEnumerable<DownloadResultViewModel> shown = nzbs;
        if (settings.Strictness == DownloaderStrictness.Strict)
            shown = shown.Where(r => r.IsPreferred && r.MatchBadge is "Green" or "Amber");
        return Results.Json(shown
            .OrderByDescending(r => settings.Strictness != DownloaderStrictness.Loose && r.IsPreferred)
            .ThenByDescending(r => r.QualityScore)
            .Select(r => new { r.Title, r.Size, r.Source, r.Resolution, r.QualityScore, r.MatchBadge, Id = _nzbLinks.Register(r.MagnetUri) })
            .ToList());
    }

    private sealed record QueueNzbRequest(string? Id, string? Name);

    /// <summary>Queues the NZB behind an id from the search on the Usenet client; an expired or unknown id is refused with 410.</summary>
    private async Task<IResult> QueueNzbAsync(HttpContext ctx, WebAccountInfo who)
    {
        QueueNzbRequest? req;
        try { req = await ctx.Request.ReadFromJsonAsync<QueueNzbRequest>(ctx.RequestAborted); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { req = null; }
        var link = _nzbLinks.Resolve(req?.Id);
        if (link == null) return Error(410, "That result has expired; search again.");
        var name = string.IsNullOrWhiteSpace(req!.Name) ? "download" : req.Name.Trim();
        var (ok, error) = await _usenet.QueueNzbAsync(link, name, ctx.RequestAborted);
        _log($"[WEB-AUDIT] {(ok ? "Queued" : "Queue failed")}: NZB \"{name}\" by \"{who.Username}\" from {Address(ctx)}");
        return ok ? Results.Json(new { queued = name }) : Error(502, error);
    }

    /// <summary>The account of the request's session cookie, or null when there is none, it has ended or the account is disabled.</summary>
    private async Task<WebAccountInfo?> SignedInAsync(HttpContext ctx)
    {
        var id = await _tokens.SessionAccountAsync(ctx.Request.Cookies[CookieName]);
        if (id == null) return null;
        var who = await _accounts.GetAsync(id.Value);
        return who is { Disabled: false } ? who : null;
    }

    /// <summary>The library lists over the current libraries, with the unreachable roots checked afresh.</summary>
    private async Task<WebLibraryQuery> LibraryAsync()
    {
        var libraries = _settings.Libraries.ToList();
        await _reachability.RefreshAsync(libraries.Where(l => !string.IsNullOrWhiteSpace(l.Path))
            .Select(l => new LibraryFolder(l.Name, l.Path)));
        return new WebLibraryQuery(_factory, libraries, _reachability.IsOffline);
    }

    /// <summary>The folders and files directly in a library folder, for the page to browse down to a file to play.</summary>
    private IResult Folder(string? path)
    {
        var full = InLibrary(path);
        if (full == null) return Error(403, "That folder is not in a library.");
        if (!Directory.Exists(full)) return Error(404, "No such folder.");
        var dir = new DirectoryInfo(full);
        return Results.Json(new
        {
            Folders = dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new { d.Name, Path = d.FullName }).ToList(),
            Files = dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new { f.Name, Path = f.FullName, Size = f.Length }).ToList(),
        });
    }

    /// <summary>A file under a library root, served with range requests so the player can seek.</summary>
    private IResult LibraryFile(string? path)
    {
        var full = InLibrary(path);
        if (full == null) return Error(403, "That file is not in a library.");
        if (!File.Exists(full)) return Error(404, "No such file.");
        if (!ContentTypes.TryGetContentType(full, out var type)) type = "application/octet-stream";
        return Results.File(full, type, enableRangeProcessing: true);
    }

    /// <summary>The full form of <paramref name="path"/> (".." resolved) when it lies under a configured library root, else null.</summary>
    private string? InLibrary(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        return _settings.Libraries.Any(l => LibraryPaths.IsUnderRoot(full, l.Path)) ? full : null;
    }

    /// <summary>Writes one request's outcome to WebActivity; sign-ins, sign-outs and refusals also go to the log.</summary>
    private async Task RecordAsync(HttpContext ctx, string username, int? accountId, string action, string? target,
        bool allowed, bool audit = false)
    {
        var address = Address(ctx);
        using (var db = _factory.Create())
        {
            db.WebActivity.Add(new DbWebActivity
            {
                Username = username,
                Address = address,
                Action = action,
                Target = target,
                AccountId = accountId,
                Allowed = allowed,
            });
            await db.SaveChangesAsync();
        }
        if (audit || !allowed)
            _log($"[WEB-AUDIT] {(allowed ? "Allowed" : "Refused")}: {action}{(target == null ? "" : " " + target)} by \"{username}\" from {address}");
    }

    private static string? Address(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString();

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
