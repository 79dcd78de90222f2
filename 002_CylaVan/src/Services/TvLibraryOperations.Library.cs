using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Transcode;
using CylaVan.Services.Usenet;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The TV library's state: its services, the series list read from the database and the TV
/// library folders, the seasons and episodes of one series (database rows joined with the video
/// files on disk), and the background backfill timer.
/// </summary>
public partial class TvLibraryOperations : IDisposable
{
    private readonly AppSettings              _settings;
    private readonly TmdbClient               _tmdb;
    private readonly TvdbClient?              _tvdb;
    private readonly MediaParser              _parser;
    private readonly ArtCacheService?         _artCache;
    private readonly NamingConventionService  _namingConvention;
    private readonly Action<string>           _log;
    private readonly RenameHistoryService?    _renameHistory;
    private readonly DownloadSearchService?   _downloadSearch;
    private readonly UsenetSearchService?     _usenet;
    private readonly WantListService?         _wantList;
    private readonly TranscodeQueueManager?   _encodeQueue;
    private readonly WmcMetadataWriter?       _wmcWriter;
    /// <summary>Null when episode NFOs are not written during backfill.</summary>
    private readonly NfoWriterService?        _nfoWriter;
    private readonly CopyOperationsTracker?   _copyTracker;
    private readonly ToastService?            _toast;
    private readonly MetadataEnrichmentService _enrichment;

    /// <summary>Series titles whose suspicious missing-episode batch was turned down this session.</summary>
    private readonly HashSet<string> _declinedBatches = new(StringComparer.OrdinalIgnoreCase);

    private Timer? _backfillTimer;
    private int _backfillRunning;
    private CancellationTokenSource _disposeCts = new();

    /// <summary>
    /// pathBuilder is accepted for the caller's wiring; the TV operations lay files out inside the
    /// series folder with the naming convention directly. artCache null: no art is downloaded.
    /// </summary>
    public TvLibraryOperations(AppSettings settings, TmdbClient tmdb, TvdbClient? tvdb, MediaParser parser,
        ArtCacheService? artCache, NamingConventionService namingConvention,
        PathBuilderService pathBuilder, Action<string> log,
        RenameHistoryService? renameHistory = null, DownloadSearchService? downloadSearch = null,
        UsenetSearchService? usenet = null, WantListService? wantList = null, TranscodeQueueManager? encodeQueue = null,
        WmcMetadataWriter? wmcWriter = null, NfoWriterService? nfoWriter = null, CopyOperationsTracker? copyTracker = null,
        ToastService? toast = null)
    {
        _settings         = settings;
        _tmdb             = tmdb;
        _tvdb             = tvdb;
        _parser           = parser;
        _artCache         = artCache;
        _namingConvention = namingConvention;
        _log              = log;
        _renameHistory    = renameHistory;
        _downloadSearch   = downloadSearch;
        _usenet           = usenet;
        _wantList         = wantList;
        _encodeQueue      = encodeQueue;
        _wmcWriter        = wmcWriter;
        _nfoWriter        = nfoWriter;
        _copyTracker      = copyTracker;
        _toast            = toast;
        _enrichment       = new MetadataEnrichmentService(tmdb, tvdb!, log);
    }

    /// <summary>Whether sort titles move a leading article to the end.</summary>
    public bool MovePrefixesToEnd => _settings.MovePrefixesToEnd;

    /// <summary>Stops the backfill timer. The operations stay usable afterwards.</summary>
    public void Dispose()
    {
        _backfillTimer?.Dispose();
        _backfillTimer = null;
        _disposeCts.Cancel();
    }

    // ── Background backfill ───────────────────────────────────────────────────

    /// <summary>
    /// Every six hours (first after two minutes) fills cast, crew and missing art for identified
    /// series that have no cast yet (TVDB gives no crew, so crew alone does not count). Series
    /// managed manually are left alone. A run still going when the next tick comes is not doubled.
    /// </summary>
    public void StartAutoBackfillTimer()
    {
        _backfillTimer?.Dispose();
        if (_disposeCts.IsCancellationRequested) _disposeCts = new();
        _backfillTimer = new Timer(_ => _ = AutoBackfillAsync(), null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(6));
    }

