using System.Collections.ObjectModel;
using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// The want list: movies, series, albums, books, audiobooks and comics the user wants to get,
/// kept in the WantListItems table and mirrored in Items for the windows to bind. Adding
/// something already listed (same ids, or same title and creator) does nothing and returns false.
/// Call from the UI thread.
/// </summary>
public sealed class WantListService
{
    private readonly MediaDbContextFactory _db;
    private readonly Action<string> _log;

    public ObservableCollection<WantListItem> Items { get; } = [];

    public WantListService(MediaDbContextFactory factory, Action<string> log)
    {
        _db = factory;
        _log = log;
        using var db = _db.Create();
        foreach (var row in db.WantListItems.OrderBy(r => r.DateAdded).ToList())
            Items.Add(FromRow(row));
    }

    // ── Queries ───────────────────────────────────────────────────────────────

    public bool IsInList(int tmdbId) => Items.Any(i => i.TmdbId == tmdbId);

    public bool IsAlbumInList(string artist, string album)
        => Items.Any(i => i.MediaType == "Music" && Same(i.ArtistName, artist) && Same(i.Title, album));

    public bool IsBookInList(string title, string? author) => HasTitled("Book", title, author);

    public bool IsAudiobookInList(string title, string? author) => HasTitled("Audiobook", title, author);

    /// <summary>True when the series itself is listed (not just one of its issues).</summary>
    public bool IsComicSeriesInList(string title)
        => Items.Any(i => i.MediaType == "Comic" && string.IsNullOrEmpty(i.IssueNumber) && Same(i.Title, title));

    /// <summary>An author given on either side must match; a missing one matches any.</summary>
    private bool HasTitled(string type, string title, string? author)
        => Items.Any(i => i.MediaType == type && Same(i.Title, title)
                          && (string.IsNullOrWhiteSpace(author) || string.IsNullOrWhiteSpace(i.Author) || Same(i.Author, author)));

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    // ── Adding ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Adds a movie or series. It counts as listed already when an item of the same type has the
    /// same TMDB or TVDB id, or, when it has no ids, the same title and year.
    /// </summary>
    public bool TryAddItem(WantListItem item)
    {
        var dup = Items.Any(i => i.MediaType == item.MediaType &&
            ((item.TmdbId.HasValue && i.TmdbId == item.TmdbId) ||
             (item.TvdbId.HasValue && i.TvdbId == item.TvdbId) ||
             (!item.TmdbId.HasValue && !item.TvdbId.HasValue && Same(i.Title, item.Title) && i.ReleaseYear == item.ReleaseYear)));
        return !dup && Add(item);
    }

    /// <summary>
    /// Adds an album. The table keeps the first existing file (for a partly owned album); it has
    /// no column for the MusicBrainz release-group id.
    /// </summary>
    public bool AddMissingAlbum(string artist, string album, int? year, IEnumerable<string>? filePaths,
        string? coverUrl, string? mbReleaseGroupId)
    {
        if (IsAlbumInList(artist, album)) return false;
        return Add(new WantListItem
        {
            MediaType = "Music", Title = album, ArtistName = artist, ReleaseYear = year,
            PosterUrl = coverUrl ?? "", ExistingFilePath = filePaths?.FirstOrDefault(),
        });
    }

    public bool AddMissingBook(string title, string? author, string? isbn, string? series, double? seriesPosition,
        int? year, string? coverUrl)
    {
        if (IsBookInList(title, author)) return false;
        return Add(new WantListItem
        {
            MediaType = "Book", Title = title, Author = author, Isbn = isbn, SeriesName = series,
            SeriesPosition = seriesPosition, ReleaseYear = year, PosterUrl = coverUrl ?? "",
        });
    }

    public bool AddMissingAudiobook(string title, string? author, string? asin, string? series, double? seriesPosition,
        int? year, string? coverUrl)
    {
        if (IsAudiobookInList(title, author)) return false;
        return Add(new WantListItem
        {
            MediaType = "Audiobook", Title = title, Author = author, Asin = asin, SeriesName = series,
            SeriesPosition = seriesPosition, ReleaseYear = year, PosterUrl = coverUrl ?? "",
        });
    }

