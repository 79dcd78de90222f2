/*
 * Builds per-media-type lists of active metadata providers from a JSON settings file in the app
 * data folder, or from a built-in default list. The constructor snapshots the injected providers
 * and calls Reload. Reload calls LoadFile, which reads the file, migrates old keys, merges in
 * missing default entries and may rewrite the file. Reload then matches each entry to a provider
 * by key in ascending Order and adds it to every category list whose interface it implements. Each
 * Reload replaces the six Active lists with new ones, so a caller holding an earlier list keeps
 * its old snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CylaVan.Interfaces;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Decides which metadata providers are active and in what order — based on
/// data/metadata-providers.json. Anything on that list that is Enabled or
/// reports itself Configured gets loaded; anything else is skipped silently.
///
/// To change a provider's priority or enable it, edit that file and call
/// Reload — no code changes required.
/// </summary>
public sealed class MetadataProviderRegistry
{
    /// <summary>
    /// Computed once when the type is first used, so a later change to the app data folder is not
    /// picked up.
    /// </summary>
    private static readonly string ProvidersPath = Path.Combine(AppSettings.AppDataFolder, "metadata-providers.json");
    /// <summary>
    /// Shared for reading and writing; WriteIndented only affects the saved file, and property-name
    /// matching on read stays case-sensitive by default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Used when the file is missing, empty or unreadable, and as the source of entries merged into
    /// an older file. Order values are not unique (two entries use 8 and two use 9), so ties fall
    /// back to list position.
    /// </summary>
    private static readonly MetadataProvidersFile DefaultFile = new()
    {
        Providers = new()
        {
            new MetadataProviderEntry { Key = "tmdb", DisplayName = "The Movie Database (TMDB)", Enabled = true, Order = 1, Notes = "Free API key required. Best coverage for movies and TV." },
            new MetadataProviderEntry { Key = "tvdb", DisplayName = "TheTVDB", Enabled = false, Order = 2, Notes = "API key required. TV specialist — useful for older series." },
            new MetadataProviderEntry { Key = "omdb", DisplayName = "IMDb (via OMDb)", Enabled = false, Order = 3, Notes = "Free API key from omdbapi.com. Supplements TMDB with IMDb data." },
            new MetadataProviderEntry { Key = "kindle", DisplayName = "Kindle (Amazon)", Enabled = true, Order = 4, Notes = "No API key required. Scrapes Amazon Kindle store for ebooks." },
            new MetadataProviderEntry { Key = "audiobook", DisplayName = "Audiobooks", Enabled = true, Order = 5, Notes = "No API key required. Searches Audible for ASINs, then Audnexus for full metadata." },
            new MetadataProviderEntry { Key = "goodreads", DisplayName = "GoodReads", Enabled = true, Order = 6, Notes = "Uses a shared read-only key embedded in GoodReadsClient." },
            new MetadataProviderEntry { Key = "googlebooks", DisplayName = "Google Books", Enabled = true, Order = 7, Notes = "Free API. Optional API key for higher rate limits." },
            new MetadataProviderEntry { Key = "openlibrary", DisplayName = "Open Library", Enabled = true, Order = 8, Notes = "Free and open. Fallback book provider from the Internet Archive." },
            new MetadataProviderEntry { Key = "deezer", DisplayName = "Deezer", Enabled = true, Order = 8, Notes = "No API key required. One clean result per release — preferred over Discogs, which lists every regional/reissue pressing separately." },
            new MetadataProviderEntry { Key = "discogs", DisplayName = "Discogs", Enabled = false, Order = 9, Notes = "Free personal access token from discogs.com. Deeper genre/style tagging; used as a fallback after Deezer." },
            new MetadataProviderEntry { Key = "indicia", DisplayName = "Indicia", Enabled = true, Order = 9, Notes = "No account needed. Alvelin's own comic database (Grand Comics Database data, English-language series). Asked first; ComicVine and Metron stay as fallbacks." },
            new MetadataProviderEntry { Key = "comicvine", DisplayName = "ComicVine", Enabled = false, Order = 10, Notes = "Free API key from comicvine.gamespot.com. Best-in-class comic metadata." },
            new MetadataProviderEntry { Key = "metron", DisplayName = "Metron", Enabled = false, Order = 11, Notes = "Free account from metron.cloud. Open-source comic database, good fallback." },
        }
    };

    private readonly Action<string> _log;
    /// <summary>
    /// Copied once so every Reload matches against the same set, without enumerating the injected
    /// sequence again.
    /// </summary>
    private readonly List<IMetadataProvider> _allProviders;

    /// <summary>
    /// Each list is in ascending entry Order and is filled during construction, because the
    /// constructor calls Reload.
    /// </summary>
    public IReadOnlyList<ITvMetadataProvider> ActiveTvProviders { get; private set; } = [];
    public IReadOnlyList<IMovieMetadataProvider> ActiveMovieProviders { get; private set; } = [];
    public IReadOnlyList<IMusicMetadataProvider> ActiveMusicProviders { get; private set; } = [];
    public IReadOnlyList<IBookMetadataProvider> ActiveBookProviders { get; private set; } = [];
    public IReadOnlyList<IAudiobookMetadataProvider> ActiveAudiobookProviders { get; private set; } = [];
    public IReadOnlyList<IComicMetadataProvider> ActiveComicProviders { get; private set; } = [];

    public MetadataProviderRegistry(IEnumerable<IMetadataProvider> allProviders, Action<string> log)
    {
        _log = log;
        _allProviders = allProviders.ToList();
        Reload();
    }

    /// <summary>
    /// Public so the lists can be rebuilt after the JSON file is edited; each call re-reads the
    /// file and may rewrite it.
    /// </summary>
    public void Reload()
    {
        var file = LoadFile();

        var tv = new List<ITvMetadataProvider>();
        var movie = new List<IMovieMetadataProvider>();
        var music = new List<IMusicMetadataProvider>();
        var books = new List<IBookMetadataProvider>();
        var audiobooks = new List<IAudiobookMetadataProvider>();
        var comics = new List<IComicMetadataProvider>();

        // OrderBy is stable, so entries with equal Order keep their position in the file.
        foreach (var entry in file.Providers.OrderBy(e => e.Order))
        {
            // The key match ignores case; an entry with no matching provider is dropped, and if
            // two providers share a key the first injected one wins.
            var provider = _allProviders.FirstOrDefault(p => string.Equals(p.ProviderKey, entry.Key, StringComparison.OrdinalIgnoreCase));
            if (provider is null) continue;
            // An entry is skipped only when it is disabled and its provider is also unconfigured.
            // For example, Enabled=false with IsConfigured=true is kept, and Enabled=true with
            // IsConfigured=false is also kept.
            if (!entry.Enabled && !provider.IsConfigured) continue;

            // These are independent checks rather than else-if, so a provider implementing several
            // interfaces appears in each matching list.
            if (provider is ITvMetadataProvider tvp) tv.Add(tvp);
            if (provider is IMovieMetadataProvider mp) movie.Add(mp);
            if (provider is IMusicMetadataProvider music2) music.Add(music2);
            if (provider is IBookMetadataProvider bp) books.Add(bp);
            if (provider is IAudiobookMetadataProvider abp) audiobooks.Add(abp);
            if (provider is IComicMetadataProvider comic) comics.Add(comic);
        }

        // The lists are assigned only after they are fully built, so a reader never sees a
        // partially filled list.
        ActiveTvProviders = tv;
        ActiveMovieProviders = movie;
        ActiveMusicProviders = music;
        ActiveBookProviders = books;
        ActiveAudiobookProviders = audiobooks;
        ActiveComicProviders = comics;

        // Logs the provider's own DisplayName, not the name in the file entry.
        _log($"[MetadataRegistry] TV: [{string.Join(", ", tv.Select(p => p.DisplayName))}]");
        _log($"[MetadataRegistry] Movie: [{string.Join(", ", movie.Select(p => p.DisplayName))}]");
        _log($"[MetadataRegistry] Music: [{string.Join(", ", music.Select(p => p.DisplayName))}]");
        _log($"[MetadataRegistry] Books: [{string.Join(", ", books.Select(p => p.DisplayName))}]");
        _log($"[MetadataRegistry] Audiobooks: [{string.Join(", ", audiobooks.Select(p => p.DisplayName))}]");
        _log($"[MetadataRegistry] Comics: [{string.Join(", ", comics.Select(p => p.DisplayName))}]");
    }

    /// <summary>
    /// Returns the defaults for a missing, empty or unparseable file; otherwise it returns the
    /// migrated on-disk list.
    /// </summary>
    private MetadataProvidersFile LoadFile()
    {
        // A missing file is not created here; the defaults are only used in memory.
        if (!File.Exists(ProvidersPath))
            return DefaultFile;

        try
        {
            var json = File.ReadAllText(ProvidersPath);
            var loaded = JsonSerializer.Deserialize<MetadataProvidersFile>(json, JsonOpts);
            // A JSON null or a missing or empty Providers list falls back to the defaults and
            // leaves the file untouched.
            if (loaded?.Providers is null or { Count: 0 })
                return DefaultFile;

            // Backwards-compat migrations
            bool needsSave = false;

            // Rename "audible" → "audnexus" if present
            foreach (var entry in loaded.Providers)
            {
                // This match is case-sensitive, unlike the removal below. Because removal follows,
                // a file holding one 'audible' entry ends up with neither key.
                if (entry.Key == "audible")
                {
                    entry.Key = "audnexus";
                    entry.DisplayName = "Audnexus";
                    needsSave = true;
                    _log("[MetadataRegistry] Updated legacy provider key 'audible' → 'audnexus'");
                }
            }

            // Remove legacy "audnexus" entry (now part of "audiobook")
            var audnexusEntry = loaded.Providers.FirstOrDefault(p => string.Equals(p.Key, "audnexus", StringComparison.OrdinalIgnoreCase));
            if (audnexusEntry is not null)
            {
                // Only the first match is removed; the 'audiobook' entry is supplied by the
                // default merge below if it is absent.
                loaded.Providers.Remove(audnexusEntry);
                needsSave = true;
                _log("[MetadataRegistry] Removed legacy 'audnexus' provider entry (now part of 'audiobook')");
            }

            // Forward-compat: merge in any provider from the built-in defaults that's
            // missing from the on-disk file, so services added in a newer release
            // (e.g. Audiobooks) show up without a manual edit to the user's JSON file.
            var keysOnDisk = new HashSet<string>(loaded.Providers.Select(p => p.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var def in DefaultFile.Providers)
            {
                if (keysOnDisk.Contains(def.Key)) continue;
                // Appended at the end, but Reload sorts by Order, so a merged entry still takes
                // its place by priority.
                loaded.Providers.Add(def);
                keysOnDisk.Add(def.Key);
                needsSave = true;
                _log($"[MetadataRegistry] Added missing provider '{def.Key}' from defaults (enabled={def.Enabled})");
            }

            if (needsSave)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ProvidersPath)!);
                    // Only Providers is written into a new wrapper object.
                    AtomicFile.WriteAllText(ProvidersPath, JsonSerializer.Serialize(new MetadataProvidersFile { Providers = loaded.Providers }, JsonOpts));
                }
                catch { }
            }

            return loaded;
        }
        catch (Exception ex)
        {
            // Any read or parse error falls back to the defaults and leaves the broken file in
            // place without overwriting it.
            _log($"[MetadataRegistry] Error reading metadata-providers.json: {ex.Message}");
            return DefaultFile;
        }
    }
}
