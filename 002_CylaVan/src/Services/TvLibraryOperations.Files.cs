using System.Globalization;
using System.Windows;
using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Laying a series' files out by the TV naming template (reorganize, rename a season's files),
/// the exports (NFO, WMC, .plexmatch), and the edits of series and episode rows.
/// </summary>
public partial class TvLibraryOperations : IDisposable
{
    /// <summary>One planned move: a video file, where the template puts it, and its episodes.</summary>
    public sealed record ReorganizeItem(string OriginalPath, string NewPath, int Season, IReadOnlyList<int> Episodes);

    // ── Naming ────────────────────────────────────────────────────────────────

    /// <summary>
    /// The levels the TV template gives an episode below the series folder: the template's levels
    /// after the first (which names the series folder), the last one being the file name without
    /// its extension. A one-level template gives the file name alone.
    /// </summary>
    private string[] EpisodeLevels(MediaParser parser, string seriesTitle, int? year, int? tmdbId, int? tvdbId,
        int season, IReadOnlyList<int> episodes, string? episodeTitle, string? codec, string? resolution)
    {
        var code = MediaParser.FormatEpisodeCode(season, episodes[0], episodes.Skip(1).ToList());
        int? height = int.TryParse(new string((resolution ?? "").TakeWhile(char.IsDigit).ToArray()), out var h) ? h : null;
        var meta = ConventionMetadata.TvEpisode(parser.FormatTitleForStorage, seriesTitle, year, tmdbId, tvdbId,
            season, episodes[0], code, episodeTitle ?? "", codec, height);
        var levels = _namingConvention.BuildSubfolderStructure("TV", meta).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return levels.Length > 1 ? levels[1..] : levels;
    }

    // ── Reorganize ────────────────────────────────────────────────────────────

