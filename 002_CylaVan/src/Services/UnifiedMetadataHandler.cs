using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Hands the library operations one object for their metadata look-ups: the TMDB and TVDB
/// clients for direct calls, and MetadataService for the registry's provider order.
/// </summary>
public sealed class UnifiedMetadataHandler
{
    public TmdbClient Tmdb { get; }
    public TvdbClient? Tvdb { get; }
    public MetadataService Metadata { get; }
    public AppSettings Settings { get; }
    private readonly Action<string> _log;

    public UnifiedMetadataHandler(TmdbClient tmdb, MetadataService metaService, Action<string> log,
        AppSettings settings, TvdbClient? tvdb)
    {
        Tmdb = tmdb;
        Metadata = metaService;
        _log = log;
        Settings = settings;
        Tvdb = tvdb;
    }
}
