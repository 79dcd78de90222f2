using System.Text.RegularExpressions;
using System.Windows;
using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.Services.Parsers;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Identifying series (TMDB/TVDB search, auto-pick or SeriesPickerDialog), storing them with
/// their seasons, episodes, cast and crew, filling missing details, and series art.
/// </summary>
public partial class TvLibraryOperations : IDisposable
{
    /// <summary>Auto-pick needs this Jaro-Winkler score and this lead over the runner-up.</summary>
    private const double AutoPickThreshold = 0.85;
    private const double AutoPickMargin    = 0.10;

    // ── Identification ────────────────────────────────────────────────────────

    private async Task IdentifyTvViaTmdbAsync(TvLibraryEntry show, string name, int? year, SeriesPrompt? prompt, IProgress<string> status)
    {
        // The year narrows the search first; without hits the plain title is searched.
        var results = year.HasValue ? (await _tmdb.SearchSeriesAsync(name, year))?.Results : null;
        if (results is not { Count: > 0 }) results = (await _tmdb.SearchSeriesAsync(name))?.Results;
        if (results is not { Count: > 0 }) { status.Report($"[TMDB] No match for {show.FolderName}"); return; }

        var pick = PickSeries(show.FolderName, name, year, results, "TMDB", prompt,
            async (q, y) => (await _tmdb.SearchSeriesAsync(q, y))?.Results ?? [],
            async id => await _tmdb.GetSeriesDetailsAsync(id) is { } d
                ? new TmdbSeriesResult { Id = d.Id, Name = d.Name, FirstAirDate = d.FirstAirDate, Overview = d.Overview } : null);
        if (pick == null) return;
        show.TmdbId = pick.Id;
        show.Title = pick.Name;
        show.Year = TvLibraryEntry.YearOf(pick.FirstAirDate) ?? year;
        status.Report($"[TMDB] {show.FolderName} → {pick.Name}");
    }

    private async Task IdentifyTvViaTvdbAsync(TvLibraryEntry show, string name, int? year, SeriesPrompt? prompt, IProgress<string> status)
    {
        if (_tvdb?.IsConfigured != true) return;
        var matches = year.HasValue ? await _tvdb.SearchSeriesAsync($"{name} {year.Value}") : [];
        if (matches.Count == 0) matches = await _tvdb.SearchSeriesAsync(name);
        // TVDB hits are carried as TmdbSeriesResult, the picker's row type.
        var results = matches.Where(m => m.NumericId.HasValue).Select(AsSeriesResult).ToList();
        if (results.Count == 0) { status.Report($"[TVDB] No match for {show.FolderName}"); return; }

        var pick = PickSeries(show.FolderName, name, year, results, "TVDB", prompt,
            async (q, _) => (await _tvdb.SearchSeriesAsync(q)).Where(m => m.NumericId.HasValue).Select(AsSeriesResult).ToList(),
            async id => await _tvdb.GetSeriesDetailsAsync(id) is { } d
                ? new TmdbSeriesResult { Id = d.Id, Name = d.Name, FirstAirDate = d.FirstAired, Overview = d.Overview } : null);
        if (pick == null) return;
        show.TvdbId = pick.Id;
        show.Title = pick.Name;
        show.Year = TvLibraryEntry.YearOf(pick.FirstAirDate) ?? year;
        status.Report($"[TVDB] {show.FolderName} → {pick.Name}");
    }

    private static TmdbSeriesResult AsSeriesResult(TvdbTvMatch m) =>
        new() { Id = m.NumericId!.Value, Name = m.Name, FirstAirDate = m.FirstAirTime, Overview = m.Overview };

    /// <summary>
    /// Asks the user to pick one of a folder's candidate series (folder name, provider label,
    /// candidates, search by title and year, look-up by id); null when skipped.
    /// </summary>
    internal delegate TmdbSeriesResult? SeriesPrompt(string folderName, string providerLabel, List<TmdbSeriesResult> candidates,
        Func<string, int?, Task<List<TmdbSeriesResult>>> searchByTitle, Func<int, Task<TmdbSeriesResult?>> searchById);

