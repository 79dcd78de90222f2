// Stand-in for an Audiobookshelf server (AudiobookshelfAuthorClient, AppSettings.AudiobookshelfBaseUrl). Not
// Audiobookshelf: it checks the Bearer token against the users of data/audiobookshelf.json and answers
// GET /api/libraries, GET /api/libraries/{id}/authors and PATCH /api/authors/{id} from that file's libraries
// and authors, in Audiobookshelf's JSON. A PATCH changes the author in memory (description, asin; imageUrl
// gives the author an imagePath) and is recorded as "{id} {body}".
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

public sealed class AudiobookshelfStandIn : IStandInService
{
    public string Prefix => "audiobookshelf";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var users = data["users"]?.AsArray().Select(u => u!).ToList() ?? [];
        var libraries = data["libraries"]?.AsArray().Select(l => l!).ToList() ?? [];
        var authors = data["authors"]?.DeepClone().AsArray().Select(a => a!.AsObject()).ToList() ?? [];
        var gate = new object();

        // The user whose API token the request carries, or null.
        JsonNode? User(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? users.FirstOrDefault(u => (string?)u["token"] == header["Bearer ".Length..].Trim())
                : null;
        }

        group.MapGet("/api/libraries", (HttpRequest request) =>
        {
            if (User(request) is null) return Results.Unauthorized();
            var list = new JsonArray();
            // Each library is cut to id, name and mediaType here, while Audiobookshelf's own
            // library objects carry more fields, such as folders and settings.
            foreach (var l in libraries)
                list.Add(new JsonObject { ["id"] = (string?)l["id"], ["name"] = (string?)l["name"], ["mediaType"] = (string?)l["mediaType"] });
            return Json(new JsonObject { ["libraries"] = list });
        });

        group.MapGet("/api/libraries/{id}/authors", (string id, HttpRequest request) =>
        {
            if (User(request) is null) return Results.Unauthorized();
            if (libraries.All(l => (string?)l["id"] != id)) return Results.NotFound();
            var list = new JsonArray();
            lock (gate)
                foreach (var a in authors.Where(a => (string?)a["libraryId"] == id))
                {
                    var copy = a.DeepClone().AsObject();
                    copy.Remove("libraryId");
                    list.Add(copy);
                }
            return Json(new JsonObject { ["authors"] = list });
        });

        group.MapPatch("/api/authors/{id}", async (string id, HttpRequest request) =>
        {
            var user = User(request);
            if (user is null) return Results.Unauthorized();
            if ((bool?)user["canUpdate"] != true) return Results.StatusCode(403);
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            if (JsonNode.Parse(body) is not JsonObject changes) return Results.BadRequest();
            lock (gate)
            {
                var author = authors.FirstOrDefault(a => (string?)a["id"] == id);
                if (author is null) return Results.NotFound();
                foreach (var field in new[] { "name", "description", "asin" })
                    if (changes.ContainsKey(field)) author[field] = changes[field]?.DeepClone();
                if ((string?)changes["imageUrl"] is { Length: > 0 })
                    author["imagePath"] = $"/metadata/authors/{id}.jpg";
                state.Record(Prefix, $"{id} {body}");
                var copy = author.DeepClone().AsObject();
                copy.Remove("libraryId");
                return Json(new JsonObject { ["author"] = copy, ["updated"] = true });
            }
        });
    }

    private static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");
}
