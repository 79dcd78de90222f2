// Stand-in for the Indicia comic database (IndiciaClient). Not Indicia: /series?name= (name words),
// /series/{id}, /series/{id}/issues, /series/{id}/issues/{number} and /issues/{source}/{id} (source
// comicvine, metron or gcd) answer from the series of data/indicia.json, in the snake_case JSON the client
// reads. A series without "has_record" has no series route (404), as on servers without one.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class IndiciaStandIn : IStandInService
{
    public string Prefix => "indicia";

    private static readonly string[] Brief = ["id", "name", "publisher", "year_began", "issue_count", "description", "cover_url"];

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var series = Items(data["series"]).ToList();
        JsonNode? Find(string id) => series.FirstOrDefault(s => (string?)s["id"] == id);

        group.MapGet("/series", (string name) => Json(new JsonObject
        {
            ["results"] = ToArray(series.Where(s => Matches((string?)s["name"], name)).Select(s => (JsonNode)Pick(s, Brief))),
        }));

        group.MapGet("/series/{id}", (string id) =>
            Find(id) is { } s && (bool?)s["has_record"] != false ? Json(Without(s, "issues", "has_record")) : NotFound());

        group.MapGet("/series/{id}/issues", (string id) =>
            Find(id) is { } s
                ? Json(new JsonObject
                {
                    ["issues"] = ToArray(Items(s["issues"]).Select(i => (JsonNode)Pick(i, "number", "title", "cover_date", "variant", "indicia_id", "gcd_id", "metron_id", "comicvine_id"))),
                    ["truncated"] = false,
                })
                : NotFound());

        group.MapGet("/series/{id}/issues/{number}", (string id, string number) =>
            Find(id) is { } s && Items(s["issues"]).FirstOrDefault(i => (string?)i["number"] == number) is { } issue
                ? Json(WithSeries(issue, s))
                : NotFound());

        group.MapGet("/issues/{source}/{id:int}", (string source, int id) =>
        {
            var field = source switch { "comicvine" => "comicvine_id", "metron" => "metron_id", "gcd" => "gcd_id", _ => null };
            var hit = field is null ? default : series.SelectMany(s => Items(s["issues"]).Select(i => (s, i)))
                                                      .FirstOrDefault(x => (int?)x.i[field] == id);
            return hit.i is null ? NotFound() : Json(WithSeries(hit.i, hit.s));
        });
    }

    private static JsonObject WithSeries(JsonNode issue, JsonNode series)
    {
        var o = issue.DeepClone().AsObject();
        o["series"] = Pick(series, "id", "name", "publisher", "year_began", "volume");
        return o;
    }

    private static IResult NotFound() => Json(new JsonObject { ["error"] = "not found" }, 404);
}