    /// <summary>The prompt that shows SeriesPickerDialog over the owner window.</summary>
    private static SeriesPrompt PickerPrompt(Window owner) => (folderName, providerLabel, candidates, searchByTitle, searchById) =>
    {
        var dlg = new SeriesPickerDialog(folderName, candidates, providerLabel, searchByTitle, searchById) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.SelectedResult : null;
    };

    /// <summary>
    /// The one candidate with the folder's exact title and year; else the best Jaro-Winkler
    /// match when it scores at least 0.85, is a title match and leads the runner-up by 0.10;
    /// else the prompt's choice (null without a prompt, or when skipped).
    /// </summary>
    private static TmdbSeriesResult? PickSeries(string folderName, string query, int? year, List<TmdbSeriesResult> candidates,
        string providerLabel, SeriesPrompt? prompt,
        Func<string, int?, Task<List<TmdbSeriesResult>>> searchByTitle, Func<int, Task<TmdbSeriesResult?>> searchById)
    {
        if (year.HasValue)
        {
            var exact = candidates.Where(r => string.Equals(r.Name?.Trim(), query.Trim(), StringComparison.OrdinalIgnoreCase)
                                              && TvLibraryEntry.YearOf(r.FirstAirDate) == year.Value).ToList();
            if (exact.Count == 1) return exact[0];
        }

        var q = query.ToLowerInvariant();
        var scored = candidates
            .Select(r => (result: r, score: ParserUtilities.JaroWinkler(q, (r.Name ?? "").ToLowerInvariant())))
            .OrderByDescending(x => x.score).ToList();
        if (scored[0].score >= AutoPickThreshold
            && ParserUtilities.IsCacheTitleMatch(q, scored[0].result.Name ?? "", AutoPickThreshold)
            && (scored.Count == 1 || scored[0].score - scored[1].score >= AutoPickMargin))
            return scored[0].result;

        return prompt?.Invoke(folderName, providerLabel, candidates, searchByTitle, searchById);
    }

    /// <summary>Moves a trailing article to the front: "Office, The" becomes "The Office".</summary>
    private static string RestorePrefixFromEnd(string title)
    {
        var m = Regex.Match(title, @"^(.*),\s*(The|A|An)$", RegexOptions.IgnoreCase);
        return m.Success ? $"{m.Groups[2].Value} {m.Groups[1].Value}" : title;
    }

    /// <summary>TMDB "Returning Series", "In Production", "Planned"; TVDB "Continuing", "Upcoming".</summary>
    private static bool IsAiringStatus(string? status) =>
        status is not null && new[] { "Returning Series", "In Production", "Planned", "Continuing", "Upcoming" }
            .Contains(status.Trim(), StringComparer.OrdinalIgnoreCase);

    // ── Storing a series ──────────────────────────────────────────────────────