    private async Task AutoBackfillAsync()
    {
        if (Interlocked.Exchange(ref _backfillRunning, 1) == 1) return;
        try
        {
            List<DbTvShow> shows;
            using (var db = App.DbFactory.Create())
                shows = await db.TvShows
                    .Where(s => s.FolderPath != null && !s.IsManagedManually && (s.TmdbId != null || s.TvdbId != null)
                                && !db.CastMembers.Any(c => c.ShowId == s.Id))
                    .ToListAsync();
            foreach (var show in shows)
            {
                if (_disposeCts.IsCancellationRequested) break;
                await BackfillCastCrewAsync(show);
            }
            if (shows.Count > 0) _log($"[TvLibrary] Auto backfill checked {shows.Count} series");
        }
        catch (Exception ex) { _log($"[TvLibrary] Auto backfill failed: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _backfillRunning, 0); }
    }

    // ── Series list ───────────────────────────────────────────────────────────

    /// <summary>
    /// Every series the database knows with a folder, plus every folder directly under a TV
    /// library that the database does not know (those are unidentified; their year comes from the
    /// folder name). Folders starting with "." or "$" are system folders and skipped.
    /// </summary>
    public async Task<List<TvLibraryEntry>> LoadSeriesAsync()
    {
        List<DbTvShow> shows;
        using (var db = App.DbFactory.Create())
            shows = await db.TvShows.Where(s => s.FolderPath != null && s.FolderPath != "").OrderBy(s => s.Id).ToListAsync();

        var roots = LibraryFolders.For(_settings.Libraries, "TV");
        return await Task.Run(() =>
        {
            var byFolder = new Dictionary<string, TvLibraryEntry>(StringComparer.OrdinalIgnoreCase);
            // Two rows for one folder: the older one is shown.
            foreach (var s in shows)
                byFolder.TryAdd(LibraryPaths.Normalize(s.FolderPath!), TvLibraryEntry.FromDb(s));

            foreach (var root in roots)
            {
                if (!Directory.Exists(root.Path)) continue;
                foreach (var dir in Directory.EnumerateDirectories(root.Path))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith('.') || name.StartsWith('$') || byFolder.ContainsKey(LibraryPaths.Normalize(dir))) continue;
                    LibraryCacheService.ParseFolderName(name, out _, out var year);
                    byFolder[LibraryPaths.Normalize(dir)] = new TvLibraryEntry
                    {
                        FolderPath = dir, FolderName = name, Year = year, PosterPath = ArtFileNames.FindVideoPoster(dir)
                    };
                }
            }
            return byFolder.Values.ToList();
        });
    }

    // ── Seasons and episodes ──────────────────────────────────────────────────

    /// <summary>
    /// The series' seasons: every season number of its episode rows or of its files on disk. A
    /// season's folder is the one holding most of its files (the series folder itself does not
    /// count), else "Season NN" ("Specials" for 0) under the series, where season art is saved.
    /// </summary>
    public List<TvSeasonInfo> GetSeasons(TvLibraryEntry entry)
    {
        var files = ScanEpisodeFiles(entry.FolderPath);
        var dbRows = LoadEpisodeRows(entry.FolderPath);
        var result = new List<TvSeasonInfo>();
        foreach (var season in dbRows.Select(r => r.Season).Concat(files.Select(f => f.Season)).Distinct().OrderBy(s => s))
        {
            var rows = BuildEpisodeRows(dbRows, files, season);
            var folder = files.Where(f => f.Season == season)
                              .Select(f => Path.GetDirectoryName(f.Path)!)
                              .Where(d => !LibraryPaths.Normalize(d).Equals(LibraryPaths.Normalize(entry.FolderPath), StringComparison.OrdinalIgnoreCase))
                              .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
                              .OrderByDescending(g => g.Count())
                              .FirstOrDefault()?.Key
                         ?? Path.Combine(entry.FolderPath, SeasonFolderName(season));
            var poster = Path.Combine(folder, "poster.jpg");
            result.Add(new TvSeasonInfo
            {
                Season = season,
                EpisodeCount = rows.Count,
                OwnedCount = rows.Count(r => !r.Missing),
                SeasonFolderPath = folder,
                PosterPath = File.Exists(poster) ? poster : null,
            });
        }
        return result;
    }

    /// <summary>
    /// One season's episodes in order: the database rows (their file is the stored one when it
    /// still exists, else the file on disk with the same code) and the files on disk the database
    /// has no row for (DbId 0, titled by their file name). A row without a file is Missing.
    /// </summary>
    public List<TvEpisodeRow> GetEpisodes(TvLibraryEntry entry, int season)
        => BuildEpisodeRows(LoadEpisodeRows(entry.FolderPath), ScanEpisodeFiles(entry.FolderPath), season);

