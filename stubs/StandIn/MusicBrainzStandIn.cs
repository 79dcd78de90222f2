// Stand-in for the MusicBrainz web service v2 (MusicBrainzClient). Not MusicBrainz: it answers artist
// search, release-group browse by artist (limit/offset), release-group lookup and release search (the
// release:"..." AND artist:"..." query) from the artists in data/musicbrainz.json, in MusicBrainz' JSON
// (hyphenated field names).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

/// <summary>
/// Answers from the data file's artists and their release groups. Searches match whole words
/// instead of using MusicBrainz' Lucene query syntax, and every release hit scores 100.
/// </summary>
public sealed class MusicBrainzStandIn : IStandInService
{
    public string Prefix => "musicbrainz";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var artists = Items(data["artists"]).ToList();
        var groups = artists.SelectMany(a => Items(a["release-groups"]).Select(g => (Artist: a, Group: g))).ToList();

        group.MapGet("/artist", (string query) => Json(new JsonObject
        {
            ["artists"] = ToArray(artists.Where(a => Matches((string?)a["name"], query))
                .Select(a => (JsonNode)Without(a, "release-groups"))),
        }));

        group.MapGet("/release-group", (string artist, int? limit, int? offset) =>
        {
            var list = groups.Where(g => (string?)g.Artist["id"] == artist).Select(g => g.Group).ToList();
            return Json(new JsonObject
            {
                ["release-group-count"] = list.Count,
                ["release-groups"] = ToArray(list.Skip(offset ?? 0).Take(limit ?? 25).Select(g => (JsonNode)Without(g, "releases", "genres"))),
            });
        });

        group.MapGet("/release-group/{id}", (string id) =>
        {
            var hit = groups.FirstOrDefault(g => (string?)g.Group["id"] == id);
            if (hit.Group is null) return Json(new JsonObject { ["error"] = "Not Found" }, 404);
            var o = Without(hit.Group, "releases");
            // The artist credit is added on every lookup, where MusicBrainz gives it only with
            // inc=artist-credits.
            o["artist-credit"] = new JsonArray(new JsonObject { ["name"] = (string?)hit.Artist["name"] });
            return Json(o);
        });

        group.MapGet("/release", (string query) =>
        {
            var title = Regex.Match(query, @"release:""([^""]*)""").Groups[1].Value;
            var artist = Regex.Match(query, @"artist:""([^""]*)""") is { Success: true } m ? m.Groups[1].Value : null;
            var hits = groups
                .Where(g => artist is null || Matches((string?)g.Artist["name"], artist))
                .SelectMany(g => Items(g.Group["releases"]).Select(r => (g.Artist, Release: r)))
                .Where(x => Matches((string?)x.Release["title"], title))
                .Select(x =>
                {
                    var o = Pick(x.Release, "id", "title", "country", "date");
                    o["score"] = 100;
                    o["artist-credit"] = new JsonArray(new JsonObject { ["name"] = (string?)x.Artist["name"] });
                    return (JsonNode)o;
                });
            return Json(new JsonObject { ["releases"] = ToArray(hits) });
        });
    }
}
