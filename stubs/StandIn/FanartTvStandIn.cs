// Stand-in for the fanart.tv v3 API (FanartTvClient). Not fanart.tv: it checks api_key against
// data/fanarttv.json and answers /movies/{tmdbId} and /tv/{tvdbId} with that file's image lists, in
// fanart.tv's JSON (likes and season as text).
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class FanartTvStandIn : IStandInService
{
    public string Prefix => "fanarttv";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Query["api_key"] == (string?)data["api_key"]
                ? await next(ctx)
                : Json(new JsonObject { ["status"] = "error", ["error message"] = "Not authorized" }, 401));

        group.MapGet("/movies/{id}", (string id) => Art(data["movies"]?[id]));
        group.MapGet("/tv/{id}", (string id) => Art(data["tv"]?[id]));
    }

    private static IResult Art(JsonNode? art)
        => art is null ? Json(new JsonObject { ["status"] = "error", ["error message"] = "Not found" }, 404) : Json(art.DeepClone());
}
