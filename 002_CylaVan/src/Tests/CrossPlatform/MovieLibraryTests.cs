/*
 * Exercises MovieLibraryOperations end to end against a real SQLite database under a temporary
 * AppData folder and movie folders written to disk. Each test gets its own folder and database
 * because the constructor points AppSettings.AppDataFolder at a fresh temp directory before
 * calling App.Initialize. Ops builds a new operations object over the shared _settings, so a test
 * can change a setting such as TmdbBaseUrl first. Tests seed files with Video, and sometimes rows
 * through App.DbFactory, then load entries with LoadMoviesAsync, act on them and read rows back
 * with Row.
 */
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.StandIn;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The movie library through MovieLibraryOperations as the movie view calls it: movie folders made
/// here in a Movie library, a temporary database (App.Initialize), TMDB from the stand-in server.
/// </summary>
[Collection("AppData")]
public class MovieLibraryTests : IDisposable
{
    /// <summary>
    /// The temp directory is created by the field initializer, before the constructor body runs, so
    /// the constructor can point the static AppDataFolder at it. Because that setting is static,
    /// the class sits in the "AppData" collection, where xUnit runs the tests one after another.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-movies-").FullName;
    private readonly string _root;
    /// <summary>
    /// Collects log lines from every service built in Ops. Log locks the list before adding because
    /// List&lt;T&gt; is not thread-safe and those services share it.
    /// </summary>
    private readonly List<string> _log = [];
    private readonly AppSettings _settings;

    public MovieLibraryTests()
    {
        // The folder must be set before App.Initialize so the database it creates lands in this
        // test's directory.
        AppSettings.AppDataFolder = _dir;
        App.Initialize();
        _root = Path.Combine(_dir, "Movies");
        Directory.CreateDirectory(_root);
        _settings = new AppSettings { TmdbApiKey = "tmdb-test-key" };
        // Only folders under a library of type "Movie" are loaded; the first test shows that a row
        // whose folder lies outside this path is not listed.
        _settings.Libraries.Add(new LibrarySetting { Name = "Films", Path = _root, Type = "Movie" });
    }