    /// <summary>
    /// Creates or updates the series' row (by folder) from the entry, then fills it: the provider
    /// record, cast and crew, every season's episodes, the links to the files on disk and the
    /// season rows. A row that was matched to other ids before loses its old seasons, episodes,
    /// cast and crew first. With refresh the provider record is fetched even when the row has
    /// it. The entry then shows what was stored.
    /// </summary>
    private async Task PersistTvShowToDbAsync(TvLibraryEntry entry, bool refresh = false)
    {
        DbTvShow show;
        using (var db = App.DbFactory.Create())
        {
            var row = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
            if (row == null)
            {
                row = new DbTvShow { FolderPath = entry.FolderPath };
                db.TvShows.Add(row);
            }
            else if ((row.TmdbId != null && row.TmdbId != entry.TmdbId) || (row.TvdbId != null && row.TvdbId != entry.TvdbId))
            {
                await ClearStoredMetadataAsync(db, row);
            }
            row.Title = entry.Title ?? entry.FolderName;
            row.TmdbId = entry.TmdbId;
            row.TvdbId = entry.TvdbId;
            if (entry.Year is int y && TvLibraryEntry.YearOf(row.FirstAirDate) != y) row.FirstAirDate = y.ToString();
            row.LastUpdated = DateTime.UtcNow;
            await db.SaveChangesAsync();
            show = row;
        }

        if (refresh)
        {
            bool primaryIsTvdb = _settings.PreferredTvProvider == MetadataProvider.TVDB && _tvdb?.IsConfigured == true;
            if (primaryIsTvdb && show.TvdbId is not null) await FillSeriesFromTvdb(show);
            else if (show.TmdbId is not null) await FillSeriesFromTmdb(show);
            else if (show.TvdbId is not null && _tvdb?.IsConfigured == true) await FillSeriesFromTvdb(show);
        }
        await FillSeriesMetadataAsync(show, CancellationToken.None);
        await LinkEpisodeFilesAsync(show.Id, entry.FolderPath);
        await BackfillMissingSeasonsAsync(show, entry, CancellationToken.None);

        using (var db = App.DbFactory.Create())
        {
            var stored = await db.TvShows.FirstAsync(s => s.Id == show.Id);
            var fresh = TvLibraryEntry.FromDb(stored);
            entry.Title = fresh.Title;
            entry.Year = fresh.Year ?? entry.Year;
            entry.Overview = fresh.Overview;
            entry.Status = fresh.Status;
            entry.Rating = fresh.Rating;
            entry.Genres = fresh.Genres;
            entry.TmdbId = fresh.TmdbId;
            entry.TvdbId = fresh.TvdbId;
        }
    }

    /// <summary>
    /// Removes a series' seasons, episodes (with their guest cast and crew), calendar rows, cast and
    /// crew, and clears its descriptive fields; the ids, folder and flags stay. Saved by the caller.
    /// </summary>
    private static async Task ClearStoredMetadataAsync(MediaDbContext db, DbTvShow row)
    {
        db.TvEpisodes.RemoveRange(await db.TvEpisodes.Where(e => e.ShowId == row.Id).ToListAsync());
        db.TvSeasons.RemoveRange(await db.TvSeasons.Where(s => s.ShowId == row.Id).ToListAsync());
        db.EpisodeAirDates.RemoveRange(await db.EpisodeAirDates.Where(a => a.ShowId == row.Id).ToListAsync());
        db.CastMembers.RemoveRange(await db.CastMembers.Where(c => c.ShowId == row.Id).ToListAsync());
        db.CrewMembers.RemoveRange(await db.CrewMembers.Where(c => c.ShowId == row.Id).ToListAsync());
        row.Description = null;
        row.Genre = null;
        row.Status = null;
        row.Rating = 0;
        row.NumberOfSeasons = null;
        row.OriginalTitle = null;
        row.Tagline = null;
        row.Mpaa = null;
        row.Tags = null;
        row.TrailerUrl = null;
    }

    /// <summary>Sets fields on the caller's show and on its stored row.</summary>
    private static async Task SaveShowFieldsAsync(DbTvShow show, Action<DbTvShow> apply)
    {
        apply(show);
        using var db = App.DbFactory.Create();
        var row = await db.TvShows.FirstOrDefaultAsync(s => s.Id == show.Id);
        if (row == null) return;
        apply(row);
        await db.SaveChangesAsync();
    }

    private async Task FillSeriesFromTmdb(DbTvShow show)
    {
        var d = await _tmdb.GetSeriesDetailsAsync(show.TmdbId!.Value);
        if (d == null) return;
        await SaveShowFieldsAsync(show, s =>
        {
            s.Description = d.Overview ?? s.Description;
            if (d.VoteAverage > 0) s.Rating = d.VoteAverage;
            if (d.Genres.Count > 0) s.Genre = string.Join(", ", d.Genres.Select(g => g.Name));
            s.Status = d.Status ?? s.Status;
            if (d.NumberOfSeasons > 0) s.NumberOfSeasons = d.NumberOfSeasons;
            s.FirstAirDate = d.FirstAirDate ?? s.FirstAirDate;
            s.TvdbId ??= d.ExternalIds?.TvdbId;
            s.ImdbId ??= d.ExternalIds?.ImdbId;
            s.OriginalTitle = d.OriginalTitle ?? s.OriginalTitle;
            s.Tagline = d.Tagline ?? s.Tagline;
            s.Mpaa = d.Certification ?? s.Mpaa;
            s.TrailerUrl = d.TrailerUrl ?? s.TrailerUrl;
            if (d.Keywords?.Values is { Count: > 0 } kws) s.Tags = string.Join(", ", kws.Select(k => k.Name));
        });
        await _enrichment.SaveSeriesCastCrewAsync(show.Id, d.Credits);
    }

