using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.ViewModels.Music;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The music library's work behind its view: the folder scan that fills the Artists, Albums and Tracks
/// tables, the artist and album lists (through MusicLibraryReader), an album's tracks, and removal,
/// reorganizing and the manual-management flag. Tags, metadata and art are in the .Tags part.
/// </summary>
public sealed partial class MusicLibraryOperations
{
    private readonly AppSettings _settings;
    private readonly MediaDbContextFactory _factory;
    private readonly MusicLibraryReader _reader;
    private readonly Action<string> _log;

    public MusicLibraryOperations(AppSettings settings, MediaDbContextFactory factory, Action<string> log)
    {
        _settings = settings;
        _factory = factory;
        _reader = new MusicLibraryReader(factory);
        _log = log;
    }

    /// <summary>The artist folders of every Music library, rolled up from the Albums table.</summary>
    public async Task<IEnumerable<MusicLibraryEntry>> LoadArtistsAsync()
        => await _reader.LoadArtistsAsync(_settings.Libraries);

    public async Task<IEnumerable<AlbumEntry>> GetAlbumsAsync(MusicLibraryEntry artist)
        => await _reader.LoadAlbumsAsync(artist.FolderPath, artist.FolderName);

    /// <summary>The album's tracks in disc and track order, as the track list shows them.</summary>
    public Task<List<MusicTrackInfo>> GetTracksAsync(AlbumEntry album) => Task.Run(() =>
    {
        using var db = _factory.Create();
        var rows = db.Tracks.AsNoTracking().Where(t => t.AlbumId == album.DbAlbumId).ToList()
            .OrderBy(t => t.DiscNumber ?? 1).ThenBy(t => t.TrackNumber ?? int.MaxValue).ThenBy(t => t.FilePath)
            .ToList();
        // Disc numbers are shown only when the album has more than one disc: "2-03".
        bool multiDisc = rows.Any(t => (t.DiscNumber ?? 1) > 1);
        return rows.Select(t => new MusicTrackInfo
        {
            TrackLabel = t.TrackNumber is int n ? (multiDisc ? $"{t.DiscNumber ?? 1}-{n:00}" : n.ToString()) : "",
            Title = t.Title,
            Duration = t.DurationSeconds is int s ? $"{s / 60}:{s % 60:00}" : "",
            Artist = t.Artist ?? "",
            FilePath = t.FilePath,
        }).ToList();
    });

    // ── Folder scan ───────────────────────────────────────────────────────────

    /// <summary>
    /// Brings the tables in step with the folders of every reachable Music library (Root/Artist/.../Album,
    /// an album being any folder under an artist folder that holds audio files itself). Tags are read only
    /// from files not seen before; rows whose folder or file is gone are dropped. A root that can't be
    /// reached is left alone, so an unplugged drive loses nothing.
    /// </summary>
    public Task SyncAsync() => Task.Run(() =>
    {
        foreach (var lib in LibraryFolders.For(_settings.Libraries, "Music"))
        {
            if (!Directory.Exists(lib.Path)) continue;
            try { SyncRoot(lib.Path); }
            catch (Exception ex) { _log($"[ERROR][MusicLibrary] Scan of {lib.Path} failed: {ex.Message}"); }
        }
    });

