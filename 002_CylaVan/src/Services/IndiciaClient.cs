using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Models.Metadata;

namespace CylaVan.Services;

/// <summary>
/// Client for the Indicia comic database (Grand Comics Database data; no account). Its address
/// is AppSettings.IndiciaBaseUrl, which has no published default, so the client is off until one
/// is set. Routes: series search, series record, issue list, issue by number, issue by another
/// site's id. Search hits are ranked here (Confidence) and remembered for SeriesLevelDetails.
/// </summary>
public sealed class IndiciaClient : IDisposable
{
    private static readonly Regex TrailingYear = new(@"\s*\((\d{4})\)\s*$", RegexOptions.Compiled);
    private static readonly Regex NonWord = new(@"[^a-z0-9 ]+", RegexOptions.Compiled);

    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http = WebJson.CreateClient();
    private readonly ConcurrentDictionary<string, ComicCandidate> _seen = new();

    public IndiciaClient(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.IndiciaBaseUrl);

    /// <summary>
    /// Series matching the name; a trailing "(yyyy)" in the query is the start year. Each hit's
    /// Confidence is 1 for the same name, less for a looser one, and drops below the auto-accept
    /// bar when the start year disagrees.
    /// </summary>
    public async Task<List<ComicCandidate>> SearchAsync(string query, CancellationToken ct = default)
    {
        if (!IsConfigured) return [];
        var m = TrailingYear.Match(query);
        int? year = m.Success ? int.Parse(m.Groups[1].Value) : null;
        var name = m.Success ? query[..m.Index].Trim() : query.Trim();
        var result = await GetAsync<SeriesSearch>($"series?name={Uri.EscapeDataString(name)}", ct);
        var list = (result?.Results ?? []).Select(s => new ComicCandidate
        {
            ProviderKey = "indicia",
            ProviderId = s.Id ?? "",
            SeriesName = s.Name,
            Publisher = s.Publisher,
            StartYear = s.YearBegan,
            IssueCount = s.IssueCount,
            Overview = s.Description,
            CoverUrl = s.CoverUrl,
            Confidence = Confidence(name, year, s.Name, s.YearBegan),
        }).Where(c => c.ProviderId.Length > 0).ToList();
        foreach (var c in list) _seen[c.ProviderId] = c;
        return list;
    }

    /// <summary>The series record, or null when the server has none (or no series route).</summary>
    public async Task<ComicSeriesDetails?> GetVolumeAsync(string volumeId, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var s = await GetAsync<SeriesRecord>($"series/{Uri.EscapeDataString(volumeId)}", ct);
        if (s is null) return null;
        return new ComicSeriesDetails
        {
            ProviderKey = "indicia",
            ProviderId = volumeId,
            SeriesName = s.Name,
            Publisher = s.Publisher,
            StartYear = s.YearBegan,
            EndYear = s.YearEnd,
            Volume = s.Volume,
            IssueCount = s.IssueCount,
            Description = s.Description,
            MetronSeriesId = s.MetronId?.ToString(),
            ComicVineSeriesId = s.ComicvineId?.ToString(),
            GcdSeriesId = s.GcdId?.ToString(),
        };
    }

    /// <summary>The series' issue list; Truncated when the server capped it.</summary>
    public async Task<ComicIssueList?> GetVolumeIssuesAsync(string volumeId, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var r = await GetAsync<IssueListResponse>($"series/{Uri.EscapeDataString(volumeId)}/issues", ct);
        if (r is null) return null;
        return new ComicIssueList
        {
            Truncated = r.Truncated,
            Issues = r.Issues.Select(i => new ComicIssueListItem
            {
                IssueNumber = i.Number ?? "",
                IssueTitle = i.Title,
                CoverDate = i.CoverDate,
                CoverYear = TmdbClient.YearOf(i.CoverDate),
                Variant = i.Variant,
                IndiciaId = i.IndiciaId,
                GcdId = i.GcdId,
                MetronId = i.MetronId,
                ComicVineId = i.ComicvineId,
            }).ToList(),
        };
    }

    /// <summary>One issue of a series by its number, or null.</summary>
    public async Task<ComicDetails?> GetIssueAsync(string volumeId, string issueNumber, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var i = await GetAsync<IssueRecord>($"series/{Uri.EscapeDataString(volumeId)}/issues/{Uri.EscapeDataString(issueNumber.Trim().TrimStart('#'))}", ct);
        return i is null ? null : ToDetails(i);
    }