    /// <summary>
    /// The moves that would put the series' episode files (or one season's, or one episode's) where
    /// the TV template says, inside the series folder. A file holding several episodes moves once,
    /// named for all of them. Files already in place are left out; a series without a stored row
    /// has no plan.
    /// </summary>
    public List<ReorganizeItem> PreviewReorganize(TvLibraryEntry entry, int? seasonFilter = null, int? episodeFilter = null)
    {
        DbTvShow? show;
        List<DbTvEpisode> rows;
        using (var db = App.DbFactory.Create())
        {
            show = db.TvShows.FirstOrDefault(s => s.FolderPath == entry.FolderPath);
            if (show == null) return [];
            rows = db.TvEpisodes.Where(e => e.ShowId == show.Id).ToList();
        }

        var plan = new List<ReorganizeItem>();
        foreach (var file in ScanEpisodeFiles(entry.FolderPath))
        {
            if (seasonFilter.HasValue && file.Season != seasonFilter) continue;
            if (episodeFilter.HasValue && !file.Episodes.Contains(episodeFilter.Value)) continue;
            var row = rows.FirstOrDefault(r => r.Season == file.Season && r.Episode == file.Episodes[0]);
            var levels = EpisodeLevels(_parser, show.Title, TvLibraryEntry.YearOf(show.FirstAirDate), show.TmdbId, show.TvdbId,
                file.Season, file.Episodes, row?.Title, row?.VideoCodec, row?.Resolution);
            var target = Path.Combine([entry.FolderPath, .. levels]) + Path.GetExtension(file.Path);
            if (string.Equals(target, file.Path, StringComparison.Ordinal)) continue;
            plan.Add(new ReorganizeItem(file.Path, target, file.Season, file.Episodes));
        }
        return plan.OrderBy(p => p.OriginalPath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Carries out PreviewReorganize: each file moves with its sidecars (subtitles, .nfo, thumb),
    /// its episode rows follow, the move is recorded in the rename history, and a folder left empty
    /// inside the series folder is removed. A target that exists already is skipped. True when
    /// anything moved.
    /// </summary>
    public bool ReorganizeEntry(TvLibraryEntry entry, int? seasonFilter = null, int? episodeFilter = null)
    {
        int moved = 0;
        foreach (var item in PreviewReorganize(entry, seasonFilter, episodeFilter))
        {
            if (File.Exists(item.NewPath))
            {
                _log($"[TvLibrary] Reorganize skipped, target exists: {item.NewPath}");
                continue;
            }
            try
            {
                MoveEpisodeFile(entry, item.OriginalPath, item.NewPath, item.Season, item.Episodes);
                moved++;
                var oldDir = Path.GetDirectoryName(item.OriginalPath)!;
                if (!LibraryPaths.Normalize(oldDir).Equals(LibraryPaths.Normalize(entry.FolderPath), StringComparison.OrdinalIgnoreCase)
                    && !Directory.EnumerateFileSystemEntries(oldDir).Any())
                    Directory.Delete(oldDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"[TvLibrary] Reorganize failed for {item.OriginalPath}: {ex.Message}");
            }
        }
        _log($"[TvLibrary] Reorganized {moved} file(s) in '{entry.Title ?? entry.FolderName}'");
        return moved > 0;
    }

    /// <summary>Reorganizes every identified series without a preview.</summary>
    public async Task ReorganizeAllAsync(IReadOnlyList<TvLibraryEntry> entries, IProgress<string> progress, CancellationToken ct)
    {
        var identified = entries.Where(e => e.IsIdentified).ToList();
        int changed = 0;
        for (int i = 0; i < identified.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report($"({i + 1}/{identified.Count}) {identified[i].Title ?? identified[i].FolderName}…");
            var entry = identified[i];
            if (await Task.Run(() => ReorganizeEntry(entry), ct)) changed++;
        }
        progress.Report($"Reorganized {changed} of {identified.Count} series.");
    }

    /// <summary>
    /// Renames the season's episode files in their folders to the template's file name (no folder
    /// changes). Returns how many were renamed, skipped (already named so, or the name is taken)
    /// and failed.
    /// </summary>
    public (int Renamed, int Skipped, int Errors) RenameSeasonFiles(TvLibraryEntry entry, int season, MediaParser parser)
    {
        DbTvShow? show;
        List<DbTvEpisode> rows;
        using (var db = App.DbFactory.Create())
        {
            show = db.TvShows.FirstOrDefault(s => s.FolderPath == entry.FolderPath);
            rows = show == null ? [] : db.TvEpisodes.Where(e => e.ShowId == show.Id && e.Season == season).ToList();
        }

        int renamed = 0, skipped = 0, errors = 0;
        foreach (var file in ScanEpisodeFiles(entry.FolderPath).Where(f => f.Season == season))
        {
            var row = rows.FirstOrDefault(r => r.Episode == file.Episodes[0]);
            var levels = EpisodeLevels(parser, show?.Title ?? entry.Title ?? entry.FolderName, entry.Year, entry.TmdbId, entry.TvdbId,
                season, file.Episodes, row?.Title, row?.VideoCodec, row?.Resolution);
            var target = Path.Combine(Path.GetDirectoryName(file.Path)!, levels[^1] + Path.GetExtension(file.Path));
            if (string.Equals(target, file.Path, StringComparison.Ordinal) || File.Exists(target)) { skipped++; continue; }
            try
            {
                MoveEpisodeFile(entry, file.Path, target, season, file.Episodes);
                renamed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"[TvLibrary] Rename failed for {file.Path}: {ex.Message}");
                errors++;
            }
        }
        return (renamed, skipped, errors);
    }

    /// <summary>
    /// Moves a video file and its sidecars (same folder, names starting with the video's name and
    /// "." or "-"), points the series' rows for its episodes at the new path and records the move.
    /// </summary>
    private void MoveEpisodeFile(TvLibraryEntry entry, string from, string to, int season, IReadOnlyList<int> episodes)
    {
        using var op = _copyTracker?.Begin($"Moving {Path.GetFileName(from)}");
        var fromDir = Path.GetDirectoryName(from)!;
        var toDir = Path.GetDirectoryName(to)!;
        var fromBase = Path.GetFileNameWithoutExtension(from);
        var toBase = Path.GetFileNameWithoutExtension(to);
        Directory.CreateDirectory(toDir);
        File.Move(from, to);

        foreach (var side in Directory.EnumerateFiles(fromDir, fromBase + "*").ToList())
        {
            var name = Path.GetFileName(side);
            var rest = name[fromBase.Length..];
            if (!rest.StartsWith('.') && !rest.StartsWith('-')) continue;
            var sideTarget = Path.Combine(toDir, toBase + rest);
            if (!File.Exists(sideTarget)) File.Move(side, sideTarget);
        }

        using (var db = App.DbFactory.Create())
        {
            var rows = db.TvEpisodes.Where(e => e.Show!.FolderPath == entry.FolderPath && e.Season == season && episodes.Contains(e.Episode)).ToList();
            foreach (var row in rows)
            {
                row.OriginalFilename ??= Path.GetFileName(from);
                row.FilePath = to;
            }
            db.SaveChanges();
        }
        _renameHistory?.Add(from, to);
        _log($"[TvLibrary] Moved {from} → {to}");
    }

    // ── Exports ───────────────────────────────────────────────────────────────

    /// <summary>
    /// A path two levels below the series folder: the writers' series files (tvshow.nfo,
    /// series.xml) go two levels above the episode they are given.
    /// </summary>
    private static string SeriesAnchorPath(string folder) => Path.Combine(folder, "Season 00", "series");

    private static ParsedTvMedia SeriesParse(TvLibraryEntry entry) => new()
    {
        Title = entry.Title ?? entry.FolderName, Year = entry.Year, TmdbSeriesId = entry.TmdbId, TvdbSeriesId = entry.TvdbId,
        Genres = (entry.Genres ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
    };

    /// <summary>tvshow.nfo, season.nfo per season and one .nfo per episode file; season given: only that season's.</summary>
    public async Task ExportNfoAsync(TvLibraryEntry entry, Window? owner, int? season = null)
    {
        try
        {
            var count = await WriteNfoFilesAsync(entry, season);
            ThemedMessageDialog.Show(owner, count == 0 ? "Nothing was exported: the series has no stored metadata or no files yet." : $"Wrote {count} NFO file(s).",
                "Export NFO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _log($"[TvLibrary] NFO export failed: {ex.Message}");
            ThemedMessageDialog.Show(owner, "NFO export failed: " + ex.Message, "Export NFO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the series' NFO files from its stored rows: tvshow.nfo (whole series only), each
    /// stored season's season.nfo into its folder when that exists, and each episode file's
    /// "&lt;file&gt;.nfo" with its guest cast and crew (once per file). Returns how many were written.
    /// </summary>
    internal async Task<int> WriteNfoFilesAsync(TvLibraryEntry entry, int? season)
    {
        var writer = _nfoWriter ?? new NfoWriterService(_log);
        using var db = App.DbFactory.Create();
        var show = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
        if (show == null) return 0;

        int written = 0;
        if (season == null)
        {
            await writer.WriteFromParsedAsync(SeriesParse(entry), SeriesAnchorPath(entry.FolderPath));
            written++;
        }

        var folders = GetSeasons(entry).ToDictionary(s => s.Season, s => s.SeasonFolderPath);
        foreach (var s in await db.TvSeasons.Where(s => s.ShowId == show.Id && (season == null || s.SeasonNumber == season)).ToListAsync())
        {
            if (!folders.TryGetValue(s.SeasonNumber, out var folder) || !Directory.Exists(folder)) continue;
            await writer.WriteSeasonNfoAsync(s, folder);
            written++;
        }

        var episodes = (await db.TvEpisodes.Where(e => e.ShowId == show.Id && e.FilePath != null && (season == null || e.Season == season)).ToListAsync())
            .Where(e => File.Exists(e.FilePath))
            .GroupBy(e => e.FilePath!)
            .Select(g => g.OrderBy(e => e.Episode).First());
        foreach (var ep in episodes)
        {
            var cast = await db.EpisodeCastMembers.Where(c => c.EpisodeId == ep.Id).OrderBy(c => c.BillingOrder).ToListAsync();
            var crew = await db.EpisodeCrewMembers.Where(c => c.EpisodeId == ep.Id).ToListAsync();
            await writer.WriteEpisodeNfoAsync(ep, Path.GetFileNameWithoutExtension(ep.FilePath!), cast, crew);
            written++;
        }
        _log($"[TvLibrary] Wrote {written} NFO file(s) for '{show.Title}'");
        return written;
    }

    /// <summary>series.xml (Media Center) in the series folder.</summary>
    public async Task ExportWmcAsync(TvLibraryEntry entry, Window? owner)
    {
        try
        {
            await (_wmcWriter ?? new WmcMetadataWriter(_log)).WriteFromParsedAsync(SeriesParse(entry), SeriesAnchorPath(entry.FolderPath));
            ThemedMessageDialog.Show(owner, "Wrote series.xml.", "Export WMC Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _log($"[TvLibrary] WMC export failed: {ex.Message}");
            ThemedMessageDialog.Show(owner, "WMC export failed: " + ex.Message, "Export WMC Metadata", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>.plexmatch in the series folder: title, year and the provider ids Plex matches on.</summary>
    public Task ExportPlexMatchAsync(TvLibraryEntry entry, Window? owner)
    {
        try
        {
            var path = WritePlexMatch(entry);
            ThemedMessageDialog.Show(owner, "Wrote " + path, "Export .plexmatch", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[TvLibrary] .plexmatch export failed: {ex.Message}");
            ThemedMessageDialog.Show(owner, ".plexmatch export failed: " + ex.Message, "Export .plexmatch", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return Task.CompletedTask;
    }

    internal string WritePlexMatch(TvLibraryEntry entry)
    {
        var lines = new List<string> { "title: " + (entry.Title ?? entry.FolderName) };
        if (entry.Year.HasValue) lines.Add("year: " + entry.Year.Value);
        if (entry.TmdbId.HasValue) lines.Add("tmdbid: " + entry.TmdbId.Value);
        if (entry.TvdbId.HasValue) lines.Add("tvdbid: " + entry.TvdbId.Value);
        var path = Path.Combine(entry.FolderPath, ".plexmatch");
        AtomicFile.WriteAllText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        _log($"[TvLibrary] Wrote {path}");
        return path;
    }

    // ── Series rows ───────────────────────────────────────────────────────────

    /// <summary>The series' tvshow.nfo (or series.xml) read back; null when there is none or it cannot be read.</summary>
    public NfoMetadata? ReadSeriesMetadataFile(TvLibraryEntry entry)
        => NfoReaderService.FindNfo(entry.FolderPath, isTv: true) is { } path ? NfoReaderService.Read(path) : null;

    /// <summary>The series' row, created (titled by the entry) when the folder has none yet.</summary>
    private static async Task<DbTvShow> GetOrCreateShowAsync(MediaDbContext db, TvLibraryEntry entry)
    {
        var row = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
        if (row != null) return row;
        row = new DbTvShow { FolderPath = entry.FolderPath, Title = entry.Title ?? entry.FolderName, TmdbId = entry.TmdbId, TvdbId = entry.TvdbId };
        db.TvShows.Add(row);
        return row;
    }

    /// <summary>
    /// Stores edited series fields (keys Title, Year, Overview, Genres, Rating, Status, TmdbId,
    /// TvdbId) on the row and the entry. An empty id clears it; a Year or Rating that does not
    /// parse is left as it was. A stored id replaced by another (a new match) first drops what
    /// was stored for the old match (seasons, episodes, cast, crew, descriptive fields).
    /// </summary>
    public async Task ApplySeriesFieldsAsync(TvLibraryEntry entry, IEnumerable<(string FieldKey, string NewValue)> fields)
    {
        using var db = App.DbFactory.Create();
        var row = await GetOrCreateShowAsync(db, entry);
        int? Id(string v) => int.TryParse(v, out var id) ? id : null;
        if (fields.Any(f => (f.FieldKey == "TmdbId" && row.TmdbId != null && row.TmdbId != Id(f.NewValue))
                         || (f.FieldKey == "TvdbId" && row.TvdbId != null && row.TvdbId != Id(f.NewValue))))
        {
            await ClearStoredMetadataAsync(db, row);
            entry.Overview = entry.Status = entry.Genres = null;
            entry.Rating = null;
        }
        foreach (var (key, value) in fields)
        {
            switch (key)
            {
                case "Title":
                    row.Title = string.IsNullOrWhiteSpace(value) ? entry.FolderName : value;
                    entry.Title = string.IsNullOrWhiteSpace(value) ? null : value;
                    break;
                case "Year" when int.TryParse(value, out var year):
                    if (TvLibraryEntry.YearOf(row.FirstAirDate) != year) row.FirstAirDate = year.ToString(CultureInfo.InvariantCulture);
                    entry.Year = year;
                    break;
                case "Overview":
                    row.Description = entry.Overview = NullIfBlank(value);
                    break;
                case "Genres":
                    row.Genre = entry.Genres = NullIfBlank(value);
                    break;
                case "Rating" when double.TryParse(value, out var rating):
                    row.Rating = rating;
                    entry.Rating = rating > 0 ? rating : null;
                    break;
                case "Status":
                    row.Status = entry.Status = NullIfBlank(value);
                    break;
                case "TmdbId":
                    row.TmdbId = entry.TmdbId = int.TryParse(value, out var tmdb) ? tmdb : null;
                    break;
                case "TvdbId":
                    row.TvdbId = entry.TvdbId = int.TryParse(value, out var tvdb) ? tvdb : null;
                    break;
            }
        }
        row.LastUpdated = DateTime.UtcNow;
        await db.SaveChangesAsync();
        _log($"[TvLibrary] Series fields saved for '{row.Title}'");
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Flips the series' quality lock (no upgrades while set).</summary>
    public async Task ToggleLockAsync(TvLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = await GetOrCreateShowAsync(db, entry);
        row.IsUpgradeLocked = !row.IsUpgradeLocked;
        await db.SaveChangesAsync();
        entry.IsUpgradeLocked = row.IsUpgradeLocked;
    }

    /// <summary>Flips "managed manually": while set, Fill Details and the background backfill leave the series alone.</summary>
    public async Task ToggleManagedManuallyAsync(TvLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = await GetOrCreateShowAsync(db, entry);
        row.IsManagedManually = !row.IsManagedManually;
        await db.SaveChangesAsync();
        entry.IsManagedManually = row.IsManagedManually;
    }

    /// <summary>
    /// Removes the series' row with its seasons, episodes, cast, crew and calendar rows (the files
    /// are the caller's business). owner and isOffline only shape the log line.
    /// </summary>
    public async Task RemoveAsync(TvLibraryEntry entry, Window? owner, bool isOffline)
    {
        using var db = App.DbFactory.Create();
        foreach (var row in await db.TvShows.Where(s => s.FolderPath == entry.FolderPath).ToListAsync())
        {
            await ClearStoredMetadataAsync(db, row);
            db.TvShows.Remove(row);
        }
        await db.SaveChangesAsync();
        _log($"[TvLibrary] Removed '{entry.Title ?? entry.FolderName}' from the library{(isOffline ? " (drive offline)" : "")}");
    }

    /// <summary>Removes one season's episode rows, its season row and its calendar rows.</summary>
    public async Task RemoveSeasonAsync(TvLibraryEntry entry, int season)
    {
        using var db = App.DbFactory.Create();
        var show = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
        if (show == null) return;
        db.TvEpisodes.RemoveRange(await db.TvEpisodes.Where(e => e.ShowId == show.Id && e.Season == season).ToListAsync());
        db.TvSeasons.RemoveRange(await db.TvSeasons.Where(s => s.ShowId == show.Id && s.SeasonNumber == season).ToListAsync());
        db.EpisodeAirDates.RemoveRange(await db.EpisodeAirDates.Where(a => a.ShowId == show.Id && a.Season == season).ToListAsync());
        await db.SaveChangesAsync();
        _log($"[TvLibrary] Removed season {season} of '{show.Title}'");
    }

    // ── Episode rows ──────────────────────────────────────────────────────────

    /// <summary>
    /// Stores an episode's edited fields; a null argument leaves that field as it is, a blank air
    /// date or overview clears it. Rows not in the database (id 0) are not stored.
    /// </summary>
    public async Task SaveEpisodeAsync(int dbId, string? title, string? airDate, string? overview, double? rating)
    {
        if (dbId <= 0) return;
        using var db = App.DbFactory.Create();
        var row = await db.TvEpisodes.FirstOrDefaultAsync(e => e.Id == dbId);
        if (row == null) return;
        if (title != null) row.Title = title.Trim();
        if (airDate != null) row.AirDate = NullIfBlank(airDate);
        if (overview != null) row.Description = NullIfBlank(overview);
        if (rating.HasValue) row.Rating = rating;
        await db.SaveChangesAsync();
        _log($"[TvLibrary] Saved {MediaParser.FormatEpisodeCode(row.Season, row.Episode)} '{row.Title}'");
    }

    /// <summary>
    /// Marks a series' episode (or, with a null episode, its whole season) as excluded from or
    /// included in the missing-episodes scans. The series is found by its title (or, for rows
    /// without one, its folder). Excluding also drops the want-list entry whose search is that
    /// episode or season ("Title S01E02" / "Title S01").
    /// </summary>
    public static async Task SetEpisodeExclusionAsync(WantListService? wantList, string seriesTitle, int season, int? episode, bool excluded)
    {
        using (var db = App.DbFactory.Create())
        {
            var showIds = await db.TvShows.Where(s => s.Title == seriesTitle || s.FolderPath == seriesTitle).Select(s => s.Id).ToListAsync();
            var rows = await db.TvEpisodes
                .Where(e => showIds.Contains(e.ShowId) && e.Season == season && (episode == null || e.Episode == episode))
                .ToListAsync();
            foreach (var row in rows) row.ExcludeFromScans = excluded;
            await db.SaveChangesAsync();
        }
        if (!excluded || wantList == null) return;
        var query = episode.HasValue ? $"{seriesTitle} S{season:00}E{episode.Value:00}" : $"{seriesTitle} S{season:00}";
        foreach (var item in wantList.Items.Where(i => i.MediaType == "TV" && string.Equals(i.SearchQuery, query, StringComparison.OrdinalIgnoreCase)).ToList())
            wantList.Remove(item);
    }
}