    private void SyncRoot(string root)
    {
        using var db = _factory.Create();
        var albums = db.Albums.ToList().Where(a => LibraryPaths.IsUnderRoot(a.FolderPath, root)).ToList();
        var tracks = db.Tracks.ToList().Where(t => LibraryPaths.IsUnderRoot(t.FilePath, root)).ToList();
        var goneAlbums = albums.Where(a => !Directory.Exists(a.FolderPath)).ToList();
        var goneTracks = tracks.Where(t => !File.Exists(t.FilePath)).ToList();
        db.Albums.RemoveRange(goneAlbums);
        db.Tracks.RemoveRange(goneTracks);

        var albumByFolder = albums.Except(goneAlbums)
            .GroupBy(a => LibraryPaths.Normalize(a.FolderPath!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Id).First(), StringComparer.OrdinalIgnoreCase);
        var knownFiles = tracks.Except(goneTracks).Select(t => LibraryPaths.Normalize(t.FilePath!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int addedAlbums = 0, addedTracks = 0;
        foreach (var artistDir in Directory.EnumerateDirectories(root))
            foreach (var albumDir in Directory.EnumerateDirectories(artistDir, "*", SearchOption.AllDirectories))
            {
                var newFiles = AudioFiles(albumDir)
                    .Where(f => !knownFiles.Contains(LibraryPaths.Normalize(f)))
                    .Select(f => (File: f, Tags: ReadTags(f))).ToList();
                if (newFiles.Count == 0) continue;
                var newTracks = newFiles.Select(f => NewTrack(f.File, f.Tags)).ToList();
                if (!albumByFolder.TryGetValue(LibraryPaths.Normalize(albumDir), out var album))
                {
                    album = NewAlbum(db, Path.GetFileName(artistDir), albumDir, newFiles.Select(f => f.Tags).ToList());
                    db.Albums.Add(album);
                    // The album's id is needed for its tracks.
                    db.SaveChanges();
                    albumByFolder[LibraryPaths.Normalize(albumDir)] = album;
                    addedAlbums++;
                }
                foreach (var t in newTracks) { t.AlbumId = album.Id; db.Tracks.Add(t); }
                addedTracks += newTracks.Count;
            }
        db.SaveChanges();

        // Every album's counts follow its track rows (the removed ones are no longer in Local); an
        // album left with no audio file goes.
        foreach (var album in albumByFolder.Values)
        {
            var own = db.Tracks.Local.Where(t => t.AlbumId == album.Id).ToList();
            if (own.Count == 0) { db.Albums.Remove(album); continue; }
            album.TrackCount = own.Count;
            album.FileSizeBytes = own.Sum(t => t.FileSizeBytes);
            album.DiscCount = Math.Max(1, own.Max(t => t.DiscNumber) ?? 1);
        }
        db.SaveChanges();
        if (addedTracks + goneAlbums.Count + goneTracks.Count > 0)
            _log($"[MusicLibrary] {root}: {addedAlbums} album(s) and {addedTracks} track(s) added, {goneAlbums.Count} album(s) and {goneTracks.Count} track(s) removed");
    }

    private static IEnumerable<string> AudioFiles(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => AppSettings.AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An album row from its first tracks' tags, the folder name standing in for a missing album tag
    /// ("Title (1999)" gives the year too). It is filed under the artist folder's name, the name the
    /// library shows, and that artist's row is added when there is none.
    /// </summary>
    private static DbAlbum NewAlbum(MediaDbContext db, string artistName, string albumDir, List<TrackTags> tags)
    {
        var folderName = Path.GetFileName(albumDir);
        var yearMatch = System.Text.RegularExpressions.Regex.Match(folderName, @"\s*\((\d{4})\)\s*$");
        var artist = db.Artists.Local.FirstOrDefault(a => a.Name == artistName)
                     ?? db.Artists.FirstOrDefault(a => a.Name == artistName);
        if (artist is null)
        {
            artist = new DbArtist { Name = artistName };
            db.Artists.Add(artist);
            db.SaveChanges();
        }
        return new DbAlbum
        {
            Title = First(tags, t => t.Album) ?? (yearMatch.Success ? folderName[..yearMatch.Index] : folderName),
            Artist = First(tags, t => t.AlbumArtist) ?? First(tags, t => t.Artist) ?? artistName,
            ArtistId = artist.Id,
            ReleaseYear = tags.Select(t => t.Year).FirstOrDefault(y => y.HasValue)
                          ?? (yearMatch.Success ? int.Parse(yearMatch.Groups[1].Value) : null),
            Genre = First(tags, t => t.Genre),
            Label = First(tags, t => t.Label),
            HasCoverArt = CoverFiles.Find(albumDir) != null,
            FolderPath = albumDir,
        };
    }

    private static string? First(IEnumerable<TrackTags> tags, Func<TrackTags, string?> field) =>
        tags.Select(field).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>A track row from the file's tags; an untitled track keeps its file name as the title.</summary>
    private static DbTrack NewTrack(string file, TrackTags tags)
    {
        return new DbTrack
        {
            FolderPath = Path.GetDirectoryName(file),
            FilePath = file,
            Title = tags.Title ?? Path.GetFileNameWithoutExtension(file),
            Artist = tags.Artist,
            TrackNumber = tags.Track,
            DiscNumber = tags.Disc,
            DurationSeconds = tags.DurationSeconds,
            FileSizeBytes = new FileInfo(file).Length,
        };
    }

    // ── Removal, manual management, reorganize ─────────────────────────────────

    /// <summary>Removes the rows under the artist's folder, then the artist and its discography rows.</summary>
    public async Task RemoveArtistAsync(MusicLibraryEntry artist)
    {
        await new LibraryContentRemover(_factory, _log).RemoveAsync(artist.FolderPath);
        if (artist.DbArtistId is not int id) return;
        using var db = _factory.Create();
        db.MusicReleases.RemoveRange(db.MusicReleases.Where(r => r.ArtistId == id));
        db.Artists.RemoveRange(db.Artists.Where(a => a.Id == id));
        await db.SaveChangesAsync();
    }

    /// <summary>Removes the album's row and its tracks (everything under its folder).</summary>
    public Task RemoveAlbumAsync(AlbumEntry album)
        => new LibraryContentRemover(_factory, _log).RemoveAsync(album.FolderPath);

    /// <summary>Flips the album's "managed manually" flag (automation leaves such albums alone).</summary>
    public void ToggleManagedManually(AlbumEntry album)
    {
        using var db = _factory.Create();
        var row = db.Albums.FirstOrDefault(a => a.Id == album.DbAlbumId);
        if (row is null) return;
        row.IsManagedManually = !row.IsManagedManually;
        db.SaveChanges();
        album.IsManagedManually = row.IsManagedManually;
        _log($"[MusicLibrary] \"{album.DisplayName}\" managed manually: {row.IsManagedManually}");
    }

    /// <summary>
    /// Where each track under the folder (an album's or an artist's) would go by the naming convention,
    /// for the tracks whose place would change.
    /// </summary>
    public Task<List<(string From, string To)>> PlanReorganizeAsync(string folder, PathBuilderService pathBuilder) => Task.Run(() =>
    {
        using var db = _factory.Create();
        var files = db.Tracks.AsNoTracking().Select(t => t.FilePath).ToList()
            .Where(f => LibraryPaths.IsUnderRoot(f, folder) && File.Exists(f)).Select(f => f!).ToList();
        var plan = new List<(string From, string To)>();
        foreach (var file in files)
        {
            var tags = ReadTags(file);
            var target = pathBuilder.BuildGenericPath(new ParsedMusicMedia
            {
                OriginalName = file,
                Title = tags.Title ?? Path.GetFileNameWithoutExtension(file),
                Year = tags.Year,
                Artist = tags.Artist,
                AlbumArtist = tags.AlbumArtist,
                Album = tags.Album,
                TrackNumber = tags.Track,
                TrackTitle = tags.Title,
                DiscNumber = tags.Disc,
                TotalTracks = tags.TrackCount,
                TotalDiscs = tags.DiscCount,
                Genres = tags.Genre is null ? [] : [tags.Genre],
            }, "Music");
            if (!string.IsNullOrEmpty(target) && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(file), StringComparison.Ordinal))
                plan.Add((file, target));
        }
        return plan;
    });

    /// <summary>
    /// Moves the planned tracks (a target that already exists is skipped, unless only its letter case
    /// differs) and moves the rows with them.
    /// An album whose tracks now share one folder takes that folder, and the files left in its old folder
    /// (cover, cue sheet) follow once no audio is left there; emptied folders are removed. Returns how many
    /// tracks moved.
    /// </summary>
    public Task<int> ApplyReorganizeAsync(IReadOnlyList<(string From, string To)> plan) => Task.Run(() =>
    {
        using var db = _factory.Create();
        var tracks = db.Tracks.ToList();
        var movedAlbums = new HashSet<int>();
        var oldFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int moved = 0;
        foreach (var (from, to) in plan)
        {
            if (!File.Exists(from) || (File.Exists(to) && !LibraryFolderMover.IsCaseOnlyRename(from, to)))
            {
                _log($"[MusicLibrary] Reorganize skipped (source gone or target exists): {from} → {to}");
                continue;
            }
            LibraryFolderMover.MoveFile(from, to);
            moved++;
            oldFolders.Add(Path.GetDirectoryName(from)!);
            var row = tracks.FirstOrDefault(t => string.Equals(t.FilePath, from, StringComparison.OrdinalIgnoreCase));
            if (row is null) continue;
            row.FilePath = to;
            row.FolderPath = Path.GetDirectoryName(to);
            if (row.AlbumId is int albumId) movedAlbums.Add(albumId);
        }

        foreach (var album in db.Albums.Where(a => movedAlbums.Contains(a.Id)).ToList())
        {
            var folders = tracks.Where(t => t.AlbumId == album.Id).Select(t => t.FolderPath!)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (folders.Count != 1 || album.FolderPath is null) continue;
            var oldFolder = album.FolderPath;
            album.FolderPath = folders[0];
            if (Directory.Exists(oldFolder) && !AudioFiles(oldFolder).Any())
                foreach (var leftover in Directory.EnumerateFiles(oldFolder).ToList())
                {
                    var dest = Path.Combine(folders[0], Path.GetFileName(leftover));
                    if (!File.Exists(dest)) LibraryFolderMover.MoveFile(leftover, dest);
                }
        }
        db.SaveChanges();

        // An emptied album folder goes, then its artist folder when that is empty too.
        foreach (var folder in oldFolders)
            for (var dir = folder; dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
            {
                if (LibraryFolders.For(_settings.Libraries, "Music").Any(l => LibraryPaths.Normalize(l.Path).Equals(LibraryPaths.Normalize(dir), StringComparison.OrdinalIgnoreCase)))
                    break;
                Directory.Delete(dir);
            }
        _log($"[MusicLibrary] Reorganized {moved} of {plan.Count} track(s)");
        return moved;
    });
}
