// Stand-in for the Deezer public API (DeezerClient). Not Deezer: /search/album reads the album:"..." and
// artist:"..." parts of q and matches them against the albums of data/deezer.json; /album/{id},
// /album/{id}/tracks and /search/artist answer from the same file. Like Deezer, an unknown id answers 200
// with an "error" object.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class DeezerStandIn : IStandInService
{
    public string Prefix => "deezer";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var albums = Items(data["albums"]).ToList();

        group.MapGet("/search/album", (string q) =>
        {
            var album = Field(q, "album") ?? (q.Contains(':') ? null : q);
            var artist = Field(q, "artist");
            var hits = albums.Where(a => Matches((string?)a["title"], album)
                                      && (artist is null || Matches((string?)a["artist"]?["name"], artist)))
                             .Select(a => (JsonNode)Pick(a, "id", "title", "cover_big", "cover_xl", "record_type", "artist"));
            return List(hits);
        });

        group.MapGet("/album/{id:long}", (long id) =>
        {
            var a = albums.FirstOrDefault(x => (long?)x["id"] == id);
            if (a is null) return NoData();
            var o = Without(a, "tracks");
            o["tracks"] = new JsonObject { ["data"] = ToArray(Items(a["tracks"]).Select(t => (JsonNode)Pick(t, "title"))) };
            return Json(o);
        });

        group.MapGet("/album/{id:long}/tracks", (long id) =>
            albums.FirstOrDefault(x => (long?)x["id"] == id) is { } a ? List(Items(a["tracks"]).Select(t => t.DeepClone())) : NoData());

        group.MapGet("/search/artist", (string q) => List(albums
            .Select(a => a["artist"]!).Where(ar => Matches((string?)ar["name"], q))
            .DistinctBy(ar => (string?)ar["name"]).Select(ar => ar.DeepClone())));
    }

    private static string? Field(string q, string name)
        => Regex.Match(q, name + @":""([^""]*)""") is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// Every hit comes back in one response with only data and total, whereas Deezer pages its
    /// lists with index and limit and links the next page.
    /// </summary>
    private static IResult List(IEnumerable<JsonNode> items)
    {
        var a = ToArray(items);
        return Json(new JsonObject { ["data"] = a, ["total"] = a.Count });
    }

    private static IResult NoData()
        => Json(new JsonObject { ["error"] = new JsonObject { ["type"] = "DataException", ["message"] = "no data", ["code"] = 800 } });
}
