// Stand-in for the Comic Vine API (ComicVineMetadataProvider). Not Comic Vine: it checks api_key against
// data/comicvine.json and answers /search (volumes by query words), /volume/4050-{id}/, /issues
// (filter=volume:{id}[,issue_number:{n}], limit/offset) and /issue/4000-{id}/ from that file, in Comic
// Vine's JSON envelope (status_code, number_of_total_results, results).
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class ComicVineStandIn : IStandInService
{
    public string Prefix => "comicvine";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var volumes = Items(data["volumes"]).ToList();
        var issues = Items(data["issues"]).ToList();

        group.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Query["api_key"] == (string?)data["api_key"]
                ? await next(ctx)
                : Json(new JsonObject { ["status_code"] = 100, ["error"] = "Invalid API Key", ["results"] = new JsonArray() }, 401));

        // The resources argument is ignored: only volumes are searched, always from offset 0 with
        // at most 20 results, whereas Comic Vine's search takes resources to choose the kinds of
        // result, plus a limit and a page.
        group.MapGet("/search", (string query, string? resources) =>
            List(volumes.Where(v => Matches((string?)v["name"], query)).Select(v => (JsonNode)Without(v, "description")), 0, 20));

        group.MapGet("/volume/4050-{id:int}", (int id) =>
            volumes.FirstOrDefault(v => (int?)v["id"] == id) is { } v ? One(v.DeepClone()) : NotFound());

        group.MapGet("/issues", (string filter, int? limit, int? offset) =>
        {
            var parts = filter.Split(',').Select(f => f.Split(':', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            var hits = issues.Where(i =>
                (!parts.TryGetValue("volume", out var vol) || ((int?)i["volume"]?["id"])?.ToString() == vol) &&
                (!parts.TryGetValue("issue_number", out var n) || (string?)i["issue_number"] == n));
            return List(hits.Select(i => (JsonNode)Pick(i, "id", "issue_number", "name", "cover_date", "image")), offset ?? 0, limit ?? 100);
        });

        group.MapGet("/issue/4000-{id:int}", (int id) =>
            issues.FirstOrDefault(i => (int?)i["id"] == id) is { } i ? One(i.DeepClone()) : NotFound());
    }

    private static IResult List(IEnumerable<JsonNode> all, int offset, int limit)
    {
        var list = all.ToList();
        var page = ToArray(list.Skip(offset).Take(limit));
        return Json(new JsonObject
        {
            ["status_code"] = 1, ["error"] = "OK", ["number_of_total_results"] = list.Count,
            ["number_of_page_results"] = page.Count, ["offset"] = offset, ["limit"] = limit, ["results"] = page,
        });
    }

    private static IResult One(JsonNode result)
        => Json(new JsonObject { ["status_code"] = 1, ["error"] = "OK", ["results"] = result });

    private static IResult NotFound()
        => Json(new JsonObject { ["status_code"] = 101, ["error"] = "Object Not Found", ["results"] = new JsonArray() }, 404);
}
