namespace CylaVan.Services;

/// <summary>
/// Keeps one library row per TV series folder.
/// </summary>
public class TvShowMergeService
{
    private readonly Action<string> _log;

    public TvShowMergeService(Action<string> log) => _log = log;

    public Task ResolveFolderOwnerAsync(int? tmdbId, int? tvdbId, string seriesFolder) => throw new NotImplementedException();
}
