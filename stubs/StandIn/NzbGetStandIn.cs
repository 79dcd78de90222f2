// Stand-in for NZBGet's JSON-RPC API (the Usenet client the program queues NZBs on and reads the download
// queue from). Not NZBGet: it answers POST /jsonrpc (the path NZBGet serves, hence the prefix "jsonrpc";
// point the Usenet host and port at this server) with HTTP basic auth from data/jsonrpc.json. "append"
// records the NZB it is sent and returns a new NZBID, "listgroups" lists the data file's groups plus the
// appended ones, "status" gives the download rate.
using System.Text;
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

public sealed class NzbGetStandIn : IStandInService
{
    public string Prefix => "jsonrpc";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        group.MapPost("", async (HttpRequest req) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["username"]}:{data["password"]}"));
            if (req.Headers.Authorization != expected)
                return Results.Text("Unauthorized", statusCode: 401);

            var call = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())!;
            var method = (string?)call["method"];
            var args = call["params"]?.AsArray() ?? [];
            JsonNode? result;
            switch (method)
            {
                case "append":
                    var name = args.Count > 0 ? (string?)args[0] ?? "" : "";
                    var content = args.Count > 1 ? (string?)args[1] ?? "" : "";
                    if (name.Length == 0 || content.Length == 0)
                    {
                        result = 0;
                        break;
                    }
                    state.Record(Prefix, new JsonObject { ["name"] = name, ["content"] = content }.ToJsonString());
                    result = 1000 + state.Recorded(Prefix).Count;
                    break;
                case "listgroups":
                    var groups = new JsonArray();
                    foreach (var g in data["groups"]?.AsArray() ?? []) groups.Add(g!.DeepClone());
                    var id = 1000;
                    foreach (var rec in state.Recorded(Prefix))
                    {
                        var appended = JsonNode.Parse(rec)!;
                        var nzbName = (string)appended["name"]!;
                        if (nzbName.EndsWith(".nzb", StringComparison.OrdinalIgnoreCase)) nzbName = nzbName[..^4];
                        groups.Add(new JsonObject
                        {
                            ["NZBID"] = ++id, ["NZBName"] = nzbName, ["Status"] = "QUEUED",
                            ["FileSizeMB"] = 0, ["RemainingSizeMB"] = 0
                        });
                    }
                    result = groups;
                    break;
                case "status":
                    result = new JsonObject { ["DownloadRate"] = (long?)data["downloadRate"] ?? 0, ["ServerStandBy"] = false };
                    break;
                default:
                    var error = new JsonObject { ["version"] = "1.1", ["error"] = new JsonObject { ["name"] = "JsonRpcError", ["code"] = 1, ["message"] = "Invalid procedure" } };
                    return Results.Content(error.ToJsonString(), "application/json");
            }
            return Results.Content(new JsonObject { ["version"] = "1.1", ["result"] = result }.ToJsonString(), "application/json");
        });
    }
}
