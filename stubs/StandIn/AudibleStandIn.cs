// Stand-in for the Audible catalog API (the audiobook provider's ASIN search). Not Audible:
// /1.0/catalog/products matches title and author words against the products of data/audible.json and
// answers in Audible's JSON (asin, title, authors, narrators, release_date, product_images).
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class AudibleStandIn : IStandInService
{
    public string Prefix => "audible";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/1.0/catalog/products", (string? title, string? author, string? keywords, int? num_results) =>
        {
            var hits = Items(data["products"])
                .Where(p => Matches((string?)p["title"], title ?? keywords)
                         && (author is null || Items(p["authors"]).Any(a => Matches((string?)a["name"], author))))
                .Take(num_results ?? 50)
                .Select(p => p.DeepClone());
            var products = ToArray(hits);
            return Json(new JsonObject { ["products"] = products, ["total_results"] = products.Count });
        });
    }
}
