// Stand-in for TheTVDB API v4 (TvdbClient). Not TheTVDB: POST /login gives a bearer token for the apikey in
// data/tvdb.json; with that token it answers /search (series or movies, by query words and year),
// /series/{id}/extended, /series/{id}/episodes/{season-type} (by season and episode number),
// /episodes/{id}/extended and /movies/{id}/extended from the file's records, each wrapped in {"data": ...}.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class TvdbStandIn : IStandInService
{
    public string Prefix => "tvdb";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var series = Items(data["series"]).ToList();
        var movies = Items(data["movies"]).ToList();
        var tokens = new ConcurrentDictionary<string, bool>();

        group.MapPost("/login", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            if ((string?)body?["apikey"] != (string?)data["apikey"])
                return Json(new JsonObject { ["status"] = "failure", ["message"] = "Unauthorized" }, 401);
            // The token is a random hex string that never expires and accepts any pin, unlike
            // TheTVDB's expiring JWT.
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Json(new JsonObject { ["status"] = "success", ["data"] = new JsonObject { ["token"] = token } });
        });

        var api = group.MapGroup("");
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && tokens.ContainsKey(auth[7..])
                ? await next(ctx)
                : Json(new JsonObject { ["status"] = "failure", ["message"] = "Unauthorized" }, 401);
        });

        api.MapGet("/search", (string query, string? type, int? year) =>
        {
            // Any type other than "movie", including none, searches series only, unlike TheTVDB,
            // whose unfiltered search spans all record types.
            var hits = type == "movie"
                ? movies.Where(m => Matches((string?)m["name"], query) && (year is null || (string?)m["year"] == year.ToString()))
                        .Select(m => new JsonObject { ["tvdb_id"] = ((int?)m["id"]).ToString(), ["name"] = (string?)m["name"], ["year"] = (string?)m["year"], ["overview"] = (string?)m["overview"] })
                : series.Where(s => Matches((string?)s["name"], query) && (year is null || YearOf((string?)s["firstAired"]) == year))
                        .Select(s => new JsonObject
                        {
                            ["tvdb_id"] = ((int?)s["id"]).ToString(), ["name"] = (string?)s["name"],
                            ["first_air_time"] = (string?)s["firstAired"], ["year"] = YearOf((string?)s["firstAired"])?.ToString(),
                            ["overview"] = (string?)s["overview"],
                        });
            return Data(ToArray(hits));
        });

        api.MapGet("/series/{id:int}/extended", (int id) =>
            series.FirstOrDefault(s => (int?)s["id"] == id) is { } s ? Data(Without(s, "episodes")) : NotFound());

        // Every matching episode is returned at once, and any page parameter is ignored, unlike
        // TheTVDB, which pages this list.
        api.MapGet("/series/{id:int}/episodes/{seasonType}", (int id, string seasonType, int? season, int? episodeNumber) =>
        {
            var s = series.FirstOrDefault(x => (int?)x["id"] == id);
            if (s is null) return NotFound();
            var eps = Items(s["episodes"])
                .Where(e => (season is null || (int?)e["seasonNumber"] == season) && (episodeNumber is null || (int?)e["number"] == episodeNumber))
                .Select(e => (JsonNode)Without(e, "characters"));
            return Data(new JsonObject { ["series"] = Pick(s, "id", "name"), ["episodes"] = ToArray(eps) });
        });

        api.MapGet("/episodes/{id:int}/extended", (int id) =>
            series.SelectMany(s => Items(s["episodes"])).FirstOrDefault(e => (int?)e["id"] == id) is { } e ? Data(e.DeepClone()) : NotFound());

        api.MapGet("/movies/{id:int}/extended", (int id) =>
            movies.FirstOrDefault(m => (int?)m["id"] == id) is { } m ? Data(m.DeepClone()) : NotFound());
    }

    private static IResult Data(JsonNode node) => Json(new JsonObject { ["status"] = "success", ["data"] = node });

    private static IResult NotFound() => Json(new JsonObject { ["status"] = "failure", ["message"] = "NotFoundException" }, 404);
}
