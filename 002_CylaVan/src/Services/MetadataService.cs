/*
 * Routes metadata searches and detail lookups for TV, movies, music, books, audiobooks and comics
 * to the providers the registry reports as active. It walks them in list order and skips any that
 * report themselves unconfigured. TV and movie searches return the first non-empty result list and
 * fall back to installed plugins only when no registry provider yields anything. Plugin hits get
 * negative synthetic integer IDs, recorded in maps so that a later GetEpisodeAsync can route back
 * to the plugin with its raw string ID; a plugin series ID is therefore only resolvable in the
 * instance whose search produced it. Comic search instead gathers results from every configured
 * provider unless told to stop after the preferred one, and several comic methods reach a concrete
 * provider type directly for fast paths, refreshes and enrichment.
 */
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Providers;
using CylaVan.Services.Parsers;

namespace CylaVan.Services;

/// <summary>
/// Aggregates TV and movie metadata lookups, trying each active provider
/// in priority order and returning the first usable result set.
/// Also checks installed plugins for providers beyond the built-in ones.
/// </summary>
public sealed class MetadataService
{
    /// <summary>
    /// Source of the active provider lists; every search and Find helper reads it at call time
    /// rather than caching a copy.
    /// </summary>
    private readonly MetadataProviderRegistry _registry;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional; when null, both plugin fallbacks see an empty plugin list and return empty
    /// results.
    /// </summary>
    private readonly PluginManager? _plugins;
    /// <summary>
    /// Cached resolver, paired with the client it was built from in the next field, so
    /// ComicResolver can tell when it must rebuild.
    /// </summary>
    private ComicSeriesResolver? _comicResolver;
    private IndiciaClient? _comicResolverClient;

    // Key: ("plugin:{pluginId}", seriesId) → (plugin, rawProviderId)
    private readonly Dictionary<(string, int), (Plugins.IMetadataProvider Plugin, string RawId)> _pluginSeriesMap = new();
    // Key: ("plugin:{pluginId}", movieId) → (plugin, rawProviderId)
    private readonly Dictionary<(string, int), (Plugins.IMetadataProvider Plugin, string RawId)> _pluginMovieMap = new();
    /// <summary>
    /// Shared by the series and movie adapters and post-decremented, so each synthetic ID is handed
    /// out once per instance. For example, three series results and then two movie results get -1,
    /// -2, -3 and then -4, -5.
    /// </summary>
    private int _pluginIdCounter = -1;

    public MetadataService(MetadataProviderRegistry registry, Action<string> log, PluginManager? plugins = null)
    {
        _registry = registry;
        _log      = log;
        _plugins  = plugins;
    }

    /// <summary>
    /// These accessors hand out the registry's lists directly, with no filtering by IsConfigured.
    /// </summary>
    public IReadOnlyList<ITvMetadataProvider>        GetActiveTvProviders()       => _registry.ActiveTvProviders;
    public IReadOnlyList<IMovieMetadataProvider>     GetActiveMovieProviders()    => _registry.ActiveMovieProviders;
    public IReadOnlyList<IMusicMetadataProvider>     GetActiveMusicProviders()    => _registry.ActiveMusicProviders;
    public IReadOnlyList<IBookMetadataProvider>      GetActiveBookProviders()     => _registry.ActiveBookProviders;
    public IReadOnlyList<IAudiobookMetadataProvider> GetActiveAudiobookProviders()=> _registry.ActiveAudiobookProviders;
    public IReadOnlyList<IComicMetadataProvider>     GetActiveComicProviders()     => _registry.ActiveComicProviders;

    /// <summary>Title-to-issue resolver built on the active Indicia provider's client.
    /// Recreated when the long-lived IndiciaClient instance changes.</summary>
    public ComicSeriesResolver? ComicResolver
    {
        // Resolves the Indicia provider on every read. It returns null when that provider is
        // inactive or is not an IndiciaMetadataProvider, because the `as` cast then yields null.
        get
        {
            var client = (FindComicProvider("indicia") as CylaVan.Providers.IndiciaMetadataProvider)?.Client;
            if (client is null) return null;
            // Reference comparison, so any new client instance triggers a rebuild even if it is
            // configured identically. While the same instance persists, the cached resolver is
            // reused.
            if (!ReferenceEquals(client, _comicResolverClient))
            {
                _comicResolver       = new ComicSeriesResolver(client, _log);
                _comicResolverClient = client;
            }
            return _comicResolver;
        }
    }

