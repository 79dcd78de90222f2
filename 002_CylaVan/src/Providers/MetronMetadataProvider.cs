using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Providers;

/// <summary>
/// The registry's "metron" comic provider over MetronClient. Besides search and issue details it
/// keeps the Metron series cache (MetronSeries / MetronIssues tables) that the series sync and the
/// merged issue list read.
/// </summary>
public sealed class MetronMetadataProvider : IComicMetadataProvider, ICanProvideComicArt
{
    private readonly MetronClient _client;
    private readonly MediaDbContextFactory _db;
    private readonly Action<string> _log;

    public MetronMetadataProvider(MetronClient client, MediaDbContextFactory db, Action<string> log)
    {
        _client = client;
        _db = db;
        _log = log;
    }

    public string ProviderKey => "metron";
    public string DisplayName => "Metron";
    public bool IsConfigured => _client.IsConfigured;

    public async Task<List<ComicCandidate>?> SearchComicAsync(string query, CancellationToken ct = default)
        => await _client.SearchSeriesAsync(query, ct);

    public Task<ComicDetails?> GetComicDetailsAsync(string volumeId, string issueNumber, CancellationToken ct = default)
        => _client.GetIssueAsync(volumeId, issueNumber, ct);

    /// <summary>Metron series that list the given ComicVine volume id.</summary>
    public Task<List<ComicCandidate>> SearchByCvIdAsync(int cvId, CancellationToken ct = default)
        => _client.SearchSeriesByCvIdAsync(cvId, ct);

    /// <summary>
    /// Fetches the whole series again and replaces its cache rows; the series row is marked fully
    /// fetched. Issue rows keep credits already fetched for them. Nothing changes when the fetch
    /// fails.
    /// </summary>
    public async Task ForceRefreshAsync(int metronSeriesId, CancellationToken ct = default)
    {
        var bulk = await _client.BulkFetchSeriesAsync(metronSeriesId, ct);
        if (bulk is null)
        {
            _log($"[Metron] Refresh of series {metronSeriesId} got nothing; cache left as it was");
            return;
        }
        using var db = _db.Create();
        var series = await db.MetronSeries.FirstOrDefaultAsync(s => s.MetronSeriesId == metronSeriesId, ct);
        if (series is null) db.MetronSeries.Add(series = new DbMetronSeries { MetronSeriesId = metronSeriesId });
        series.SeriesName = bulk.SeriesName;
        series.Publisher = bulk.Publisher;
        series.Description = bulk.Description;
        series.Genres = bulk.Genres.Count > 0 ? string.Join(", ", bulk.Genres) : null;
        series.YearBegan = bulk.YearBegan;
        series.Volume = bulk.Volume;
        series.IssueCount = bulk.IssueCount;
        series.FullyFetched = true;
        series.FetchedAt = DateTime.UtcNow.ToString("o");

        var old = await db.MetronIssues.Where(i => i.MetronSeriesId == metronSeriesId).ToListAsync(ct);
        var withCredits = old.Where(i => i.CredentialsFetched).ToDictionary(i => i.MetronIssueId);
        db.MetronIssues.RemoveRange(old.Where(i => !i.CredentialsFetched));
        foreach (var issue in bulk.Issues.Where(i => i.MetronId.HasValue))
        {
            if (withCredits.TryGetValue(issue.MetronId!.Value, out var kept))
            {
                kept.IssueNumber = issue.IssueNumber;
                kept.CoverDate = issue.CoverDate;
                kept.CoverUrl = issue.CoverUrl;
                continue;
            }
            db.MetronIssues.Add(new DbMetronIssue
            {
                MetronSeriesId = metronSeriesId,
                MetronIssueId = issue.MetronId.Value,
                IssueNumber = issue.IssueNumber,
                IssueTitle = issue.IssueTitle,
                CoverDate = issue.CoverDate,
                CoverUrl = issue.CoverUrl,
            });
        }
        await db.SaveChangesAsync(ct);
        _log($"[Metron] Cached series {metronSeriesId} \"{bulk.SeriesName}\" with {bulk.Issues.Count} issue(s)");
    }

    /// <summary>
    /// Full details (credits, characters, arcs) of a cached issue, written back to its cache row.
    /// The issue must be in the cache, since Metron's issue detail needs the series id; otherwise
    /// null.
    /// </summary>
    public async Task<ComicDetails?> EnrichWithFullDetailsAsync(int metronIssueId, CancellationToken ct = default)
    {
        using var db = _db.Create();
        var row = await db.MetronIssues.FirstOrDefaultAsync(i => i.MetronIssueId == metronIssueId, ct);
        if (row is null)
        {
            _log($"[Metron] Issue {metronIssueId} is not in the series cache; refresh its series first");
            return null;
        }
        var d = await _client.GetIssueDetailByIdAsync(metronIssueId, row.MetronSeriesId, ct);
        if (d is null) return null;
        row.IssueTitle = d.IssueTitle ?? row.IssueTitle;
        row.CoverDate = d.CoverDate ?? row.CoverDate;
        row.CoverUrl = d.CoverUrl ?? row.CoverUrl;
        row.Description = d.Description;
        row.Writer = d.Writer;
        row.Penciller = d.Penciller;
        row.Inker = d.Inker;
        row.Colorist = d.Colorist;
        row.Letterer = d.Letterer;
        row.CoverArtist = d.CoverArtist;
        row.Editor = d.Editor;
        row.Characters = d.Characters;
        row.StoryArc = d.StoryArc;
        row.Teams = d.Teams;
        row.Variant = d.Variant;
        row.PageCount = d.PageCount;
        row.ComicVineId = d.ComicVineId;
        row.CredentialsFetched = true;
        await db.SaveChangesAsync(ct);
        d.DescriptionMetron = d.Description;
        return d;
    }

    /// <summary>The cover of the issue (or the series image) of the best-named Metron series.</summary>
    public async Task<List<ArtCandidate>> GetComicArtCandidatesAsync(string seriesName, int? issueNumber, CancellationToken ct = default)
    {
        var series = (await _client.SearchSeriesAsync(seriesName, ct)).FirstOrDefault();
        if (series is null) return [];
        var d = await _client.GetIssueAsync(series.ProviderId, issueNumber?.ToString() ?? "", ct);
        return string.IsNullOrEmpty(d?.CoverUrl) ? [] : [new ArtCandidate(d.CoverUrl, d.CoverUrl, "Metron", null, 0, 0)];
    }
}
