/*
 * Drives MusicLibraryOperations and MusicDiscographyService against real MP3 files and a database
 * under a temporary AppData folder. Before any test runs, the constructor writes two tagged tracks
 * into an artist/album folder inside the Music library. Most tests call SyncAsync first so the
 * scan turns those files into artist, album and track rows that LoadArtistsAsync, GetAlbumsAsync
 * and GetTracksAsync then read. Tests that use metadata providers start a StandInServer, point the
 * matching base URL in _settings at it, and build the clients with those settings.
 */
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.StandIn;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The music library: the folder scan and the artist, album and track lists, tag editing, and discography
/// tracking against the MusicBrainz and Cover Art Archive stand-ins. Each test makes a Music library of
/// TagLib-tagged MP3 files in a temporary folder. The discography service reads App.DbFactory, so the
/// tests share the "AppData" collection.
/// </summary>
[Collection("AppData")]
public class MusicTests : IDisposable
{
    /// <summary>
    /// The MusicBrainz artist id and release-group id that the tests expect the StandInServer's
    /// records to carry.
    /// </summary>
    private const string DaftPunkMbid = "056e4f3e-d505-4dad-8ec1-d04f521cbb56";
    private const string DiscoveryGroup = "48117b82-8f4e-4b6a-9b6a-3bde0f1ef0c6";
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-music-").FullName;
    private readonly AppSettings _settings = new() { EnableFileLogging = false };
    /// <summary>
    /// Built once per test, with a no-op logger, and reused by every step of that test.
    /// </summary>
    private readonly MusicLibraryOperations _ops;
    private readonly string _album;

