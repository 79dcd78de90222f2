/*
 * Tests the TV library operations against a local HTTP server that serves the TMDB and TVDB
 * endpoints and the image host. The server is started once per class through an async class
 * fixture and is shared by every test. Each test points the static app data folder at its own temp
 * folder and initializes the app, then builds settings whose API base URLs lead to that server.
 * Helpers write placeholder video files under a TV library folder and seed show and episode rows
 * directly through App.DbFactory. Each test then drives TvLibraryOperations and checks the
 * resulting rows and files.
 */
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.StandIn;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>The stand-in server the TV tests share.</summary>
public sealed class TvStandIn : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the fixture is handed to any test, so
    /// the null-forgiving start value is never read.
    /// </summary>
    public StandInServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await StandInServer.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>
/// The TV library's jobs through TvLibraryOperations: identify and store a series, fill missing
/// episode details, reorganize to the naming template, export NFO files, the missing-episodes scan
/// with exclusions, and deleting a season. Each test has its own app data folder, database and TV
/// library folder; TMDB and TVDB are the stand-ins.
/// </summary>
[Collection("AppData")]
public class TvTests : IClassFixture<TvStandIn>, IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-tv-").FullName;
    private readonly string _library;
    private readonly AppSettings _settings;
    private readonly List<string> _log = [];
    private readonly StandInServer _server;

    public TvTests(TvStandIn standIn)
    {
        _server = standIn.Server;
        // Set first so that App.Initialize works against this test's folder.
        AppSettings.AppDataFolder = _dir;
        App.Initialize();
        _library = Directory.CreateDirectory(Path.Combine(_dir, "TV")).FullName;
        _settings = new AppSettings
        {
            TmdbApiKey = "tmdb-test-key", TvdbApiKey = "tvdb-test-key", EnableFileLogging = false,
            TmdbBaseUrl = standIn.Server.Url("tmdb"), TvdbBaseUrl = standIn.Server.Url("tvdb"),
        };
        _settings.Libraries.Add(new LibrarySetting { Name = "TV", Path = _library, Type = "TV" });
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Only IOException is swallowed, so a file that is still locked does not fail the test at
        // cleanup.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private void Log(string line) { lock (_log) _log.Add(line); }

    private TvLibraryOperations NewOps()
    {
        // No content-type parsers are passed, and the art cache is null, so these operations never
        // download images.
        var parser = new MediaParser(_settings, [], Log);
        var naming = new NamingConventionService(_settings, Log);
        return new TvLibraryOperations(_settings, new TmdbClient(_settings, Log), new TvdbClient(_settings, Log), parser,
            artCache: null, naming, new PathBuilderService(_settings, parser, new DirectoryCacheService(), naming, Log), Log);
    }

    private string MakeFile(params string[] parts)
    {
        // The spread puts the library folder in front of the given parts; the file holds a short
        // text, so only its path matters.
        var path = Path.Combine([_library, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "video");
        return path;
    }

    /// <summary>Breaking Bad (TMDB 1396) stored with the given episode rows, as the renamer or an earlier identify leaves it.</summary>
    private static DbTvShow StoreShow(string folder, params DbTvEpisode[] episodes)
    {
        using var db = App.DbFactory.Create();
        var show = new DbTvShow
        {
            Title = "Breaking Bad", TmdbId = 1396, FolderPath = folder, FirstAirDate = "2008-01-20",
            Description = "Stored.", Status = "Ended", Genre = "Drama", NumberOfSeasons = 1,
        };
        foreach (var e in episodes) show.Episodes.Add(e);
        db.TvShows.Add(show);
        db.SaveChanges();
        return show;
    }

    private static List<DbTvShow> ShowsWithEpisodes()
    {
        using var db = App.DbFactory.Create();
        // Episodes are loaded with Include because the missing-episodes scanner and the checks
        // read them off each show.
        return db.TvShows.Include(s => s.Episodes).ToList();
    }

    [Fact]
    public async Task Download_Art_saves_the_series_poster_from_the_TMDB_image_server_in_the_series_folder()
    {
        var folder = Path.Combine(_library, "Breaking Bad (2008)");
        MakeFile("Breaking Bad (2008)", "Season 01", "Breaking.Bad.S01E01.mkv");
        StoreShow(folder);
        // The image base URL is set before the clients and operations are built from these
        // settings.
        _settings.TmdbImageBaseUrl = _server.Url("images") + "/tmdb";
        var parser = new MediaParser(_settings, [], Log);
        var naming = new NamingConventionService(_settings, Log);
        var tmdb = new TmdbClient(_settings, Log);
        var ops = new TvLibraryOperations(_settings, tmdb, new TvdbClient(_settings, Log), parser,
            new ArtCacheService(tmdb, _settings, Log), naming, new PathBuilderService(_settings, parser, new DirectoryCacheService(), naming, Log), Log);

        // The single loaded series is passed to DownloadPosterAsync, which returns the path it
        // wrote.
        var poster = await ops.DownloadPosterAsync(Assert.Single(await ops.LoadSeriesAsync()));

        Assert.Equal(ArtFileNames.VideoPosterPath(folder), poster);
        Assert.True(ImageResizeHelper.IsValidImage(File.ReadAllBytes(poster!)));
        // The server recorded a request for a w780-sized poster under the tmdb image path.
        Assert.Contains("tmdb/w780/bb-en.jpg", _server.State.Recorded("images"));
    }

    [Fact]
    public async Task Identify_stores_the_series_with_its_seasons_episodes_files_and_cast()
    {
        var pilot = MakeFile("Breaking Bad (2008)", "Season 01", "Breaking.Bad.S01E01.720p.mkv");
        var ops = NewOps();
        var entry = Assert.Single(await ops.LoadSeriesAsync());
        // A folder with no database row loads as an unidentified entry.
        Assert.False(entry.IsIdentified);

        var done = await ops.IdentifyWithPromptAsync([entry], new Progress<string>(Log), null, CancellationToken.None);

        Assert.Equal(1, done);
        Assert.Equal((1396, "Breaking Bad", 2008, "Ended"), (entry.TmdbId, entry.Title, entry.Year, entry.Status));
        using var db = App.DbFactory.Create();
        var show = db.TvShows.Include(s => s.Episodes).Include(s => s.Cast).Single();
        // The TVDB id is stored as well as the TMDB id.
        Assert.Equal(81189, show.TvdbId);
        // Both episodes are stored though only the first has a file, and that file is linked to
        // episode 1.
        Assert.Equal(["Pilot", "Cat's in the Bag..."], show.Episodes.OrderBy(e => e.Episode).Select(e => e.Title));
        Assert.Equal(pilot, show.Episodes.Single(e => e.Episode == 1).FilePath);
        Assert.Equal("Bryan Cranston", Assert.Single(show.Cast).Name);
        Assert.Equal("Season 1", db.TvSeasons.Single(s => s.ShowId == show.Id).Name);
        var season = Assert.Single(ops.GetSeasons(entry));
        // The season lists two episodes, of which one has a file.
        Assert.Equal((2, 1), (season.EpisodeCount, season.OwnedCount));
    }

    [Fact]
    public async Task Fill_details_fills_missing_episode_overviews_and_air_dates()
    {
        // Two directory levels up from the file, past the season folder, is the series folder the
        // show is stored with.
        var folder = Path.GetDirectoryName(Path.GetDirectoryName(MakeFile("Breaking Bad (2008)", "Season 01", "Breaking Bad - S01E01.mkv")))!;
        StoreShow(folder, new DbTvEpisode { Season = 1, Episode = 1, Title = "Pilot" },
                          new DbTvEpisode { Season = 1, Episode = 2, Title = "Cat's in the Bag...", Description = "Kept." });

        await NewOps().RescanEpisodesAsync(new Progress<string>(Log), CancellationToken.None);

        var eps = ShowsWithEpisodes().Single().Episodes.OrderBy(e => e.Episode).ToList();
        Assert.Equal(("Walter gets a diagnosis.", "2008-01-20"), (eps[0].Description, eps[0].AirDate));
        // A stored overview is not replaced; only what was missing is filled.
        Assert.Equal(("Kept.", "2008-01-27"), (eps[1].Description, eps[1].AirDate));
        // The rescan also links the file on disk to episode 1.
        Assert.EndsWith("Breaking Bad - S01E01.mkv", eps[0].FilePath);
    }

    [Fact]
    public async Task Editing_saves_a_fetched_episode_and_a_new_match_in_the_full_editor_drops_the_old_episodes()
    {
        var file = MakeFile("Breaking Bad (2008)", "Season 01", "Breaking.Bad.S01E01.mkv");
        StoreShow(Path.GetDirectoryName(Path.GetDirectoryName(file))!, new DbTvEpisode { Season = 1, Episode = 1, Title = "Episode 1" });
        var ops = NewOps();
        var entry = Assert.Single(await ops.LoadSeriesAsync());

        // Auto fetch: the provider's episode details are saved on the row.
        var proposal = (await ops.GetEpisodeProposalAsync(entry, 1, 1))!;
        // The fetched proposal is saved onto the stored row by its database id, replacing its
        // "Episode 1" title.
        await ops.SaveEpisodeAsync(Assert.Single(ops.GetEpisodes(entry, 1)).DbId, proposal.Title, proposal.AirDate, proposal.Overview, proposal.Rating);
        var row = Assert.Single(ops.GetEpisodes(entry, 1));
        // The file path is kept on the row after the edit.
        Assert.Equal(("Pilot", "Walter gets a diagnosis.", 8.3, file), (row.Title, row.Overview, row.Rating, row.FilePath));

        // The full editor matched the folder to another series: the old match's episodes go.
        await ops.ApplySeriesFieldsAsync(entry, [("TmdbId", "999"), ("Title", "Other")]);
        using var db = App.DbFactory.Create();
        // Every stored episode row was removed with the old match.
        Assert.Empty(db.TvEpisodes.ToList());
        // The show now carries the new TMDB id, and the entry's overview is cleared along with the
        // old match.
        Assert.Equal((999, "Other", null), (db.TvShows.Single().TmdbId, entry.Title, entry.Overview));
    }

    [Fact]
    public void Reorganize_previews_then_moves_the_episode_and_its_subtitle_to_the_template()
    {
        var file = MakeFile("Breaking Bad (2008)", "Breaking.Bad.S01E01.720p.mkv");
        MakeFile("Breaking Bad (2008)", "Breaking.Bad.S01E01.720p.en.srt");
        var folder = Path.GetDirectoryName(file)!;
        StoreShow(folder, new DbTvEpisode { Season = 1, Episode = 1, Title = "Pilot", FilePath = file });
        var ops = NewOps();
        // .Result blocks because this test is synchronous.
        var entry = Assert.Single(ops.LoadSeriesAsync().Result);

        var move = Assert.Single(ops.PreviewReorganize(entry));
        // The template puts the episode in a "Season 01" folder named by episode code and title.
        var target = Path.Combine(folder, "Season 01", "S01E01 - Pilot.mkv");
        Assert.Equal((file, target), (move.OriginalPath, move.NewPath));
        Assert.True(File.Exists(file));

        Assert.True(ops.ReorganizeEntry(entry));
        Assert.True(File.Exists(target));
        // The subtitle moves with its video and keeps its language suffix after the new base name.
        Assert.True(File.Exists(Path.Combine(folder, "Season 01", "S01E01 - Pilot.en.srt")));
        Assert.False(File.Exists(file));
        // The episode row now points at the new path.
        Assert.Equal(target, ShowsWithEpisodes().Single().Episodes.Single().FilePath);
        // A second preview is empty because the file already sits where the template puts it.
        Assert.Empty(ops.PreviewReorganize(entry));
    }

    [Fact]
    public async Task Export_nfo_writes_the_series_season_and_episode_files()
    {
        var file = MakeFile("Breaking Bad (2008)", "Season 01", "S01E01 - Pilot.mkv");
        var folder = Path.GetDirectoryName(Path.GetDirectoryName(file))!;
        var show = StoreShow(folder, new DbTvEpisode { Season = 1, Episode = 1, Title = "Pilot", FilePath = file });
        using (var db = App.DbFactory.Create())
        {
            // StoreShow adds no season rows, so one is added here for the season file to be
            // written from.
            db.TvSeasons.Add(new DbTvSeason { ShowId = show.Id, SeasonNumber = 1, Name = "Season 1" });
            db.SaveChanges();
        }
        var ops = NewOps();
        var entry = Assert.Single(await ops.LoadSeriesAsync());

        // Three files are written: one for the series, one for the season and one for the episode.
        Assert.Equal(3, await ops.WriteNfoFilesAsync(entry, null));

        Assert.Contains("<title>Breaking Bad</title>", File.ReadAllText(Path.Combine(folder, "tvshow.nfo")));
        Assert.Contains("<seasonnumber>1</seasonnumber>", File.ReadAllText(Path.Combine(folder, "Season 01", "season.nfo")));
        // The episode NFO takes the video's base name.
        Assert.Contains("<title>Pilot</title>", File.ReadAllText(Path.Combine(folder, "Season 01", "S01E01 - Pilot.nfo")));
    }

    [Fact]
    public async Task Missing_episodes_scan_finds_the_gap_of_a_newly_identified_series_and_skips_it_once_excluded()
    {
        var file = MakeFile("Breaking Bad (2008)", "Season 01", "Breaking.Bad.S01E01.mkv");
        // A full scan stores the identified show without episodes; it then gets the provider's list.
        var show = StoreShow(Path.GetDirectoryName(Path.GetDirectoryName(file))!);
        // Fetches the provider's episode list for the stored show; the call is expected to return
        // 1.
        Assert.Equal(1, await TvLibraryOperations.AddEpisodeListAsync(_settings, new TmdbClient(_settings, Log), null, show.Id, CancellationToken.None));

        // Only the second episode is reported missing.
        var missing = Assert.Single(await new MissingEpisodesScanner().ScanAsync(ShowsWithEpisodes()));
        Assert.Equal(("Breaking Bad", "S01E02"), (missing.SeriesTitle, missing.Code));

        // The exclusion is keyed by series title, season and episode; once it is set, the scan
        // reports nothing.
        await TvLibraryOperations.SetEpisodeExclusionAsync(null, "Breaking Bad", 1, 2, true);
        Assert.Empty(await new MissingEpisodesScanner().ScanAsync(ShowsWithEpisodes()));
    }

    [Fact]
    public async Task Deleting_a_season_removes_its_episode_and_season_rows_only()
    {
        var file = MakeFile("Breaking Bad (2008)", "Season 01", "Breaking.Bad.S01E01.mkv");
        var folder = Path.GetDirectoryName(Path.GetDirectoryName(file))!;
        var show = StoreShow(folder, new DbTvEpisode { Season = 1, Episode = 1, Title = "Pilot" },
                                     new DbTvEpisode { Season = 2, Episode = 1, Title = "Seven Thirty-Seven" });
        using (var db = App.DbFactory.Create())
        {
            // Each of the two seasons gets a season row, alongside one episode row per season.
            db.TvSeasons.AddRange(new DbTvSeason { ShowId = show.Id, SeasonNumber = 1 }, new DbTvSeason { ShowId = show.Id, SeasonNumber = 2 });
            db.SaveChanges();
        }
        var ops = NewOps();

        // Removing season 1 deletes only its rows.
        await ops.RemoveSeasonAsync(Assert.Single(await ops.LoadSeriesAsync()), 1);

        using var check = App.DbFactory.Create();
        // The season 2 episode row and season row remain.
        Assert.Equal(2, Assert.Single(check.TvEpisodes.ToList()).Season);
        Assert.Equal(2, Assert.Single(check.TvSeasons.ToList()).SeasonNumber);
        // The video file stays on disk; removing a season changes only the database.
        Assert.True(File.Exists(file));
    }
}
