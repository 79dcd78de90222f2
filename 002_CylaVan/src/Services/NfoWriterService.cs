using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// Writes Kodi-style .nfo files beside the media from the library database.
/// </summary>
public class NfoWriterService
{
    private readonly Action<string> _log;

    public NfoWriterService(Action<string> log) => _log = log;

    public Task WriteFromParsedAsync(ParsedMediaBase parsed, string newPath) => throw new NotImplementedException();

    public Task WriteEpisodeNfoAsync(DbTvEpisode episode, string baseName, List<DbEpisodeCastMember>? cast, List<DbEpisodeCrewMember>? crew) => throw new NotImplementedException();

    public Task WriteSeasonNfoAsync(DbTvSeason season, string seasonFolder) => throw new NotImplementedException();
}