    private async Task FillSeriesFromTvdb(DbTvShow show)
    {
        var d = await _tvdb!.GetSeriesDetailsAsync(show.TvdbId!.Value);
        if (d == null) return;
        await SaveShowFieldsAsync(show, s =>
        {
            s.Description = d.Overview ?? s.Description;
            if (d.Genres.Count > 0) s.Genre = string.Join(", ", d.Genres.Select(g => g.Name));
            s.Status = d.Status?.Name ?? s.Status;
            if (d.OfficialSeasonCount > 0) s.NumberOfSeasons = d.OfficialSeasonCount;
            s.FirstAirDate = d.FirstAired ?? s.FirstAirDate;
            s.TmdbId ??= d.TmdbId;
            s.ImdbId ??= d.ImdbId;
            s.SeasonOrderType ??= "official";
        });
        await _enrichment.SaveSeriesCastCrewFromTvdbAsync(show.Id, d.Characters);
    }

    private Task FillSeriesCastCrewAndArt(DbTvShow show) => BackfillCastCrewAsync(show);

    // ── Season episode lists ──────────────────────────────────────────────────

    /// <summary>
    /// Adds the TMDB season's episodes to the series, skipping the numbers in existingBefore (null:
    /// the season has no rows). True when any row was added.
    /// </summary>
    private Task<bool> AddTmdbSeason(DbTvShow show, int season, HashSet<int>? existingBefore, CancellationToken ct)
        => AddTmdbSeasonAsync(_tmdb, show, season, existingBefore, ct);

    private Task<bool> AddTvdbSeason(DbTvShow show, int season, HashSet<int>? existingBefore, CancellationToken ct)
        => AddTvdbSeasonAsync(_tvdb!, show, season, existingBefore, ct);

    private static async Task<bool> AddTmdbSeasonAsync(TmdbClient tmdb, DbTvShow show, int season, HashSet<int>? existingBefore, CancellationToken ct)
    {
        var details = await tmdb.GetSeasonWithEpisodesAsync(show.TmdbId!.Value, season);
        if (details == null) return false;
        return await AddEpisodeRowsAsync(details.Episodes
            .Where(e => existingBefore?.Contains(e.EpisodeNumber) != true)
            .Select(e => new DbTvEpisode
            {
                ShowId = show.Id, Season = season, Episode = e.EpisodeNumber, Title = e.Name ?? "",
                AirDate = e.AirDate, Description = e.Overview, Rating = e.VoteAverage > 0 ? e.VoteAverage : null,
                StillPath = e.StillPath, TmdbId = e.Id,
            }), ct);
    }

    private static async Task<bool> AddTvdbSeasonAsync(TvdbClient tvdb, DbTvShow show, int season, HashSet<int>? existingBefore, CancellationToken ct)
    {
        var episodes = await tvdb.GetSeasonWithEpisodesAsync(show.TvdbId!.Value, season, show.SeasonOrderType ?? "official");
        return await AddEpisodeRowsAsync(episodes
            .Where(e => existingBefore?.Contains(e.Number) != true)
            .Select(e => new DbTvEpisode
            {
                ShowId = show.Id, Season = season, Episode = e.Number, Title = e.Name ?? "",
                AirDate = e.Aired, Description = e.Overview, StillPath = e.Image, TvdbId = e.Id,
            }), ct);
    }

