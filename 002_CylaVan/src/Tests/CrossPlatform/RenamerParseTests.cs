/*
 * Runs files through the renamer's parsing and path-building chain and, in one test, through a
 * full rename into the library and database. InitializeAsync, which xUnit awaits after
 * constructing each test instance, sets the AppData folder and writes the TMDB data file the
 * StandInServer serves. It then wires settings, TMDB and TVDB clients, MediaParser with its four
 * parsers, PathBuilderService and RenameService into the fields the tests share. Each test drops a
 * file into an incoming folder, gets a typed result from ParseAndEnrichAsync and checks it and
 * BuildDestination's path. DisposeAsync stops the server and deletes the root.
 */
using System.IO.Compression;
using System.Diagnostics;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Parsers;
using CylaVan.StandIn;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The renamer's parsers as MainWindow joins them, with metadata from the stand-in server: a TV
/// episode, a movie, a tagged music track and an ebook, each parsed and given its destination; and
/// one rename end to end into the library database.
/// </summary>
[Collection("AppData")]
public sealed class RenamerParseTests : IAsyncLifetime
{
    /// <summary>
    /// A unique root under the temp folder; the "N" format gives the Guid as digits without
    /// hyphens.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cylavan-parse-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = [];
    /// <summary>
    /// Marked null! because they are assigned in InitializeAsync, not in the constructor.
    /// </summary>
    private StandInServer _server = null!;
    private AppSettings _settings = null!;
    private MediaParser _parser = null!;
    private RenameService _renamer = null!;
    private PathBuilderService _paths = null!;
    private MetadataService _metadata = null!;
    private TmdbClient _tmdb = null!;
    private TvdbClient _tvdb = null!;

