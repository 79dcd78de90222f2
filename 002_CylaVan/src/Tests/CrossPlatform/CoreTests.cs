/*
 * Tests the core services, each test inside its own temporary folder. xUnit makes a new instance
 * for every test, so each test gets a new folder from the field initializer. The constructor
 * points the static AppSettings.AppDataFolder at that folder, and Dispose deletes it. Tests that
 * use the database build a MediaDbContextFactory over a file in that folder and create the schema
 * first. They then seed rows through one context and check through a second, so the assertions
 * read what was saved rather than entities the first context still tracks.
 */
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.StandIn;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The start and the shared services: settings, the database, removal by folder, the log, the error
/// policy, the offline prompt's decision, the update check and the library sync. Tests that set the static
/// AppSettings.AppDataFolder share the "AppData" collection so they never run at the same time.
/// </summary>
[Collection("AppData")]
public class CoreTests : IDisposable
{
    /// <summary>
    /// Evaluated once per test instance, which is once per test, so no two tests share a folder.
    /// The prefix only makes the folder easy to recognise on disk.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-core-").FullName;

    /// <summary>
    /// Runs before each test body, so anything that builds its paths from AppDataFolder during the
    /// test stays inside _dir.
    /// </summary>
    public CoreTests() => AppSettings.AppDataFolder = _dir;

