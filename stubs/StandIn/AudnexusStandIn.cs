// Stand-in for the Audnexus API (the audiobook provider's full records). Not Audnexus: /books/{asin}
// answers the book of data/audnexus.json with that ASIN (any case), 404 otherwise.
using System.Text.Json.Nodes;
using static CylaVan.StandIn.MetadataStandInText;

namespace CylaVan.StandIn;

public sealed class AudnexusStandIn : IStandInService
{
    public string Prefix => "audnexus";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/books/{asin}", (string asin) =>
            Items(data["books"]).FirstOrDefault(b => string.Equals((string?)b["asin"], asin, StringComparison.OrdinalIgnoreCase)) is { } book
                ? Json(book.DeepClone())
                : Json(new JsonObject { ["statusCode"] = 404, ["error"] = "Not Found", ["message"] = "Book not found" }, 404));
    }
}