    private static List<DbTvEpisode> LoadEpisodeRows(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath)) return [];
        using var db = App.DbFactory.Create();
        return db.TvEpisodes.Where(e => e.Show!.FolderPath == folderPath).ToList();
    }

    private static List<TvEpisodeRow> BuildEpisodeRows(List<DbTvEpisode> dbRows, List<ScannedEpisodeFile> files, int season)
    {
        var onDisk = new Dictionary<int, string>();
        foreach (var f in files.Where(f => f.Season == season))
            foreach (var e in f.Episodes)
                onDisk.TryAdd(e, f.Path);

        var rows = new List<TvEpisodeRow>();
        foreach (var e in dbRows.Where(r => r.Season == season).GroupBy(r => r.Episode).Select(g => g.First()))
        {
            var file = !string.IsNullOrEmpty(e.FilePath) && File.Exists(e.FilePath) ? e.FilePath : onDisk.GetValueOrDefault(e.Episode);
            rows.Add(new TvEpisodeRow
            {
                DbId = e.Id, Season = e.Season, Episode = e.Episode, Title = e.Title, AirDate = e.AirDate,
                Overview = e.Description, Rating = e.Rating, FilePath = file, Missing = file == null,
            });
        }
        foreach (var (episode, path) in onDisk.Where(kv => rows.All(r => r.Episode != kv.Key)))
            rows.Add(new TvEpisodeRow
            {
                Season = season, Episode = episode, Title = Path.GetFileNameWithoutExtension(path), FilePath = path,
            });
        return rows.OrderBy(r => r.Episode).ToList();
    }

    private static string SeasonFolderName(int season) => season == 0 ? "Specials" : $"Season {season:D2}";

    // ── Episode files on disk ─────────────────────────────────────────────────

    /// <summary>One video file as seen on disk: its season and the episode numbers it holds.</summary>
    internal sealed partial record ScannedEpisodeFile(string Path, int Season, IReadOnlyList<int> Episodes);

    /// <summary>"S01E02", multi-episode "S01E02E03" and "S01E02-E03".</summary>
    private static readonly Regex SeasonEpisodeBlock = new(@"S(\d{1,2})((?:[-_ ]?E\d{1,3})+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EpisodeNumber = new(@"E(\d{1,3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>"2x05"; not inside a longer number or right after a dot.</summary>
    private static readonly Regex CrossEpisodeBlock = new(@"(?<![.\d])(\d{1,2})x(\d{1,3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The video files anywhere under the series folder whose names carry an episode code.</summary>
    internal static List<ScannedEpisodeFile> ScanEpisodeFiles(string folderPath)
    {
        var found = new List<ScannedEpisodeFile>();
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return found;
        foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            if (!AppSettings.VideoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            var name = Path.GetFileNameWithoutExtension(file);
            var block = SeasonEpisodeBlock.Match(name);
            if (block.Success)
            {
                var episodes = EpisodeNumber.Matches(block.Groups[2].Value).Select(m => int.Parse(m.Groups[1].Value)).ToList();
                found.Add(new ScannedEpisodeFile(file, int.Parse(block.Groups[1].Value), episodes));
                continue;
            }
            var cross = CrossEpisodeBlock.Match(name);
            if (cross.Success)
                found.Add(new ScannedEpisodeFile(file, int.Parse(cross.Groups[1].Value), [int.Parse(cross.Groups[2].Value)]));
        }
        return found;
    }

    /// <summary>
    /// Points the series' episode rows at the files on disk that carry their codes, and clears the
    /// file of rows whose file is gone. A multi-episode file is stored on each of its episodes.
    /// </summary>
    private async Task LinkEpisodeFilesAsync(int showId, string folderPath)
    {
        var files = ScanEpisodeFiles(folderPath);
        using var db = App.DbFactory.Create();
        var rows = await db.TvEpisodes.Where(e => e.ShowId == showId).ToListAsync();
        foreach (var row in rows)
        {
            var file = files.FirstOrDefault(f => f.Season == row.Season && f.Episodes.Contains(row.Episode));
            if (file != null)
            {
                if (row.FilePath == file.Path) continue;
                row.FilePath = file.Path;
                row.OriginalFilename ??= Path.GetFileName(file.Path);
                row.FileSizeBytes = new FileInfo(file.Path).Length;
            }
            else if (!string.IsNullOrEmpty(row.FilePath) && !File.Exists(row.FilePath))
                row.FilePath = null;
        }
        await db.SaveChangesAsync();
    }
}