    private static async Task<bool> AddEpisodeRowsAsync(IEnumerable<DbTvEpisode> rows, CancellationToken ct)
    {
        var list = rows.ToList();
        if (list.Count == 0) return false;
        using var db = App.DbFactory.Create();
        db.TvEpisodes.AddRange(list);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Gives a stored series without episode rows the episode list of every season (1 to the
    /// provider's season count) from the preferred provider, so the missing-episodes scan has
    /// something to compare. Returns how many seasons got rows.
    /// </summary>
    public static async Task<int> AddEpisodeListAsync(AppSettings settings, TmdbClient tmdb, TvdbClient? tvdb, int showId, CancellationToken ct)
    {
        DbTvShow? show;
        using (var db = App.DbFactory.Create())
        {
            show = await db.TvShows.FirstOrDefaultAsync(s => s.Id == showId, ct);
            if (show == null || await db.TvEpisodes.AnyAsync(e => e.ShowId == showId, ct)) return 0;
        }
        bool useTvdb = show.TvdbId != null && tvdb?.IsConfigured == true
                       && (settings.PreferredTvProvider == MetadataProvider.TVDB || show.TmdbId == null);
        int seasons = useTvdb
            ? (await tvdb!.GetSeriesDetailsAsync(show.TvdbId!.Value))?.OfficialSeasonCount ?? 0
            : show.TmdbId != null ? (await tmdb.GetSeriesDetailsAsync(show.TmdbId.Value))?.NumberOfSeasons ?? 0 : 0;
        if (seasons > 0) await SaveShowFieldsAsync(show, s => s.NumberOfSeasons = seasons);

        int added = 0;
        for (int s = 1; s <= seasons; s++)
        {
            ct.ThrowIfCancellationRequested();
            if (useTvdb ? await AddTvdbSeasonAsync(tvdb!, show, s, null, ct) : await AddTmdbSeasonAsync(tmdb, show, s, null, ct))
                added++;
        }
        return added;
    }

    // ── Fetch, fill, flush ────────────────────────────────────────────────────

    /// <summary>
    /// An unidentified series is identified (the picker may ask); an identified one has its
    /// provider record fetched again and its seasons, episodes, details and art filled. True when
    /// the series is identified and stored afterwards.
    /// </summary>
    public async Task<bool> FetchSeriesMetadataAsync(TvLibraryEntry entry, Window? owner)
    {
        try
        {
            if (!entry.IsIdentified)
                return await IdentifyAsync([entry], new Progress<string>(m => _log("[TvLibrary] " + m)), owner, CancellationToken.None) > 0;

            await PersistTvShowToDbAsync(entry, refresh: true);
            await BackfillEpisodeDetailAsync(entry);
            await DownloadAllArtAsync(entry);
            _log($"[TvLibrary] Metadata fetched for '{entry.Title}'");
            return true;
        }
        catch (Exception ex)
        {
            _log($"[TvLibrary] Fetch failed for '{entry.FolderName}': {ex.Message}");
            ThemedMessageDialog.Show(owner, "Fetching metadata failed: " + ex.Message, "TV Library", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// "Fill Details": for every identified series not managed manually, fills the series record,
    /// adds missing seasons' episodes, links the files on disk, adds missing season rows and fills
    /// missing episode overviews, ratings, stills, air dates and guest cast.
    /// </summary>
    public async Task RescanEpisodesAsync(IProgress<string> progress, CancellationToken ct)
    {
        List<DbTvShow> shows;
        using (var db = App.DbFactory.Create())
            shows = await db.TvShows
                .Where(s => s.FolderPath != null && s.FolderPath != "" && !s.IsManagedManually && (s.TmdbId != null || s.TvdbId != null))
                .OrderBy(s => s.Title).ToListAsync(ct);

        int filled = 0;
        for (int i = 0; i < shows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var show = shows[i];
            progress.Report($"({i + 1}/{shows.Count}) {show.Title}…");
            var entry = TvLibraryEntry.FromDb(show);
            await FillSeriesMetadataAsync(show, ct);
            await LinkEpisodeFilesAsync(show.Id, entry.FolderPath);
            await BackfillMissingSeasonsAsync(show, entry, ct);
            filled += await BackfillEpisodeDetailAsync(entry);
        }
        progress.Report(filled == 0 ? $"Checked {shows.Count} series; nothing was missing." : $"Filled {filled} episode detail(s) across {shows.Count} series.");
    }

    /// <summary>
    /// After a confirmation, throws away the series' stored metadata (seasons, episodes, cast,
    /// crew, descriptive fields; ids and files stay) and fetches it again.
    /// </summary>
    public async Task FlushMetadataAsync(TvLibraryEntry entry, Window? owner)
    {
        if (!entry.IsIdentified)
        {
            ThemedMessageDialog.Show(owner, "Identify this series first.", "Flush Metadata", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (ThemedMessageDialog.Show(owner,
                $"Clear the stored metadata of '{entry.Title}' (seasons, episodes, cast and crew) and fetch it again?\n\nThe files are not touched.",
                "Flush Metadata", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await FlushStoredMetadataAsync(entry);
        await PersistTvShowToDbAsync(entry, refresh: true);
        await BackfillEpisodeDetailAsync(entry);
    }

    private static async Task FlushStoredMetadataAsync(TvLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = await db.TvShows.FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
        if (row == null) return;
        await ClearStoredMetadataAsync(db, row);
        await db.SaveChangesAsync();
    }

    // ── Art ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Downloads the series art that the folder lacks (poster, fanart, logo, banner, clear art) and
    /// the posters of its stored seasons that have none, when art is downloaded and cached
    /// locally. The entry's poster is updated.
    /// </summary>
    private async Task DownloadAllArtAsync(TvLibraryEntry entry)
    {
        if (_artCache == null || !_settings.ArtExport.DownloadAndCacheLocally || !Directory.Exists(entry.FolderPath)) return;
        var folder = entry.FolderPath;
        if (ArtFileNames.FindVideoPoster(folder) == null)
        {
            var poster = await DownloadPosterAsync(entry);
            if (poster != null) entry.PosterPath = poster;
        }
        if (!File.Exists(Path.Combine(folder, "fanart.jpg")))
            await _artCache.DownloadFanartAsync(entry.TmdbId, false, folder, entry.TvdbId);
        if (!Directory.EnumerateFiles(folder, "clearlogo.*").Any())
            await _artCache.DownloadLogoAsync(entry.TmdbId, false, folder, entry.TvdbId);
        if (!File.Exists(Path.Combine(folder, "banner.jpg")))
            await _artCache.DownloadBannerAsync(entry.TmdbId, false, folder, entry.TvdbId);
        if (!File.Exists(Path.Combine(folder, "clearart.png")))
            await _artCache.DownloadClearArtAsync(entry.TmdbId, false, folder, entry.TvdbId);

        List<int> seasons;
        using (var db = App.DbFactory.Create())
            seasons = await db.TvSeasons.Where(s => s.Show!.FolderPath == folder).Select(s => s.SeasonNumber).ToListAsync();
        foreach (var s in seasons.Where(s => !File.Exists(Path.Combine(folder, SeasonFolderName(s), "poster.jpg"))))
            await _artCache.DownloadSeasonPosterAsync(entry.TmdbId, s, folder, entry.TvdbId);
    }

    /// <summary>The series poster from TMDB (or a title search), saved in the folder; null when none was found.</summary>
    public async Task<string?> DownloadPosterAsync(TvLibraryEntry entry)
    {
        if (_artCache == null) return null;
        int showId;
        using (var db = App.DbFactory.Create())
            showId = await db.TvShows.Where(s => s.FolderPath == entry.FolderPath).Select(s => s.Id).FirstOrDefaultAsync();
        return await _artCache.DownloadPosterAsync(entry.TmdbId, false, showId, "TvShow", entry.FolderPath, entry.Title ?? entry.FolderName, entry.Year);
    }

    /// <summary>Copies a picture the user picks to the folder's poster.jpg. False when nothing was picked.</summary>
    public bool AssignLocalArt(string folderPath)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Assign poster", Filter = "Images|*.jpg;*.jpeg;*.png|All|*.*" };
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(folderPath)) return false;
        Directory.CreateDirectory(folderPath);
        File.Copy(dlg.FileName, ArtFileNames.VideoPosterPath(folderPath), true);
        _log($"[TvLibrary] Poster assigned in {folderPath}");
        return true;
    }
}
