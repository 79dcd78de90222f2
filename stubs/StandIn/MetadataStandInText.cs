// Shared helpers of the metadata stand-ins (TMDB, TVDB, Deezer, ... see the *StandIn.cs files): matching a
// search query against the data the way the real services roughly do, and writing JSON answers.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CylaVan.StandIn;

internal static class MetadataStandInText
{
    /// <summary>True when every word of the query is one of the text's words (ignoring case and punctuation).</summary>
    public static bool Matches(string? text, string? query)
    {
        var want = Words(query);
        if (want.Count == 0) return false;
        var have = Words(text);
        return want.All(have.Contains);
    }

    private static HashSet<string> Words(string? s)
        => Regex.Split((s ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToHashSet();

    /// <summary>The year at the start of a "yyyy-MM-dd" (or "yyyy") value, or null.</summary>
    public static int? YearOf(string? date)
        => date is { Length: >= 4 } && int.TryParse(date[..4], out var y) ? y : null;

    public static IEnumerable<JsonNode> Items(JsonNode? array) => array?.AsArray().Select(n => n!) ?? [];

    public static IResult Json(JsonNode node, int status = 200)
        => Results.Content(node.ToJsonString(), "application/json", statusCode: status);

    /// <summary>A copy of the object without the named fields.</summary>
    public static JsonObject Without(JsonNode node, params string[] fields)
    {
        var copy = node.DeepClone().AsObject();
        foreach (var f in fields) copy.Remove(f);
        return copy;
    }

    /// <summary>A new object with only the named fields of the source that it has.</summary>
    public static JsonObject Pick(JsonNode node, params string[] fields)
    {
        var o = new JsonObject();
        foreach (var f in fields)
            if (node[f] is { } v) o[f] = v.DeepClone();
        return o;
    }

    public static JsonArray ToArray(IEnumerable<JsonNode> nodes)
    {
        var a = new JsonArray();
        foreach (var n in nodes) a.Add(n);
        return a;
    }
}
