/*
 * Fetches comic metadata from Comic Vine and keeps a local copy of whole volumes. Every request
 * goes through GetAsync, which adds the API key and the JSON format to the path. When no key is
 * set, the public methods return empty or null before making any request. Details first resolve
 * the volume, then find an issue by number and fetch that issue by id. BulkFetchVolumeAsync pages
 * through all issues of a volume, and ForceRefreshAsync writes that result over the cached rows in
 * a single save. The art lookup chains the search and details lookups.
 */
using System.Net.Http;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Providers;

/// <summary>
/// The registry's "comicvine" comic provider: Comic Vine API (AppSettings.ComicVineApiKey, base
/// address AppSettings.ComicVineBaseUrl). Volume search, issue details, whole-volume issue lists,
/// and the Comic Vine series cache (ComicVineSeries / ComicVineIssues tables).
/// </summary>
public sealed class ComicVineMetadataProvider : IComicMetadataProvider, ICanProvideComicArt, IDisposable
{
    /// <summary>
    /// Field list sent with both issue-list calls, the lookup by number and the bulk paging, so
    /// their results carry only these fields; full credits need the by-id fetch.
    /// </summary>
    private const string IssueFields = "id,issue_number,name,cover_date,image";

    private readonly AppSettings _settings;
    /// <summary>
    /// Used only by ForceRefreshAsync, which creates and disposes one context per call.
    /// </summary>
    private readonly MediaDbContextFactory _db;
    private readonly Action<string> _log;
    private readonly HttpClient _http = WebJson.CreateClient();

    public ComicVineMetadataProvider(AppSettings settings, MediaDbContextFactory db, Action<string> log)
    {
        _settings = settings;
        _db = db;
        _log = log;
    }

    public string ProviderKey => "comicvine";
    public string DisplayName => "ComicVine";
    /// <summary>
    /// Every public fetch checks this flag first, so a blank key means no request is sent.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.ComicVineApiKey);

    public async Task<List<ComicCandidate>?> SearchComicAsync(string query, CancellationToken ct = default)
    {
        if (!IsConfigured) return [];
        // Searches volumes only, at most 20 results, with the query URL-escaped.
        var r = await GetAsync<CvList<CvVolume>>("search/", $"resources=volume&limit=20&query={Uri.EscapeDataString(query)}", ct);
        // A null response gives an empty list. The small image is preferred as the cover, with the
        // original as fallback.
        return (r?.Results ?? []).Select(v => new ComicCandidate
        {
            ProviderKey = ProviderKey,
            ProviderId = v.Id.ToString(),
            SeriesName = v.Name,
            Publisher = v.Publisher?.Name,
            StartYear = v.StartYear,
            IssueCount = v.CountOfIssues,
            Overview = v.Deck,
            CoverUrl = v.Image?.SmallUrl ?? v.Image?.OriginalUrl,
        }).ToList();
    }

    /// <summary>Issue details by volume and number, or volume-level details for a blank number.</summary>
    public async Task<ComicDetails?> GetComicDetailsAsync(string volumeId, string issueNumber, CancellationToken ct = default)
    {
        // A non-numeric volume id returns null before any request.
        if (!IsConfigured || !int.TryParse(volumeId, out var vol)) return null;
        // The volume is fetched even for an issue lookup because it supplies the series name and
        // publisher handed to GetIssueByIdAsync.
        var volume = (await GetAsync<CvOne<CvVolume>>($"volume/4050-{vol}/", null, ct))?.Results;
        // With a blank number, volume-level details are returned; the description is the cleaned
        // volume HTML, falling back to Deck when that is blank.
        if (string.IsNullOrWhiteSpace(issueNumber))
        {
            return volume is null ? null : new ComicDetails
            {
                SeriesName = volume.Name,
                Publisher = volume.Publisher?.Name,
                StartYear = volume.StartYear,
                CoverUrl = volume.Image?.OriginalUrl,
                Description = Plain(volume.Description) ?? volume.Deck,
                DescriptionComicVine = Plain(volume.Description),
            };
        }
        // The number is trimmed and a leading # removed, so "#12 " filters on issue_number:12. The
        // list returns only IssueFields, so the matching issue is fetched again by id for credits
        // and description.
        var found = await GetAsync<CvList<CvIssue>>("issues/",
            $"filter=volume:{vol},issue_number:{Uri.EscapeDataString(issueNumber.Trim().TrimStart('#'))}&field_list={IssueFields}", ct);
        // When several issues share a number, the first result is taken.
        var hit = found?.Results.FirstOrDefault();
        if (hit is null) return null;
        // If the volume was not found, an empty series name is passed, which makes
        // GetIssueByIdAsync use the issue's own volume name.
        return await GetIssueByIdAsync(hit.Id, volume?.Name ?? "", volume?.Publisher?.Name, ct);
    }