    /// <summary>
    /// Fetches issue details by external source ID.
    /// Used by per-file dialog to repopulate when the file already carries a CV / Metron source ID.
    /// Routes through the IndiciaClient of the active Indicia provider.
    /// </summary>
    public Task<ComicDetails?> GetComicByExternalIdAsync(string source, int id, CancellationToken ct = default)
    {
        // When Indicia is inactive, this returns an already-completed null task instead of
        // throwing, so callers can await it unconditionally.
        var client = (FindComicProvider("indicia") as CylaVan.Providers.IndiciaMetadataProvider)?.Client;
        return client is null
            ? Task.FromResult<ComicDetails?>(null)
            : client.GetIssueByExternalIdAsync(source, id, ct);
    }

    /// <summary>
    /// Provider exceptions are not caught here, so a throwing provider ends the whole search rather
    /// than falling through to the next one.
    /// </summary>
    public async Task<List<TvSeriesCandidate>> SearchSeriesAsync(
        string query, int? year = null, MetadataProvider? preferredProvider = null)
    {
        var providers = (IEnumerable<ITvMetadataProvider>)_registry.ActiveTvProviders;

        if (preferredProvider.HasValue)
        {
            // Any preferred value other than TVDB maps to "tmdb".
            var preferredKey = preferredProvider.Value == MetadataProvider.TVDB ? "tvdb" : "tmdb";
            // OrderByDescending on a bool puts matching providers first and, being stable, keeps
            // the rest in registry order. For example, registry [tmdb, tvdb] with TVDB preferred
            // becomes [tvdb, tmdb].
            providers = providers.OrderByDescending(p => p.ProviderKey == preferredKey);
        }

        foreach (var provider in providers)
        {
            if (!provider.IsConfigured) continue;
            var results = await provider.SearchSeriesAsync(query, year);
            // The first provider with at least one result wins; later providers are never queried.
            if (results.Count > 0) return results;
        }

        // Only logs when nothing is configured. The plugin fallback below also runs when
        // configured providers simply found nothing.
        if (!_registry.ActiveTvProviders.Any(p => p.IsConfigured))
            _log("[MetadataService] No configured TV metadata providers are enabled.");

        return await SearchSeriesViaPluginsAsync(query, year);
    }

    private async Task<List<TvSeriesCandidate>> SearchSeriesViaPluginsAsync(string query, int? year)
    {
        // Plugins are tried in the order PluginManager returns them.
        var plugins = _plugins?.GetPluginsOfType<Plugins.IMetadataProvider>()
                      ?? new List<Plugins.IMetadataProvider>();
        if (plugins.Count == 0) return new();

        foreach (var plugin in plugins)
        {
            List<Plugins.SeriesSearchResult> results;
            // A plugin that throws is logged and skipped, so one faulty plugin does not stop the
            // others from being tried.
            try   { results = await plugin.SearchSeriesAsync(query, year); }
            catch (Exception ex)
            {
                _log($"[MetadataService] Plugin '{plugin.PluginId}' SearchSeries threw: {ex.Message}");
                continue;
            }
            if (results.Count == 0) continue;

            _log($"[MetadataService] Plugin '{plugin.DisplayName}' returned {results.Count} series result(s).");
            // ToList runs the adapter eagerly, so every returned candidate's map entry exists
            // before the caller sees the list.
            return results.Select(r => AdaptPluginSeries(r, plugin)).ToList();
        }
        return new();
    }

    private TvSeriesCandidate AdaptPluginSeries(Plugins.SeriesSearchResult r, Plugins.IMetadataProvider plugin)
    {
        // Post-decrement returns the current value and then lowers the counter; the first
        // candidate gets -1.
        var syntheticId = _pluginIdCounter--;
        var key = "plugin:" + plugin.PluginId;
        // The key pairs the "plugin:" prefix with the synthetic ID, matching exactly what
        // GetEpisodeAsync later looks up.
        _pluginSeriesMap[(key, syntheticId)] = (plugin, r.ProviderId);
        // Confidence is scaled by 100 into Popularity, so 0.85 becomes 85.0; a missing confidence
        // becomes 0.
        return new TvSeriesCandidate
        {
            ProviderKey = key,
            ProviderId  = syntheticId,
            Title       = r.Title,
            Year        = r.Year,
            Popularity  = r.Confidence.HasValue ? r.Confidence.Value * 100.0 : 0,
            Overview    = r.Description
        };
    }

