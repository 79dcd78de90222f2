// Stand-in for the image hosts of the outside services: TMDB's image server (AppSettings.TmdbImageBaseUrl) and
// the cover and artwork addresses in the data files, which are written relative to this server
// ("/images/...") and made absolute when the data is loaded. It is not those hosts: GET /images/{any name}
// answers one small blank image (an 8×8 white JPEG) and records the name it was asked for.
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

public sealed class ImagesStandIn : IStandInService
{
    private static readonly byte[] Blank = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAgAAAQABAAD//gAQTGF2YzU5LjM3LjEwMAD/2wBDAAg+Pkk+SVVVVVVVVWRdZGhoaGRkZGRoaGhwcHCDg4NwcHBoaHBwfHyDg4+Tj4eHg4eTk5ubm7q6srLZ2eD/////xABLAAEBAAAAAAAAAAAAAAAAAAAABwEBAAAAAAAAAAAAAAAAAAAAABABAAAAAAAAAAAAAAAAAAAAABEBAAAAAAAAAAAAAAAAAAAAAP/AABEIAAgACAMBIgACEQADEQD/2gAMAwEAAhEDEQA/AL+AD//Z");

    public string Prefix => "images";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/{**name}", (string name) =>
        {
            state.Record(Prefix, name);
            return Results.File(Blank, "image/jpeg");
        });
    }
}