    /// <summary>One issue by its Comic Vine id; the series name and publisher come from the caller.</summary>
    public async Task<ComicDetails?> GetIssueByIdAsync(int cvIssueId, string seriesName, string? publisher, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var i = (await GetAsync<CvOne<CvIssue>>($"issue/4000-{cvIssueId}/", null, ct))?.Results;
        if (i is null) return null;
        // A credit's role is comma-separated text; it matches when any trimmed part equals the
        // role exactly, so "writer, cover" counts for both Writer and CoverArtist.
        string? Role(string role) => Join(i.PersonCredits?.Where(p => (p.Role ?? "").Split(',').Any(r => r.Trim() == role)).Select(p => p.Name));
        // Penciller tries "penciler" and then "penciller". Both description fields hold the same
        // cleaned HTML.
        return new ComicDetails
        {
            ComicVineId = i.Id,
            SeriesName = string.IsNullOrEmpty(seriesName) ? i.Volume?.Name : seriesName,
            Publisher = publisher,
            IssueNumber = i.IssueNumber,
            IssueTitle = i.Name,
            CoverDate = i.CoverDate,
            CoverYear = TmdbClient.YearOf(i.CoverDate),
            CoverUrl = i.Image?.OriginalUrl,
            Description = Plain(i.Description),
            DescriptionComicVine = Plain(i.Description),
            Writer = Role("writer"),
            Penciller = Role("penciler") ?? Role("penciller"),
            Inker = Role("inker"),
            Colorist = Role("colorist"),
            Letterer = Role("letterer"),
            CoverArtist = Role("cover"),
            Editor = Role("editor"),
            Characters = Join(i.CharacterCredits?.Select(c => c.Name)),
            Teams = Join(i.TeamCredits?.Select(c => c.Name)),
            StoryArc = Join(i.StoryArcCredits?.Select(c => c.Name)),
        };
    }

    /// <summary>The volume and every issue in it (paged 100 at a time), or null when the volume is not found.</summary>
    public async Task<ComicVineBulkResult?> BulkFetchVolumeAsync(int volumeId, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;
        var volume = (await GetAsync<CvOne<CvVolume>>($"volume/4050-{volumeId}/", null, ct))?.Results;
        if (volume is null) return null;
        var issues = new List<ComicVineIssueBrief>();
        // Each page's offset is the number of issues collected so far. Example: a total of 250
        // gives offsets 0, 100 and 200, and the loop stops after the third page because 250 >=
        // 250.
        while (true)
        {
            var page = await GetAsync<CvList<CvIssue>>("issues/",
                $"filter=volume:{volumeId}&field_list={IssueFields}&limit=100&offset={issues.Count}", ct);
            // A null or empty page also ends paging, so the loop stops when the service has no
            // more results even if the reported total was not reached.
            if (page is null || page.Results.Count == 0) break;
            issues.AddRange(page.Results.Select(i => new ComicVineIssueBrief
            {
                CvIssueId = i.Id,
                IssueNumber = i.IssueNumber,
                IssueTitle = i.Name,
                CoverDate = i.CoverDate,
                CoverUrl = i.Image?.OriginalUrl,
            }));
            if (issues.Count >= page.NumberOfTotalResults) break;
        }
        // IssueCount is the number of issues actually fetched, not the volume's CountOfIssues.
        return new ComicVineBulkResult
        {
            VolumeId = volumeId,
            SeriesName = volume.Name ?? "",
            Publisher = volume.Publisher?.Name,
            StartYear = volume.StartYear,
            IssueCount = issues.Count,
            Issues = issues,
        };
    }