    public async Task<TvEpisodeResult?> GetEpisodeAsync(string providerKey, int seriesId, int season, int episode)
    {
        // The prefix test ignores case, but the tuple lookup below compares strings by default
        // equality. The key must therefore match the casing produced by AdaptPluginSeries.
        if (providerKey.StartsWith("plugin:", StringComparison.OrdinalIgnoreCase))
        {
            // IDs that were never handed out by this instance's plugin search resolve to null
            // here.
            if (!_pluginSeriesMap.TryGetValue((providerKey, seriesId), out var entry)) return null;
            List<Plugins.EpisodeInfo> episodes;
            // Plugins expose whole seasons, so the full season is fetched and the episode is
            // picked from it locally.
            try   { episodes = await entry.Plugin.GetSeasonEpisodesAsync(entry.RawId, season); }
            catch (Exception ex)
            {
                _log($"[MetadataService] Plugin '{entry.Plugin.PluginId}' GetSeasonEpisodes threw: {ex.Message}");
                return null;
            }
            // Takes the first entry with a matching episode number; duplicates after it are
            // ignored.
            var ep = episodes.FirstOrDefault(e => e.EpisodeNumber == episode);
            return ep is null ? null : new TvEpisodeResult { Title = ep.Title, AirDate = ep.AirDate };
        }

        // For registry providers, the key is matched case-insensitively against active TV
        // providers; an inactive or unknown key yields null.
        var provider = FindTvProvider(providerKey);
        return provider is null ? null : await provider.GetEpisodeAsync(seriesId, season, episode);
    }

    public async Task<TvSeriesDetails?> GetSeriesDetailsAsync(string providerKey, int seriesId)
    {
        // Plugin series get an empty details object rather than null, so callers receive a
        // non-null result carrying only default values.
        if (providerKey.StartsWith("plugin:", StringComparison.OrdinalIgnoreCase))
            return new TvSeriesDetails();

        var provider = FindTvProvider(providerKey);
        return provider is null ? null : await provider.GetSeriesDetailsAsync(seriesId);
    }

    public async Task<List<MovieCandidate>> SearchMovieAsync(
        string query, int? year = null, MetadataProvider? preferredProvider = null)
    {
        // Mirrors SearchSeriesAsync: the preferred key is sorted first, unconfigured providers are
        // skipped, and the first non-empty list wins, with exceptions propagating.
        var providers = (IEnumerable<IMovieMetadataProvider>)_registry.ActiveMovieProviders;

        if (preferredProvider.HasValue)
        {
            var preferredKey = preferredProvider.Value == MetadataProvider.TVDB ? "tvdb" : "tmdb";
            providers = providers.OrderByDescending(p => p.ProviderKey == preferredKey);
        }

        foreach (var provider in providers)
        {
            if (!provider.IsConfigured) continue;
            var results = await provider.SearchMovieAsync(query, year);
            if (results.Count > 0) return results;
        }

        if (!_registry.ActiveMovieProviders.Any(p => p.IsConfigured))
            _log("[MetadataService] No configured movie metadata providers are enabled.");

        // Falls back to plugins even when configured movie providers exist but returned no
        // results.
        return await SearchMovieViaPluginsAsync(query, year);
    }

    private async Task<List<MovieCandidate>> SearchMovieViaPluginsAsync(string query, int? year)
    {
        var plugins = _plugins?.GetPluginsOfType<Plugins.IMetadataProvider>()
                      ?? new List<Plugins.IMetadataProvider>();
        if (plugins.Count == 0) return new();

        foreach (var plugin in plugins)
        {
            List<Plugins.MovieSearchResult> results;
            try   { results = await plugin.SearchMovieAsync(query, year); }
            catch (Exception ex)
            {
                _log($"[MetadataService] Plugin '{plugin.PluginId}' SearchMovie threw: {ex.Message}");
                continue;
            }
            if (results.Count == 0) continue;

            _log($"[MetadataService] Plugin '{plugin.DisplayName}' returned {results.Count} movie result(s).");
            // The adapter records each result in the movie map and assigns it a synthetic ID from
            // the shared counter.
            return results.Select(r => AdaptPluginMovie(r, plugin)).ToList();
        }
        return new();
    }

