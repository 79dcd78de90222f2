/*
 * Holds MetadataTestBed, the fixture shared by both metadata test classes, and tests of the
 * provider registry, the want list and art gathering. The fixture starts the server and creates
 * the database in its own temp folder. It then sets every AppSettings property ending in BaseUrl
 * to a server route named after that property, so no provider needs its own setup. DisposeAsync
 * stops the server and removes the folder. Tests that change the shared settings, the registry
 * file or the database put them back before returning.
 */
using System.Reflection;
using System.Text.Json;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Providers;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.StandIn;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// What the metadata tests share: the stand-in server, a temporary app data folder and database, and
/// settings whose keys and base addresses point at the stand-ins.
/// </summary>
public sealed class MetadataTestBed : IAsyncLifetime
{
    /// <summary>
    /// null! is used because xUnit calls InitializeAsync before any test reads these. Before that,
    /// they are null.
    /// </summary>
    public StandInServer Server { get; private set; } = null!;
    public string Dir { get; } = Directory.CreateTempSubdirectory("cylavan-meta-").FullName;
    public MediaDbContextFactory Db { get; private set; } = null!;
    public AppSettings Settings { get; private set; } = null!;
    public List<string> Log { get; } = [];

    public async Task InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        Db = new MediaDbContextFactory(Path.Combine(Dir, "media.db"));
        using (var db = Db.Create()) db.Database.EnsureCreated();
        Settings = new AppSettings
        {
            TmdbApiKey = "tmdb-test-key", TvdbApiKey = "tvdb-test-key", FanartTvApiKey = "fanart-test-key",
            ComicVineApiKey = "cv-test-key", MetronUsername = "metron-user", MetronPassword = "metron-pass",
        };
        // For example, TmdbBaseUrl loses its "BaseUrl" suffix and is lowercased, giving the route
        // "tmdb".
        foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.Name.EndsWith("BaseUrl")))
            p.SetValue(Settings, Server.Url(p.Name[..^"BaseUrl".Length].ToLowerInvariant()));
    }

    /// <summary>
    /// The lock keeps concurrent provider calls from corrupting the shared list.
    /// </summary>
    public void Logger(string line) { lock (Log) Log.Add(line); }

    /// <summary>Every built-in provider, as MainWindow hands them to the registry.</summary>
    public List<IMetadataProvider> Providers() =>
    [
        new TmdbClient(Settings, Logger), new TvdbClient(Settings, Logger), new DeezerClient(Settings, Logger),
        new OpenLibraryClient(Logger, Settings), new AudiobookMetadataProvider(Settings, Logger),
        new IndiciaMetadataProvider(new IndiciaClient(Settings, Logger), Logger),
        new ComicVineMetadataProvider(Settings, Db, Logger),
        new MetronMetadataProvider(new MetronClient(Settings, Logger), Db, Logger),
    ];

    /// <summary>The registry's settings file; its path is fixed when the registry type is first used.</summary>
    public static string ProvidersFile =>
        (string)typeof(MetadataProviderRegistry).GetField("ProvidersPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        // The server is stopped and the pools cleared before the delete, so no open database file
        // blocks it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// The provider registry's file handling, the want list, and art candidates gathered from several
/// sources. Tests that set the static AppSettings.AppDataFolder share the "AppData" collection.
/// </summary>
[Collection("AppData")]
public class MetadataTests : IClassFixture<MetadataTestBed>
{
    private readonly MetadataTestBed _bed;

    public MetadataTests(MetadataTestBed bed)
    {
        _bed = bed;
        AppSettings.AppDataFolder = bed.Dir;
    }

    [Fact]
    public void Registry_uses_defaults_then_the_file_migrated_merged_and_in_order()
    {
        // The directory is created first because File.Delete throws when the file's folder is
        // missing.
        var file = MetadataTestBed.ProvidersFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.Delete(file);
        // These settings carry only the TMDB base URL, so TVDB has no key.
        var unkeyed = new AppSettings { TmdbBaseUrl = _bed.Settings.TmdbBaseUrl };
        var registry = new MetadataProviderRegistry(
            [new TmdbClient(unkeyed, _bed.Logger), new TvdbClient(unkeyed, _bed.Logger), new DeezerClient(unkeyed, _bed.Logger)], _bed.Logger);

        // No file: the defaults, where TVDB is off and has no key.
        Assert.Equal(["tmdb"], registry.ActiveTvProviders.Select(p => p.ProviderKey));
        // Using the defaults does not write a file.
        Assert.False(File.Exists(file));

        // The file uses the key audible and leaves out metron. After the reload, the saved file
        // has audiobook instead of audible and includes metron: old keys are migrated and missing
        // providers merged in. Order 3 for TVDB puts it before TMDB at 7.
        File.WriteAllText(file, """
            {"Providers":[
              {"Key":"audible","DisplayName":"Audible","Enabled":true,"Order":1},
              {"Key":"tmdb","DisplayName":"TMDB","Enabled":true,"Order":7},
              {"Key":"tvdb","DisplayName":"TheTVDB","Enabled":true,"Order":3},
              {"Key":"deezer","DisplayName":"Deezer","Enabled":false,"Order":4}]}
            """);
        // Reload reads the file and writes the merged result back, which the deserialisation below
        // reads.
        registry.Reload();

        // Order decides; a disabled entry still loads when its provider is configured (Deezer needs no key).
        Assert.Equal(["tvdb", "tmdb"], registry.ActiveTvProviders.Select(p => p.ProviderKey));
        Assert.Equal(["deezer"], registry.ActiveMusicProviders.Select(p => p.ProviderKey));
        var saved = JsonSerializer.Deserialize<MetadataProvidersFile>(File.ReadAllText(file))!.Providers.Select(p => p.Key).ToList();
        Assert.DoesNotContain("audible", saved);
        Assert.DoesNotContain("audnexus", saved);
        Assert.Contains("audiobook", saved);
        Assert.Contains("metron", saved);
        // No key appears twice after migration and merging.
        Assert.Equal(saved.Count, saved.Distinct().Count());
        File.Delete(file);
    }

    [Fact]
    public void Want_list_refuses_duplicates_clears_acquired_and_survives_a_restart()
    {
        var wants = new WantListService(_bed.Db, _bed.Logger);
        var movie = new WantListItem { Title = "The Matrix", MediaType = "Movie", TmdbId = 603, ReleaseYear = 1999 };

        Assert.True(wants.TryAddItem(movie));
        // This is refused by TmdbId alone, although its title differs.
        Assert.False(wants.TryAddItem(new WantListItem { Title = "Matrix", MediaType = "Movie", TmdbId = 603 }));
        Assert.True(wants.AddMissingBook("Dune", "Frank Herbert", "9780441013593", null, null, 1965, null));
        // Book titles match without regard to case. This entry is refused even with no author
        // given.
        Assert.False(wants.AddMissingBook("dune", null, null, null, null, null, null));
        Assert.True(wants.AddMissingComicIssue("The Sandman", "4"));
        // Adding one issue does not put the whole series on the list.
        Assert.False(wants.IsComicSeriesInList("The Sandman"));
        // The issue's search query is the series name, a space, "#" and the issue number.
        Assert.Equal("The Sandman #4", wants.Items.Last().SearchQuery);

        // The acquired movie is removed by ClearCompleted, and a new service reading the same
        // database confirms it.
        wants.MarkAcquired(movie, true);
        wants.ClearCompleted();

        var reloaded = new WantListService(_bed.Db, _bed.Logger);
        Assert.False(reloaded.IsInList(603));
        Assert.True(reloaded.IsBookInList("Dune", "Frank Herbert"));
        Assert.Equal("9780441013593", reloaded.Items.Single(i => i.MediaType == "Book").Isbn);
        // ToList copies Items first, because Remove changes the collection that would otherwise be
        // enumerated.
        foreach (var i in reloaded.Items.ToList()) reloaded.Remove(i);
        // The list is emptied so the shared database holds no want items for later tests.
        Assert.Empty(new WantListService(_bed.Db, _bed.Logger).Items);
    }

    [Fact]
    public async Task Art_candidates_come_from_every_source_in_order_and_a_failing_one_adds_nothing()
    {
        var s = _bed.Settings;
        // The wrong-key client sits between the working ones, so its failure must add nothing
        // without stopping the sources after it.
        var noKeyFanart = new FanartTvClient("wrong-key", s, _bed.Logger);
        // The sources are listed in the order their candidates are expected: TMDB, the failing
        // fanart client, then the keyed one.
        var art = new ArtAggregatorService([], [], [new TmdbClient(s, _bed.Logger), noKeyFanart, new FanartTvClient(s.FanartTvApiKey, s, _bed.Logger)],
                                           [], [], [], [], _bed.Logger);

        var posters = await art.GetMoviePosterCandidatesAsync(603, "fr");

        // TMDB's first (English before German, as it has no French), then fanart.tv's French before its English.
        Assert.Equal(["TMDB", "TMDB", "Fanart.tv", "Fanart.tv"], posters.Select(p => p.Source));
        // TMDB has no French poster, so its English one comes first.
        Assert.EndsWith("/matrix-en.jpg", posters[0].Url);
        Assert.EndsWith("matrix-poster-fr.jpg", posters[2].Url);
        // An id the server does not know gives an empty list rather than an exception.
        Assert.Empty(await art.GetMoviePosterCandidatesAsync(999, "en"));
    }
}
