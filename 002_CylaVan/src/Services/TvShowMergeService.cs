using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Keeps one library row per TV series folder. When a rename files an episode into a folder that
/// other rows also claim (an older row without ids, a row from an earlier wrong match, or a row for
/// the same ids whose folder is gone), those rows are merged into one owner and deleted.
/// </summary>
public class TvShowMergeService
{
    private readonly Action<string> _log;

    public TvShowMergeService(Action<string> log) => _log = log;

    /// <summary>
    /// The owner is the oldest row carrying the given ids (one already in this folder first), else
    /// the oldest row in the folder. The others give it their seasons and episodes; where both have
    /// an episode, the owner's row is kept and takes the file if it had none.
    /// </summary>
    public async Task ResolveFolderOwnerAsync(int? tmdbId, int? tvdbId, string seriesFolder)
    {
        var folder = Normalize(seriesFolder);
        using var db = App.DbFactory.Create();
        var rows = (await db.TvShows
                .Where(s => (tmdbId != null && s.TmdbId == tmdbId) || (tvdbId != null && s.TvdbId == tvdbId) || s.FolderPath != null)
                .OrderBy(s => s.Id)
                .ToListAsync())
            .Where(s => SameFolder(s, folder) || IsIdMatch(s, tmdbId, tvdbId))
            .ToList();
        if (rows.Count < 2) return;

        var owner = rows.FirstOrDefault(s => IsIdMatch(s, tmdbId, tvdbId) && SameFolder(s, folder))
                    ?? rows.FirstOrDefault(s => IsIdMatch(s, tmdbId, tvdbId))
                    ?? rows[0];
        // A row for the same ids that lives in another folder still on disk is a second copy of the
        // series elsewhere, not a duplicate of this folder.
        var merged = rows.Where(s => s.Id != owner.Id
                                     && (SameFolder(s, folder) || string.IsNullOrEmpty(s.FolderPath) || !Directory.Exists(s.FolderPath)))
                         .ToList();
        if (merged.Count == 0) return;

        await using var tx = await db.Database.BeginTransactionAsync();
        var ownerEpisodes = await db.TvEpisodes.Where(e => e.ShowId == owner.Id).ToListAsync();
        var ownerSeasons = await db.TvSeasons.Where(s => s.ShowId == owner.Id).Select(s => s.SeasonNumber).ToListAsync();
        foreach (var dup in merged)
        {
            foreach (var ep in await db.TvEpisodes.Where(e => e.ShowId == dup.Id).ToListAsync())
            {
                var same = ownerEpisodes.FirstOrDefault(o => o.Season == ep.Season && o.Episode == ep.Episode);
                if (same == null)
                {
                    ep.ShowId = owner.Id;
                    ownerEpisodes.Add(ep);
                    continue;
                }
                if (string.IsNullOrEmpty(same.FilePath) && !string.IsNullOrEmpty(ep.FilePath))
                {
                    same.FilePath = ep.FilePath;
                    same.OriginalFilename = ep.OriginalFilename;
                    same.VideoCodec = ep.VideoCodec;
                    same.Resolution = ep.Resolution;
                    same.FileSizeBytes = ep.FileSizeBytes;
                }
                db.TvEpisodes.Remove(ep);
            }
            foreach (var season in await db.TvSeasons.Where(s => s.ShowId == dup.Id).ToListAsync())
            {
                if (ownerSeasons.Contains(season.SeasonNumber)) db.TvSeasons.Remove(season);
                else { season.ShowId = owner.Id; ownerSeasons.Add(season.SeasonNumber); }
            }
            foreach (var airDate in await db.EpisodeAirDates.Where(a => a.ShowId == dup.Id).ToListAsync())
                airDate.ShowId = owner.Id;
            db.TvShows.Remove(dup);
            _log($"[Merge] Series row {dup.Id} '{dup.Title}' merged into {owner.Id} '{owner.Title}' ({seriesFolder})");
        }
        owner.FolderPath = seriesFolder;
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    private static bool IsIdMatch(DbTvShow s, int? tmdbId, int? tvdbId) =>
        (tmdbId != null && s.TmdbId == tmdbId) || (tvdbId != null && s.TvdbId == tvdbId);

    private static bool SameFolder(DbTvShow s, string folder) =>
        s.FolderPath != null && string.Equals(Normalize(s.FolderPath), folder, StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path) => path.TrimEnd('\\', '/');
}
