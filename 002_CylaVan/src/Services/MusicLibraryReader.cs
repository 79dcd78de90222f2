/*
 * Builds the music library views from the media database. LoadArtistsAsync groups albums into
 * artist folders under the configured Music libraries and attaches matching artist metadata.
 * LoadAlbumsAsync lists the albums under one artist folder. Each method opens its own short-lived
 * context, reads rows without tracking and disposes the context, then groups and sorts in memory
 * inside a thread-pool task.
 */
using System.IO;
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

internal sealed class MusicLibraryReader
{
    private readonly MediaDbContextFactory _factory;

    public MusicLibraryReader(MediaDbContextFactory factory)
    {
        _factory = factory;
    }

    public Task<List<MusicLibraryEntry>> LoadArtistsAsync(IReadOnlyList<LibrarySetting> libraries)
    {
        return Task.Run(() =>
        {
            List<DbAlbum> albums;
            ILookup<string, DbArtist> artists;
            using (var db = _factory.Create())
            {
                albums = db.Albums.AsNoTracking().ToList();
                // Artist names are matched ignoring case. A lookup tolerates duplicate names, and
                // the code below picks the lowest Id among them.
                artists = db.Artists.AsNoTracking().ToList()
                    .ToLookup(a => a.Name, StringComparer.OrdinalIgnoreCase);
            }

            // Albums with no folder path are skipped, and a missing size counts as zero bytes.
            // Each resulting group carries a folder, an album count (Items), and track and byte
            // totals.
            var entries = LibraryFolderGroups.Group(libraries, "Music",
                    albums.Where(a => !string.IsNullOrWhiteSpace(a.FolderPath)).Select(a => (a.FolderPath!, a.FileSizeBytes ?? 0, a.TrackCount)))
                .Select(g =>
                {
                    // Trailing separators are trimmed first so that "C:\Music\Abba\" yields "Abba"
                    // and not an empty name.
                    var name = Path.GetFileName(g.Folder.TrimEnd('\\', '/'));
                    // An unknown name gives an empty sequence from the lookup, so meta is null and
                    // every metadata field stays null.
                    var meta = artists[name].OrderBy(x => x.Id).FirstOrDefault();
                    return new MusicLibraryEntry
                    {
                        FolderPath = g.Folder,
                        FolderName = name,
                        AlbumCount = g.Items,
                        TrackCount = g.Tracks,
                        SizeDisplay = ByteSize.FormatOrDash(g.Bytes),
                        SizeBytes = g.Bytes,
                        DbArtistId = meta?.Id,
                        Bio = meta?.Bio,
                        Tags = meta?.Tags,
                        PhotoPath = meta?.PhotoPath,
                        LastFmUrl = meta?.LastFmUrl,
                        Listeners = meta?.Listeners,
                    };
                })
                .OrderBy(e => e.FolderName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return entries;
        });
    }

    public Task<List<AlbumEntry>> LoadAlbumsAsync(string artistFolder, string artistName)
    {
        return Task.Run(() =>
        {
            List<DbAlbum> all;
            using (var db = _factory.Create())
                all = db.Albums.AsNoTracking().ToList();

            var albums = LibraryRowSelection.UnderFolder(
                    all,
                    artistFolder,
                    a => a.FolderPath,
                    a => a.ReleaseYear.HasValue || !string.IsNullOrWhiteSpace(a.Genre),
                    a => a.Id)
                .Select(a =>
                {
                    // Fall back to the given artist name when the album has none.
                    if (string.IsNullOrWhiteSpace(a.Artist))
                        a.Artist = artistName;
                    // This changes only the detached in-memory row. The context is already
                    // disposed, so nothing is written back.
                    return AlbumEntry.FromDb(a);
                })
                .OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return albums;
        });
    }
}
