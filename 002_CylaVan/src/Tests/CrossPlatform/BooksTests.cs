using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CylaVan.Models;
using CylaVan.Providers;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Parsers;
using CylaVan.StandIn;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The Book and Audiobook tabs' operations on library folders the tests make (epubs, tagged MP3 parts),
/// a temporary database filled by the library sync as Refresh does, and the stand-in server for Open
/// Library, Audible, Audnexus and Audiobookshelf.
/// </summary>
[Collection("AppData")]
public class BooksTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-books-").FullName;
    private readonly List<string> _log = [];
    private StandInServer _server = null!;
    private AppSettings _settings = null!;

    private string BookRoot => Path.Combine(_dir, "Books");
    private string AudioRoot => Path.Combine(_dir, "Audiobooks");

    public async Task InitializeAsync()
    {
        AppSettings.AppDataFolder = _dir;
        App.Initialize();
        if (File.Exists(MetadataTestBed.ProvidersFile)) File.Delete(MetadataTestBed.ProvidersFile);
        _server = await StandInServer.StartAsync();
        _settings = new AppSettings();
        foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.Name.EndsWith("BaseUrl")))
            p.SetValue(_settings, _server.Url(p.Name[..^"BaseUrl".Length].ToLowerInvariant()));
        _settings.Libraries.Add(new LibrarySetting { Name = "Books", Path = BookRoot, Type = "Book" });
        _settings.Libraries.Add(new LibrarySetting { Name = "Audiobooks", Path = AudioRoot, Type = "Audiobook" });
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private void Log(string line) { lock (_log) _log.Add(line); }

    private MetadataService Metadata() =>
        new(new MetadataProviderRegistry([new OpenLibraryClient(Log, _settings), new AudiobookMetadataProvider(_settings, Log)], Log), Log);

    private BookLibraryOperations BookOps()
    {
        var meta = Metadata();
        return new(_settings, meta, new UnifiedMetadataHandler(new TmdbClient(_settings, Log), meta, Log, _settings, null),
            new NamingConventionService(_settings, Log), Log);
    }

    private AudiobookLibraryOperations AudiobookOps()
    {
        var meta = Metadata();
        return new(_settings, meta, new UnifiedMetadataHandler(new TmdbClient(_settings, Log), meta, Log, _settings, null),
            new NamingConventionService(_settings, Log), Log);
    }

    /// <summary>The Refresh button's rescan, which fills the Books and Audiobooks tables.</summary>
    private Task SyncAsync() => new LibrarySyncService(_settings, App.DbFactory, Log).SyncAllAsync();

    /// <summary>A minimal epub whose package names the title, author and year.</summary>
    private static string Epub(string folder, string file, string title, string author, int year)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, file);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        Add("mimetype", "application/epub+zip");
        Add("META-INF/container.xml", """
            <?xml version="1.0"?>
            <container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
              <rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles>
            </container>
            """);
        Add("OEBPS/content.opf", $"""
            <?xml version="1.0"?>
            <package xmlns="http://www.idpf.org/2007/opf" version="2.0">
              <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
                <dc:title>{title}</dc:title><dc:creator>{author}</dc:creator><dc:date>{year}</dc:date>
              </metadata>
            </package>
            """);
        return path;
    }

    /// <summary>A second of silent MPEG audio (MPEG-1 layer III frames), tagged as an audiobook part.</summary>
    private static string Mp3(string folder, string file, uint track, string title, string album, string author, string narrator)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, file);
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x44;
        using (var f = File.Create(path))
            for (int i = 0; i < 40; i++) f.Write(frame);
        using var tagged = TagLib.File.Create(path);
        tagged.Tag.Title = title;
        tagged.Tag.Album = album;
        tagged.Tag.AlbumArtists = [author];
        tagged.Tag.Performers = [narrator];
        tagged.Tag.Track = track;
        tagged.Save();
        return path;
    }

    private string HailMary => Path.Combine(AudioRoot, "Andy Weir", "Project Hail Mary");

    private void MakeHailMary()
    {
        Mp3(HailMary, "b.mp3", 2, "Chapter Two", "Project Hail Mary", "Andy Weir", "Ray Porter");
        Mp3(HailMary, "a.mp3", 1, "Chapter One", "Project Hail Mary", "Andy Weir", "Ray Porter");
    }

    [Fact]
    public async Task Authors_books_and_parts_load_from_the_synced_library()
    {
        Epub(Path.Combine(BookRoot, "Frank Herbert", "Dune (1965)"), "Dune.epub", "Dune", "Frank Herbert", 1965);
        Epub(Path.Combine(BookRoot, "Ursula K. Le Guin", "A Wizard of Earthsea (1968)"), "earthsea.epub", "A Wizard of Earthsea", "Ursula K. Le Guin", 1968);
        MakeHailMary();
        await SyncAsync();

        var books = BookOps();
        var authors = (await books.LoadAuthorsAsync()).OrderBy(a => a.FolderName).ToList();
        Assert.Equal(["Frank Herbert", "Ursula K. Le Guin"], authors.Select(a => a.FolderName));
        var dune = Assert.Single(await books.GetBooksAsync(authors[0]));
        Assert.Equal(("Dune", 1965, "EPUB"), (dune.Title, dune.Year, dune.Format));
        var loaded = await books.LoadBookAsync(dune);
        Assert.Equal(("Dune", "Frank Herbert", 1965), (loaded.Title, loaded.Author, loaded.Year));
        Assert.Equal("Dune.epub", Assert.Single(loaded.Files).FileName);

        var audio = AudiobookOps();
        var weir = Assert.Single(await audio.LoadAuthorsAsync());
        var entry = Assert.Single(await audio.GetBooksAsync(weir));
        Assert.Equal(2, entry.TrackCount);
        var book = await audio.LoadBookAsync(entry);
        Assert.Equal(("Project Hail Mary", "Andy Weir", "Ray Porter"), (book.Title, book.Author, book.Narrator));
        // Play order follows the track tags, not the file names.
        Assert.Equal(["Part 1|Chapter One|a.mp3", "Part 2|Chapter Two|b.mp3"],
            book.Parts.Select(p => $"{p.PartLabel}|{p.Title}|{Path.GetFileName(p.FilePath)}"));
    }

    [Fact]
    public async Task Renamer_files_a_book_and_a_two_part_audiobook_where_Refresh_finds_them()
    {
        var incoming = Path.Combine(_dir, "incoming");
        var files = new[]
        {
            Epub(incoming, "Dune.epub", "Dune", "Frank Herbert", 1965),
            Mp3(Path.Combine(incoming, "audiobooks"), "martian1.mp3", 1, "Part One", "The Martian", "Andy Weir", "R. C. Bray"),
            Mp3(Path.Combine(incoming, "audiobooks"), "martian2.mp3", 2, "Part Two", "The Martian", "Andy Weir", "R. C. Bray"),
        };
        var meta = Metadata();
        var parser = new MediaParser(_settings, [new BookParser(_settings, meta, Log, new EbookMetadataReader(Log)), new AudiobookParser(_settings, meta, Log)], Log);
        var paths = new PathBuilderService(_settings, parser, new DirectoryCacheService(), new NamingConventionService(_settings, Log), Log);
        var rescue = new SubtitleAndCoverRescueService(Log);
        var renamer = new RenameService(_settings, paths, new FileCopyService(), new PostCopyFinisher(_settings, rescue, new WatchFolderCleanupService(Log), Log),
                                        rescue, new RenameHistoryService(Log), null, Log);
        foreach (var file in files)
        {
            var parsed = await parser.ParseAndEnrichAsync(file);
            var outcome = await renamer.RenameAsync(parsed, file, renamer.BuildDestination(parsed), _ => MkvConflictChoice.Skip, false, null, CancellationToken.None);
            Assert.True(outcome.Success, outcome.Message);
        }
        await SyncAsync();

        var books = BookOps();
        var dune = Assert.Single(await books.GetBooksAsync(Assert.Single(await books.LoadAuthorsAsync())));
        Assert.Equal(("Dune", 1965), (dune.Title, dune.Year));
        Assert.Equal("Dune (1965).epub", Assert.Single((await books.LoadBookAsync(dune)).Files).FileName);
        var audio = AudiobookOps();
        var martian = Assert.Single(await audio.GetBooksAsync(Assert.Single(await audio.LoadAuthorsAsync())));
        Assert.Equal(["01 - The Martian.mp3", "02 - The Martian.mp3"],
            (await audio.LoadBookAsync(martian)).Parts.Select(p => Path.GetFileName(p.FilePath)));
    }

    [Fact]
    public async Task Saving_a_book_writes_its_row_and_metadata_opf_and_managed_manually_sticks()
    {
        var folder = Path.Combine(BookRoot, "Frank Herbert", "Dune (1965)");
        Epub(folder, "Dune.epub", "Dune", "Frank Herbert", 1965);
        await SyncAsync();
        var ops = BookOps();
        var entry = Assert.Single(await ops.GetBooksAsync(Assert.Single(await ops.LoadAuthorsAsync())));

        await ops.SaveBookAsync(entry, "Dune", "Frank Herbert", "Ace Books", "Dune Chronicles", "1", 1965,
            "Science fiction", "9780441013593", "A desert planet.", null);
        ops.ToggleManagedManually(entry);

        var opf = XDocument.Load(Path.Combine(folder, "metadata.opf"));
        XNamespace dc = "http://purl.org/dc/elements/1.1/";
        Assert.Equal(["Dune", "Frank Herbert", "Ace Books", "1965-01-01", "9780441013593"],
            new[] { "title", "creator", "publisher", "date", "identifier" }.Select(n => opf.Descendants(dc + n).Single().Value));
        Assert.Contains(opf.Descendants(), e => (string?)e.Attribute("name") == "calibre:series" && (string?)e.Attribute("content") == "Dune Chronicles");

        using (var db = App.DbFactory.Create())
        {
            var row = db.Books.Single();
            Assert.Equal(("Ace Books", 1, "9780441013593", true), (row.Publisher, row.SeriesIndex, row.Isbn, row.IsManagedManually));
            Assert.Equal(row.AuthorId, db.Authors.Single(a => a.Name == "Frank Herbert").Id);
        }
        var back = await ops.LoadBookAsync(entry);
        Assert.Equal(("Dune Chronicles", "1", "Science fiction", "A desert planet."), (back.Series, back.SeriesNumber, back.Genre, back.PlotSummary));
        Assert.True((await ops.GetBooksAsync(Assert.Single(await ops.LoadAuthorsAsync()))).Single().IsManagedManually);
    }

    [Fact]
    public async Task Saving_an_audiobook_tags_every_part_and_its_row()
    {
        MakeHailMary();
        await SyncAsync();
        var ops = AudiobookOps();
        var entry = Assert.Single(await ops.GetBooksAsync(Assert.Single(await ops.LoadAuthorsAsync())));
        var book = await ops.LoadBookAsync(entry);
        book.Parts[0].Title = "Awakening";

        var (saved, errors) = await ops.SaveBookAsync(entry, "Project Hail Mary", "Andy Weir", "Ray Porter", "Standalone", "1",
            2021, "Science Fiction", "B002V1OF70", "A lone astronaut.", book.Parts, null);

        Assert.Equal((2, 0), (saved, errors));
        using (var part = TagLib.File.Create(Path.Combine(HailMary, "a.mp3")))
        {
            Assert.Equal(("Awakening", "Project Hail Mary", "Andy Weir", "Ray Porter"),
                (part.Tag.Title, part.Tag.Album, part.Tag.FirstAlbumArtist, part.Tag.FirstPerformer));
            Assert.Equal(("Standalone", "B002V1OF70", 2021u), (part.Tag.Grouping, part.Tag.AmazonId, part.Tag.Year));
        }
        using (var db = App.DbFactory.Create())
        {
            var row = db.Audiobooks.Single();
            Assert.Equal(("Ray Porter", "B002V1OF70", 1, 2021), (row.Narrator, row.Asin, row.SeriesIndex, row.ReleaseDate!.Value.Year));
        }
        var back = await ops.LoadBookAsync(entry);
        Assert.Equal(("Standalone", "1", "A lone astronaut."), (back.Series, back.SeriesNumber, back.PlotSummary));
        Assert.Equal(["Awakening", "Chapter Two"], back.Parts.Select(p => p.Title));
    }

    [Fact]
    public async Task Proposals_come_from_the_book_and_audiobook_providers()
    {
        var books = BookOps();
        var book = await books.BestProposalAsync(new BookLoadResult { Title = "Dune", Author = "Frank Herbert" });
        Assert.Equal(("Dune", "9780441013593", "Ace Books", 1965), (book!.Title, book.Isbn, book.Publisher, book.Year));
        Assert.Equal("A desert planet and its spice.", book.Overview);
        Assert.Null(await books.BestProposalAsync(new BookLoadResult { Title = "No Such Book" }));

        var audio = AudiobookOps().BestProposal(new AudiobookLoadResult { Title = "Project Hail Mary", Author = "Andy Weir" });
        Assert.Equal(("Ray Porter", "Standalone", "1", "B002V1OF70"), (audio!.Narrator, audio.Series, audio.SeriesNumber, audio.Asin));
        Assert.Equal(("Science Fiction & Fantasy", "Ryland Grace is the sole survivor on a desperate mission."), (audio.Genre, audio.Overview));
    }

    [Fact]
    public async Task Reorganize_moves_a_book_to_the_template_and_refuses_an_occupied_place()
    {
        var old = Path.Combine(BookRoot, "Frank Herbert", "dune");
        Epub(old, "dune-ebook.epub", "Dune", "Frank Herbert", 1965);
        Epub(Path.Combine(BookRoot, "Frank Herbert", "messiah"), "messiah.epub", "Dune Messiah", "Frank Herbert", 1969);
        await SyncAsync();
        var ops = BookOps();
        var entries = (await ops.GetBooksAsync(Assert.Single(await ops.LoadAuthorsAsync()))).ToList();
        var dune = entries.Single(e => e.FolderName == "dune");
        await ops.SaveBookAsync(dune, "Dune", "Frank Herbert", "", "", "", 1965, "", "", "", null);

        var target = Path.Combine(BookRoot, "Frank Herbert", "Dune (1965)");
        Assert.Equal([(old, target), (Path.Combine(old, "dune-ebook.epub"), Path.Combine(target, "Dune (1965).epub"))], ops.PreviewReorganize(dune));
        Assert.True(ops.Reorganize(dune, null));
        Assert.True(File.Exists(Path.Combine(target, "Dune (1965).epub")));
        Assert.False(Directory.Exists(old));
        using (var db = App.DbFactory.Create())
            Assert.Equal(target, db.Books.Single(b => b.Title == "Dune").FolderPath);

        // A second book that the template puts in the same place stays where it is.
        var messiah = entries.Single(e => e.FolderName == "messiah");
        await ops.SaveBookAsync(messiah, "Dune", "Frank Herbert", "", "", "", 1965, "", "", "", null);
        var warnings = new List<string>();
        Assert.False(ops.Reorganize(messiah, warnings.Add));
        Assert.Contains("already exists", Assert.Single(warnings));
        Assert.True(File.Exists(Path.Combine(BookRoot, "Frank Herbert", "messiah", "messiah.epub")));
    }

    [Fact]
    public async Task Reorganize_an_audiobook_author_numbers_the_parts_in_play_order()
    {
        var old = Path.Combine(AudioRoot, "Andy Weir", "phm");
        Mp3(old, "z.mp3", 1, "One", "Project Hail Mary", "Andy Weir", "Ray Porter");
        Mp3(old, "01 - Project Hail Mary.mp3", 2, "Two", "Project Hail Mary", "Andy Weir", "Ray Porter");
        await SyncAsync();
        var ops = AudiobookOps();
        var author = Assert.Single(await ops.LoadAuthorsAsync());

        Assert.Equal(3, ops.PreviewReorganizeAuthor(author).Count);
        Assert.True(ops.Reorganize(author, null));

        // The two parts swap names, track 1 first.
        using var first = TagLib.File.Create(Path.Combine(HailMary, "01 - Project Hail Mary.mp3"));
        Assert.Equal("One", first.Tag.Title);
        Assert.True(File.Exists(Path.Combine(HailMary, "02 - Project Hail Mary.mp3")));
        Assert.Empty(ops.PreviewReorganizeAuthor(Assert.Single(await ops.LoadAuthorsAsync())));
    }

    [Fact]
    public async Task An_author_is_pushed_to_Audiobookshelf_and_a_book_exported_as_metadata_json()
    {
        MakeHailMary();
        await SyncAsync();
        var ops = AudiobookOps();
        var author = new DbAuthor { Name = "Frank Herbert", Bio = "American science fiction author.", Asin = "B000AQ0YK6" };

        Assert.Null(await ops.PushAuthorToAudiobookshelfAsync(author));
        _settings.AudiobookshelfApiToken = "abs-guest-token";
        Assert.Contains("isn't allowed to edit authors", (await ops.PushAuthorToAudiobookshelfAsync(author))!.Summary);

        _settings.AudiobookshelfApiToken = "abs-admin-token";
        var pushed = (await ops.PushAuthorToAudiobookshelfAsync(author))!;
        Assert.Equal("Updated Audiobookshelf (bio, ASIN).", pushed.Summary);
        // Only the book library's author is changed, not the podcast library's namesake.
        var patch = Assert.Single(_server.State.Recorded("audiobookshelf"));
        Assert.StartsWith("aut_herbert ", patch);
        Assert.Equal("Audiobookshelf already has this author's details.", (await ops.PushAuthorToAudiobookshelfAsync(author))!.Summary);

        var entry = Assert.Single(await ops.GetBooksAsync(Assert.Single(await ops.LoadAuthorsAsync())));
        var book = await ops.LoadBookAsync(entry);
        await ops.SaveBookAsync(entry, book.Title, book.Author, book.Narrator, "Standalone", "1", 2021, "Science Fiction", "B002V1OF70", "", book.Parts, null);
        Assert.True(ops.ExportAudiobookshelf(entry));
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(HailMary, "metadata.json")))!;
        Assert.Equal(("Project Hail Mary", "Andy Weir", "Ray Porter", "Standalone #1", "2021", "B002V1OF70"),
            ((string?)json["title"], (string?)json["authors"]![0], (string?)json["narrators"]![0], (string?)json["series"]![0],
             (string?)json["publishedYear"], (string?)json["asin"]));
    }

    [Fact]
    public async Task An_author_filled_from_Open_Library_is_saved_and_deleting_the_author_removes_its_rows()
    {
        Epub(Path.Combine(BookRoot, "Frank Herbert", "Dune (1965)"), "Dune.epub", "Dune", "Frank Herbert", 1965);
        Epub(Path.Combine(BookRoot, "Ursula K. Le Guin", "A Wizard of Earthsea (1968)"), "earthsea.epub", "A Wizard of Earthsea", "Ursula K. Le Guin", 1968);
        await SyncAsync();
        var ops = BookOps();
        using var ol = new OpenLibraryClient(Log, _settings);
        var picked = (await ol.SearchAuthorsAsync("Frank Herbert")).First();

        var fill = await ops.FetchAuthorFillAsync(ol, picked);
        var row = ops.GetOrCreateDbAuthor("Frank Herbert")!;
        AuthorMetadataService.Apply(row, fill);
        ops.SaveAuthorMetadata(row);

        var herbert = (await ops.LoadAuthorsAsync()).Single(a => a.FolderName == "Frank Herbert");
        Assert.Equal(("American science fiction author.", "8 October 1920", "https://example.org/herbert", "Dune"),
            (herbert.Bio, herbert.BirthDate, herbert.Website, herbert.TopWork));

        // What the author's Delete does once confirmed.
        await new LibraryContentRemover(App.DbFactory, Log).RemoveAsync(herbert.FolderPath);
        using (var db = App.DbFactory.Create())
        {
            db.Authors.Remove(await db.Authors.FirstAsync(a => a.Name == herbert.FolderName));
            await db.SaveChangesAsync();
        }
        Assert.Equal(["Ursula K. Le Guin"], (await ops.LoadAuthorsAsync()).Select(a => a.FolderName));
    }
}
