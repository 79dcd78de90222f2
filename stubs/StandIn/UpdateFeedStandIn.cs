// Stand-in for the program's update feed (AppSettings.UpdateFeedUrl); it is not the real feed. GET /updates
// serves the releases in data/updates.json as the feed document, each with a download address on this server;
// GET /updates/download/{file} serves that release's installer (a small generated file) and records the
// download.
using System.Text;
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

public sealed class UpdateFeedStandIn : IStandInService
{
    public string Prefix => "updates";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var releases = data["releases"]?.AsArray().Select(r => r!).ToList() ?? [];

        group.MapGet("", (HttpRequest request) =>
        {
            var downloads = $"{request.Scheme}://{request.Host}{request.PathBase}/{Prefix}/download/";
            var feed = new JsonArray();
            foreach (var r in releases)
                feed.Add(new JsonObject
                {
                    ["version"] = (string?)r["version"],
                    ["date"] = (string?)r["date"],
                    ["notes"] = (string?)r["notes"],
                    ["url"] = downloads + (string?)r["file"]
                });
            return Results.Text(new JsonObject { ["releases"] = feed }.ToJsonString(), "application/json");
        });

        group.MapGet("/download/{file}", (string file) =>
        {
            var release = releases.FirstOrDefault(r => string.Equals((string?)r["file"], file, StringComparison.OrdinalIgnoreCase));
            if (release is null)
                return Results.NotFound();
            state.Record(Prefix, file);
            var body = Encoding.UTF8.GetBytes($"Stand-in installer for version {(string?)release["version"]}");
            return Results.File(body, "application/octet-stream", file);
        });
    }
}