    /// <summary>Fetches the volume again and replaces its cache rows, marking it fully fetched.</summary>
    public async Task ForceRefreshAsync(int volumeId, CancellationToken ct = default)
    {
        var bulk = await BulkFetchVolumeAsync(volumeId, ct);
        // A failed fetch leaves the existing cache untouched rather than clearing it.
        if (bulk is null)
        {
            _log($"[ComicVine] Refresh of volume {volumeId} got nothing; cache left as it was");
            return;
        }
        using var db = _db.Create();
        // Creates the series row when absent; otherwise it is updated in place.
        var series = await db.ComicVineSeries.FirstOrDefaultAsync(s => s.VolumeId == volumeId, ct);
        if (series is null) db.ComicVineSeries.Add(series = new DbComicVineSeries { VolumeId = volumeId });
        series.SeriesName = bulk.SeriesName;
        series.Publisher = bulk.Publisher;
        series.StartYear = bulk.StartYear;
        series.IssueCount = bulk.IssueCount;
        series.FullyFetched = true;
        // Round-trip ISO 8601 text in UTC.
        series.FetchedAt = DateTime.UtcNow.ToString("o");
        // All cached issues of the volume are removed and the fetched ones added, so issues
        // missing from the new fetch do not linger. The removal and the inserts are committed
        // together by the single SaveChangesAsync below.
        db.ComicVineIssues.RemoveRange(await db.ComicVineIssues.Where(i => i.VolumeId == volumeId).ToListAsync(ct));
        db.ComicVineIssues.AddRange(bulk.Issues.Select(i => new DbComicVineIssue
        {
            VolumeId = volumeId,
            CvIssueId = i.CvIssueId,
            IssueNumber = i.IssueNumber,
            IssueTitle = i.IssueTitle,
            CoverDate = i.CoverDate,
            CoverUrl = i.CoverUrl,
        }));
        await db.SaveChangesAsync(ct);
        _log($"[ComicVine] Cached volume {volumeId} \"{bulk.SeriesName}\" with {bulk.Issues.Count} issue(s)");
    }

    /// <summary>The issue cover (or volume image) of the first volume found by name.</summary>
    public async Task<List<ArtCandidate>> GetComicArtCandidatesAsync(string seriesName, int? issueNumber, CancellationToken ct = default)
    {
        // Only the first search hit is used. A null issue number requests volume-level details, so
        // the volume's original image becomes the cover.
        var volume = (await SearchComicAsync(seriesName, ct))?.FirstOrDefault();
        if (volume is null) return [];
        var d = await GetComicDetailsAsync(volume.ProviderId, issueNumber?.ToString() ?? "", ct);
        return string.IsNullOrEmpty(d?.CoverUrl) ? [] : [new ArtCandidate(d.CoverUrl, d.CoverUrl, "ComicVine", null, 0, 0)];
    }

    /// <summary>
    /// Joins the base URL and path, then api_key and format=json, then the extra query after
    /// "&amp;". Example: path "search/" with query "resources=volume&amp;limit=20&amp;query=x"
    /// gives .../search/?api_key=...&amp;format=json&amp;resources=volume&amp;limit=20&amp;query=x.
    /// </summary>
    private Task<T?> GetAsync<T>(string path, string? query, CancellationToken ct)
        => WebJson.GetAsync<T>(_http,
            WebJson.Url(_settings.ComicVineBaseUrl, path) + $"?api_key={Uri.EscapeDataString(_settings.ComicVineApiKey)}&format=json"
            + (query is null ? "" : "&" + query),
            WebJson.SnakeCase, _log, "ComicVine", ct);

    /// <summary>
    /// Blank HTML gives null, so the ?? fallbacks in the callers take effect.
    /// </summary>
    private static string? Plain(string? html) => string.IsNullOrWhiteSpace(html) ? null : DescriptionText.Clean(html);

    /// <summary>
    /// Returns null rather than "" when no non-blank names remain.
    /// </summary>
    private static string? Join(IEnumerable<string?>? names)
    {
        var list = (names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        return list.Count == 0 ? null : string.Join(", ", list);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// List envelope; NumberOfTotalResults tells the bulk fetch when paging is complete.
    /// </summary>
    private sealed class CvList<T>
    {
        public List<T> Results { get; set; } = [];
        public int NumberOfTotalResults { get; set; }
    }

    private sealed class CvOne<T>
    {
        public T? Results { get; set; }
    }

    private sealed class CvVolume
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public CvNamed? Publisher { get; set; }
        public int? StartYear { get; set; }
        public int? CountOfIssues { get; set; }
        public string? Deck { get; set; }
        public string? Description { get; set; }
        public CvImage? Image { get; set; }
    }

    private sealed class CvIssue
    {
        public int Id { get; set; }
        public string? IssueNumber { get; set; }
        public string? Name { get; set; }
        public string? CoverDate { get; set; }
        public string? Description { get; set; }
        public CvImage? Image { get; set; }
        public CvNamed? Volume { get; set; }
        public List<CvCredit>? PersonCredits { get; set; }
        public List<CvNamed>? CharacterCredits { get; set; }
        public List<CvNamed>? TeamCredits { get; set; }
        public List<CvNamed>? StoryArcCredits { get; set; }
    }

    private sealed class CvNamed
    {
        public string? Name { get; set; }
    }

    private sealed class CvCredit
    {
        public string? Name { get; set; }
        public string? Role { get; set; }
    }

    private sealed class CvImage
    {
        public string? SmallUrl { get; set; }
        public string? OriginalUrl { get; set; }
    }
}
