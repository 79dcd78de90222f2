/*
 * Finds library rows whose stored paths fall under a given root and deletes them. IdsUnderAsync
 * pulls id/path pairs for one table into memory and keeps those LibraryPaths.IsUnderRoot accepts.
 * CountAsync and RemoveAsync run it over the same six tables, so on an unchanged database the
 * preview count equals the removal's return value. RemoveAsync also matches tracks by folder or
 * file path, loads every matched entity, and deletes them all in one SaveChanges inside a
 * transaction, then logs per-table counts.
 */
using Microsoft.EntityFrameworkCore;

using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>Deletes every database row (and child rows via cascade) whose FolderPath or FilePath lives under the library root.</summary>
public sealed class LibraryContentRemover(MediaDbContextFactory dbFactory, Action<string>? log = null) {
    private const int Chunk = 500;
    private readonly MediaDbContextFactory _dbFactory = dbFactory;
    private readonly Action<string>? _log = log;

    /// <summary>Loads the rows and filters them in memory with LibraryPaths.IsUnderRoot, so EF doesn't have to translate the path check to SQL.</summary>
    private static async Task<List<int>> IdsUnderAsync<T>(IQueryable<T> rows, Func<T, int> id, Func<T, string?> path, string root)
        => (await rows.ToListAsync()).Where(r => LibraryPaths.IsUnderRoot(path(r), root)).Select(id).ToList();

    /// <summary>Counts rows that would be removed — for the confirm-dialog summary. Read-only.</summary>
    public async Task<int> CountAsync(string? root) {
        using var db = _dbFactory.Create();
        var movieIds = await IdsUnderAsync(db.Movies.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var tvIds    = await IdsUnderAsync(db.TvShows.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var atIds    = await IdsUnderAsync(db.Audiobooks.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var boIds    = await IdsUnderAsync(db.Books.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var alIds    = await IdsUnderAsync(db.Albums.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var coIds    = await IdsUnderAsync(db.ComicSeries.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        // Tracks are not counted, so 2 movies and 3 albums give 5 however many tracks the albums
        // hold.
        return movieIds.Count + tvIds.Count + atIds.Count + boIds.Count + alIds.Count + coIds.Count;
    }

    /// <summary>Removes every matching row in a single transaction. Returns how many top-level rows were deleted. Child rows are removed by the EF cascade rules defined in MediaDbContext.</summary>
    public async Task<int> RemoveAsync(string? root) {
        using var db = _dbFactory.Create();
        var movieIds = await IdsUnderAsync(db.Movies.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var tvIds    = await IdsUnderAsync(db.TvShows.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var atIds    = await IdsUnderAsync(db.Audiobooks.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var boIds    = await IdsUnderAsync(db.Books.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var alIds    = await IdsUnderAsync(db.Albums.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        var coIds    = await IdsUnderAsync(db.ComicSeries.Select(x => new { x.Id, x.FolderPath }), x => x.Id, x => x.FolderPath, root!);
        // Uses the same six sums as CountAsync; tracks matched below are deleted and logged but
        // not added to this total.
        int removed = movieIds.Count + tvIds.Count + atIds.Count + boIds.Count + alIds.Count + coIds.Count;

        var tracks = await db.Tracks
            .Select(t => new { t.Id, t.FolderPath, t.FilePath }).ToListAsync();
        // A track matches if either its folder path or its file path lies under the root.
        var trackIds = tracks.Where(t => LibraryPaths.IsUnderRoot(t.FolderPath, root!) || LibraryPaths.IsUnderRoot(t.FilePath, root!))
                             .Select(t => t.Id).ToList();

        // Full entities are loaded by id so the context tracks them and RemoveRange can mark them
        // deleted; each id list becomes an IN filter.
        var movies = await db.Movies      .Where(x => movieIds.Contains(x.Id)).ToListAsync();
        var tv     = await db.TvShows     .Where(x => tvIds.Contains(x.Id)).ToListAsync();
        var audio  = await db.Audiobooks  .Where(x => atIds.Contains(x.Id)).ToListAsync();
        var books  = await db.Books       .Where(x => boIds.Contains(x.Id)).ToListAsync();
        var albums = await db.Albums      .Where(x => alIds.Contains(x.Id)).ToListAsync();
        var tks    = await db.Tracks      .Where(x => trackIds.Contains(x.Id)).ToListAsync();
        var comics = await db.ComicSeries .Where(x => coIds.Contains(x.Id)).ToListAsync();

        // The transaction begins after all reads, so it covers only the deletes; if
        // SaveChangesAsync throws, disposing tx without CommitAsync rolls them back.
        using var tx = await db.Database.BeginTransactionAsync();
        db.Movies      .RemoveRange(movies);
        db.TvShows     .RemoveRange(tv);
        db.Audiobooks  .RemoveRange(audio);
        db.Books       .RemoveRange(books);
        db.Albums      .RemoveRange(albums);
        db.Tracks      .RemoveRange(tks);
        db.ComicSeries .RemoveRange(comics);
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        _log?.Invoke($"[library-remove] deleted movies={movies.Count} tv={tv.Count} audio={audio.Count} books={books.Count} albums={albums.Count} tracks={tks.Count} comics={comics.Count}");
        return removed;
    }
}
