// Stand-in for qBittorrent's Web API v2 (the torrent client the program sends magnets to and reads the
// download queue from). Not qBittorrent: auth/login checks the user and password in data/qbittorrent.json
// and sets a SID cookie; torrents/add records the links it is sent; torrents/info lists the torrents of
// the data file plus the recorded ones, in qBittorrent's JSON field names. Without a valid SID it answers
// 403 as qBittorrent does.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Web;

namespace CylaVan.StandIn;

public sealed class QBittorrentStandIn : IStandInService
{
    public string Prefix => "qbittorrent";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var sessions = new ConcurrentDictionary<string, bool>();
        bool LoggedIn(HttpRequest req) => req.Cookies.TryGetValue("SID", out var sid) && sessions.ContainsKey(sid);

        group.MapPost("/api/v2/auth/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form["username"] != (string?)data["username"] || form["password"] != (string?)data["password"])
                return Results.Text("Fails.");
            var sid = Guid.NewGuid().ToString("N");
            sessions[sid] = true;
            ctx.Response.Cookies.Append("SID", sid, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Text("Ok.");
        });

        group.MapPost("/api/v2/torrents/add", async (HttpRequest req) =>
        {
            if (!LoggedIn(req)) return Results.Text("Forbidden", statusCode: 403);
            var form = await req.ReadFormAsync();
            var urls = form["urls"].ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(u => u.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (urls.Count == 0) return Results.Text("Fails.", statusCode: 415);
            foreach (var url in urls) state.Record(Prefix, url);
            return Results.Text("Ok.");
        });

        group.MapGet("/api/v2/torrents/info", (HttpRequest req) =>
        {
            if (!LoggedIn(req)) return Results.Text("Forbidden", statusCode: 403);
            var list = new JsonArray();
            foreach (var t in data["torrents"]?.AsArray() ?? []) list.Add(t!.DeepClone());
            foreach (var url in state.Recorded(Prefix)) list.Add(Added(url));
            return Results.Content(list.ToJsonString(), "application/json");
        });
    }

    /// <summary>
    /// A newly added torrent as qBittorrent lists it while it fetches the metadata: the name is the
    /// magnet's dn (or its info hash, or the URL), nothing downloaded yet.
    /// </summary>
    private static JsonObject Added(string url)
    {
        string name = url, hash = "";
        if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            var query = HttpUtility.ParseQueryString(url[(url.IndexOf('?') + 1)..]);
            hash = (query["xt"] ?? "").Replace("urn:btih:", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
            name = query["dn"] ?? hash;
        }
        return new JsonObject
        {
            ["hash"] = hash, ["name"] = name, ["state"] = "metaDL", ["progress"] = 0, ["size"] = 0,
            ["dlspeed"] = 0, ["eta"] = 8640000, ["num_seeds"] = 0, ["num_complete"] = 0,
            ["num_leechs"] = 0, ["num_incomplete"] = 0, ["ratio"] = 0
        };
    }
}
