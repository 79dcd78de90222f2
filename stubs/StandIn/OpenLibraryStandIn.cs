// Stand-in for the Open Library API (OpenLibraryClient). Not Open Library: /search.json (title and
// author words), /works/{id}.json, /works/{id}/editions.json, /search/authors.json and
// /authors/{id}.json answer from the works and authors of data/openlibrary.json, in Open Library's JSON.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

/// <summary>
/// Answers from the data file's works and authors. Searches match whole words of the title and of
/// the first author only. They ignore limit, offset and page and return every hit in one answer.
/// </summary>
public sealed class OpenLibraryStandIn : IStandInService
{
    public string Prefix => "openlibrary";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var works = Items(data["works"]).ToList();
        var authors = Items(data["authors"]).ToList();
        string? AuthorName(JsonNode work) => authors.FirstOrDefault(a =>
            (string?)a["key"] == (string?)Items(work["authors"]).FirstOrDefault()?["author"]?["key"])?["name"]?.GetValue<string>();

        group.MapGet("/search.json", (string? title, string? author, string? q) =>
        {
            var hits = works.Where(w => Matches((string?)w["title"], title ?? q)
                                     && (author is null || Matches(AuthorName(w), author)))
                .Select(w => (JsonNode)new JsonObject
                {
                    ["key"] = (string?)w["key"],
                    ["title"] = (string?)w["title"],
                    ["author_name"] = new JsonArray(AuthorName(w)),
                    ["first_publish_year"] = YearOf((string?)w["first_publish_date"]),
                    ["cover_i"] = Items(w["covers"]).Select(c => (int?)c).FirstOrDefault(),
                    ["edition_count"] = Items(w["editions"]).Count(),
                });
            var docs = ToArray(hits);
            return Json(new JsonObject { ["numFound"] = docs.Count, ["docs"] = docs });
        });

        group.MapGet("/works/{file}", (string file) =>
            Work(file, ".json") is { } w ? Json(Without(w, "editions")) : NotFound());

        group.MapGet("/works/{id}/editions.json", (string id) =>
        {
            var w = Work(id, "");
            if (w is null) return NotFound();
            // All editions come in one answer, where Open Library pages them and adds links.
            var entries = ToArray(Items(w["editions"]).Select(e => e.DeepClone()));
            return Json(new JsonObject { ["size"] = entries.Count, ["entries"] = entries });
        });

        group.MapGet("/search/authors.json", (string q) =>
        {
            var docs = ToArray(authors.Where(a => Matches((string?)a["name"], q)).Select(a =>
            {
                var o = Pick(a, "key", "name", "birth_date", "death_date", "top_work", "work_count");
                o["key"] = ((string?)a["key"])?.Replace("/authors/", "");
                return (JsonNode)o;
            }));
            return Json(new JsonObject { ["numFound"] = docs.Count, ["docs"] = docs });
        });

        group.MapGet("/authors/{file}", (string file) =>
            file.EndsWith(".json") && authors.FirstOrDefault(a => (string?)a["key"] == "/authors/" + file[..^5]) is { } a
                ? Json(Without(a, "top_work", "work_count"))
                : NotFound());

        JsonNode? Work(string name, string suffix) =>
            name.EndsWith(suffix) ? works.FirstOrDefault(w => (string?)w["key"] == "/works/" + name[..^suffix.Length]) : null;
    }

    private static IResult NotFound() => Json(new JsonObject { ["error"] = "notfound" }, 404);
}
