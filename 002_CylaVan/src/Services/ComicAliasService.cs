using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The comic series alias map (table ComicSeriesAliases): another name a series goes by, mapped to the
/// name its metadata providers know it under, optionally only for one start year or publisher.
/// </summary>
public sealed class ComicAliasService
{
    private readonly Func<MediaDbContext> _db;
    private readonly Action<string> _log;

    public ComicAliasService(Func<MediaDbContext> db, Action<string> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>Every alias, sorted by alias name.</summary>
    public async Task<List<DbComicSeriesAlias>> GetAllAliasesAsync()
    {
        using var db = _db();
        var rows = await db.ComicSeriesAliases.AsNoTracking().ToListAsync();
        return rows.OrderBy(a => a.AliasName, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Id).ToList();
    }

    public async Task AddAliasAsync(string alias, string canonical, int? startYear, string? publisher)
    {
        using var db = _db();
        db.ComicSeriesAliases.Add(new DbComicSeriesAlias
        {
            AliasName = alias.Trim(),
            CanonicalName = canonical.Trim(),
            StartYear = startYear,
            Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
        });
        await db.SaveChangesAsync();
        _log($"[Aliases] Added \"{alias}\" → \"{canonical}\"");
    }

    public async Task DeleteAliasAsync(int id)
    {
        using var db = _db();
        var row = await db.ComicSeriesAliases.FindAsync(id);
        if (row == null) return;
        db.ComicSeriesAliases.Remove(row);
        await db.SaveChangesAsync();
        _log($"[Aliases] Deleted \"{row.AliasName}\" → \"{row.CanonicalName}\"");
    }
}
