// Stand-in server: a small local replacement for the outside web services the program calls (metadata
// APIs, download clients, indexers, the update feed). It is not the real services: each one answers, under
// its own path prefix, only the endpoints the program's clients call, from its data file in data/, doing the
// real work (searching the data by the query, looking up by id, recording what is queued). Tests start it
// on 127.0.0.1 at a free port and point the program's base-address settings at it.
using System.Reflection;
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

/// <summary>
/// One stand-in service: its path prefix and the endpoints it maps under it.
/// </summary>
public interface IStandInService
{
    /// <summary>The first path segment, e.g. "tmdb"; its data file is data/{Prefix}.json.</summary>
    string Prefix { get; }

    void Map(RouteGroupBuilder group, JsonNode data, StandInState state);
}

/// <summary>
/// What the stand-ins record while running (queued downloads and the like), for the tests to read back.
/// </summary>
public sealed class StandInState
{
    private readonly List<(string Service, string What)> _recorded = [];

    public void Record(string service, string what) { lock (_recorded) _recorded.Add((service, what)); }

    public IReadOnlyList<string> Recorded(string service)
    {
        lock (_recorded) return _recorded.Where(r => r.Service == service).Select(r => r.What).ToList();
    }
}

/// <summary>
/// Starts every IStandInService in this assembly on one local port.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public StandInState State { get; }

    private StandInServer(WebApplication app, string baseUrl, StandInState state)
    {
        _app = app;
        BaseUrl = baseUrl;
        State = state;
    }

    /// <summary>The base address of one service, e.g. Url("tmdb") = "http://127.0.0.1:port/tmdb".</summary>
    public string Url(string prefix) => $"{BaseUrl}/{prefix}";

    public static async Task<StandInServer> StartAsync(string url = "http://127.0.0.1:0", string? dataFolder = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new StandInState();
        dataFolder ??= Path.Combine(AppContext.BaseDirectory, "data");
        var loaded = new List<JsonNode>();

        foreach (var type in typeof(StandInServer).Assembly.GetTypes()
                     .Where(t => typeof(IStandInService).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
        {
            var service = (IStandInService)Activator.CreateInstance(type)!;
            var file = Path.Combine(dataFolder, service.Prefix + ".json");
            var data = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))! : new JsonObject();
            service.Map(app.MapGroup("/" + service.Prefix), data, state);
            loaded.Add(data);
        }

        await app.StartAsync();
        var address = app.Urls.First().TrimEnd('/');
        // Before any request, the image addresses of the data ("/images/...") get this server's address.
        foreach (var data in loaded) MakeImagesAbsolute(data, address);
        return new StandInServer(app, address, state);
    }

    private static void MakeImagesAbsolute(JsonNode? node, string address)
    {
        static string? Relative(JsonNode? n) =>
            n is JsonValue v && v.TryGetValue<string>(out var s) && s.StartsWith("/images/", StringComparison.Ordinal) ? s : null;
        if (node is JsonObject o)
            foreach (var key in o.Select(p => p.Key).ToList())
                if (Relative(o[key]) is { } path) o[key] = address + path;
                else MakeImagesAbsolute(o[key], address);
        else if (node is JsonArray a)
            for (int i = 0; i < a.Count; i++)
                if (Relative(a[i]) is { } path) a[i] = address + path;
                else MakeImagesAbsolute(a[i], address);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