    /// <summary>An issue by its id at another site: source "comicvine", "metron" or "gcd".</summary>
    public async Task<ComicDetails?> GetIssueByExternalIdAsync(string source, int id, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var i = await GetAsync<IssueRecord>($"issues/{Uri.EscapeDataString(source.ToLowerInvariant())}/{id}", ct);
        return i is null ? null : ToDetails(i);
    }

    /// <summary>
    /// Series-level details from the last search that returned this volume (no request), or null
    /// when no search has returned it.
    /// </summary>
    public ComicDetails? SeriesLevelDetails(string volumeId)
        => _seen.TryGetValue(volumeId, out var c)
            ? new ComicDetails { SeriesName = c.SeriesName, Publisher = c.Publisher, StartYear = c.StartYear, CoverUrl = c.CoverUrl, Description = c.Overview }
            : null;

    private static ComicDetails ToDetails(IssueRecord i) => new()
    {
        MetronId = i.MetronId,
        ComicVineId = i.ComicvineId,
        SeriesName = i.Series?.Name,
        Publisher = i.Series?.Publisher,
        StartYear = i.Series?.YearBegan,
        Volume = i.Series?.Volume,
        IssueNumber = i.Number,
        IssueTitle = i.Title,
        CoverDate = i.CoverDate,
        CoverYear = TmdbClient.YearOf(i.CoverDate),
        CoverUrl = i.CoverUrl,
        Variant = i.Variant,
        PageCount = i.PageCount,
        Description = i.Description,
        DescriptionGcd = i.Description,
        Writer = i.Writer,
        Penciller = i.Penciller,
        Inker = i.Inker,
        Colorist = i.Colorist,
        Letterer = i.Letterer,
        CoverArtist = i.CoverArtist,
        Editor = i.Editor,
        Characters = i.Characters,
        StoryArc = i.StoryArc,
        Teams = i.Teams,
    };

    /// <summary>
    /// 1.0 for the same name (ignoring case, punctuation and a leading "The"), else the share of
    /// words the two names have in common; times 0.7 when both years are known and differ.
    /// </summary>
    internal static double Confidence(string queryName, int? queryYear, string? name, int? year)
    {
        var a = Words(queryName);
        var b = Words(name ?? "");
        if (a.Count == 0 || b.Count == 0) return 0;
        double score = a.SequenceEqual(b) ? 1.0 : 2.0 * a.Intersect(b).Count() / (a.Distinct().Count() + b.Distinct().Count());
        if (queryYear.HasValue && year.HasValue && queryYear != year) score *= 0.7;
        return Math.Round(score, 3);
    }

    private static List<string> Words(string s)
    {
        var words = NonWord.Replace(s.ToLowerInvariant().Replace("&", " and "), " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count > 1 && words[0] == "the") words.RemoveAt(0);
        return words;
    }

    private Task<T?> GetAsync<T>(string path, CancellationToken ct)
        => WebJson.GetAsync<T>(_http, WebJson.Url(_settings.IndiciaBaseUrl, path), WebJson.SnakeCase, _log, "Indicia", ct);

    public void Dispose() => _http.Dispose();

    private sealed class SeriesSearch
    {
        public List<SeriesRecord> Results { get; set; } = [];
    }

    private sealed class SeriesRecord
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Publisher { get; set; }
        public int? YearBegan { get; set; }
        public int? YearEnd { get; set; }
        public int? Volume { get; set; }
        public int? IssueCount { get; set; }
        public string? Description { get; set; }
        public string? CoverUrl { get; set; }
        public int? MetronId { get; set; }
        public int? ComicvineId { get; set; }
        public int? GcdId { get; set; }
    }

    private sealed class IssueListResponse
    {
        public List<IssueRecord> Issues { get; set; } = [];
        public bool Truncated { get; set; }
    }

    private sealed class IssueRecord
    {
        public string? Number { get; set; }
        public string? Title { get; set; }
        public string? CoverDate { get; set; }
        public string? CoverUrl { get; set; }
        public string? Variant { get; set; }
        public string? Description { get; set; }
        public int? PageCount { get; set; }
        public string? Writer { get; set; }
        public string? Penciller { get; set; }
        public string? Inker { get; set; }
        public string? Colorist { get; set; }
        public string? Letterer { get; set; }
        public string? CoverArtist { get; set; }
        public string? Editor { get; set; }
        public string? Characters { get; set; }
        public string? StoryArc { get; set; }
        public string? Teams { get; set; }
        public int? IndiciaId { get; set; }
        public int? GcdId { get; set; }
        public int? MetronId { get; set; }
        public int? ComicvineId { get; set; }
        public SeriesRecord? Series { get; set; }
    }
}
