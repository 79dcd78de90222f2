// Stand-in for SABnzbd's API (the Usenet client the program queues NZBs on and reads the download queue
// from). Not SABnzbd: GET /sabnzbd/api checks the apikey in data/sabnzbd.json; mode=addurl records the URL
// and name it is sent and returns an nzo id, mode=queue lists the data file's slots plus the added ones in
// SABnzbd's JSON field names.
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

public sealed class SabnzbdStandIn : IStandInService
{
    public string Prefix => "sabnzbd";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapGet("/api", (HttpRequest req) =>
        {
            var q = req.Query;
            if (q["apikey"] != (string?)data["apikey"])
                return Json(new JsonObject { ["status"] = false, ["error"] = "API Key Incorrect" });

            switch ((string?)q["mode"])
            {
                case "addurl":
                    var url = q["name"].ToString();
                    if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        return Json(new JsonObject { ["status"] = false, ["error"] = "expects one parameter" });
                    var nzbName = q["nzbname"].ToString();
                    state.Record(Prefix, new JsonObject { ["url"] = url, ["nzbname"] = nzbName }.ToJsonString());
                    return Json(new JsonObject { ["status"] = true, ["nzo_ids"] = new JsonArray($"SABnzbd_nzo_{state.Recorded(Prefix).Count}") });
                case "queue":
                    var slots = new JsonArray();
                    foreach (var s in data["slots"]?.AsArray() ?? []) slots.Add(s!.DeepClone());
                    var n = 0;
                    foreach (var rec in state.Recorded(Prefix))
                    {
                        var added = JsonNode.Parse(rec)!;
                        var name = (string)added["nzbname"]!;
                        if (name.Length == 0) name = new Uri((string)added["url"]!).Segments[^1];
                        if (name.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
                        slots.Add(new JsonObject
                        {
                            ["nzo_id"] = $"SABnzbd_nzo_{++n}", ["filename"] = name, ["status"] = "Queued",
                            ["mb"] = "0.00", ["mbleft"] = "0.00", ["percentage"] = "0", ["timeleft"] = "0:00:00"
                        });
                    }
                    return Json(new JsonObject { ["queue"] = new JsonObject { ["status"] = "Downloading", ["kbpersec"] = (string?)data["kbpersec"] ?? "0", ["slots"] = slots } });
                default:
                    return Json(new JsonObject { ["status"] = false, ["error"] = "not implemented" });
            }
        });
    }

    private static IResult Json(JsonObject body) => Results.Content(body.ToJsonString(), "application/json");
}
