/*
 * Tests the renamer end to end on real files under a fresh temporary folder, with the app's data
 * folder pointed inside it so saved settings and rename history stay isolated. Build wires the
 * services in the order the app uses: parser, then path builder, then post-copy finisher and
 * history, then the renamer. Comic archives are made on the fly with a ComicInfo.xml whose body
 * each test supplies. Tests then parse a file, ask the renamer for its destination, rename it, and
 * check the disk and the persisted history. The shared "AppData" collection keeps these tests from
 * running in parallel with others that set the same static data folder.
 */
using System.IO.Compression;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Parsers;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The renamer on files made in a temporary folder: parse, destination, rename, history.
/// </summary>
[Collection("AppData")]
public sealed class RenamerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID-named root, and
    /// Dispose removes it afterwards.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cylavan-renamer-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = [];

    public RenamerTests()
    {
        // AppDataFolder is static and must be set before App.Initialize so the app starts against
        // this test's folder.
        AppSettings.AppDataFolder = Path.Combine(_root, "app");
        App.Initialize();
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a locked file left behind does not turn a passing test
        // into a failure.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// The lock lets services write to the shared list from more than one thread without corrupting
    /// it.
    /// </summary>
    private void Log(string line) { lock (_log) _log.Add(line); }

    private string Lib(string name) => Path.Combine(_root, "lib", name);

    /// <summary>The program's renamer as MainWindow joins it, over the given parsers.</summary>
    private (MediaParser Parser, RenameService Renamer, RenameHistoryService History) Build(AppSettings settings, params IContentTypeParser[] parsers)
    {
        // The parser comes first because the path builder takes it to read media details when it
        // builds folders.
        var parser = new MediaParser(settings, parsers, Log);
        var paths = new PathBuilderService(settings, parser, new DirectoryCacheService(), new NamingConventionService(settings, Log), Log);
        // The same rescue instance goes to both the finisher and the renamer, so side files such
        // as a cover are handled by one object.
        var rescue = new SubtitleAndCoverRescueService(Log);
        var finisher = new PostCopyFinisher(settings, rescue, new WatchFolderCleanupService(Log), Log);
        var history = new RenameHistoryService(Log);
        // History is returned as well so tests can roll back through the same instance the renamer
        // wrote to; the argument passed as null is left unset here.
        return (parser, new RenameService(settings, paths, new FileCopyService(), finisher, rescue, history, null, Log), history);
    }

    /// <summary>
    /// Writes an archive under incoming with two entries: ComicInfo.xml wrapping the given XML
    /// fragment, and a page entry holding a few bytes.
    /// </summary>
    private string MakeComic(string name, string comicInfo)
    {
        var path = Path.Combine(_root, "incoming", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive is disposed when the method returns, and only then is it complete on disk;
        // callers read it after that.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry stream is closed in its own using block before the next CreateEntry, because
        // a zip in Create mode allows only one open entry at a time.
        using (var w = new StreamWriter(zip.CreateEntry("ComicInfo.xml").Open()))
            w.Write($"<?xml version=\"1.0\"?><ComicInfo>{comicInfo}</ComicInfo>");
        using (var p = zip.CreateEntry("page001.jpg").Open()) p.Write(new byte[] { 0xFF, 0xD8, 0xFF });
        return path;
    }

    [Fact]
    public async Task Comic_file_name_is_read_when_the_archive_has_no_ComicInfo()
    {
        var settings = new AppSettings();
        var file = Path.Combine(_root, "incoming", "Batman v2 #013 - Night of Owls (2012) (of 12) (c2c).cbz");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Disposing at once leaves a valid archive with no entries, so every field must come from
        // the file name.
        ZipFile.Open(file, ZipArchiveMode.Create).Dispose();

        var parsed = Assert.IsType<ParsedComicMedia>(await Build(settings, new ComicParser(settings, Log)).Parser.ParseAndEnrichAsync(file));

        // Traced from the name: "v2" gives volume 2, "#013" gives issue "13" with its zeros
        // dropped, the text after " - " is the issue title, "(of 12)" gives the series total 12
        // and "(c2c)" the scan version.
        Assert.Equal(("Batman", 2, "13", "Night of Owls", 2012, 12, "c2c"),
            (parsed.Title, parsed.ComicVolume, parsed.IssueNumber, parsed.IssueTitle, parsed.Year, parsed.LimitedSeriesTotal, parsed.ScanVersion));
    }

    [Fact]
    public async Task Routing_rule_sends_a_matching_file_to_its_target_library()
    {
        // Two comic libraries and one rule: a file whose genre matches "Manga" goes to the Manga
        // library.
        var settings = new AppSettings
        {
            Libraries =
            [
                new LibrarySetting { Name = "Comics", Type = "Comic", Path = Lib("Comics") },
                new LibrarySetting { Name = "Manga", Type = "Comic", Path = Lib("Manga") },
            ],
            RoutingRules = [new RoutingRule { Name = "manga", TargetLibrary = "Manga", Criteria = [new RoutingCriteria { Field = RoutingCriteriaField.Genre, Value = "Manga" }] }],
        };
        var (parser, renamer, _) = Build(settings, new ComicParser(settings, Log));
        // The genre list "Manga, Science Fiction" holds Manga as one of its values, so this file
        // meets the rule's criterion.
        var manga = await parser.ParseAndEnrichAsync(MakeComic("a.cbz", "<Series>Akira</Series><Number>1</Number><Publisher>Kodansha</Publisher><Genre>Manga, Science Fiction</Genre>"));
        var other = await parser.ParseAndEnrichAsync(MakeComic("b.cbz", "<Series>Saga</Series><Number>1</Number><Publisher>Image</Publisher><Genre>Fantasy</Genre>"));

        // The separator is appended so that a sibling folder whose name merely begins with "Manga"
        // would not pass.
        Assert.StartsWith(Lib("Manga") + Path.DirectorySeparatorChar, renamer.BuildDestination(manga));
        // The second file meets no rule and lands under the Comics library.
        Assert.StartsWith(Lib("Comics") + Path.DirectorySeparatorChar, renamer.BuildDestination(other));
    }

    [Fact]
    public void Template_is_saved_previewed_and_reset_and_one_with_an_unknown_token_is_refused()
    {
        var settings = new AppSettings();
        var naming = new NamingConventionService(settings, Log);

        var ex = Assert.Throws<ArgumentException>(() => naming.SetTemplate("Movie", "{Title} ({Year})/{Titel}"));
        Assert.Contains("Unknown token: {Titel}", ex.Message);
        Assert.False(settings.NamingConventions.ContainsKey("Movie"));

        naming.SetTemplate("Movie", "{Title}/{Title} ({Year})");
        // Reading through AppSettings.Load shows that SetTemplate also saved the template to disk,
        // not only to this settings object.
        Assert.Equal("{Title}/{Title} ({Year})", AppSettings.Load().NamingConventions["Movie"].Template);
        // The pattern asks for a folder part with no slash or parenthesis, then a file part ending
        // in a space and a four-digit year in parentheses.
        Assert.Matches(@"^[^/(]+/[^/]+ \(\d{4}\)$", naming.GetPreview("Movie", naming.GetTemplate("Movie").Template));
        naming.ResetTemplate("Movie");
        // Resetting brings back the default, whose optional "{Year?}" token may be left empty.
        Assert.Equal("{Title} ({Year?})/{Title} ({Year?})", naming.GetTemplate("Movie").Template);
    }

    [Fact]
    public async Task Comic_archive_is_parsed_from_its_ComicInfo_filed_by_the_template_with_its_cover_recorded_and_rolled_back()
    {
        var settings = new AppSettings { Libraries = [new LibrarySetting { Name = "Comics", Type = "Comic", Path = Lib("Comics") }] };
        var (parser, renamer, history) = Build(settings, new ComicParser(settings, Log));
        var file = MakeComic("saga_007.cbz", "<Series>Saga</Series><Number>7</Number><Year>2012</Year><Publisher>Image Comics</Publisher>");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(file)!, "cover.jpg"), "jpg");
        var parsed = Assert.IsType<ParsedComicMedia>(await parser.ParseAndEnrichAsync(file));
        var dest = renamer.BuildDestination(parsed);

        // Skip is the conflict answer, but the destination is new, so the callback has nothing to
        // refuse here.
        var outcome = await renamer.RenameAsync(parsed, file, dest, _ => MkvConflictChoice.Skip, false, null, CancellationToken.None);

        Assert.Equal(("Saga", "7", "Image Comics", 2012), (parsed.Title, parsed.IssueNumber, parsed.Publisher, parsed.Year));
        // "{Publisher}/{Series} ({Year?})/#{IssuePadded}[ - {Variant}]"; the file level drops its
        // leading '#' as a dangling separator.
        Assert.Equal(Path.Combine(Lib("Comics"), "Image Comics", "Saga (2012)", "#007.cbz"), dest);
        Assert.True(outcome.Success, outcome.Message);
        // The source is gone after success, so the rename is a move, not a copy.
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(dest));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dest)!, "cover.jpg")));
        // A fresh history service reads only what was persisted, so one item here shows the rename
        // was written to disk.
        var item = Assert.Single(new RenameHistoryService(Log).Items);
        Assert.Equal((file, dest), (item.OriginalPath, item.DestinationPath));

        Assert.True(history.RollBack(history.Items[0]));
        Assert.True(File.Exists(file));
        Assert.True(new RenameHistoryService(Log).Items[0].RolledBack);
    }

    [Fact]
    public async Task Rename_onto_an_existing_file_keeps_both_or_skips_as_chosen()
    {
        var settings = new AppSettings { Libraries = [new LibrarySetting { Name = "Comics", Type = "Comic", Path = Lib("Comics") }] };
        var (parser, renamer, _) = Build(settings, new ComicParser(settings, Log));
        var file = MakeComic("saga_007.cbz", "<Series>Saga</Series><Number>7</Number><Publisher>Image</Publisher>");
        var parsed = await parser.ParseAndEnrichAsync(file);
        var dest = renamer.BuildDestination(parsed);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // An existing file at the exact destination forces the conflict callback.
        File.WriteAllText(dest, "older issue");

        // Skip fails the rename and leaves the source in place, which is why the KeepBoth call on
        // the next line can still use the same file.
        var skipped = await renamer.RenameAsync(parsed, file, dest, _ => MkvConflictChoice.Skip, false, null, CancellationToken.None);
        var kept = await renamer.RenameAsync(parsed, file, dest, _ => MkvConflictChoice.KeepBoth, false, null, CancellationToken.None);

        Assert.False(skipped.Success);
        Assert.True(kept.Success);
        Assert.NotEqual(dest, kept.FinalPath);
        Assert.Equal("older issue", File.ReadAllText(dest));
        Assert.True(File.Exists(kept.FinalPath));
    }
}