    public void Dispose()
    {
        // Pooled Microsoft.Data.Sqlite connections keep the database file open, and an open file
        // can block the recursive delete. The pools are cleared first for that reason.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Only an IOException from cleanup is swallowed, so a leftover file does not fail a test
        // that passed. Any other exception still propagates.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Returns the factory rather than a context, so callers open short-lived contexts as they need
    /// them. The context used for EnsureCreated is disposed before the return. Every call in one
    /// test uses the same file, so calling it twice would reuse the existing database.
    /// </summary>
    private MediaDbContextFactory NewDatabase()
    {
        var factory = new MediaDbContextFactory(Path.Combine(_dir, "test.db"));
        using var db = factory.Create();
        db.Database.EnsureCreated();
        return factory;
    }

    [Fact]
    public void Settings_round_trip_through_Save_and_Load()
    {
        var s = new AppSettings { TmdbApiKey = "k1", LoggingLevel = LoggingLevel.Minimal };
        s.Libraries.Add(new LibrarySetting { Name = "Books", Path = "/media/books", Type = "Book" });
        s.DownloaderSettings.Strictness = DownloaderStrictness.Strict;
        s.UsenetSettings.Client.Port = 8080;
        // Load builds a new instance. Each assertion below therefore checks a value that came back
        // from what Save wrote, including nested sections and the Libraries list, not only
        // top-level properties.
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal("k1", back.TmdbApiKey);
        Assert.Equal(LoggingLevel.Minimal, back.LoggingLevel);
        Assert.Equal(("Books", "/media/books", "Book"), (back.Libraries[0].Name, back.Libraries[0].Path, back.Libraries[0].Type));
        Assert.Equal(DownloaderStrictness.Strict, back.DownloaderSettings.Strictness);
        Assert.Equal(8080, back.UsenetSettings.Client.Port);
    }

    [Fact]
    public void Database_is_created_with_its_tables_and_the_edition_link_index_refuses_a_duplicate()
    {
        // App.Initialize does the same (WPF's Application can't load here).
        using var db = NewDatabase().Create();
        // SqlQueryRaw of a scalar type maps the one column named Value, so the alias is required.
        // sqlite_master with type 'table' lists the tables that EnsureCreated made.
        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
        Assert.Contains("Movies", tables);
        Assert.Contains("Tracks", tables);
        Assert.Contains("WantListItems", tables);
        db.MovieEditionLinks.Add(new DbMovieEditionLink { MovieId = 1, FileName = "a.mkv" });
        // The first row is committed on its own, so the failure below comes only from the second
        // insert.
        db.SaveChanges();
        db.MovieEditionLinks.Add(new DbMovieEditionLink { MovieId = 1, FileName = "a.mkv", Edition = "Director's Cut" });
        // The second row differs from the first only by Edition and is still refused. The unique
        // index therefore does not let Edition tell two rows with MovieId 1 and a.mkv apart.
        Assert.Throws<DbUpdateException>(() => db.SaveChanges());
    }

    [Fact]
    public async Task LibraryContentRemover_removes_one_folders_rows_with_their_children()
    {
        var factory = NewDatabase();
        using (var db = factory.Create())
        {
            var movie = new DbMovie { Title = "Gone", FolderPath = "/lib/a/Gone (2001)" };
            movie.Cast.Add(new DbCastMember { Name = "Actor" });
            var show = new DbTvShow { Title = "Show", FolderPath = "/lib/a/Show" };
            show.Episodes.Add(new DbTvEpisode { Title = "Pilot", Season = 1, Episode = 1 });
            db.Movies.AddRange(movie, new DbMovie { Title = "Kept", FolderPath = "/lib/b/Kept (2002)" });
            db.TvShows.Add(show);
            db.Books.Add(new DbBook { Title = "Book", FolderPath = "/lib/a/Author/Book" });
            // The track's FolderPath lies outside /lib/a, but its FilePath lies inside. Its
            // removal below shows that tracks are matched by file path.
            db.Tracks.Add(new DbTrack { FolderPath = "/elsewhere", FilePath = "/lib/a/Album/01.flac" });
            db.SaveChanges();
        }

        var remover = new LibraryContentRemover(factory);
        Assert.Equal(3, await remover.CountAsync("/lib/a"));
        // CountAsync gets "/lib/a" and RemoveAsync gets "/lib/a/", and both return 3. The trailing
        // slash does not change which rows match.
        Assert.Equal(3, await remover.RemoveAsync("/lib/a/"));

        using var check = factory.Create();
        // "Kept" sits under /lib/b and survives. Matching is by the given folder, not by any
        // shared /lib prefix.
        Assert.Equal(["Kept"], check.Movies.Select(m => m.Title).ToList());
        Assert.Empty(check.TvShows);
        // Episodes and cast members are emptied as well, though the remover was given only a
        // folder. Removal carries from each parent row to its children.
        Assert.Empty(check.TvEpisodes);
        Assert.Empty(check.CastMembers);
        Assert.Empty(check.Books);
        Assert.Empty(check.Tracks);
    }

    [Fact]
    public void LoggingService_Minimal_keeps_only_the_main_lines_and_errors_reach_the_file_with_file_logging_off()
    {
        var settings = new AppSettings
        {
            LoggingLevel = LoggingLevel.Minimal,
            EnableFileLogging = false,
            LogFilePath = Path.Combine(_dir, "logs", "test.log")
        };
        var shown = new List<string>();
        // The second argument receives each line the level lets through, which lets the test count
        // what was displayed.
        var logging = new LoggingService(settings, shown.Add);

        // Under Minimal, the parser line is dropped while the [AUTO] and [ERROR] lines pass, so
        // the count is 2. EndsWith allows a prefix to come before the message.
        logging.Log("[Parser] tokens: a b c");
        logging.Log("[AUTO] Renamed: a.mkv");
        logging.Log("[ERROR] disk full");

        Assert.Equal(2, shown.Count);
        Assert.EndsWith("[AUTO] Renamed: a.mkv", shown[0]);
        // File logging is off, yet the file exists and holds the error line but not the rename
        // line. Errors are written to LogFilePath regardless of EnableFileLogging.
        var file = File.ReadAllText(settings.LogFilePath);
        Assert.Contains("[ERROR] disk full", file);
        Assert.DoesNotContain("Renamed", file);
    }

    [Fact]
    public void UnhandledErrorPolicy_fatal_errors_and_the_quiet_period()
    {
        // IsFatal looks into InnerException. The same wrapper is fatal only when an
        // OutOfMemoryException is inside it.
        Assert.True(UnhandledErrorPolicy.IsFatal(new InvalidOperationException("x", new OutOfMemoryException())));
        Assert.False(UnhandledErrorPolicy.IsFatal(new InvalidOperationException("x")));

        var now = new DateTime(2025, 1, 1, 12, 0, 0);
        // The clock is an injected delegate that reads the captured local now, so reassigning now
        // moves time without waiting.
        var policy = new UnhandledErrorPolicy(() => now);
        Assert.True(policy.ShouldTellUser());
        // Worked timing: a report at T is shown and one at T+29s is suppressed. The suppressed
        // call does not restart the window, or T+31s below would still be quiet. The quiet period
        // is therefore longer than 29 seconds and at most 31, counted from the last shown report.
        now = now.AddSeconds(29);
        Assert.False(policy.ShouldTellUser());
        now = now.AddSeconds(2);
        Assert.True(policy.ShouldTellUser());
    }

    [Fact]
    public async Task OfflineLibraryPrompt_offers_an_unreachable_root_with_entries_once()
    {
        var factory = NewDatabase();
        using (var db = factory.Create())
        {
            db.Books.Add(new DbBook { Title = "Book", FolderPath = "/usb/books/Author/Book" });
            db.SaveChanges();
        }
        var settings = new AppSettings();
        settings.Libraries.Add(new LibrarySetting { Name = "USB", Path = "/usb/books", Type = "Book" });
        settings.Libraries.Add(new LibrarySetting { Name = "Empty", Path = "/usb/empty", Type = "Book" });
        // Neither /usb root exists on the test machine, so both libraries are unreachable. Only
        // /usb/books has a database row under it.
        var prompt = new OfflineLibraryPrompt(settings, new LibraryContentRemover(factory), _ => { }, _ => false);

        // Blocked by another dialog: nothing is offered, and the outage stays new for later.
        Assert.Empty(await prompt.DetectAsync(canPrompt: false));
        // Each offered pair is a root and its entry count. /usb/empty has no rows and is never
        // offered.
        Assert.Equal([("/usb/books", 1)], await prompt.DetectAsync(canPrompt: true));
        // A root already offered is not offered again. The earlier call with canPrompt false did
        // not use up that first offer.
        Assert.Empty(await prompt.DetectAsync(canPrompt: true));
    }

    [Fact]
    public async Task UpdateService_finds_the_newest_release_and_downloads_it()
    {
        await using var server = await StandInServer.StartAsync();
        // UpdateFeedUrl points at the local server's "updates" route, so the check makes no
        // outside request.
        var service = new UpdateService(new AppSettings { UpdateFeedUrl = server.Url("updates") });

        var result = await service.CheckForUpdateAsync("1.4.2");
        Assert.NotNull(result);
        Assert.True(result.UpdateAvailable);
        Assert.Equal("1.5.1", result.LatestVersion);
        // When the current version equals the latest, no update is reported. Only a strictly newer
        // version counts.
        Assert.False((await service.CheckForUpdateAsync("1.5.1"))!.UpdateAvailable);

        // The file is saved into the given folder under the release's installer name. The server
        // records exactly one download request, for that file.
        var path = await service.DownloadUpdateAsync(result, Path.Combine(_dir, "updates"));
        Assert.Equal("CylaVan-1.5.1-setup.exe", Path.GetFileName(path));
        Assert.Contains("1.5.1", File.ReadAllText(path));
        Assert.Equal(["CylaVan-1.5.1-setup.exe"], server.State.Recorded("updates"));
    }

    [Fact]
    public async Task LibrarySync_adds_new_folders_drops_vanished_ones_and_leaves_an_unreachable_root_alone()
    {
        var books = Directory.CreateDirectory(Path.Combine(_dir, "books")).FullName;
        var comics = Directory.CreateDirectory(Path.Combine(_dir, "comics")).FullName;
        // Books are laid out as author/title (year)/file. The sync is expected to take the title,
        // year and author from these folder names.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(books, "George Orwell", "1984 (1949)")).FullName, "1984.epub"), "x");
        // Comics are laid out as publisher/series (year)/issue files whose names start with
        // #number.
        var series = Directory.CreateDirectory(Path.Combine(comics, "Marvel Comics", "Hawkeye (2012)")).FullName;
        File.WriteAllText(Path.Combine(series, "#001.cbz"), "x");
        File.WriteAllText(Path.Combine(series, "#002 - Variant.cbz"), "x");
        var factory = NewDatabase();
        using (var db = factory.Create())
        {
            // "Gone" points at a folder missing under a reachable root, so it should be dropped.
            // "Offline" sits under a root that does not exist at all, so it should be kept.
            db.Books.Add(new DbBook { Title = "Gone", FolderPath = Path.Combine(books, "Someone", "Gone") });
            db.Books.Add(new DbBook { Title = "Offline", FolderPath = "/unplugged/books/A/B" });
            db.SaveChanges();
        }
        var settings = new AppSettings();
        settings.Libraries.Add(new LibrarySetting { Name = "Books", Path = books, Type = "Book" });
        settings.Libraries.Add(new LibrarySetting { Name = "USB", Path = "/unplugged/books", Type = "Book" });
        settings.Libraries.Add(new LibrarySetting { Name = "Comics", Path = comics, Type = "Comic" });

        await new LibrarySyncService(settings, factory, _ => { }).SyncAllAsync();

        using var check = factory.Create();
        var book = Assert.Single(check.Books, b => b.Title == "1984");
        Assert.Equal((1949, "George Orwell"), (book.ReleaseDate!.Value.Year, check.Authors.Single(a => a.Id == book.AuthorId).Name));
        // The vanished folder's row is gone. The row under the unreachable root is untouched.
        Assert.Equal(["1984", "Offline"], check.Books.Select(b => b.Title).OrderBy(t => t).ToList());
        var row = Assert.Single(check.ComicSeries);
        Assert.Equal(("Hawkeye", 2012, "Marvel Comics"), (row.SeriesName, row.StartYear, row.Publisher));
        // Issue numbers come from the leading #number with zeros dropped and the " - Variant"
        // suffix ignored: #001 gives "1" and #002 gives "2".
        Assert.Equal(["1", "2"], check.Comics.Where(c => c.ComicSeriesId == row.Id).Select(c => c.IssueNumber!).OrderBy(n => n).ToList());
    }
}
