/*
 * Adapts an IndiciaClient to the app's comic, series and general metadata provider interfaces.
 * Search, series and issue-list lookups pass straight through to the client. Issue detail lookup
 * picks between a series-level result and a per-issue fetch, and reports misses through the
 * injected log callback.
 */
using CylaVan.Interfaces;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan.Providers;

public sealed class IndiciaMetadataProvider : IComicMetadataProvider, IMetadataProvider, IComicSeriesProvider
{
    private readonly IndiciaClient _client;
    private readonly Action<string> _log;

    public string ProviderKey => "indicia";
    public string DisplayName => "Indicia";
    /// <summary>
    /// Read from the client on each access, so it follows the client's current state.
    /// </summary>
    public bool IsConfigured => _client.IsConfigured;
    /// <summary>
    /// Returns the same client instance given to the constructor.
    /// </summary>
    public IndiciaClient Client => _client;

    public IndiciaMetadataProvider(IndiciaClient client, Action<string> log)
    {
        _client = client;
        _log = log;
    }

    public Task<List<ComicCandidate>?> SearchComicAsync(string query, CancellationToken ct = default)
        => _client.SearchAsync(query, ct);

    public Task<ComicSeriesDetails?> GetSeriesAsync(string volumeId, CancellationToken ct = default)
        => _client.GetVolumeAsync(volumeId, ct);

    public Task<ComicIssueList?> GetSeriesIssuesAsync(string volumeId, CancellationToken ct = default)
        => _client.GetVolumeIssuesAsync(volumeId, ct);

    public async Task<ComicDetails?> GetComicDetailsAsync(string volumeId, string issueNumber,
                                                          CancellationToken ct = default)
    {
        // A whitespace-only value such as "  " also takes this branch, whose client call is not
        // awaited.
        if (string.IsNullOrWhiteSpace(issueNumber))
        {
            // No issue number → return series-level details.
            return _client.SeriesLevelDetails(volumeId);
        }

        var details = await _client.GetIssueAsync(volumeId, issueNumber, ct);
        // A miss is logged but still returned as null, and exceptions from the fetch are not
        // caught here.
        if (details is null) _log($"[Indicia] No issue {issueNumber} in volume {volumeId}");
        return details;
    }
}
