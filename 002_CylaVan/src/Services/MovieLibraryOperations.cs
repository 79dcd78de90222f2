using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Data;
using CylaVan.Services.Parsers;
using CylaVan.Services.Transcode;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The movie library's work behind its view: loading the movie folders, identifying a movie and
/// storing its details, editing and importing fields, art, reorganizing (editions included),
/// export, lock and manage-manually, removal, and the encode-queue jobs. Dialogs stay in the view.
/// </summary>
public sealed class MovieLibraryOperations
{
    // The same rule as the series picker: a clear best hit is taken, anything closer is asked.
    private const double AutoPickThreshold = 0.85;
    private const double AutoPickMargin = 0.10;

    private readonly AppSettings _settings;
    private readonly TmdbClient _tmdb;
    private readonly TvdbClient _tvdb;
    private readonly PathBuilderService _pathBuilder;
    private readonly ArtCacheService _artCache;
    private readonly MetadataEnrichmentService _enrichment;
    private readonly Action<string> _log;

    public MovieLibraryOperations(AppSettings settings, TmdbClient tmdb, TvdbClient tvdb,
        PathBuilderService pathBuilder, ArtCacheService artCache, Action<string> log)
    {
        _settings = settings;
        _tmdb = tmdb;
        _tvdb = tvdb;
        _pathBuilder = pathBuilder;
        _artCache = artCache;
        _log = log;
        _enrichment = new MetadataEnrichmentService(tmdb, tvdb, log);
    }

    public bool MovePrefixesToEnd => _settings.MovePrefixesToEnd;

    // ── Loading ──────────────────────────────────────────────────────────