    public void Dispose()
    {
        // Pooled SQLite connections would otherwise keep the database file open while the folder
        // is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed cleanup is ignored so it can't turn a passing test into a failure.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a fresh object graph on each call, all sharing _settings and Log. The same TmdbClient
    /// instance feeds both the operations and the ArtCacheService.
    /// </summary>
    private MovieLibraryOperations Ops()
    {
        void Log(string line) { lock (_log) _log.Add(line); }
        var tmdb = new TmdbClient(_settings, Log);
        var pathBuilder = new PathBuilderService(_settings, new MediaParser(_settings, [], Log), new DirectoryCacheService(), new NamingConventionService(_settings, Log), Log);
        return new MovieLibraryOperations(_settings, tmdb, new TvdbClient(_settings, Log), pathBuilder, new ArtCacheService(tmdb, _settings, Log), Log);
    }

    /// <summary>
    /// Writes a zero-filled file of the given size, creating its folders. Callers can pass
    /// different sizes, as the reorganize test does with 2000 and 1800 bytes.
    /// </summary>
    private string Video(string relativePath, int bytes = 1000)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>
    /// A new context with AsNoTracking reads the values as stored now, not an entity cached by an
    /// earlier context.
    /// </summary>
    private static DbMovie Row(int id)
    {
        using var db = App.DbFactory.Create();
        return db.Movies.AsNoTracking().Single(m => m.Id == id);
    }

    /// <summary>
    /// Reloads the whole library and picks one entry; Single throws if no entry or more than one
    /// entry has that folder name.
    /// </summary>
    private async Task<MovieLibraryEntry> Load(MovieLibraryOperations ops, string folderName) =>
        (await ops.LoadMoviesAsync()).Single(e => e.FolderName == folderName);

    [Fact]
    public async Task Library_loads_movie_folders_as_entries_and_keeps_rows_whose_folder_is_gone()
    {
        // Alien gets a video in its own folder plus one in an Extras subfolder. The Abyss sits one
        // level down inside a collection folder that holds only a text file.
        Video("Alien (1979)/Alien (1979).mkv");
        Video("Alien (1979)/Extras/Making of.mkv");
        Video("Sci-Fi Collection/The Abyss (1989)/abyss.mkv");
        Video("Heat (1995)/Heat.mp4");
        File.WriteAllText(Path.Combine(_root, "Sci-Fi Collection", "notes.txt"), "");
        using (var db = App.DbFactory.Create())
        {
            // Matched through TVDB only: it loads as identified.
            db.Movies.Add(new DbMovie { Title = "Heat", ReleaseYear = 1995, TvdbId = 1234, FolderPath = Path.Combine(_root, "Heat (1995)") });
            // This row's folder does not exist on disk, yet the assertions show it is still
            // listed.
            db.Movies.Add(new DbMovie { Title = "Gone", FolderPath = Path.Combine(_root, "Gone (2001)") });
            // A row outside the Movie library path: it stays in the database but is not listed.
            db.Movies.Add(new DbMovie { Title = "Elsewhere", FolderPath = Path.Combine(_dir, "Other", "Elsewhere") });
            db.SaveChanges();
        }

        var entries = (await Ops().LoadMoviesAsync()).OrderBy(e => e.FolderName).ToList();

        // A folder holding a video is a movie; its Extras folder and a collection folder are not.
        // Rows outside the Movie libraries are not shown.
        Assert.Equal(["Alien (1979)", "Gone (2001)", "Heat (1995)", "The Abyss (1989)"], entries.Select(e => e.FolderName));
        Assert.Equal(("Alien", 1979, false), (entries[0].Title, entries[0].Year, entries[0].IsIdentified));
        Assert.True(entries[2].IsIdentified);
        // 5 rows = 3 seeded + Alien + The Abyss. The Heat folder reuses its seeded row instead of
        // adding one.
        Assert.Equal(5, App.DbFactory.Create().Movies.Count());
        // Loading again adds nothing.
        Assert.Equal(4, (await Ops().LoadMoviesAsync()).Count());
        Assert.Equal(5, App.DbFactory.Create().Movies.Count());
    }

    [Fact]
    public async Task A_clear_match_identifies_the_movie_and_stores_its_details_cast_and_crew_while_a_close_one_is_left_to_the_picker()
    {
        await using var server = await StandInServer.StartAsync();
        // The client built by Ops reads this shared settings object, so TMDB requests go to the
        // local server.
        _settings.TmdbBaseUrl = server.Url("tmdb");
        Video("The.Matrix.1999/the.matrix.mkv");
        // A second folder with no year in its name, used for the ambiguous case at the end.
        Video("Matrix/matrix.mkv");
        var ops = Ops();
        var entry = await Load(ops, "The.Matrix.1999");

        // AutoMatchAsync returns a pair: the chosen match, or null, and the candidates considered.
        var (match, _) = await ops.AutoMatchAsync(entry);
        Assert.Equal(603, match?.Id);
        // ApplyMatchAsync updates the stored row and also the entry object in place, which the
        // later asserts on entry.IsIdentified and entry.Title rely on.
        await ops.ApplyMatchAsync(entry, match!);

        var row = Row(entry.DbId);
        Assert.Equal(("The Matrix", 1999, 603), (row.Title, row.ReleaseYear, row.TmdbId));
        Assert.Equal(("Lana Wachowski", "Action, Science Fiction", "tt0133093", 136), (row.Director, row.Genre, row.ImdbId, row.DurationMinutes));
        using (var db = App.DbFactory.Create())
        {
            Assert.Equal(["Keanu Reeves", "Carrie-Anne Moss"], db.CastMembers.Where(c => c.MovieId == entry.DbId).OrderBy(c => c.BillingOrder).Select(c => c.Name));
            // Crew keeps the key jobs only (the caterer is left out).
            Assert.Equal(["Bill Pope", "Lana Wachowski"], db.CrewMembers.Where(c => c.MovieId == entry.DbId).Select(c => c.Name).OrderBy(n => n));
        }
        Assert.True(entry.IsIdentified);
        Assert.Equal("The Matrix", entry.Title);

        // "Matrix" without a year finds both films, neither clearly ahead: no match, both offered.
        var (none, candidates) = await ops.AutoMatchAsync(await Load(ops, "Matrix"));
        Assert.Null(none);
        Assert.Equal([603, 604], candidates.Select(c => c.Id).Order());
    }

    [Fact]
    public async Task Reorganize_names_two_editions_in_the_titled_folder_and_the_background_check_keeps_their_links()
    {
        // Two editions of one film in the same folder, told apart by the edition words in their
        // names and by size.
        var dc = Video("heat.1995/Heat.1995.Directors.Cut.1080p.mkv", 2000);
        var th = Video("heat.1995/Heat.1995.Theatrical.mkv", 1800);
        // ChangeExtension yields "Heat.1995.Directors.Cut.1080p.en.srt", a subtitle paired with
        // the Director's Cut; after the move it carries that file's new name.
        File.WriteAllText(Path.ChangeExtension(dc, ".en.srt"), "1");
        // A file that is not a video; it moves into the new folder with its name unchanged.
        File.WriteAllText(Path.Combine(_root, "heat.1995", "poster.jpg"), "p");
        var ops = Ops();
        var entry = await Load(ops, "heat.1995");
        // Sets title and year first so the planner has a name to build "Heat (1995)" from.
        await ops.ApplyFieldsAsync(entry, [("Title", "Heat"), ("Year", "1995")]);

        // PlanReorganize returns a nullable (target folder, plan) pair; the ! asserts a plan
        // exists for this entry.
        var (target, plan) = ops.PlanReorganize(entry)!.Value;
        Assert.Equal(Path.Combine(_root, "Heat (1995)"), target);
        Assert.Equal(["Heat (1995) {edition-Director's Cut}.mkv", "Heat (1995) {edition-Theatrical}.mkv"],
            plan.Renames.Select(r => Path.GetFileName(r.To)).Order());
        Assert.All(plan.Renames, r => Assert.True(MovieEditions.WillRename(r, plan)));

        // Returns the files it could not move; an empty list means everything was moved.
        var skipped = await ops.ApplyReorganizeAsync(entry, target, plan);
        Assert.Empty(skipped);
        Assert.False(Directory.Exists(Path.Combine(_root, "heat.1995")));
        Assert.Equal(["Heat (1995) {edition-Director's Cut}.en.srt", "Heat (1995) {edition-Director's Cut}.mkv", "Heat (1995) {edition-Theatrical}.mkv", "poster.jpg"],
            Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Equal(target, Row(entry.DbId).FolderPath);

        var checkedIds = new List<int>();
        // ReconcileAll reports each movie id it checks through the callback. The only movie in
        // this database is the one reorganized, so exactly its id is expected.
        MovieEditionLinks.ReconcileAll(App.DbFactory, checkedIds.Add);
        Assert.Equal([entry.DbId], checkedIds);
        var links = MovieEditionLinks.Load(App.DbFactory, entry.DbId);
        // The stored links map each new file name to its edition label.
        Assert.Equal("Director's Cut", links["Heat (1995) {edition-Director's Cut}.mkv"]);
        Assert.Equal("Theatrical", links["Heat (1995) {edition-Theatrical}.mkv"]);

        // Planned again, nothing is left to rename.
        Assert.Empty(ops.PlanReorganize(await Load(ops, "Heat (1995)"))!.Value.Plan.Renames);
    }

    [Fact]
    public async Task Import_nfo_reads_the_movie_nfo_and_writes_the_picked_fields()
    {
        Video("Up (2009)/Up.mkv");
        // A movie.nfo beside the video, holding more fields than the test later applies.
        File.WriteAllText(Path.Combine(_root, "Up (2009)", "movie.nfo"),
            "<movie><title>Up</title><year>2009</year><plot>A balloon house.</plot><director>Pete Docter</director><tmdbid>14160</tmdbid></movie>");
        var ops = Ops();
        var entry = await Load(ops, "Up (2009)");

        // ReadMetadataFile parses the folder's nfo; ! because the test expects one to be found.
        var nfo = ops.ReadMetadataFile(entry)!;
        // Only the picked fields are written, and each value is passed as a string, including the
        // TMDB id.
        await ops.ApplyFieldsAsync(entry, [("Overview", nfo.Plot!), ("Director", nfo.Director!), ("TmdbId", nfo.TmdbId!.Value.ToString())]);

        var row = Row(entry.DbId);
        Assert.Equal(("A balloon house.", "Pete Docter", 14160), (row.Description, row.Director, row.TmdbId));
        // Setting a TMDB id is enough for the entry to count as identified.
        Assert.True(entry.IsIdentified);
    }

    [Fact]
    public async Task Lock_and_manage_manually_toggle_and_read_back_from_the_database()
    {
        Video("Up (2009)/Up.mkv");
        var ops = Ops();
        var entry = await Load(ops, "Up (2009)");

        // Both toggles write to the database; reloading with Load proves it rather than reading
        // the entry object.
        await ops.ToggleLockAsync(entry);
        await ops.ToggleManagedManuallyAsync(entry);
        var again = await Load(ops, "Up (2009)");
        Assert.True(again.IsUpgradeLocked);
        Assert.True(again.IsManagedManually);

        // Toggling the lock again clears it while the manual-management flag stays set.
        await ops.ToggleLockAsync(again);
        Assert.False((await Load(ops, "Up (2009)")).IsUpgradeLocked);
        // The renamer's scans now leave the movie alone.
        Assert.True(new ManualPinService(App.DbFactory, _ => { }).IsPinned(new ParsedMovieMedia { Title = "Up", Year = 2009 }));
    }
}