    public async Task InitializeAsync()
    {
        // AppData sits inside the root, so DisposeAsync's delete also removes the database.
        AppSettings.AppDataFolder = Path.Combine(_root, "app");
        App.Initialize();
        // The stand-in answers from a small TMDB file made here, so the records the test names are its own.
        var data = Path.Combine(_root, "standin");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "tmdb.json"), TmdbData);
        // The server is given the folder holding tmdb.json, so it answers from the records written
        // above.
        _server = await StandInServer.StartAsync(dataFolder: data);
        // One library per media type, each under root/lib; the destinations in the tests show each
        // type filed into its own library.
        _settings = new AppSettings
        {
            TmdbApiKey = "k",
            TmdbBaseUrl = _server.Url("tmdb"),
            Libraries =
            [
                new LibrarySetting { Name = "TV", Type = "TV", Path = Lib("TV") },
                new LibrarySetting { Name = "Movies", Type = "Movie", Path = Lib("Movies") },
                new LibrarySetting { Name = "Music", Type = "Music", Path = Lib("Music") },
                new LibrarySetting { Name = "Books", Type = "Book", Path = Lib("Books") },
            ],
        };
        _tmdb = new TmdbClient(_settings, Log);
        _tvdb = new TvdbClient(_settings, Log);
        // Both clients are registered; the parsers reach them through MetadataService.
        _metadata = new MetadataService(new MetadataProviderRegistry([_tmdb, _tvdb], Log), Log);
        // The TV and movie parsers receive the ffprobe service; the music and book parsers are
        // built without it.
        var ffprobe = new FfprobeService(_settings.TranscodeSettings, Log);
        _parser = new MediaParser(_settings,
        [
            new TvParser(_settings, _metadata, Log, ffprobe),
            new MovieParser(_settings, _metadata, Log, ffprobe),
            new MusicParser(_settings, _metadata, Log),
            new BookParser(_settings, _metadata, Log, new EbookMetadataReader(Log)),
        ], Log);
        // Assigned to both a local and _paths, which the parser-tester test reuses.
        var paths = _paths = new PathBuilderService(_settings, _parser, new DirectoryCacheService(), new NamingConventionService(_settings, Log), Log);
        var rescue = new SubtitleAndCoverRescueService(Log);
        // Its UpdateAfterRenameAsync is handed to RenameService as the after-rename step. That
        // step writes the show and episode rows and the tvshow.nfo the TV test checks.
        var cache = new LibraryCacheUpdateService(_settings, Log, new MetadataEnrichmentService(_tmdb, _tvdb, Log), new ComicLibraryOperations(_settings, _metadata, new NamingConventionService(_settings, Log), new ComicCoverService(Log, _settings), Log),
                                                  nfoWriter: new NfoWriterService(Log));
        // The show-merge service is set before any rename can call the cache update.
        cache.SetShowMerge(new TvShowMergeService(Log));
        // The same rescue service is given to PostCopyFinisher and RenameService; it is what the
        // TV test's subtitle relies on to follow the video.
        _renamer = new RenameService(_settings, paths, new FileCopyService(), new PostCopyFinisher(_settings, rescue, new WatchFolderCleanupService(Log), Log),
                                     rescue, new RenameHistoryService(Log), cache.UpdateAfterRenameAsync, Log);
    }

    /// <summary>
    /// Its api_key matches the TmdbApiKey in _settings. It holds two movies and one series whose
    /// season 5 has episodes 15 and 16, which the tests name.
    /// </summary>
    private const string TmdbData = """
        { "api_key": "k",
          "movies": [ { "id": 603, "title": "The Matrix", "release_date": "1999-03-31", "popularity": 80.5,
                        "genres": [ { "id": 28, "name": "Action" }, { "id": 878, "name": "Science Fiction" } ] },
                      { "id": 335984, "title": "Blade Runner 2049", "release_date": "2017-10-04", "popularity": 60.2 } ],
          "series": [ { "id": 1396, "name": "Breaking Bad", "first_air_date": "2008-01-20", "popularity": 60.1,
                        "seasons": [ { "season_number": 5, "episodes": [
                          { "episode_number": 15, "name": "Granite State", "air_date": "2013-09-22" },
                          { "episode_number": 16, "name": "Felina", "air_date": "2013-09-29" } ] } ] } ] }
        """;

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // A failed delete is ignored so cleanup can't fail the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Locked because the services built above share the list and List&lt;T&gt; is not thread-safe.
    /// </summary>
    private void Log(string line) { lock (_log) _log.Add(line); }

    private string Lib(string name) => Path.Combine(_root, "lib", name);

    /// <summary>
    /// The name may include subfolders, which the folder-based TV test uses; the content is plain
    /// text, not real media.
    /// </summary>
    private string Incoming(string name, string content = "video")
    {
        var path = Path.Combine(_root, "incoming", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task Tv_episode_is_matched_and_renamed_into_the_library_with_its_subtitles_history_and_database_rows()
    {
        var file = Incoming("Breaking.Bad.S05E16.720p.HDTV.x264-GRP.mkv");
        // A subtitle with the video's base name plus ".en.srt"; the asserts expect it beside the
        // renamed video under the new name.
        Incoming("Breaking.Bad.S05E16.720p.HDTV.x264-GRP.en.srt", "1\n00:00:01,000 --> 00:00:02,000\nHi\n");

        var parsed = Assert.IsType<ParsedTvMedia>(await _parser.ParseAndEnrichAsync(file));
        var dest = _renamer.BuildDestination(parsed);
        // The conflict callback always answers Skip.
        var outcome = await _renamer.RenameAsync(parsed, file, dest, _ => MkvConflictChoice.Skip, false, null, CancellationToken.None);

        // The year comes from the series' first_air_date, and the episode title from season 5,
        // episode 16 of the data.
        Assert.Equal(("Breaking Bad", 2008, 1396, 5, 16, "Felina"), (parsed.Title, parsed.Year, parsed.TmdbSeriesId, parsed.Season, parsed.Episode, parsed.EpisodeTitle));
        var expected = Path.Combine(Lib("TV"), "Breaking Bad (2008)", "Season 05", "S05E16 - Felina.mkv");
        Assert.Equal(expected, dest);
        Assert.True(outcome.Success, outcome.Message);
        Assert.True(File.Exists(expected));
        Assert.True(File.Exists(Path.ChangeExtension(expected, ".en.srt")));
        Assert.False(File.Exists(file));
        // The history holds exactly this one rename, with the library path as its destination.
        Assert.Equal(expected, Assert.Single(new RenameHistoryService(Log).Items).DestinationPath);
        using var db = App.DbFactory.Create();
        var show = Assert.Single(db.TvShows.Include(s => s.Episodes));
        Assert.Equal((1396, Path.Combine(Lib("TV"), "Breaking Bad (2008)")), (show.TmdbId, show.FolderPath));
        Assert.Equal(("Felina", expected), (show.Episodes.Single().Title, show.Episodes.Single().FilePath));
        // The after-rename step wrote tvshow.nfo in the show folder; reading it back checks title
        // and TMDB id.
        var nfo = NfoReaderService.Read(Path.Combine(show.FolderPath!, "tvshow.nfo"));
        Assert.Equal(("Breaking Bad", 1396), (nfo?.Title, nfo?.TmdbId));
    }

    [Fact]
    public async Task Tv_name_without_a_series_takes_the_series_from_its_folder_and_reads_a_double_episode()
    {
        // The file name has no series; "Breaking Bad" is taken from the folder two levels up.
        // "s05e15e16" is read as episode 15 plus one additional episode, 16.
        var file = Incoming(Path.Combine("Breaking Bad", "Season 5", "s05e15e16.mkv"));

        var parsed = Assert.IsType<ParsedTvMedia>(await _parser.ParseAndEnrichAsync(file));

        Assert.Equal(("Breaking Bad", 15, 16, "Felina"), (parsed.Title, parsed.Episode, Assert.Single(parsed.AdditionalEpisodes), Assert.Single(parsed.AdditionalEpisodeTitles)));
        // The season folder is zero-padded, and the double episode is named with the first
        // episode's title.
        Assert.EndsWith(Path.Combine("Season 05", "S05E15-E16 - Granite State.mkv"), _renamer.BuildDestination(parsed));
    }

    [Fact]
    public async Task Movie_is_matched_by_title_and_year_and_gets_its_folder_and_edition_tag()
    {
        // "Directors.Cut" is read as the Edition "Director's Cut", while the destination asserted
        // below holds only title and year.
        var file = Incoming("The.Matrix.1999.Directors.Cut.1080p.BluRay.x264-GRP.mkv");

        var parsed = Assert.IsType<ParsedMovieMedia>(await _parser.ParseAndEnrichAsync(file));

        Assert.Equal(("The Matrix", 1999, 603, "Director's Cut"), (parsed.Title, parsed.Year, parsed.TmdbMovieId, parsed.Edition));
        // DebugInfo is the failure message, showing the parser's reasoning if confidence falls
        // below 80.
        Assert.True(parsed.Confidence >= 80, parsed.DebugInfo);
        Assert.Equal(Path.Combine(Lib("Movies"), "The Matrix (1999)", "The Matrix (1999).mkv"), _renamer.BuildDestination(parsed));
    }

    [Fact]
    public async Task Movie_whose_title_ends_in_a_number_like_a_year_keeps_it()
    {
        // Two four-digit numbers: the assert expects 2017 as the year and 2049 kept in the title.
        var parsed = Assert.IsType<ParsedMovieMedia>(await _parser.ParseAndEnrichAsync(Incoming("Blade.Runner.2049.2017.1080p.BluRay.x264-GRP.mkv")));

        Assert.Equal(("Blade Runner 2049", 2017, 335984), (parsed.Title, parsed.Year, parsed.TmdbMovieId));
    }

    [Fact]
    public async Task Parser_test_shows_the_cleanup_steps_the_match_and_the_destination_of_a_typed_name()
    {
        // ParserTester wraps the same settings, parser and path builder that the renamer uses.
        var tester = new ParserTester(_settings, _parser, _paths);
        const string name = "The.Matrix.(1999).1080p.BluRay.x264-GRP.mkv";

        var steps = tester.GetDebugSteps(name);
        var parsed = Assert.IsType<ParsedMovieMedia>(await tester.ParseAndEnrichAsync(name));

        // The last cleanup step reports the parenthesized-year rule that produced the title.
        Assert.Equal("Found parenthesized year -> result: The Matrix", steps[^1]);
        Assert.Equal(("The Matrix", 1999, 603), (parsed.Title, parsed.Year, parsed.TmdbMovieId));
        Assert.Equal(Path.Combine(Lib("Movies"), "The Matrix (1999)", "The Matrix (1999).mkv"), tester.BuildMovieDestination(parsed));
    }

    [Fact]
    public async Task Tagged_music_track_trusts_its_tags_and_is_filed_by_artist_and_album()
    {
        var file = Path.Combine(_root, "incoming", "track01.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Needs ffmpeg on the PATH; it writes one second of silent mono audio. The test waits for
        // it to exit before TagLib opens the file.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "anullsrc=r=44100:cl=mono", "-t", "1", "-q:a", "9", file]))!;
        await ffmpeg.WaitForExitAsync();
        using (var tag = TagLib.File.Create(file))
        {
            tag.Tag.Title = "Come Together";
            tag.Tag.Performers = ["The Beatles"];
            tag.Tag.Album = "Abbey Road";
            tag.Tag.Year = 1969;
            tag.Tag.Track = 1;
            tag.Save();
        }

        var parsed = Assert.IsType<ParsedMusicMedia>(await _parser.ParseAndEnrichAsync(file));

        // Complete tags give full confidence without a metadata lookup.
        Assert.Equal(100, parsed.Confidence);
        Assert.Equal(Path.Combine(Lib("Music"), "The Beatles", "Abbey Road", "01 - Come Together.mp3"), _renamer.BuildDestination(parsed));
    }

    [Fact]
    public async Task Ebook_is_read_from_its_opf_and_filed_under_its_author()
    {
        var file = Path.Combine(_root, "incoming", "orwell1984.epub");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Builds a minimal EPUB: container.xml pointing at the OPF, and the OPF holding title,
        // creator and date in Dublin Core elements.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            // Each writer is disposed before the next entry is created, so its text is flushed
            // into its own entry.
            void Put(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
            Put("META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>");
            Put("OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
                + "<dc:title>Nineteen Eighty-Four</dc:title><dc:creator>George Orwell</dc:creator><dc:date>1949-06-08</dc:date></metadata></package>");
        }

        var parsed = Assert.IsType<ParsedBookMedia>(await _parser.ParseAndEnrichAsync(file));

        // The year comes from dc:date and the author from dc:creator.
        Assert.Equal(("Nineteen Eighty-Four", "George Orwell", 1949), (parsed.Title, parsed.Author, parsed.Year));
        Assert.Equal(Path.Combine(Lib("Books"), "George Orwell", "Nineteen Eighty-Four (1949)", "Nineteen Eighty-Four (1949).epub"), _renamer.BuildDestination(parsed));
    }
}
