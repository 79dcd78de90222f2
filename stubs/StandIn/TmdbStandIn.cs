// Stand-in for the TMDB v3 API (The Movie Database; TmdbClient). Not TMDB: it checks api_key against
// data/tmdb.json and answers search/movie, search/tv (by query words and year), movie/{id}, tv/{id} (with
// append_to_response), tv/{id}/season/{n}[/episode/{e}] and the images routes from the movies and series
// in that file, in TMDB's JSON field names.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class TmdbStandIn : IStandInService
{
    public string Prefix => "tmdb";

    private static readonly string[] Appendable = ["credits", "external_ids", "keywords", "release_dates", "content_ratings", "videos"];

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var movies = Items(data["movies"]).ToList();
        var series = Items(data["series"]).ToList();
        var key = (string?)data["api_key"];

        // Only the api_key query parameter is checked; TMDB also accepts a bearer access token in
        // the Authorization header, which this stub turns away with 401.
        group.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Query["api_key"] == key
                ? await next(ctx)
                : Json(new JsonObject { ["status_code"] = 7, ["status_message"] = "Invalid API key: You must be granted a valid key." }, 401));

        group.MapGet("/search/movie", (string query, int? year) => Page(movies
            .Where(m => Matches((string?)m["title"], query) && (year is null || YearOf((string?)m["release_date"]) == year))
            .Select(m => Pick(m, "id", "title", "release_date", "overview", "poster_path", "popularity"))));

        group.MapGet("/search/tv", (string query, int? first_air_date_year) => Page(series
            .Where(s => Matches((string?)s["name"], query) && (first_air_date_year is null || YearOf((string?)s["first_air_date"]) == first_air_date_year))
            .Select(s => Pick(s, "id", "name", "first_air_date", "overview", "poster_path", "popularity"))));

        group.MapGet("/movie/{id:int}", (int id, string? append_to_response) => Details(Find(movies, id), append_to_response));
        group.MapGet("/tv/{id:int}", (int id, string? append_to_response) => Details(Find(series, id), append_to_response, "seasons"));

        group.MapGet("/tv/{id:int}/season/{s:int}", (int id, int s) =>
            Season(id, s) is { } season ? Json(Without(season, "images")) : NotFound());

        group.MapGet("/tv/{id:int}/season/{s:int}/episode/{e:int}", (int id, int s, int e, string? append_to_response) =>
        {
            var ep = Items(Season(id, s)?["episodes"]).FirstOrDefault(x => (int?)x["episode_number"] == e);
            return ep is null ? NotFound() : Details(ep, append_to_response);
        });

        group.MapGet("/movie/{id:int}/images", (int id) => Images(Find(movies, id)?["images"]));
        group.MapGet("/tv/{id:int}/images", (int id) => Images(Find(series, id)?["images"]));
        group.MapGet("/tv/{id:int}/season/{s:int}/images", (int id, int s) => Images(Season(id, s)?["images"]));

        JsonNode? Season(int id, int s) => Items(Find(series, id)?["seasons"]).FirstOrDefault(x => (int?)x["season_number"] == s);
    }

    private static JsonNode? Find(List<JsonNode> list, int id) => list.FirstOrDefault(x => (int?)x["id"] == id);

    /// <summary>
    /// Every match is returned as page 1 with total_pages 1, and any page parameter is ignored,
    /// unlike TMDB, which splits results into pages.
    /// </summary>
    private static IResult Page(IEnumerable<JsonNode> results)
    {
        var list = ToArray(results);
        return Json(new JsonObject { ["page"] = 1, ["results"] = list, ["total_results"] = list.Count, ["total_pages"] = 1 });
    }

    /// <summary>The record's own fields, plus only the appended parts that were asked for.</summary>
    private static IResult Details(JsonNode? record, string? append, params string[] alsoHide)
    {
        if (record is null) return NotFound();
        var wanted = (append ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Images are always removed, even when append_to_response asks for them, which TMDB
        // allows.
        var hide = Appendable.Where(a => !wanted.Contains(a)).Concat(alsoHide).Append("images").ToArray();
        return Json(Without(record, hide));
    }

    private static IResult Images(JsonNode? images)
        => images is null ? NotFound() : Json(images.DeepClone());

    private static IResult NotFound()
        => Json(new JsonObject { ["status_code"] = 34, ["status_message"] = "The resource you requested could not be found." }, 404);
}
