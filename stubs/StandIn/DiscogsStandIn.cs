// Stand-in for the Discogs API (DiscogsClient). Not Discogs: /artists/{id}/releases pages the release list
// of that artist in data/discogs.json (per_page, page) with Discogs' pagination object; unknown artists
// get 404.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class DiscogsStandIn : IStandInService
{
    public string Prefix => "discogs";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/artists/{id:int}/releases", (int id, int? page, int? per_page) =>
        {
            var artist = Items(data["artists"]).FirstOrDefault(a => (int?)a["id"] == id);
            if (artist is null) return Json(new JsonObject { ["message"] = "Artist not found." }, 404);
            var all = Items(artist["releases"]).ToList();
            int size = Math.Clamp(per_page ?? 50, 1, 100), p = Math.Max(page ?? 1, 1);
            var pages = Math.Max(1, (all.Count + size - 1) / size);
            return Json(new JsonObject
            {
                ["pagination"] = new JsonObject { ["page"] = p, ["pages"] = pages, ["per_page"] = size, ["items"] = all.Count },
                ["releases"] = ToArray(all.Skip((p - 1) * size).Take(size).Select(r => r.DeepClone())),
            });
        });
    }
}
