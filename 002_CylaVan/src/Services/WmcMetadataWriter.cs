using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Writes the Media Center metadata files (movie.xml, series.xml) beside the media.
/// </summary>
public class WmcMetadataWriter
{
    private readonly Action<string> _log;

    public WmcMetadataWriter(Action<string> log) => _log = log;

    public Task WriteFromParsedAsync(ParsedMediaBase parsed, string newPath) => throw new NotImplementedException();
}