    private MovieCandidate AdaptPluginMovie(Plugins.MovieSearchResult r, Plugins.IMetadataProvider plugin)
    {
        var syntheticId = _pluginIdCounter--;
        var key = "plugin:" + plugin.PluginId;
        _pluginMovieMap[(key, syntheticId)] = (plugin, r.ProviderId);
        return new MovieCandidate
        {
            ProviderKey = key,
            ProviderId  = syntheticId,
            Title       = r.Title,
            Year        = r.Year,
            Popularity  = r.Confidence.HasValue ? r.Confidence.Value * 100.0 : 0,
            Overview    = r.Description
        };
    }

    public async Task<MovieDetails?> GetMovieDetailsAsync(string providerKey, int movieId)
    {
        // Plugin movie keys return null here, whatever the ID.
        if (providerKey.StartsWith("plugin:", StringComparison.OrdinalIgnoreCase))
            return null;

        var provider = FindMovieProvider(providerKey);
        return provider is null ? null : await provider.GetMovieDetailsAsync(movieId);
    }

    /// <summary>
    /// No logging or exception handling: a throwing provider propagates, and an all-empty run
    /// returns an empty list.
    /// </summary>
    public async Task<List<MusicAlbumCandidate>> SearchAlbumAsync(string query, string? artist = null)
    {
        foreach (var provider in _registry.ActiveMusicProviders)
        {
            if (!provider.IsConfigured) continue;
            var results = await provider.SearchAlbumAsync(query, artist);
            if (results.Count > 0) return results;
        }
        return new();
    }

    public async Task<MusicAlbumDetails?> GetAlbumDetailsAsync(string providerKey, string albumId)
    {
        // Returns null when no active music provider matches the key case-insensitively.
        var provider = FindMusicProvider(providerKey);
        return provider is null ? null : await provider.GetAlbumDetailsAsync(albumId);
    }

    public async Task<List<BookCandidate>> SearchBookAsync(string query, string? author = null)
    {
        // Used only for the log line; an empty-string author still yields a " by \"\"" clause
        // because only null is excluded.
        var authorClause = author is not null ? $" by \"{author}\"" : "";
        _log($"[MetadataService] Book search: \"{query}\"{authorClause}");

        var providers = _registry.ActiveBookProviders;

        // Distinguishes "nothing enabled" from "enabled but unconfigured or empty", which falls
        // through to the exhausted log at the end.
        if (providers.Count == 0)
        {
            _log("[MetadataService] No book providers are enabled.");
            return new();
        }

        foreach (var provider in providers)
        {
            if (!provider.IsConfigured)
            {
                _log($"[MetadataService] Skipping {provider.DisplayName} — not configured");
                continue;
            }

            _log($"[MetadataService] Querying {provider.DisplayName}...");
            // Per-provider exceptions are caught, so unlike the TV and movie searches, a failing
            // book provider passes control to the next one.
            try
            {
                var results = await provider.SearchBookAsync(query, author);
                if (results.Count > 0)
                {
                    // The whole list is returned; the first entry only appears in the log, and
                    // choosing among candidates is left to the caller.
                    _log($"[MetadataService] {provider.DisplayName} returned {results.Count} candidate(s) — using first: \"{results[0].Title}\" by {results[0].Author ?? "unknown"}");
                    return results;
                }
                _log($"[MetadataService] {provider.DisplayName} returned 0 results — trying next provider");
            }
            catch (Exception ex)
            {
                _log($"[MetadataService] {provider.DisplayName} threw an error: {ex.Message} — trying next provider");
            }
        }

        _log($"[MetadataService] All book providers exhausted with no results for \"{query}\"");
        return new();
    }

