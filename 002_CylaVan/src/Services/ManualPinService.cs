/*
 * Decides whether a parsed media item matches a library entry flagged as managed manually, opening
 * a fresh database context for each check. The check dispatches on content type. TV and movies try
 * provider IDs before a title match, while music, audiobooks, books and comics compare only the
 * lowercased title, or the series name for comics. Any failure is logged as a warning and counts
 * as not pinned.
 */
using System;
using System.Linq;
using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

public sealed class ManualPinService
{
    private readonly MediaDbContextFactory _dbFactory;
    private readonly Action<string> _log;

    public ManualPinService(MediaDbContextFactory dbFactory, Action<string> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    public bool IsPinned(ParsedMediaBase parsed)
    {
        // A null item or blank title is never pinned, and no database is opened.
        if (parsed == null || string.IsNullOrWhiteSpace(parsed.Title)) return false;
        try
        {
            // The context is disposed when the method leaves, including on an exception.
            using var db = _dbFactory.Create();
            // For example, "  The Wire " becomes "the wire" and matches a stored "The Wire",
            // because stored titles are lowercased in the query.
            var title = parsed.Title.Trim().ToLowerInvariant();
            return parsed.ContentType switch
            {
                ContentType.TV        => IsPinnedTv(db, parsed, title),
                ContentType.Movie     => IsPinnedMovie(db, parsed, title),
                ContentType.Music     => db.Albums.Any(a         => a.IsManagedManually && a.Title.ToLower()       == title),
                ContentType.Audiobook => db.Audiobooks.Any(a     => a.IsManagedManually && a.Title.ToLower()       == title),
                ContentType.Book      => db.Books.Any(b          => b.IsManagedManually && b.Title.ToLower()       == title),
                ContentType.Comic     => db.ComicSeries.Any(c    => c.IsManagedManually && c.SeriesName.ToLower() == title),
                _                     => false
            };
        }
        catch (Exception ex)
        {
            _log($"[WARN][Pin] Could not check pinned state for \"{parsed.Title}\": {ex.Message}");
            return false;
        }
    }

    private static bool IsPinnedTv(MediaDbContext db, ParsedMediaBase parsed, string title)
    {
        // IDs come from whichever of ParsedTvMedia or ParsedMedia the object is, preferring the
        // ParsedTvMedia value. Other types give no IDs, leaving only the title check.
        var tw     = parsed as ParsedTvMedia;
        var pm     = parsed as ParsedMedia;
        var tmdbId = tw?.TmdbSeriesId ?? pm?.TmdbSeriesId;
        var tvdbId = tw?.TvdbSeriesId ?? pm?.TvdbSeriesId;
        // The order is TMDB, then TVDB, then title. A miss on an ID falls through, so an item with
        // an unpinned ID can still match a pinned show by title.
        if (tmdbId.HasValue && db.TvShows.Any(s => s.IsManagedManually && s.TmdbId == tmdbId)) return true;
        if (tvdbId.HasValue && db.TvShows.Any(s => s.IsManagedManually && s.TvdbId == tvdbId)) return true;
        return db.TvShows.Any(s => s.IsManagedManually && s.Title.ToLower() == title);
    }

    private static bool IsPinnedMovie(MediaDbContext db, ParsedMediaBase parsed, string title)
    {
        var mw     = parsed as ParsedMovieMedia;
        var pm     = parsed as ParsedMedia;
        var tmdbId = mw?.TmdbMovieId ?? pm?.TmdbMovieId;
        if (tmdbId.HasValue && db.Movies.Any(m => m.IsManagedManually && m.TmdbId == tmdbId)) return true;
        // Without a year, any pinned movie with that title matches. With a year, "Dune" from 2021
        // does not match a pinned "Dune" from 1984.
        return parsed.Year == null
            ? db.Movies.Any(m => m.IsManagedManually && m.Title.ToLower() == title)
            : db.Movies.Any(m => m.IsManagedManually && m.Title.ToLower() == title && m.ReleaseYear == parsed.Year);
    }
}