    public MusicTests()
    {
        AppSettings.AppDataFolder = _dir;
        App.Initialize();
        var root = Path.Combine(_dir, "Music");
        _settings.Libraries.Add(new LibrarySetting { Name = "Music", Path = root, Type = "Music" });
        // The album folder carries the year in parentheses. The scan shows it as the album's
        // DisplayName, and reorganizing moves the tracks to a folder named "Homework" without the
        // year.
        _album = Path.Combine(root, "Daft Punk", "Homework (1997)");
        Directory.CreateDirectory(_album);
        WriteMp3(Path.Combine(_album, "01 Daftendirekt.mp3"), "Daftendirekt", 1);
        WriteMp3(Path.Combine(_album, "02 WDPK 83.7 FM.mp3"), "WDPK 83.7 FM", 2);
        // Takes App.DbFactory, so it must come after App.Initialize has set up this test's
        // database.
        _ops = new MusicLibraryOperations(_settings, App.DbFactory, _ => { });
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Forty silent MPEG-1 layer III frames (about a second), then the tags.</summary>
    private static void WriteMp3(string path, string title, uint track)
    {
        // Only the first four bytes of each frame are set, as its header; the remaining bytes stay
        // zero.
        var frame = new byte[417];
        (frame[0], frame[1], frame[2], frame[3]) = ((byte)0xFF, (byte)0xFB, (byte)0x90, (byte)0x64);
        // The audio frames are written before TagLib opens the file, since TagLib reads the
        // existing stream to open it and Save then adds the tags. The 40 frames give the "0:01"
        // duration the scan test expects.
        using (var fs = File.Create(path))
            for (int i = 0; i < 40; i++) fs.Write(frame);
        using var f = TagLib.File.Create(path);
        f.Tag.Title = title;
        f.Tag.Performers = ["Daft Punk"];
        f.Tag.Album = "Homework";
        f.Tag.Year = 1997;
        f.Tag.Track = track;
        f.Save();
    }

    /// <summary>
    /// Re-read on every access so asserts see renames and deletions. Sorting puts "01 …" before "02
    /// …", so Files[1] is the second track.
    /// </summary>
    private string[] Files => Directory.GetFiles(_album).Order().ToArray();

    [Fact]
    public async Task Scan_lists_the_artist_its_album_and_tracks_and_drops_a_deleted_track()
    {
        await _ops.SyncAsync();

        var artist = Assert.Single(await _ops.LoadArtistsAsync());
        Assert.Equal("Daft Punk", artist.FolderName);
        Assert.Equal(1, artist.AlbumCount);
        Assert.NotNull(artist.DbArtistId);
        var album = Assert.Single(await _ops.GetAlbumsAsync(artist));
        Assert.Equal(("Homework (1997)", 2, "Daft Punk"), (album.DisplayName, album.TrackCount, album.Artist));
        var tracks = await _ops.GetTracksAsync(album);
        // Track labels come from the Track tag set in WriteMp3.
        Assert.Equal(["1", "2"], tracks.Select(t => t.TrackLabel));
        Assert.Equal(["Daftendirekt", "WDPK 83.7 FM"], tracks.Select(t => t.Title));
        Assert.Equal("0:01", tracks[0].Duration);

        // Deletes the second track; the next SyncAsync must drop its row and lower the album's
        // track count to 1.
        File.Delete(Files[1]);
        await _ops.SyncAsync();
        album = Assert.Single(await _ops.GetAlbumsAsync(artist));
        Assert.Equal(1, album.TrackCount);
        Assert.Single(await _ops.GetTracksAsync(album));
    }

    [Fact]
    public async Task Batch_edit_writes_the_ticked_tags_into_both_files_and_the_album_row()
    {
        await _ops.SyncAsync();
        var album = Assert.Single(await _ops.GetAlbumsAsync(Assert.Single(await _ops.LoadArtistsAsync())));

        // WriteTrackTagsAsync takes the files and (field, value) pairs and returns how many files
        // it wrote. AlbumArtist is given the MultipleValues placeholder, which the assert below
        // shows is left unwritten.
        var written = await _ops.WriteTrackTagsAsync(Files,
            [("Genre", "House"), ("Label", "Virgin"), ("Year", "1996"), ("AlbumArtist", MusicLibraryOperations.MultipleValues)]);

        Assert.Equal(2, written);
        foreach (var file in Files)
        {
            using var f = TagLib.File.Create(file);
            Assert.Equal(("House", "Virgin", 1996u), (f.Tag.FirstGenre, f.Tag.Publisher, f.Tag.Year));
            // The "(multiple values)" placeholder is never written.
            Assert.Null(f.Tag.FirstAlbumArtist);
        }
        // TrackTagFields reads the values back across the files. Album is still "Homework" because
        // it was not among the edits.
        var fields = _ops.TrackTagFields(Files).ToDictionary(d => d.FieldKey, d => d.CurrentDisplay);
        Assert.Equal(("House", "1996", "Homework"), (fields["Genre"], fields["Year"], fields["Album"]));
        var row = Assert.Single(await _ops.GetAlbumsAsync(Assert.Single(await _ops.LoadArtistsAsync())));
        // The album row keeps its id while taking the new genre, label and year, so the edit
        // updates the existing row.
        Assert.Equal((album.DbAlbumId, "House", "Virgin", 1996), (row.DbAlbumId, row.Genre, row.Label, row.Year));
    }

    [Fact]
    public async Task Reorganize_moves_the_tracks_where_the_naming_convention_puts_them_and_the_cover_follows()
    {
        // A cover file beside the tracks, to show that non-track files follow the move.
        File.WriteAllBytes(Path.Combine(_album, "cover.jpg"), [0xFF, 0xD8, 0xFF]);
        await _ops.SyncAsync();
        var artist = Assert.Single(await _ops.LoadArtistsAsync());
        var pathBuilder = new PathBuilderService(_settings, new MediaParser(_settings, [], _ => { }),
            new DirectoryCacheService(), new NamingConventionService(_settings, _ => { }));

        // Plans moves for everything under the artist folder; each move's To is where the naming
        // convention puts the track.
        var plan = await _ops.PlanReorganizeAsync(artist.FolderPath, pathBuilder);
        var target = Path.Combine(artist.FolderPath, "Homework");
        Assert.Equal([Path.Combine(target, "01 - Daftendirekt.mp3"), Path.Combine(target, "02 - WDPK 83.7 FM.mp3")],
            plan.Select(m => m.To).Order());

        // Returns the number of tracks moved. Once they are moved, the old album folder is removed
        // and the cover ends up in the new one.
        Assert.Equal(2, await _ops.ApplyReorganizeAsync(plan));
        Assert.False(Directory.Exists(_album));
        Assert.True(File.Exists(Path.Combine(target, "cover.jpg")));
        // A fresh scan is needed for the album row to point at the new folder.
        await _ops.SyncAsync();
        var album = Assert.Single(await _ops.GetAlbumsAsync(artist));
        Assert.Equal((target, 2), (album.FolderPath, album.TrackCount));
        Assert.All(await _ops.GetTracksAsync(album), t => Assert.StartsWith(target, t.FilePath));
        // Planning again after the move yields nothing, since every track already sits where the
        // convention puts it.
        Assert.Empty(await _ops.PlanReorganizeAsync(artist.FolderPath, pathBuilder));
    }

    [Fact]
    public async Task Fetched_artist_discography_matches_the_owned_album_and_lists_the_rest_as_missing()
    {
        await using var server = await StandInServer.StartAsync();
        _settings.MusicBrainzBaseUrl = server.Url("musicbrainz");
        _settings.CoverArtArchiveBaseUrl = server.Url("coverartarchive");
        using var mb = new MusicBrainzClient(_ => { }, _settings);
        await _ops.SyncAsync();
        var artist = Assert.Single(await _ops.LoadArtistsAsync());

        // Looks the artist up on MusicBrainz and returns the match, with its id, country and year
        // formed.
        var match = await _ops.FetchArtistMetadataAsync(artist, mb);
        Assert.Equal((DaftPunkMbid, "FR", "1993"), (match?.MbId, match?.Country, match?.Formed));

        var discography = new MusicDiscographyService(_settings, mb, new DiscogsClient(_settings, _ => { }), _ => { });
        // Refreshes by database artist id, which SyncAsync set on the artist.
        await discography.RefreshDiscographyForArtistAsync(artist.DbArtistId!.Value, CancellationToken.None);

        // Homework is owned locally, so Discovery is the only release listed as missing.
        var missing = Assert.Single(await discography.GetMissingAlbumsForArtistAsync(artist.DbArtistId!.Value));
        Assert.Equal(("Discovery", 2001, DiscoveryGroup), (missing.Title, missing.ReleaseYear, missing.MusicBrainzReleaseGroupId));
        // The cover URL points at the server's images route, not at the Cover Art Archive route
        // itself.
        Assert.Equal(server.Url("images") + "/coverartarchive/discovery-s.jpg", missing.CoverUrl);
        using var db = App.DbFactory.Create();
        var owned = db.MusicReleases.Single(r => r.Title == "Homework");
        Assert.True(owned.IsInLibrary);
        // The owned release is linked to the local album row as well as flagged IsInLibrary.
        Assert.Equal(db.Albums.Single().Id, owned.MatchedAlbumId);
        Assert.NotNull(db.Artists.Single().DiscographyFetchedAt);
    }

    [Fact]
    public async Task A_release_group_shared_by_two_tracked_artists_is_listed_for_each()
    {
        await using var server = await StandInServer.StartAsync();
        _settings.MusicBrainzBaseUrl = server.Url("musicbrainz");
        _settings.CoverArtArchiveBaseUrl = server.Url("coverartarchive");
        using var mb = new MusicBrainzClient(_ => { }, _settings);
        // Two artist rows share one MusicBrainz id, so both refreshes receive the same release
        // groups.
        DbArtist[] artists = [new() { Name = "Daft Punk", MusicBrainzArtistId = DaftPunkMbid },
                              new() { Name = "Daft Punk (duo)", MusicBrainzArtistId = DaftPunkMbid }];
        using (var db = App.DbFactory.Create())
        {
            db.Artists.AddRange(artists);
            // SaveChanges fills in each entity's generated Id, which the loops below use.
            db.SaveChanges();
        }
        var discography = new MusicDiscographyService(_settings, mb, new DiscogsClient(_settings, _ => { }), _ => { });

        // Refreshing the second artist must not take the shared release group away from the first,
        // which the next loop checks.
        foreach (var a in artists)
            await discography.RefreshDiscographyForArtistAsync(a.Id, CancellationToken.None);

        foreach (var a in artists)
            Assert.Contains(await discography.GetMissingAlbumsForArtistAsync(a.Id), r => r.MusicBrainzReleaseGroupId == DiscoveryGroup);
    }

    [Fact]
    public async Task Artist_edited_to_a_Discogs_id_gets_its_discography_from_Discogs_on_a_manual_refresh()
    {
        await using var server = await StandInServer.StartAsync();
        _settings.DiscogsBaseUrl = server.Url("discogs");
        await _ops.SyncAsync();
        var artist = Assert.Single(await _ops.LoadArtistsAsync());
        // Gives the artist a Discogs id only; it has no MusicBrainz id set here.
        _ops.SaveArtistFields(artist, [("DiscogsArtistId", "1289")]);

        var discography = new MusicDiscographyService(_settings, new MusicBrainzClient(_ => { }, _settings),
            new DiscogsClient(_settings, _ => { }), _ => { });
        // Refreshes without naming an artist; the assertion shows the edited artist was covered,
        // with Discogs as the source.
        await discography.TriggerManualRefreshAsync();

        // Homework is owned and the single is not an included type, so Discovery alone is missing.
        var missing = Assert.Single(await discography.GetMissingAlbumsForArtistAsync(artist.DbArtistId!.Value));
        Assert.Equal(("Discovery", "1866", "Discogs"), (missing.Title, missing.DiscogsId, missing.Source));
    }

    [Fact]
    public async Task Fetched_album_details_differing_from_the_album_are_written_to_its_tags()
    {
        await using var server = await StandInServer.StartAsync();
        _settings.DeezerBaseUrl = server.Url("deezer");
        // A second album folder beside Homework. WriteMp3 tags its track as Homework (1997), so
        // the fetched details differ from it.
        var folder = Path.Combine(Path.GetDirectoryName(_album)!, "Discovery");
        Directory.CreateDirectory(folder);
        WriteMp3(Path.Combine(folder, "01.mp3"), "One More Time", 1);
        await _ops.SyncAsync();
        var album = (await _ops.GetAlbumsAsync(Assert.Single(await _ops.LoadArtistsAsync()))).Single(a => a.FolderPath == folder);
        using var deezer = new DeezerClient(_settings, _ => { });
        // Single expects exactly one search hit for this album.
        var hit = (await deezer.SearchAlbumAsync("Discovery", "Daft Punk")).Single();

        // AlbumChanges compares the album with the fetched details and returns only the fields
        // that differ, in the order the assertion lists.
        var changes = MusicLibraryOperations.AlbumChanges(album, (await deezer.GetAlbumDetailsAsync(hit.ProviderId))!);
        // The changes are applied to every file of the album through the same tag writer as the
        // batch edit.
        await _ops.WriteTrackTagsAsync(_ops.AlbumFiles(album), changes.Select(c => (c.FieldKey, c.NewValue)).ToList());

        // The album was tagged "Homework" (1997) with no genre or label; the artist already matches.
        Assert.Equal(["Album", "Year", "Genre", "Label"], changes.Select(c => c.FieldKey));
        using var f = TagLib.File.Create(Path.Combine(folder, "01.mp3"));
        Assert.Equal(("Discovery", 2001u, "Electro", "Parlophone (France)"), (f.Tag.Album, f.Tag.Year, f.Tag.FirstGenre, f.Tag.Publisher));
    }

    [Fact]
    public async Task Download_Art_saves_the_album_cover_from_the_providers()
    {
        await using var server = await StandInServer.StartAsync();
        _settings.DeezerBaseUrl = server.Url("deezer");
        _settings.MusicBrainzBaseUrl = server.Url("musicbrainz");
        _settings.CoverArtArchiveBaseUrl = server.Url("coverartarchive");
        using var deezer = new DeezerClient(_settings, _ => { });
        using var mb = new MusicBrainzClient(_ => { }, _settings);
        await _ops.SyncAsync();
        var album = Assert.Single(await _ops.GetAlbumsAsync(Assert.Single(await _ops.LoadArtistsAsync())));

        // Only the first two provider lists of the aggregator are filled; DownloadAlbumArtAsync
        // returns true when it saves a cover.
        Assert.True(await _ops.DownloadAlbumArtAsync(album, new ArtAggregatorService([deezer], [mb, deezer], [], [], [], [], [], _ => { })));

        // The saved file at AlbumCoverPath must hold a valid image, not just exist.
        Assert.True(ImageResizeHelper.IsValidImage(File.ReadAllBytes(MusicLibraryOperations.AlbumCoverPath(album))));
        // Proves the image was fetched over the server's images route.
        Assert.NotEmpty(server.State.Recorded("images"));
    }

    [Fact]
    public async Task Missing_albums_leave_out_an_ignored_release_group_and_excluded_types()
    {
        // An artist with no provider ids; the releases are inserted directly, so no server is
        // needed.
        var artist = new DbArtist { Name = "Daft Punk" };
        using (var db = App.DbFactory.Create())
        {
            db.Artists.Add(artist);
            db.SaveChanges();
            // Four releases, each kept out or let through for a different reason. Discovery is on
            // the ignored list, Alive 2007 has the Live type, and Homework is owned, leaving Human
            // After All.
            db.MusicReleases.AddRange(
                new DbMusicRelease { ArtistId = artist.Id, Title = "Discovery", MusicBrainzReleaseGroupId = DiscoveryGroup },
                new DbMusicRelease { ArtistId = artist.Id, Title = "Human After All", MusicBrainzReleaseGroupId = "rg-haa", ReleaseYear = 2005 },
                new DbMusicRelease { ArtistId = artist.Id, Title = "Alive 2007", AlbumType = "Live", MusicBrainzReleaseGroupId = "rg-live" },
                new DbMusicRelease { ArtistId = artist.Id, Title = "Homework", IsInLibrary = true });
            db.SaveChanges();
        }
        // The ignore list is read from settings when missing albums are listed, so adding the id
        // after the rows exist is enough.
        _settings.Music.IgnoredReleaseGroupIds.Add(DiscoveryGroup);
        var discography = new MusicDiscographyService(_settings, new MusicBrainzClient(_ => { }, _settings),
            new DiscogsClient(_settings, _ => { }), _ => { });

        var missing = await discography.GetMissingAlbumsForArtistAsync(artist.Id);

        Assert.Equal(["Human After All"], missing.Select(r => r.Title));
    }
}