    /// <summary>Adds a whole comic series (the table has no column for its issue count).</summary>
    public bool AddMissingComicSeries(string title, int? issueCount, string? coverUrl)
    {
        if (IsComicSeriesInList(title)) return false;
        return Add(new WantListItem { MediaType = "Comic", Title = title, PosterUrl = coverUrl ?? "" });
    }

    /// <summary>Adds one issue of a comic series, unless that issue is listed already.</summary>
    public bool AddMissingComicIssue(string seriesName, string issueNumber)
    {
        if (Items.Any(i => i.MediaType == "Comic" && Same(i.Title, seriesName) && Same(i.IssueNumber, issueNumber)))
            return false;
        return Add(new WantListItem { MediaType = "Comic", Title = seriesName, IssueNumber = issueNumber });
    }

    private bool Add(WantListItem item)
    {
        using var db = _db.Create();
        db.WantListItems.Add(ToRow(item, new DbWantListItem { Id = item.Id }));
        db.SaveChanges();
        Items.Add(item);
        _log($"[WantList] Added {item.MediaType}: {item.SearchQuery}");
        return true;
    }

    // ── Changing ──────────────────────────────────────────────────────────────

    /// <summary>Writes an edited item (type, acquired, search terms...) back to its row.</summary>
    public void Save(WantListItem item)
    {
        using var db = _db.Create();
        var row = db.WantListItems.Find(item.Id);
        if (row is null) return;
        ToRow(item, row);
        db.SaveChanges();
    }

    public void Remove(WantListItem item)
    {
        using var db = _db.Create();
        var row = db.WantListItems.Find(item.Id);
        if (row is not null)
        {
            db.WantListItems.Remove(row);
            db.SaveChanges();
        }
        Items.Remove(item);
    }

    public void MarkAcquired(WantListItem item, bool acquired)
    {
        item.IsAcquired = acquired;
        Save(item);
    }

    /// <summary>Removes every acquired item.</summary>
    public void ClearCompleted()
    {
        var done = Items.Where(i => i.IsAcquired).ToList();
        if (done.Count == 0) return;
        var ids = done.Select(i => i.Id).ToList();
        using var db = _db.Create();
        db.WantListItems.RemoveRange(db.WantListItems.Where(r => ids.Contains(r.Id)).ToList());
        db.SaveChanges();
        foreach (var i in done) Items.Remove(i);
        _log($"[WantList] Cleared {done.Count} acquired item(s)");
    }

    // ── Row mapping ───────────────────────────────────────────────────────────

    private static WantListItem FromRow(DbWantListItem r) => new()
    {
        Id = r.Id, Title = r.Title, MediaType = r.MediaType, TmdbId = r.TmdbId, TvdbId = r.TvdbId,
        ReleaseYear = r.ReleaseYear, PosterUrl = r.PosterUrl, Overview = r.Overview, IsAcquired = r.IsAcquired,
        ArtistName = r.ArtistName, Author = r.Author, Isbn = r.Isbn, Asin = r.Asin, SeriesName = r.SeriesName,
        SeriesPosition = r.SeriesPosition, IssueNumber = r.IssueNumber, CustomSearchTerms = r.CustomSearchTerms,
        ExistingFilePath = r.ExistingFilePath,
    };

    private static DbWantListItem ToRow(WantListItem i, DbWantListItem r)
    {
        r.Title = i.Title; r.MediaType = i.MediaType; r.TmdbId = i.TmdbId; r.TvdbId = i.TvdbId;
        r.ReleaseYear = i.ReleaseYear; r.PosterUrl = i.PosterUrl; r.Overview = i.Overview; r.IsAcquired = i.IsAcquired;
        r.ArtistName = i.ArtistName; r.Author = i.Author; r.Isbn = i.Isbn; r.Asin = i.Asin; r.SeriesName = i.SeriesName;
        r.SeriesPosition = i.SeriesPosition; r.IssueNumber = i.IssueNumber; r.CustomSearchTerms = i.CustomSearchTerms;
        r.ExistingFilePath = i.ExistingFilePath;
        return r;
    }
}
