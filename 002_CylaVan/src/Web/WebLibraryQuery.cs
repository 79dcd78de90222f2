using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Web;

/// <summary>
/// Serves the web UI's library reads for the "view what the app has organised"
/// tabs (TV series → seasons, Movies, Music, Audiobooks, Books, Comics) straight
/// from the stored media database — no scan, no watch, no ffprobe. A read of
/// stored rows; runs at query time.
///
/// Library-scoped: a folder that sits inside a configured library of the
/// requested type is included; anything else is excluded.
/// </summary>
internal sealed class WebLibraryQuery
{
    private readonly MediaDbContextFactory _factory;
    private readonly IReadOnlyList<LibrarySetting> _libraries;
    private readonly Func<string, bool> _isOffline;
    private readonly Func<string, string?> _artistPhoto;

    public WebLibraryQuery(MediaDbContextFactory factory, IReadOnlyList<LibrarySetting> libraries, Func<string, bool> isOffline, Func<string, string?>? artistPhoto = null)
    {
        _factory = factory;
        _libraries = libraries;
        _isOffline = isOffline;
        // When no photo lookup is supplied, every artist gets a null photo, so callers never need
        // a null check.
        _artistPhoto = artistPhoto ?? (_ => null);
    }

    /// <summary>Human size for a library-tile total; an em dash when the cache has no total yet.</summary>
    internal static string FormatLibBytes(long bytes)
    {
        // Zero or a negative total both mean no cached total yet, so they show an em dash instead
        // of "0 B".
        if (bytes <= 0) return "—";
        // Gigabytes get one decimal place and megabytes none, so 1,610,612,736 bytes shows as "1.5
        // GB" and 5,242,880 bytes as "5 MB".
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F0} MB";
        return ByteSize.Format(bytes);
    }

    /// <summary>TV series: every show folder under a TV library, with its season count.</summary>
    public Task<IReadOnlyList<WebTvSeries>> TvAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();

        var showRows = ctx.TvShows.AsNoTracking()
            .Where(s => s.FolderPath != null)
            .Select(s => new { s.Id, s.FolderPath })
            .ToList();

        // This counts seasons, not episodes. Distinct on (ShowId, Season) leaves one row per
        // season that has at least one file, so a show with S01E01, S01E02 and S02E01 counts 2.
        var epCounts = ctx.TvEpisodes.AsNoTracking()
            .Where(e => e.FilePath != null && e.FilePath != "")
            .Select(e => new { e.ShowId, e.Season })
            .Distinct()
            .ToList()
            .GroupBy(x => x.ShowId)
            .ToDictionary(g => g.Key, g => g.Count());

        var result = new List<WebTvSeries>();
        foreach (var s in showRows)
        {
            var lib = OwningLibrary(s.FolderPath!, "TV");
            if (lib == null) continue;
            result.Add(new WebTvSeries(FolderName(s.FolderPath!), s.FolderPath!,
                epCounts.GetValueOrDefault(s.Id), lib.Name, _isOffline(s.FolderPath!)));
        }
        // Sorting ignores case, so "alpha" and "Beta" list in alphabetical order rather than with
        // capitals first.
        return result.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList() as IReadOnlyList<WebTvSeries>;
    });

    /// <summary>One series' seasons (+ Specials) and their episode files.</summary>
    public Task<IReadOnlyList<WebTvSeason>?> TvSeriesAsync(string folderName) => Task.Run(() =>
    {
        using var ctx = _factory.Create();

        // OwningLibrary and FolderName are plain C# methods, so every show row is loaded and
        // filtered in memory. Ordering by Id makes the lowest Id win when two shows in TV
        // libraries share a folder name, ignoring case.
        var show = ctx.TvShows.AsNoTracking()
            .Where(s => s.FolderPath != null)
            .OrderBy(s => s.Id)
            .ToList()
            .FirstOrDefault(s => OwningLibrary(s.FolderPath!, "TV") != null
                && FolderName(s.FolderPath!).Equals(folderName, StringComparison.OrdinalIgnoreCase));
        // Null tells the caller that no series has this name, which differs from a series that
        // exists but has no files and yields an empty list.
        if (show == null) return null;

        var episodes = ctx.TvEpisodes.AsNoTracking()
            .Where(e => e.ShowId == show.Id && e.FilePath != null && e.FilePath != "")
            .Select(e => new { e.Season, e.FilePath, e.FileSizeBytes })
            .ToList();

        var seasons = episodes.GroupBy(e => e.Season)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Season 0 holds specials. Other seasons are zero-padded to two digits, so 3
                // becomes "Season 03" and 12 becomes "Season 12".
                var label = g.Key == 0 ? "Specials" : $"Season {g.Key:00}";
                var eps = g.Select(e => new WebTvEpisode(Path.GetFileName(e.FilePath!), e.FileSizeBytes ?? 0L))
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The season path is the folder its episodes' files are in ("Season 00", "Season 1", ...),
                // which the page joins with an episode's name to play it.
                return new WebTvSeason(label, Path.GetDirectoryName(g.First().FilePath!)!, eps);
            })
            .ToList();
        return seasons as IReadOnlyList<WebTvSeason>;
    });

    /// <summary>Movies: movie folders under a movie library, with their sizes.</summary>
    public Task<IReadOnlyList<WebMovie>> MoviesAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();

        var rows = ctx.Movies.AsNoTracking()
            .Where(m => m.FolderPath != null)
            .Select(m => new { m.Title, m.FolderPath, m.FileSizeBytes })
            .ToList();

        var result = new List<WebMovie>();
        foreach (var m in rows)
        {
            var lib = OwningLibrary(m.FolderPath!, "Movie");
            if (lib == null) continue;
            result.Add(new WebMovie(
                string.IsNullOrWhiteSpace(m.Title) ? FolderName(m.FolderPath!) : m.Title!,
                FolderName(m.FolderPath!), m.FolderPath!, m.FileSizeBytes ?? 0L, lib.Name, _isOffline(m.FolderPath!)));
        }
        return result.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList() as IReadOnlyList<WebMovie>;
    });

    /// <summary>Artists: album folders under each music library, grouped by artist.</summary>
    public Task<IReadOnlyList<WebArtist>> MusicAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();
        var rows = ctx.Albums.AsNoTracking()
            .Where(a => a.FolderPath != null)
            .Select(a => new { a.FolderPath, a.TrackCount, a.FileSizeBytes })
            .ToList();
        // Albums have no artist column, so they are grouped by the folder that holds them within
        // each music library. The grouped folder's name becomes the artist name, and its byte
        // total and track total are summed from its albums.
        var groups = Group("Music", rows.Select(r => (r.FolderPath!, r.FileSizeBytes ?? 0L, r.TrackCount)));
        return groups.Select(g => new WebArtist(FolderName(g.Folder), g.Items, g.Tracks,
                FormatLibBytes(g.Bytes), g.Folder, g.Library, _isOffline(g.Folder), _artistPhoto(FolderName(g.Folder))))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList() as IReadOnlyList<WebArtist>;
    });

    /// <summary>One library group, stamped with its artist photo.</summary>
    private WebArtist Row(FolderGroup g) => new(FolderName(g.Folder), g.Items, g.Tracks,
        FormatLibBytes(g.Bytes), g.Folder, g.Library, _isOffline(g.Folder), _artistPhoto(FolderName(g.Folder)));

    /// <summary>Audiobooks: audiobook folders under each audiobook library, grouped by author.</summary>
    public Task<IReadOnlyList<WebAuthor>> AudiobooksAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();
        var rows = ctx.Audiobooks.AsNoTracking()
            .Where(a => a.FolderPath != null)
            .Select(a => new { a.FolderPath, a.SizeBytes })
            .ToList();
        // Audiobooks and books carry no track count, so 0 is passed in the tracks slot.
        return Authors("Audiobook", rows.Select(r => (r.FolderPath!, r.SizeBytes ?? 0L, 0)));
    });

    /// <summary>Books: book folders under each book library, grouped by author.</summary>
    public Task<IReadOnlyList<WebAuthor>> BooksAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();
        var rows = ctx.Books.AsNoTracking()
            .Where(b => b.FolderPath != null)
            .Select(b => new { b.FolderPath, b.SizeBytes })
            .ToList();
        return Authors("Book", rows.Select(r => (r.FolderPath!, r.SizeBytes ?? 0L, 0)));
    });

    /// <summary>Comics: comic series folders under each comic library, grouped by author.</summary>
    public Task<IReadOnlyList<WebAuthor>> ComicsAsync() => Task.Run(() =>
    {
        using var ctx = _factory.Create();
        var rows = ctx.ComicSeries.AsNoTracking()
            .Where(s => s.FolderPath != null)
            .Select(s => new { s.FolderPath, s.SizeBytes })
            .ToList();
        // Comics are grouped only at exactly depth 2 below the library root, unlike the other
        // author listings, which pass no depth.
        return Authors("Comic", rows.Select(r => (r.FolderPath!, r.SizeBytes ?? 0L, 0)), 2);
    });

    private IReadOnlyList<WebAuthor> Authors(string type,
        IEnumerable<(string FolderPath, long Bytes, int Tracks)> items, int? exactDepth = null)
        => Group(type, items, exactDepth)
            .Select(g => new WebAuthor(FolderName(g.Folder), g.Items,
                FormatLibBytes(g.Bytes), g.Folder, g.Library, _isOffline(g.Folder)))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Groups the given folders per configured library of <paramref name="type"/>
    /// (see <see cref="FolderGroup"/>).
    /// </summary>
    private List<FolderGroup> Group(string type, IEnumerable<(string FolderPath, long Bytes, int Tracks)> items, int? exactDepth = null)
        => LibraryFolderGroups.Group(_libraries, type, items, exactDepth);

    /// <summary>The configured library that owns <paramref name="folder"/> for a media type, or null.</summary>
    private LibrarySetting? OwningLibrary(string folder, string type)
        => LibraryFolderGroups.OwningLibrary(_libraries, folder, type);

    private static readonly char[] Seps = ['\\', '/'];
    /// <summary>
    /// Trimming trailing separators first keeps the name from coming back empty, because
    /// Path.GetFileName returns "" for a path that ends in a separator; for example "D:\TV\Show\"
    /// gives "Show".
    /// </summary>
    private static string FolderName(string folder) => Path.GetFileName(folder.TrimEnd(Seps));
}
