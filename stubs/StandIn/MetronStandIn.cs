// Stand-in for the Metron comic API (MetronClient). Not Metron: it checks HTTP Basic credentials against
// data/metron.json and answers the series list (by name words or cv_id, 10 a page with a "next" link),
// series detail, the issue list of a series (all, or by number; paged) and issue detail from that file.
using System.Text;
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

/// <summary>
/// Answers from the data file's series and issues in Metron's paged shape. Unlike Metron, every
/// list gives "previous" as null, even from page 2 on.
/// </summary>
public sealed class MetronStandIn : IStandInService
{
    public string Prefix => "metron";
    private const int PageSize = 10;

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var series = Items(data["series"]).ToList();
        var issues = Items(data["issues"]).ToList();
        var basic = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{data["username"]}:{data["password"]}"));

        group.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() == basic
                ? await next(ctx)
                : Json(new JsonObject { ["detail"] = "Invalid username/password." }, 401));

        group.MapGet("/series", (HttpRequest req, string? name, int? cv_id, int? page) =>
            Paged(req, page, series
                .Where(s => (name is null || Matches((string?)s["name"], name)) && (cv_id is null || (int?)s["cv_id"] == cv_id))
                .Select(s => new JsonObject
                {
                    ["id"] = (int?)s["id"],
                    ["series"] = $"{s["name"]} ({s["year_began"]})",
                    ["year_began"] = (int?)s["year_began"],
                    ["issue_count"] = issues.Count(i => (int?)i["series_id"] == (int?)s["id"]),
                })));

        group.MapGet("/series/{id:int}", (int id) =>
            series.FirstOrDefault(s => (int?)s["id"] == id) is { } s ? Json(Without(s, "cv_id")) : NotFound());

        group.MapGet("/issue", (HttpRequest req, int? series_id, string? number, int? page) =>
            Paged(req, page, issues
                .Where(i => (series_id is null || (int?)i["series_id"] == series_id) && (number is null || (string?)i["number"] == number))
                .Select(i => Pick(i, "id", "number", "cover_date", "image", "story_titles"))));

        group.MapGet("/issue/{id:int}", (int id) =>
            issues.FirstOrDefault(i => (int?)i["id"] == id) is { } i ? Json(Without(i, "series_id")) : NotFound());
    }

    private static IResult Paged(HttpRequest req, int? page, IEnumerable<JsonObject> all)
    {
        var list = all.ToList();
        // A page of 0 or less is read as page 1, and a page past the end gives an empty "results",
        // where Metron answers 404.
        var p = Math.Max(page ?? 1, 1);
        var next = p * PageSize < list.Count
            ? $"{req.Scheme}://{req.Host}{req.Path}{QueryWithPage(req, p + 1)}"
            : null;
        return Json(new JsonObject
        {
            ["count"] = list.Count,
            ["next"] = next,
            ["previous"] = null,
            ["results"] = ToArray(list.Skip((p - 1) * PageSize).Take(PageSize)),
        });
    }

    private static string QueryWithPage(HttpRequest req, int page)
        => "?" + string.Join("&", req.Query.Where(q => q.Key != "page").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}").Append($"page={page}"));

    private static IResult NotFound() => Json(new JsonObject { ["detail"] = "Not found." }, 404);
}