    /// <summary>
    /// The movies of every Movie library. A folder found on disk that the database lacks gets a
    /// plain row named after the folder. Rows whose folder can't be seen (drive offline, folder
    /// gone) stay, so the view can offer to remove them.
    /// </summary>
    public Task<IEnumerable<MovieLibraryEntry>> LoadMoviesAsync()
    {
        var roots = LibraryFolders.For(_settings.Libraries, "Movie");
        return Task.Run<IEnumerable<MovieLibraryEntry>>(() =>
        {
            using var db = App.DbFactory.Create();
            var rows = db.Movies.ToList().Where(m => roots.Any(r => LibraryPaths.IsUnderRoot(m.FolderPath, r.Path))).ToList();
            var known = rows.Select(m => LibraryPaths.Normalize(m.FolderPath!)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var found = new List<string>();
            foreach (var root in roots.Where(r => Directory.Exists(r.Path)))
                foreach (var dir in Directory.EnumerateDirectories(root.Path))
                    FindMovieFolders(dir, found);
            foreach (var folder in found.Where(f => known.Add(LibraryPaths.Normalize(f))))
            {
                LibraryCacheService.ParseFolderName(Path.GetFileName(folder), out var title, out var year);
                var row = new DbMovie { Title = title ?? Path.GetFileName(folder), ReleaseYear = year, FolderPath = folder };
                db.Movies.Add(row);
                rows.Add(row);
            }
            db.SaveChanges();
            return rows.Select(MovieLibraryEntry.FromDb).ToList();
        });
    }

    /// <summary>
    /// A folder that holds a video file itself is one movie, and its subfolders (extras) are not
    /// searched; a folder without one (a collection) is searched further down.
    /// </summary>
    private static void FindMovieFolders(string dir, List<string> found)
    {
        try
        {
            if (Directory.EnumerateFiles(dir).Any(IsVideo)) { found.Add(dir); return; }
            foreach (var sub in Directory.EnumerateDirectories(dir))
                FindMovieFolders(sub, found);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsVideo(string path) =>
        AppSettings.VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The movie's main file: the largest edition file, or null when the folder has none.</summary>
    public string? MainVideo(MovieLibraryEntry entry) =>
        MovieEditions.TryFindEditionFilesFor(App.DbFactory, entry.DbId, entry.FolderPath, out var files) && files.Count > 0
            ? files[0].Path : null;

    /// <summary>Copies the stored row onto the entry, so cards and the detail show what was saved.</summary>
    public async Task RefreshEntryAsync(MovieLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var m = await db.Movies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == entry.DbId);
        if (m == null) return;
        var fresh = MovieLibraryEntry.FromDb(m);
        entry.Title = fresh.Title;
        entry.Year = fresh.Year;
        entry.TmdbId = fresh.TmdbId;
        entry.TvdbId = fresh.TvdbId;
        entry.Edition = fresh.Edition;
        entry.Overview = fresh.Overview;
        entry.Rating = fresh.Rating;
        entry.RuntimeMin = fresh.RuntimeMin;
        entry.Director = fresh.Director;
        entry.Genres = fresh.Genres;
        entry.CollectionId = fresh.CollectionId;
        entry.CollectionName = fresh.CollectionName;
        entry.TrailerUrl = fresh.TrailerUrl;
        entry.VideoCodec = fresh.VideoCodec;
        entry.IsUpgradeLocked = fresh.IsUpgradeLocked;
        entry.IsManagedManually = fresh.IsManagedManually;
        entry.PosterPath = fresh.PosterPath;
    }

    // ── Identify ─────────────────────────────────────────────────────────

    /// <summary>"tvdb" when TVDB is the preferred movie provider and configured, else "tmdb".</summary>
    public string ProviderKey =>
        _settings.PreferredMovieProvider == MetadataProvider.TVDB && _tvdb.IsConfigured ? "tvdb" : "tmdb";

    public string ProviderLabel => ProviderKey == "tvdb" ? "TVDB" : "TMDB";

    /// <summary>A title search at the identify provider; TVDB hits are carried as TmdbMovieResult.</summary>
    public async Task<List<TmdbMovieResult>> SearchAsync(string title, int? year)
    {
        if (ProviderKey == "tvdb")
            return (await _tvdb.SearchMoviesAsync(title, year))
                .Where(m => int.TryParse(m.TvdbId, out _))
                .Select(m => new TmdbMovieResult { Id = int.Parse(m.TvdbId!), Title = m.Name, ReleaseDate = m.Year, Overview = m.Overview })
                .ToList();
        return (await _tmdb.SearchMovieAsync(title, year: year))?.Results ?? [];
    }

    /// <summary>A lookup by id at the identify provider; null when the id is unknown there.</summary>
    public async Task<TmdbMovieResult?> LookupAsync(int id)
    {
        if (ProviderKey == "tvdb")
        {
            var d = await _tvdb.GetMovieDetailsAsync(id);
            return d == null ? null : new TmdbMovieResult { Id = d.Id, Title = d.Name, ReleaseDate = d.Year, Overview = d.Overview };
        }
        var t = await _tmdb.GetMovieDetailsAsync(id);
        return t == null ? null : new TmdbMovieResult { Id = t.Id, Title = t.Title, ReleaseDate = t.ReleaseDate, Overview = t.Overview };
    }

    /// <summary>
    /// Searches by the folder's title and year (without the year when that finds nothing). Match
    /// is set only for a clear best hit: a Jaro-Winkler score of at least 0.85 that is also a
    /// title match, and 0.10 ahead of the next hit. Otherwise the caller asks with the candidates.
    /// </summary>
    public async Task<(TmdbMovieResult? Match, List<TmdbMovieResult> Candidates)> AutoMatchAsync(MovieLibraryEntry entry)
    {
        LibraryCacheService.ParseFolderName(entry.FolderName, out var title, out var year);
        title ??= entry.Title;
        if (string.IsNullOrWhiteSpace(title)) return (null, []);
        var results = await SearchAsync(title, year);
        if (results.Count == 0 && year != null) results = await SearchAsync(title, null);
        if (results.Count == 0) return (null, results);

        var q = title.ToLowerInvariant();
        var scored = results.Select(r => (Result: r, Score: ParserUtilities.JaroWinkler(q, (r.Title ?? "").ToLowerInvariant())))
            .OrderByDescending(x => x.Score).ToList();
        bool autoPick = scored[0].Score >= AutoPickThreshold
            && ParserUtilities.IsCacheTitleMatch(q, scored[0].Result.Title ?? "", AutoPickThreshold)
            && (scored.Count == 1 || scored[0].Score - scored[1].Score >= AutoPickMargin);
        return (autoPick ? scored[0].Result : null, scored.Select(x => x.Result).ToList());
    }

    /// <summary>
    /// Stores the chosen match on the movie (title, year, provider id), then its full details
    /// (description, rating, genres, director, cast and crew, IMDb id, NFO fields).
    /// </summary>
    public async Task ApplyMatchAsync(MovieLibraryEntry entry, TmdbMovieResult match)
    {
        var key = ProviderKey;
        using (var db = App.DbFactory.Create())
        {
            var row = await db.Movies.FirstOrDefaultAsync(m => m.Id == entry.DbId);
            if (row == null) return;
            if (!string.IsNullOrWhiteSpace(match.Title)) row.Title = match.Title;
            if (YearOf(match.ReleaseDate) is int y) row.ReleaseYear = y;
            if (key == "tvdb") row.TvdbId = match.Id; else row.TmdbId = match.Id;
            row.LastUpdated = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        await _enrichment.ApplyMovieFullDetailsAsync(entry.DbId, key, match.Id);
        await RefreshEntryAsync(entry);
        _log($"[MovieLibrary] Identified '{entry.FolderName}' as {match.Title} ({key} {match.Id})");
    }

    private static int? YearOf(string? date) =>
        date != null && date.Length >= 4 && int.TryParse(date[..4], out var y) ? y : null;

    /// <summary>
    /// What the provider says about the movie now, for comparing with what is stored: by its
    /// TMDB id, else its TVDB id, else the folder's clear auto-match. Null when there is none.
    /// </summary>
    public async Task<MovieProposal?> FetchProposalAsync(MovieLibraryEntry entry)
    {
        if (entry.TmdbId is int tmdbId) return await TmdbProposalAsync(tmdbId);
        if (entry.TvdbId is int tvdbId && _tvdb.IsConfigured) return await TvdbProposalAsync(tvdbId);
        var (match, _) = await AutoMatchAsync(entry);
        if (match == null) return null;
        return ProviderKey == "tvdb" ? await TvdbProposalAsync(match.Id) : await TmdbProposalAsync(match.Id);
    }

    private async Task<MovieProposal?> TmdbProposalAsync(int id)
    {
        var d = await _tmdb.GetMovieDetailsAsync(id);
        return d == null ? null : new MovieProposal
        {
            TmdbId = d.Id, Title = d.Title ?? "", Year = YearOf(d.ReleaseDate), Director = d.Director,
            Genres = d.Genres.Count > 0 ? string.Join(", ", d.Genres.Select(g => g.Name)) : null,
            Overview = d.Overview, Rating = d.VoteAverage > 0 ? d.VoteAverage : null, Runtime = d.Runtime, Source = "TMDB",
        };
    }

    private async Task<MovieProposal?> TvdbProposalAsync(int id)
    {
        var d = await _tvdb.GetMovieDetailsAsync(id);
        return d == null ? null : new MovieProposal
        {
            TvdbId = d.Id, TmdbId = d.TmdbId, Title = d.Name ?? "", Year = YearOf(d.Year),
            Genres = d.Genres.Count > 0 ? string.Join(", ", d.Genres.Select(g => g.Name)) : null,
            Overview = d.Overview, Rating = d.Score > 0 ? d.Score : null, Source = "TVDB",
        };
    }

    // ── Edit and import ──────────────────────────────────────────────────

    /// <summary>
    /// Writes edited fields to the movie by their keys (Title, Year, Edition, Overview, Genres,
    /// Director, Rating, Runtime, TmdbId, TvdbId, ImdbId, Mpaa, Tagline). A blank value clears the
    /// field, except Title, which is kept.
    /// </summary>
    public async Task ApplyFieldsAsync(MovieLibraryEntry entry, IEnumerable<(string FieldKey, string NewValue)> fields)
    {
        using (var db = App.DbFactory.Create())
        {
            var row = await db.Movies.FirstOrDefaultAsync(m => m.Id == entry.DbId);
            if (row == null) return;
            foreach (var (key, value) in fields)
            {
                var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                switch (key)
                {
                    case "Title": if (v != null) row.Title = v; break;
                    case "Year": row.ReleaseYear = int.TryParse(v, out var y) ? y : null; break;
                    case "Edition": row.Edition = v; break;
                    case "Overview": row.Description = v; break;
                    case "Genres": row.Genre = v; break;
                    case "Director": row.Director = v; break;
                    case "Rating": row.Rating = double.TryParse(v, out var r) ? r : 0; break;
                    case "Runtime": row.DurationMinutes = int.TryParse(v, out var rt) ? rt : 0; break;
                    case "TmdbId": row.TmdbId = int.TryParse(v, out var t) ? t : null; break;
                    case "TvdbId": row.TvdbId = int.TryParse(v, out var tv) ? tv : null; break;
                    case "ImdbId": row.ImdbId = v; break;
                    case "Mpaa": row.Mpaa = v; break;
                    case "Tagline": row.Tagline = v; break;
                }
            }
            row.LastUpdated = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        await RefreshEntryAsync(entry);
    }

    /// <summary>The movie.nfo (or movie.xml, or the folder's single .nfo) read, or null.</summary>
    public NfoMetadata? ReadMetadataFile(MovieLibraryEntry entry) =>
        NfoReaderService.FindNfo(entry.FolderPath, isTv: false) is { } path ? NfoReaderService.Read(path) : null;

    // ── Art ──────────────────────────────────────────────────────────────

    /// <summary>Poster, fanart and logo into the movie folder; the poster's path, or null when none was found.</summary>
    public async Task<string?> DownloadArtAsync(MovieLibraryEntry entry)
    {
        var poster = await _artCache.DownloadPosterAsync(entry.TmdbId, true, entry.DbId, "Movie", entry.FolderPath, entry.Title, entry.Year);
        await _artCache.DownloadFanartAsync(entry.TmdbId, true, entry.FolderPath);
        await _artCache.DownloadLogoAsync(entry.TmdbId, true, entry.FolderPath);
        return poster;
    }

    /// <summary>The file a kind of art is saved as in the movie folder, with the height it is resized to.</summary>
    public static (string Path, int? Height) ArtTarget(string folder, string kind) => kind switch
    {
        "Fanart" => (Path.Combine(folder, "fanart.jpg"), null),
        "Logo" => (Path.Combine(folder, "clearlogo.png"), null),
        "Banner" => (Path.Combine(folder, "banner.jpg"), null),
        "Clear Art" => (Path.Combine(folder, "clearart.png"), null),
        _ => (ArtFileNames.VideoPosterPath(folder), 600),
    };

    // ── Reorganize and editions ──────────────────────────────────────────

    /// <summary>
    /// The path the naming rules give the movie's file for an edition, kept in the movie's own
    /// library when the rules pick another one. Empty when no path can be built.
    /// </summary>
    private string MoviePath(MovieLibraryEntry entry, string fileName, string? edition)
    {
        var parsed = new ParsedMovieMedia
        {
            OriginalName = fileName, Title = entry.Title ?? entry.FolderName, Year = entry.Year,
            Edition = edition, TmdbMovieId = entry.TmdbId, TvdbMovieId = entry.TvdbId,
        };
        if (!string.IsNullOrWhiteSpace(entry.Genres))
            parsed.Genres.AddRange(entry.Genres.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var path = _pathBuilder.BuildMoviePath(parsed);
        if (string.IsNullOrEmpty(path)) return "";
        // A Movie template without {Edition} gives an edition the path of no edition: its file name then
        // takes the edition tag the way PathBuilderService's own fallback names it.
        var tag = PathBuilderService.MovieEditionTag(edition);
        parsed.Edition = null;
        if (tag.Length > 0 && _pathBuilder.BuildMoviePath(parsed) == path)
            path = Path.Combine(Path.GetDirectoryName(path)!,
                PathHelper.SanitizeFileName(Path.GetFileNameWithoutExtension(path) + " " + tag) + Path.GetExtension(path));
        var roots = LibraryFolders.For(_settings.Libraries, "Movie").Select(l => l.Path).ToList();
        var own = roots.FirstOrDefault(r => LibraryPaths.IsUnderRoot(entry.FolderPath, r));
        if (own != null && !LibraryPaths.IsUnderRoot(path, own))
        {
            // The rules' root may be another library or the default movie folder (empty gives a relative path).
            var chosen = roots.Append(_settings.MovieRootFolder).FirstOrDefault(r => LibraryPaths.IsUnderRoot(path, r));
            path = Path.Combine(own, chosen != null ? Path.GetRelativePath(chosen, path) : path);
        }
        return path;
    }

    private string FileBase(MovieLibraryEntry entry, string fileName, string? edition) =>
        Path.GetFileNameWithoutExtension(MoviePath(entry, fileName, edition));

    /// <summary>
    /// The folder the movie belongs in and the file renames that get it there (one per edition
    /// file, with its subtitles). Null when the folder has no video or no path can be built.
    /// </summary>
    public (string TargetFolder, EditionPlan Plan)? PlanReorganize(MovieLibraryEntry entry)
    {
        if (!MovieEditions.TryFindEditionFilesFor(App.DbFactory, entry.DbId, entry.FolderPath, out var files) || files.Count == 0)
            return null;
        var main = files[0].FileName;
        var dest = MoviePath(entry, main, entry.Edition);
        if (string.IsNullOrEmpty(dest)) return null;
        var target = Path.GetDirectoryName(dest)!;
        var plan = MovieEditions.PlanFor(App.DbFactory, entry.DbId, entry.FolderPath, target, entry.Edition,
            ed => FileBase(entry, main, ed));
        return (target, plan);
    }

    /// <summary>
    /// Runs a planned reorganize: the renames (remembered edition choices follow the files), then
    /// the rest of the old folder (art, .nfo, extras) moves to the new folder, which the movie's
    /// row then points at. Returns what was skipped.
    /// </summary>
    public async Task<IReadOnlyList<string>> ApplyReorganizeAsync(MovieLibraryEntry entry, string targetFolder, EditionPlan plan)
    {
        var result = MovieEditions.ApplyAndRelink(App.DbFactory, entry.DbId, plan, null, _log);
        var skipped = result.Skipped.ToList();
        var folder = entry.FolderPath;
        if (string.Equals(LibraryPaths.Normalize(folder), LibraryPaths.Normalize(targetFolder), StringComparison.Ordinal))
            return skipped;

        MoveRest(folder, targetFolder, skipped);
        using (var db = App.DbFactory.Create())
        {
            var row = await db.Movies.FirstOrDefaultAsync(m => m.Id == entry.DbId);
            if (row != null) { row.FolderPath = targetFolder; await db.SaveChangesAsync(); }
        }
        _log($"[Reorganize] Movie folder: '{folder}' → '{targetFolder}'");
        return skipped;
    }

    /// <summary>
    /// Moves what is left in a movie folder into its new folder; a name already taken there is
    /// left where it is. The old folder is deleted once empty. A folder whose name only changes
    /// case is renamed in place.
    /// </summary>
    private void MoveRest(string from, string to, List<string> skipped)
    {
        void Skip(string msg) { _log("[WARN] [Reorganize] " + msg); skipped.Add(msg); }
        try
        {
            if (!Directory.Exists(from)) return;
            if (LibraryFolderMover.IsCaseOnlyRename(LibraryPaths.Normalize(from), LibraryPaths.Normalize(to)))
            {
                var temp = from.TrimEnd('\\', '/') + ".case" + Guid.NewGuid().ToString("N")[..8];
                Directory.Move(from, temp);
                Directory.Move(temp, to);
                return;
            }
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from).ToList())
            {
                var dest = Path.Combine(to, Path.GetFileName(file));
                if (File.Exists(dest)) Skip($"'{Path.GetFileName(file)}' already exists in the new folder, so it was left in the old one.");
                else LibraryFolderMover.MoveFile(file, dest);
            }
            foreach (var dir in Directory.EnumerateDirectories(from).ToList())
            {
                var dest = Path.Combine(to, Path.GetFileName(dir));
                if (Directory.Exists(dest)) Skip($"The folder '{Path.GetFileName(dir)}' already exists in the new folder, so it was left in the old one.");
                else Directory.Move(dir, dest);
            }
            if (!Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Skip($"The rest of '{from}' could not be moved ({ex.Message}).");
        }
    }

    /// <summary>The edition files of a folder with several, each with its edition; empty for a single-file movie.</summary>
    public IReadOnlyList<EditionSummary> EditionsOf(MovieLibraryEntry entry) =>
        MovieEditions.Summaries(App.DbFactory, entry.DbId, entry.FolderPath);

    /// <summary>The video files kept as extras rather than editions.</summary>
    public List<string> ExtrasOf(MovieLibraryEntry entry) => MovieEditionLinks.LoadExcluded(App.DbFactory, entry.DbId);

    public void SetKeptAsExtra(MovieLibraryEntry entry, string fileName, bool keep) =>
        MovieEditionLinks.SetExcluded(App.DbFactory, entry.DbId, fileName, keep);

    /// <summary>
    /// Saves the edition chosen for each file and renames the files whose edition changed; the
    /// largest file's edition becomes the movie's.
    /// </summary>
    public async Task<EditionSaveResult> SaveEditionsAsync(MovieLibraryEntry entry, IReadOnlyDictionary<string, string> byFile)
    {
        var main = MainVideo(entry);
        var result = MovieEditions.SaveEditions(App.DbFactory, entry.DbId, entry.FolderPath, byFile,
            ed => FileBase(entry, Path.GetFileName(main ?? ""), ed), null, _log);
        if (result.Error != null) return result;
        await ApplyFieldsAsync(entry, [("Edition", result.MainEdition ?? "")]);
        return result;
    }

    // ── Export, lock, manage manually, remove ────────────────────────────

    private ParsedMovieMedia ParsedFor(MovieLibraryEntry entry, string file)
    {
        var parsed = new ParsedMovieMedia
        {
            OriginalName = file, Title = entry.Title ?? entry.FolderName, Year = entry.Year, Edition = entry.Edition,
            TmdbMovieId = entry.TmdbId, TvdbMovieId = entry.TvdbId, Description = entry.Overview,
        };
        if (!string.IsNullOrWhiteSpace(entry.Genres))
            parsed.Genres.AddRange(entry.Genres.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return parsed;
    }

    /// <summary>Writes the movie's .nfo beside its main file; false when the folder has no video.</summary>
    public async Task<bool> ExportNfoAsync(MovieLibraryEntry entry)
    {
        if (MainVideo(entry) is not { } file) return false;
        await new NfoWriterService(_log).WriteFromParsedAsync(ParsedFor(entry, file), file);
        return true;
    }

    /// <summary>Writes the Media Center metadata beside the main file; false when the folder has no video.</summary>
    public async Task<bool> ExportWmcAsync(MovieLibraryEntry entry)
    {
        if (MainVideo(entry) is not { } file) return false;
        await new WmcMetadataWriter(_log).WriteFromParsedAsync(ParsedFor(entry, file), file);
        return true;
    }

    /// <summary>Flips "no upgrades" for the movie.</summary>
    public async Task ToggleLockAsync(MovieLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = await db.Movies.FirstOrDefaultAsync(m => m.Id == entry.DbId);
        if (row == null) return;
        row.IsUpgradeLocked = !row.IsUpgradeLocked;
        await db.SaveChangesAsync();
        entry.IsUpgradeLocked = row.IsUpgradeLocked;
    }

    /// <summary>Flips "managed manually": the scans and automatic jobs then leave the movie alone.</summary>
    public async Task ToggleManagedManuallyAsync(MovieLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = await db.Movies.FirstOrDefaultAsync(m => m.Id == entry.DbId);
        if (row == null) return;
        row.IsManagedManually = !row.IsManagedManually;
        await db.SaveChangesAsync();
        entry.IsManagedManually = row.IsManagedManually;
    }

    /// <summary>Removes the movie's rows (cast and crew with them) and its edition choices.</summary>
    public async Task RemoveAsync(MovieLibraryEntry entry)
    {
        await new LibraryContentRemover(App.DbFactory, _log).RemoveAsync(entry.FolderPath);
        using var db = App.DbFactory.Create();
        db.MovieEditionLinks.RemoveRange(db.MovieEditionLinks.Where(l => l.MovieId == entry.DbId));
        await db.SaveChangesAsync();
    }

    // ── Encode queue and file repairs ────────────────────────────────────

    /// <summary>The x265 profile for the movie: animation when its genres say so.</summary>
    public static ContentProfileKind ProfileFor(MovieLibraryEntry entry) =>
        ContentProfileHelper.IsAnimation(entry.Genres) ? ContentProfileKind.Animation : ContentProfileKind.Movie;

    /// <summary>Assesses the file and records its severity for the card glow; null when it can't be read.</summary>
    public async Task<LibraryReportRow?> AssessAsync(string path)
    {
        var row = await new LibraryReportService(_settings, _log).AssessSingleFileAsync(path, default);
        LibraryReportIssueIndex.SetSingle(path, row != null ? LibraryReportIssueIndex.ComputeSeverity(row.Issues) : QualityIssueSeverity.None);
        return row;
    }

    /// <summary>
    /// Makes a repairable subtitle track plain SRT: picture tracks by OCR, styled ones by
    /// conversion. <paramref name="review"/> gets the new cues and an existing text track's cues
    /// and returns the cues to keep, or null to stop. The fixed track replaces the old one in an
    /// .mkv that takes the file's place. Returns why it failed, or null.
    /// </summary>
    public async Task<string?> RepairSubtitleAsync(string path, LibraryReportIssue issue,
        Func<List<SubtitleCue>, List<SubtitleCue>, List<SubtitleCue>?> review)
    {
        var ts = _settings.TranscodeSettings;
        var probe = await new ProbeService(ts, _log).ProbeAsync(path);
        var track = probe?.SubtitleTracks.FirstOrDefault(s => s.StreamIndex == issue.StreamIndex);
        if (probe == null || track == null) return "The file or its subtitle track could not be read.";

        var workDir = Path.Combine(Path.GetTempPath(), "cylavan-sub-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(workDir);
        try
        {
            var ocr = new SubtitleOcrService(ts, _log);
            bool needsOcr = SubtitleOcrService.NeedsOcr(track.Codec);
            var srt = needsOcr
                ? await ocr.OcrImageTrackAsync(path, track.StreamIndex, track.Codec, track.Language, workDir)
                : await ocr.ExtractTextTrackAsync(path, track.StreamIndex, workDir);
            if (srt == null) return needsOcr ? "OCR failed or is not set up (Settings → Transcode). Check the log." : "The track could not be extracted. Check the log.";

            var other = probe.SubtitleTracks.FirstOrDefault(s => s.StreamIndex != track.StreamIndex && SubtitleOcrService.IsPlainTextTrack(s.Codec));
            var existing = other != null && await ocr.ExtractTextTrackAsync(path, other.StreamIndex, workDir) is { } o ? SrtFile.Parse(o) : [];
            var cues = review(SrtFile.Parse(srt), existing);
            if (cues == null) return null;

            var final = Path.Combine(workDir, "final.srt");
            SrtFile.Write(final, cues);
            return await MuxSubtitleAsync(path, final, track.Language, needsOcr ? "OCR Fixed" : "Converted", track.StreamIndex);
        }
        finally
        {
            try { Directory.Delete(workDir, true); } catch (IOException) { }
        }
    }

    /// <summary>Adds an .srt file to the movie's file as a subtitle track. Returns why it failed, or null.</summary>
    public Task<string?> AttachSubtitleAsync(string path, string srtPath, string language) =>
        MuxSubtitleAsync(path, srtPath, language, Path.GetFileNameWithoutExtension(srtPath), -1);

    /// <summary>
    /// mkvmerge writes the file with the subtitle added (replacing track replaceIndex when it is
    /// not negative), the result takes the file's place as .mkv, and its assessment is refreshed.
    /// </summary>
    private async Task<string?> MuxSubtitleAsync(string path, string srtPath, string language, string title, int replaceIndex)
    {
        var ts = _settings.TranscodeSettings;
        var files = new TranscodeFileManager(ts, new ProbeService(ts, _ => { }), _log);
        var temp = files.GetTempOutputPath(path);
        if (await new MkvmergeService(ts, _log).AddSubtitleTrackAsync(path, srtPath, language, title, replaceIndex, temp) == null)
            return "mkvmerge could not add the subtitle. Check the log.";
        var job = new TranscodeJob { SourcePath = path, Type = TranscodeJobType.Remux };
        if (!await files.FinalizeAsync(job, path, temp, new Progress<string>(_ => { })))
            return "The new file did not pass the check; the original was kept. Check the log.";
        await AssessAsync(Path.ChangeExtension(path, ".mkv"));
        return null;
    }
}
