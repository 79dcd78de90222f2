// Stand-in for the Cover Art Archive (MusicBrainzClient's cover look-ups). Not the archive: /release/{mbid}
// and /release-group/{mbid} answer the image lists of data/coverartarchive.json, 404 when it has none.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class CoverArtArchiveStandIn : IStandInService
{
    public string Prefix => "coverartarchive";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/release/{id}", (string id) => Images(data["releases"]?[id]));
        group.MapGet("/release-group/{id}", (string id) => Images(data["release-groups"]?[id]));
    }

    private static IResult Images(JsonNode? images)
        => images is null ? Results.NotFound() : Json(new JsonObject { ["images"] = images.DeepClone() });
}