    public async Task<BookDetails?> GetBookDetailsAsync(string providerKey, string bookId)
    {
        // Provider lookup, null result and exceptions all end in a logged null, so callers cannot
        // tell these cases apart by the return value.
        var provider = FindBookProvider(providerKey);
        if (provider is null)
        {
            _log($"[MetadataService] GetBookDetails: provider \"{providerKey}\" not found");
            return null;
        }

        _log($"[MetadataService] Fetching book details from {provider.DisplayName} (id={bookId})");
        try
        {
            var details = await provider.GetBookDetailsAsync(bookId);
            // Optional fields are logged with placeholders ("n/a", "none") so the line is written
            // even when they are null.
            if (details is not null)
                _log($"[MetadataService] Book details received: \"{details.Title}\" isbn={details.Isbn ?? "n/a"} series=\"{details.Series ?? "none"}\" coverUrl={(!string.IsNullOrEmpty(details.CoverUrl) ? "yes" : "none")}");
            else
                _log($"[MetadataService] {provider.DisplayName} returned null for book details (id={bookId})");
            return details;
        }
        catch (Exception ex)
        {
            _log($"[MetadataService] {provider.DisplayName} GetBookDetails error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Same flow as SearchBookAsync: log the query, stop if no providers are enabled, skip
    /// unconfigured ones, catch per-provider errors, and return the first non-empty list.
    /// </summary>
    public async Task<List<AudiobookCandidate>> SearchAudiobookAsync(string query, string? author = null)
    {
        var authorClause = author is not null ? $" by \"{author}\"" : "";
        _log($"[MetadataService] Audiobook search: \"{query}\"{authorClause}");

        var providers = _registry.ActiveAudiobookProviders;

        if (providers.Count == 0)
        {
            _log("[MetadataService] No audiobook providers are enabled.");
            return new();
        }

        foreach (var provider in providers)
        {
            if (!provider.IsConfigured)
            {
                _log($"[MetadataService] Skipping {provider.DisplayName} — not configured");
                continue;
            }

            _log($"[MetadataService] Querying {provider.DisplayName}...");
            try
            {
                var results = await provider.SearchAudiobookAsync(query, author);
                if (results.Count > 0)
                {
                    // The first candidate's ProviderId is logged under the label asin.
                    _log($"[MetadataService] {provider.DisplayName} returned {results.Count} candidate(s) — using first: \"{results[0].Title}\" by {results[0].Author ?? "unknown"} asin={results[0].ProviderId}");
                    return results;
                }
                _log($"[MetadataService] {provider.DisplayName} returned 0 results — trying next provider");
            }
            catch (Exception ex)
            {
                _log($"[MetadataService] {provider.DisplayName} threw an error: {ex.Message} — trying next provider");
            }
        }

        _log($"[MetadataService] All audiobook providers exhausted with no results for \"{query}\"");
        return new();
    }

    /// <summary>
    /// Like GetBookDetailsAsync, every failure path returns null after logging.
    /// </summary>
    public async Task<AudiobookDetails?> GetAudiobookDetailsAsync(string providerKey, string audiobookId)
    {
        var provider = FindAudiobookProvider(providerKey);
        if (provider is null)
        {
            _log($"[MetadataService] GetAudiobookDetails: provider \"{providerKey}\" not found");
            return null;
        }

        _log($"[MetadataService] Fetching audiobook details from {provider.DisplayName} (id={audiobookId})");
        try
        {
            var details = await provider.GetAudiobookDetailsAsync(audiobookId);
            // Genres are joined into the log line, so their list must be present for the success
            // branch to complete; otherwise the exception is caught below and null is returned.
            if (details is not null)
                _log($"[MetadataService] Audiobook details received: \"{details.Title}\" narrator={details.Narrator ?? "n/a"} series=\"{details.Series ?? "none"}\" genres=[{string.Join(", ", details.Genres)}] coverUrl={(!string.IsNullOrEmpty(details.CoverUrl) ? "yes" : "none")}");
            else
                _log($"[MetadataService] {provider.DisplayName} returned null for audiobook details (id={audiobookId})");
            return details;
        }
        catch (Exception ex)
        {
            _log($"[MetadataService] {provider.DisplayName} GetAudiobookDetails error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Unlike the other searches, this one concatenates results from every configured provider in
    /// order, so the returned list can mix candidates from several sources.
    /// </summary>
    public async Task<List<ComicCandidate>> SearchComicAsync(
        string query,
        string? preferredKey = null,
        CancellationToken ct = default,
        bool stopAfterPreferred = false)
    {
        _log($"[MetadataService] Comic search: \"{query}\"");

        var providers = _registry.ActiveComicProviders;

        if (providers.Count == 0)
        {
            _log("[MetadataService] No comic providers are enabled.");
            return new();
        }

        IEnumerable<IComicMetadataProvider> ordered = providers;
        if (!string.IsNullOrEmpty(preferredKey))
        {
            // The lookup only feeds the warning below; the reordering that follows runs either
            // way.
            var preferred = providers.FirstOrDefault(p =>
                p.ProviderKey.Equals(preferredKey, StringComparison.OrdinalIgnoreCase));
            if (preferred is null)
            {
                _log($"[MetadataService] Preferred comic provider '{preferredKey}' is not active — check credentials and enable it in Metadata Providers settings");
            }
            // Stable OrderBy moves the preferred provider to the front while the rest keep
            // registry order. For example, [comicvine, metron] with preferredKey "metron" becomes
            // [metron, comicvine].
            ordered = providers.OrderBy(p =>
                p.ProviderKey.Equals(preferredKey, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
        }

        // Collect results from ALL enabled providers
        var allResults = new List<ComicCandidate>();

        foreach (var provider in ordered)
        {
            if (!provider.IsConfigured)
            {
                _log($"[MetadataService] Skipping {provider.DisplayName} — not configured");
                continue;
            }

            _log($"[MetadataService] Querying {provider.DisplayName}...");
            try
            {
                var results = await provider.SearchComicAsync(query, ct);
                _log($"[MetadataService] {provider.DisplayName} returned {results.Count} candidate(s)");
                allResults.AddRange(results);

                // The loop stops early only when the preferred provider itself returned results;
                // because it was sorted first, the other providers are then never queried. If
                // preferredKey is null, Equals(null) is false, so the loop never breaks and every
                // provider is queried.
                if (stopAfterPreferred && results.Count > 0
                    && provider.ProviderKey.Equals(preferredKey, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException, so a cancellation raised by a
                // provider is logged like any error and the loop moves on to the next one.
                _log($"[MetadataService] {provider.DisplayName} threw an error: {ex.Message}");
            }
        }

        if (allResults.Count == 0)
            _log($"[MetadataService] All comic providers returned no results for \"{query}\"");

        return allResults;
    }

    /// <summary>
    /// Requires the active provider keyed "metron" to be a MetronMetadataProvider; otherwise the
    /// method logs and returns an empty list.
    /// </summary>
    public async Task<List<ComicCandidate>> SearchComicByCvIdAsync(int cvId, CancellationToken ct = default)
    {
        var metron = FindComicProvider("metron") as MetronMetadataProvider;
        if (metron is null)
        {
            _log("[MetadataService] SearchComicByCvId: Metron provider not active");
            return new();
        }
        return await metron.SearchByCvIdAsync(cvId, ct);
    }

    public async Task<ComicDetails?> GetComicDetailsAsync(
        string providerKey,
        string volumeId,
        string? issueNumber,
        CancellationToken ct = default)
    {
        // The key is matched case-insensitively among active comic providers only.
        var provider = FindComicProvider(providerKey);
        if (provider is null)
        {
            _log($"[MetadataService] GetComicDetails: provider \"{providerKey}\" not found");
            return null;
        }

        _log($"[MetadataService] GetComicDetailsAsync ENTER provider={provider.DisplayName} vol={volumeId} issue={issueNumber ?? "n/a"}");
        try
        {
            var details = await provider.GetComicDetailsAsync(volumeId, issueNumber, ct);
            if (details is not null)
                _log($"[MetadataService] Comic details: \"{details.SeriesName}\" #{details.IssueNumber ?? "?"} ({details.Publisher})");
            else
                _log($"[MetadataService] {provider.DisplayName} returned null for comic details");
            return details;
        }
        catch (OperationCanceledException)
        {
            _log($"[MetadataService] GetComicDetailsAsync CANCELLED (provider={provider.DisplayName})");
            throw;
        }
        catch (Exception ex)
        {
            _log($"[MetadataService] {provider.DisplayName} GetComicDetails ERROR: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Direct issue lookup by CV issue ID.
    /// Returns null if the ComicVine provider is not active.
    /// </summary>
    public async Task<ComicDetails?> GetComicVineIssueByIdAsync(
        int cvIssueId, string seriesName, string? publisher, CancellationToken ct = default)
    {
        // Selected by concrete type rather than by ProviderKey, taking the first active ComicVine
        // provider in registry order.
        var cv = _registry.ActiveComicProviders
            .OfType<ComicVineMetadataProvider>()
            .FirstOrDefault();

        if (cv is null)
        {
            _log("[MetadataService] GetComicVineIssueById: ComicVine provider not active");
            return null;
        }

        _log($"[MetadataService] ComicVine fast-path: issue id={cvIssueId} series=\"{seriesName}\"");
        return await cv.GetIssueByIdAsync(cvIssueId, seriesName, publisher, ct);
    }

    public async Task<int?> SyncComicVineVolumeAsync(
        int volumeId, string issueNumber, CancellationToken ct = default)
    {
        var cv = _registry.ActiveComicProviders
            .OfType<ComicVineMetadataProvider>()
            .FirstOrDefault();

        if (cv is null)
        {
            _log("[MetadataService] SyncComicVineVolume: ComicVine provider not active");
            return null;
        }

        _log($"[MetadataService] Syncing CV volume {volumeId} to resolve issue #{issueNumber}");

        // The whole volume is fetched, and the wanted issue is found locally in the result.
        var result = await cv.BulkFetchVolumeAsync(volumeId, ct);
        if (result is null) return null;

        // Both sides go through the same normalization, so an issue matches whenever its
        // normalized number equals the requested one. Issues with a null number are excluded
        // before normalizing.
        var norm = ParserUtilitiesComics.NormalizeIssueNumber(issueNumber);
        var match = result.Issues.FirstOrDefault(i =>
            i.IssueNumber is not null &&
            ParserUtilitiesComics.NormalizeIssueNumber(i.IssueNumber) == norm);

        if (match is not null)
            _log($"[MetadataService] SyncComicVineVolume: resolved #{issueNumber} → CV issue id={match.CvIssueId}");
        else
            _log($"[MetadataService] SyncComicVineVolume: issue #{issueNumber} not found in volume {volumeId}");

        // Null covers three cases: ComicVine inactive, a null fetch result, or no matching issue.
        return match?.CvIssueId;
    }

    /// <summary>
    /// Returns false only when ComicVine is inactive; true means ForceRefreshAsync completed.
    /// Exceptions from it propagate.
    /// </summary>
    public async Task<bool> RefreshComicVineVolumeAsync(int volumeId, CancellationToken ct = default)
    {
        var cv = _registry.ActiveComicProviders
            .OfType<ComicVineMetadataProvider>()
            .FirstOrDefault();

        if (cv is null)
        {
            _log("[MetadataService] RefreshComicVineVolume: ComicVine provider not active");
            return false;
        }

        await cv.ForceRefreshAsync(volumeId, ct);
        return true;
    }

    /// <summary>
    /// Same contract as RefreshComicVineVolumeAsync, but for the first active
    /// MetronMetadataProvider.
    /// </summary>
    public async Task<bool> RefreshMetronSeriesAsync(int metronSeriesId, CancellationToken ct = default)
    {
        var metron = _registry.ActiveComicProviders
            .OfType<MetronMetadataProvider>()
            .FirstOrDefault();

        if (metron is null)
        {
            _log("[MetadataService] RefreshMetronSeries: Metron provider not active");
            return false;
        }

        await metron.ForceRefreshAsync(metronSeriesId, ct);
        return true;
    }

    /// <summary>
    /// Returns null when Metron is inactive; otherwise it passes through whatever
    /// EnrichWithFullDetailsAsync returns.
    /// </summary>
    public async Task<ComicDetails?> EnrichMetronIssueAsync(int metronIssueId, CancellationToken ct = default)
    {
        var metron = _registry.ActiveComicProviders
            .OfType<MetronMetadataProvider>()
            .FirstOrDefault();

        if (metron is null)
        {
            _log("[MetadataService] EnrichMetronIssue: Metron provider not active");
            return null;
        }

        return await metron.EnrichWithFullDetailsAsync(metronIssueId, ct);
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private ITvMetadataProvider? FindTvProvider(string key)
        => _registry.ActiveTvProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));

    private IMovieMetadataProvider? FindMovieProvider(string key)
        => _registry.ActiveMovieProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));

    private IMusicMetadataProvider? FindMusicProvider(string key)
        => _registry.ActiveMusicProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));

    private IBookMetadataProvider? FindBookProvider(string key)
        => _registry.ActiveBookProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));

    private IAudiobookMetadataProvider? FindAudiobookProvider(string key)
        => _registry.ActiveAudiobookProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each Find helper returns the first active provider whose key matches case-insensitively, or
    /// null when none does; inactive providers are never found, even if registered.
    /// </summary>
    private IComicMetadataProvider? FindComicProvider(string key)
        => _registry.ActiveComicProviders.FirstOrDefault(p =>
               string.Equals(p.ProviderKey, key, StringComparison.OrdinalIgnoreCase));
}
