// Stand-in for a Newznab indexer (the Usenet search API that the Newznab download plugin calls). Not a real
// indexer: t=search looks through the releases in data/newznab.json (every query word must be in the
// title) and answers in the RSS shape with enclosures and newznab:attr elements; t=get returns an NZB
// for one release. A wrong apikey gets the Newznab error element.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace CylaVan.StandIn;

/// <summary>
/// Answers only t=search and t=get from the data file's releases. Other functions such as caps,
/// tvsearch or movie get error 202. Search ignores category, limit and offset and returns every hit
/// at offset 0.
/// </summary>
public sealed class NewznabStandIn : IStandInService
{
    public string Prefix => "newznab";

    public void Map(RouteGroupBuilder group, JsonNode data, StandInState state)
    {
        var apiKey = (string?)data["apikey"] ?? "";
        var releases = data["releases"]?.AsArray().Select(r => r!).ToList() ?? [];

        group.MapGet("/api", (HttpRequest req) =>
        {
            var q = req.Query;
            if (q["apikey"] != apiKey)
                return Xml("<error code=\"100\" description=\"Incorrect user credentials\"/>");

            var baseUrl = $"{req.Scheme}://{req.Host}{req.PathBase}/{Prefix}";
            switch ((string?)q["t"])
            {
                case "search":
                    var words = Words(q["q"].ToString());
                    var hits = releases.Where(r => words.All(Words((string)r["title"]!).Contains)).ToList();
                    state.Record(Prefix, "search:" + q["q"]);
                    return Xml(Rss(hits, baseUrl, apiKey));
                case "get":
                    var release = releases.FirstOrDefault(r => (string?)r["guid"] == q["id"]);
                    if (release == null)
                        return Xml("<error code=\"300\" description=\"No such item\"/>");
                    state.Record(Prefix, "get:" + q["id"]);
                    return Results.Text(Nzb(release), "application/x-nzb", Encoding.UTF8);
                default:
                    return Xml("<error code=\"202\" description=\"No such function\"/>");
            }
        });
    }

    private static IResult Xml(string body) =>
        Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + body, "application/xml", Encoding.UTF8);

    /// <summary>Lower-case words of a title or query: dots, dashes, underscores and spaces separate.</summary>
    private static HashSet<string> Words(string text) =>
        text.ToLowerInvariant().Split([' ', '.', '_', '-', '(', ')', '[', ']'], StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    private static string Rss(List<JsonNode> hits, string baseUrl, string apiKey)
    {
        var sb = new StringBuilder();
        sb.Append("<rss version=\"2.0\" xmlns:atom=\"http://www.w3.org/2005/Atom\" xmlns:newznab=\"http://www.newznab.com/DTD/2010/feeds/attributes/\">\n<channel>\n");
        sb.Append("<title>Stand-in indexer</title>\n");
        sb.Append($"<newznab:response offset=\"0\" total=\"{hits.Count}\"/>\n");
        foreach (var r in hits)
        {
            var guid = (string)r["guid"]!;
            var title = SecurityElement.Escape((string)r["title"]!);
            var size = (long)r["size"]!;
            var link = SecurityElement.Escape($"{baseUrl}/api?t=get&id={guid}&apikey={apiKey}");
            var pubDate = DateTime.Parse((string)r["pubDate"]!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                .ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture);
            sb.Append("<item>\n");
            sb.Append($"  <title>{title}</title>\n");
            sb.Append($"  <guid isPermaLink=\"true\">{baseUrl}/details/{guid}</guid>\n");
            sb.Append($"  <link>{link}</link>\n");
            sb.Append($"  <pubDate>{pubDate}</pubDate>\n");
            sb.Append($"  <enclosure url=\"{link}\" length=\"{size}\" type=\"application/x-nzb\"/>\n");
            sb.Append($"  <newznab:attr name=\"category\" value=\"{r["category"]}\"/>\n");
            sb.Append($"  <newznab:attr name=\"size\" value=\"{size}\"/>\n");
            sb.Append($"  <newznab:attr name=\"grabs\" value=\"{r["grabs"]}\"/>\n");
            sb.Append("</item>\n");
        }
        sb.Append("</channel>\n</rss>");
        return sb.ToString();
    }

    /// <summary>
    /// The NZB holds one file of one segment whose message id is made from the guid, with a fixed
    /// poster and date. It names no real Usenet articles.
    /// </summary>
    private static string Nzb(JsonNode r)
    {
        var title = SecurityElement.Escape((string)r["title"]!);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
               "<!DOCTYPE nzb PUBLIC \"-//newzBin//DTD NZB 1.1//EN\" \"http://www.newzbin.com/DTD/nzb/nzb-1.1.dtd\">\n" +
               "<nzb xmlns=\"http://www.newzbin.com/DTD/2003/nzb\">\n" +
               $"  <head><meta type=\"name\">{title}</meta></head>\n" +
               $"  <file poster=\"poster@example.invalid\" date=\"1700000000\" subject=\"{title} yEnc (1/1)\">\n" +
               $"    <groups><group>{r["group"]}</group></groups>\n" +
               $"    <segments><segment bytes=\"{r["size"]}\" number=\"1\">{r["guid"]}@standin.invalid</segment></segments>\n" +
               "  </file>\n</nzb>\n";
    }
}
