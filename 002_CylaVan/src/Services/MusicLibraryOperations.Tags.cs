using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.ContextMenus;
using CylaVan.Services.Data;
using CylaVan.Views;

namespace CylaVan.Services;

/// <summary>The music library's tag editing (TagLib), artist and album metadata and album art.</summary>
public sealed partial class MusicLibraryOperations
{
    /// <summary>What a field shows when the files hold different values; it is never written.</summary>
    public const string MultipleValues = "(multiple values)";

    /// <summary>The tags of one file that the library keeps or edits; every field null when unreadable.</summary>
    private sealed record TrackTags(string? Title, string? Artist, string? AlbumArtist, string? Album, int? Year,
        string? Genre, string? Label, int? Track, int? TrackCount, int? Disc, int? DiscCount, int? DurationSeconds);

    private static TrackTags ReadTags(string file)
    {
        try
        {
            using var f = TagLib.File.Create(file);
            var t = f.Tag;
            // TagLib gives 0 for a number that is not set.
            return new TrackTags(Blank(t.Title), Blank(t.FirstPerformer), Blank(t.FirstAlbumArtist), Blank(t.Album),
                t.Year > 0 ? (int)t.Year : null, Blank(t.FirstGenre), Blank(t.Publisher),
                t.Track > 0 ? (int)t.Track : null, t.TrackCount > 0 ? (int)t.TrackCount : null,
                t.Disc > 0 ? (int)t.Disc : null, t.DiscCount > 0 ? (int)t.DiscCount : null,
                f.Properties is { Duration.TotalSeconds: > 0 } p ? (int)Math.Round(p.Duration.TotalSeconds) : null);
        }
        catch (Exception)
        {
            return new TrackTags(null, null, null, null, null, null, null, null, null, null, null, null);
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? TagValue(TrackTags t, string fieldKey) => fieldKey switch
    {
        "Artist" => t.Artist,
        "AlbumArtist" => t.AlbumArtist,
        "Album" => t.Album,
        "Year" => t.Year?.ToString(),
        "Genre" => t.Genre,
        "Label" => t.Label,
        _ => null,
    };

    /// <summary>
    /// The batch-editable fields (MusicTrackMenuBuilder.BatchEditableFields, or the given ones) with the
    /// value the files share, or MultipleValues.
    /// </summary>
    public List<BatchFieldDefinition> TrackTagFields(IReadOnlyList<string> files, IEnumerable<string>? fieldKeys = null)
    {
        var tags = files.Select(ReadTags).ToList();
        return (fieldKeys ?? MusicTrackMenuBuilder.BatchEditableFields).Select(key =>
        {
            var values = tags.Select(t => TagValue(t, key) ?? "").Distinct().ToList();
            return new BatchFieldDefinition
            {
                FieldKey = key,
                Label = key == "AlbumArtist" ? "Album Artist" : key,
                CurrentDisplay = values.Count == 1 ? values[0] : MultipleValues,
            };
        }).ToList();
    }

    /// <summary>
    /// Writes the changed fields into each file's tags (an empty value clears the field; a year that is
    /// not a number is left alone), then brings the track rows and their albums' rows in step. Returns
    /// how many files were written; a file that fails is logged and skipped.
    /// </summary>
    public Task<int> WriteTrackTagsAsync(IReadOnlyList<string> files, IReadOnlyList<(string FieldKey, string NewValue)> changes) => Task.Run(() =>
    {
        var apply = changes.Where(c => c.NewValue != MultipleValues).ToList();
        int written = 0;
        foreach (var file in files)
        {
            try
            {
                using var f = TagLib.File.Create(file);
                foreach (var (key, value) in apply)
                    SetTag(f.Tag, key, value.Trim());
                f.Save();
                written++;
            }
            catch (Exception ex)
            {
                _log($"[MusicLibrary] Tag write failed for {file}: {ex.Message}");
            }
        }

        using var db = _factory.Create();
        var rows = db.Tracks.ToList().Where(t => files.Contains(t.FilePath!, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var row in rows)
        {
            var t = ReadTags(row.FilePath!);
            row.Title = t.Title ?? Path.GetFileNameWithoutExtension(row.FilePath!);
            row.Artist = t.Artist;
        }
        // The album-wide fields go onto the albums the files belong to.
        var albumIds = rows.Select(r => r.AlbumId).OfType<int>().Distinct().ToList();
        foreach (var album in db.Albums.Where(a => albumIds.Contains(a.Id)).ToList())
            foreach (var (key, value) in apply)
            {
                var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                switch (key)
                {
                    case "Album" when v != null: album.Title = v; break;
                    case "AlbumArtist": album.Artist = v; break;
                    case "Year" when v == null || int.TryParse(v, out _): album.ReleaseYear = v == null ? null : int.Parse(v); break;
                    case "Genre": album.Genre = v; break;
                    case "Label": album.Label = v; break;
                }
                album.LastUpdated = DateTime.UtcNow;
            }
        db.SaveChanges();
        _log($"[MusicLibrary] Tags written to {written} of {files.Count} file(s): {string.Join(", ", apply.Select(c => c.FieldKey))}");
        return written;
    });

    private static void SetTag(TagLib.Tag tag, string key, string value)
    {
        var list = value.Length == 0 ? Array.Empty<string>() : [value];
        switch (key)
        {
            case "Artist": tag.Performers = list; break;
            case "AlbumArtist": tag.AlbumArtists = list; break;
            case "Album": tag.Album = value.Length == 0 ? null : value; break;
            case "Year" when value.Length == 0: tag.Year = 0; break;
            case "Year" when uint.TryParse(value, out var year): tag.Year = year; break;
            case "Genre": tag.Genres = list; break;
            case "Label": tag.Publisher = value.Length == 0 ? null : value; break;
        }
    }

    /// <summary>The files of the album's tracks, for editing its tags.</summary>
    public List<string> AlbumFiles(AlbumEntry album)
    {
        using var db = _factory.Create();
        return db.Tracks.Where(t => t.AlbumId == album.DbAlbumId && t.FilePath != null)
            .Select(t => t.FilePath!).ToList();
    }

    // ── Artist metadata ───────────────────────────────────────────────────────

    /// <summary>The artist's stored details that Edit Metadata offers.</summary>
    public List<BatchFieldDefinition> ArtistFields(MusicLibraryEntry artist)
    {
        using var db = _factory.Create();
        var row = db.Artists.FirstOrDefault(a => a.Id == artist.DbArtistId) ?? new DbArtist();
        return
        [
            new() { FieldKey = "MusicBrainzArtistId", Label = "MusicBrainz ID", CurrentDisplay = row.MusicBrainzArtistId },
            new() { FieldKey = "DiscogsArtistId", Label = "Discogs ID", CurrentDisplay = row.DiscogsArtistId },
            new() { FieldKey = "Country", Label = "Country", CurrentDisplay = row.Country },
            new() { FieldKey = "Formed", Label = "Formed", CurrentDisplay = row.Formed },
            new() { FieldKey = "Disbanded", Label = "Disbanded", CurrentDisplay = row.Disbanded },
            new() { FieldKey = "Bio", Label = "Biography", CurrentDisplay = row.Bio },
        ];
    }

    /// <summary>
    /// Saves edited artist details (the row is added when the artist has none). Discography tracking
    /// is on while a MusicBrainz or Discogs id is known.
    /// </summary>
    public void SaveArtistFields(MusicLibraryEntry artist, IReadOnlyList<(string FieldKey, string NewValue)> changes)
    {
        using var db = _factory.Create();
        var row = ArtistRow(db, artist);
        foreach (var (key, value) in changes)
        {
            var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            switch (key)
            {
                case "MusicBrainzArtistId": row.MusicBrainzArtistId = v; break;
                case "DiscogsArtistId": row.DiscogsArtistId = v; break;
                case "Country": row.Country = v; break;
                case "Formed": row.Formed = v; break;
                case "Disbanded": row.Disbanded = v; break;
                case "Bio": row.Bio = v; break;
            }
        }
        row.DiscographyEnabled = row.MusicBrainzArtistId != null || row.DiscogsArtistId != null;
        row.LastUpdated = DateTime.UtcNow;
        db.SaveChanges();
        artist.DbArtistId = row.Id;
        artist.Bio = row.Bio;
    }

    /// <summary>
    /// Finds the artist on MusicBrainz by its folder name; where several share the name, the one whose
    /// release groups match the albums on disk wins. The match's id, country and dates are saved and
    /// discography tracking is switched on. Null when no candidate could be chosen.
    /// </summary>
    public async Task<MusicBrainzArtistResult?> FetchArtistMetadataAsync(MusicLibraryEntry artist, MusicBrainzClient mb)
    {
        var candidates = await mb.SearchArtistCandidatesAsync(artist.FolderName);
        var titles = (await GetAlbumsAsync(artist)).Select(a => a.Title).ToList();
        var best = await mb.ResolveArtistCandidateAsync(candidates, titles);
        if (best is null)
        {
            _log($"[MusicLibrary] No MusicBrainz match chosen for \"{artist.FolderName}\" ({candidates.Count} candidate(s))");
            return null;
        }
        using var db = _factory.Create();
        var row = ArtistRow(db, artist);
        row.MusicBrainzArtistId = best.MbId;
        row.Country = best.Country ?? row.Country;
        row.Formed = best.Formed ?? row.Formed;
        row.Disbanded = best.Disbanded ?? row.Disbanded;
        row.DiscographyEnabled = true;
        row.LastUpdated = DateTime.UtcNow;
        await db.SaveChangesAsync();
        artist.DbArtistId = row.Id;
        _log($"[MusicLibrary] \"{artist.FolderName}\" matched to MusicBrainz {best.Name} ({best.MbId})");
        return best;
    }

    /// <summary>The artist's row, added under its folder name when there is none.</summary>
    private static DbArtist ArtistRow(MediaDbContext db, MusicLibraryEntry artist)
    {
        var row = db.Artists.FirstOrDefault(a => a.Id == artist.DbArtistId)
                  ?? db.Artists.FirstOrDefault(a => a.Name == artist.FolderName);
        if (row is null)
        {
            row = new DbArtist { Name = artist.FolderName };
            db.Artists.Add(row);
        }
        return row;
    }

    // ── Album metadata and art ────────────────────────────────────────────────

    /// <summary>
    /// The fields where the fetched details differ from the album (fields the provider left empty are
    /// not offered), as (FieldKey, Current, NewValue).
    /// </summary>
    public static List<(string FieldKey, string Current, string NewValue)> AlbumChanges(AlbumEntry album, MusicAlbumDetails details)
    {
        var pairs = new (string Key, string? Current, string? Fetched)[]
        {
            ("Album", album.Title, details.Title),
            ("AlbumArtist", album.Artist, details.Artist),
            ("Year", album.Year?.ToString(), details.Year?.ToString()),
            ("Genre", album.Genre, details.Genres.FirstOrDefault()),
            ("Label", album.Label, details.Label),
        };
        return pairs.Where(p => !string.IsNullOrWhiteSpace(p.Fetched)
                                && !string.Equals(p.Current?.Trim(), p.Fetched!.Trim(), StringComparison.Ordinal))
            .Select(p => (p.Key, p.Current ?? "", p.Fetched!.Trim())).ToList();
    }

    /// <summary>Where an album's cover is saved.</summary>
    public static string AlbumCoverPath(AlbumEntry album) => Path.Combine(album.FolderPath, "cover.jpg");

    /// <summary>Downloads the first album art candidate the providers offer as the album's cover; false when none came.</summary>
    public async Task<bool> DownloadAlbumArtAsync(AlbumEntry album, ArtAggregatorService art)
    {
        var candidates = await art.GetAlbumArtCandidatesAsync(album.Title, album.Artist ?? "");
        var saved = await art.AutoPickAndDownloadAsync(candidates.Where(c => !string.IsNullOrEmpty(c.Url)), AlbumCoverPath(album));
        if (saved != null) MarkCover(album);
        return saved != null;
    }

    /// <summary>Saves the chosen art as the album's cover; false when the download failed.</summary>
    public async Task<bool> SaveAlbumArtAsync(AlbumEntry album, ArtCandidate chosen)
    {
        var saved = await ArtCacheService.DownloadToFileAsync(chosen.Url, AlbumCoverPath(album), null, _log);
        if (saved != null) MarkCover(album);
        return saved != null;
    }

    private void MarkCover(AlbumEntry album)
    {
        using var db = _factory.Create();
        var row = db.Albums.FirstOrDefault(a => a.Id == album.DbAlbumId);
        if (row is null) return;
        row.HasCoverArt = true;
        db.SaveChanges();
    }
}
