using System.Globalization;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;

namespace CylaVan.Services;

/// <summary>
/// What the comics library does to its issues and series: record a filed archive (UpsertAsync), save an
/// edited issue to the database and its archive's ComicInfo.xml, fetch an issue's metadata from Indicia,
/// Metron and Comic Vine, rename and reorganize files to the naming convention, and pin a series.
/// </summary>
public sealed class ComicLibraryOperations
{
    private static readonly string[] ArchiveExtensions = [".cbz", ".cbr", ".cb7", ".cbt"];

    private readonly AppSettings _settings;
    private readonly MetadataService? _meta;
    private readonly NamingConventionService _naming;
    private readonly ComicCoverService _covers;
    private readonly Action<string> _log;

    public ComicLibraryOperations(AppSettings settings, MetadataService metaService, NamingConventionService naming,
        ComicCoverService covers, Action<string> log)
    {
        _settings = settings;
        _meta = metaService;
        _naming = naming;
        _covers = covers;
        _log = log;
    }

    /// <summary>The scan's writer: no metadata look-ups, the app's settings and naming convention.</summary>
    public ComicLibraryOperations(Action<string> log, ComicCoverService covers)
        : this(App.Settings, null!, new NamingConventionService(App.Settings, log), covers, log) { }

    /// <summary>What the last fetch's Indicia series search decided; null when it did not search.</summary>
    public VolumeChoice? LastIndiciaSearch { get; private set; }

    private static MediaDbContextFactory Factory => App.DbFactory;

    // ── Filing ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Records a filed archive: the series row of its folder (created when new; its empty fields filled
    /// unless the series is pinned), the issue row of its file with the parse's values, and the
    /// issue's cover in the cover cache.
    /// </summary>
    public async Task UpsertAsync(ParsedComicMedia parsed, string path)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        var pinned = new ManualPinService(Factory, _log).IsPinned(parsed);
        var name = string.IsNullOrWhiteSpace(parsed.Title) ? Path.GetFileName(folder) : parsed.Title.Trim();

        var (id, seriesName) = await Task.Run(() =>
        {
            using var db = Factory.Create();
            var series = ComicSeriesResolver.FindSeriesRow(db, new ComicLibraryEntry { FolderPath = folder });
            var isNew = series == null;
            if (series == null)
            {
                series = new DbComicSeries { SeriesName = name, FolderPath = folder };
                db.ComicSeries.Add(series);
            }
            if (isNew || (!pinned && !series.IsManagedManually))
            {
                series.Publisher ??= parsed.Publisher;
                series.StartYear ??= parsed.SeriesFirstYear ?? parsed.Year;
                series.Volume ??= parsed.ComicVolume;
                series.Genre ??= parsed.Genres.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(series.IndiciaSeriesId)) series.IndiciaSeriesId = parsed.IndiciaSeriesId;
            }
            series.SizeBytes = Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles().Where(f => IsArchive(f.Name)).Sum(f => f.Length)
                : series.SizeBytes;
            series.LastUpdated = DateTime.UtcNow;
            db.SaveChanges();

            var row = db.Comics.FirstOrDefault(c => c.FilePath == path);
            if (row == null)
            {
                row = new DbComic { FilePath = path };
                db.Comics.Add(row);
            }
            row.SeriesName = series.SeriesName;
            row.ComicSeriesId = series.Id;
            row.FolderPath = folder;
            row.Publisher = parsed.Publisher ?? series.Publisher ?? row.Publisher;
            row.IssueNumber = parsed.IssueNumber ?? row.IssueNumber;
            row.IssueTitle = parsed.IssueTitle ?? row.IssueTitle;
            row.Volume = parsed.ComicVolume ?? row.Volume;
            row.CoverDate = parsed.CoverDate ?? row.CoverDate;
            row.CoverYear = YearOf(parsed.CoverDate) ?? parsed.Year ?? row.CoverYear;
            row.Genre = parsed.Genres.FirstOrDefault() ?? row.Genre;
            row.Description = parsed.Description ?? row.Description;
            row.CoverUrl = parsed.CoverUrl ?? row.CoverUrl;
            row.Writer = parsed.Writer ?? row.Writer;
            row.Penciller = parsed.Penciller ?? row.Penciller;
            row.Inker = parsed.Inker ?? row.Inker;
            row.Colorist = parsed.Colorist ?? row.Colorist;
            row.Letterer = parsed.Letterer ?? row.Letterer;
            row.CoverArtist = parsed.CoverArtist ?? row.CoverArtist;
            row.Editor = parsed.Editor ?? row.Editor;
            row.Characters = parsed.Characters ?? row.Characters;
            row.StoryArc = parsed.StoryArc ?? row.StoryArc;
            row.Teams = parsed.Teams ?? row.Teams;
            row.Locations = parsed.Locations ?? row.Locations;
            row.ComicFormat = parsed.ComicFormat ?? row.ComicFormat;
            row.Variant = parsed.ComicVariant ?? row.Variant;
            row.PageCount = parsed.PageCount ?? row.PageCount;
            row.LanguageISO = parsed.LanguageISO ?? row.LanguageISO;
            row.ComicVineId = parsed.ComicVineId ?? row.ComicVineId;
            row.MetronId = parsed.MetronId ?? row.MetronId;
            row.GcdId = parsed.GcdId ?? row.GcdId;
            row.IndiciaId = parsed.IndiciaId ?? row.IndiciaId;
            row.LastUpdated = DateTime.UtcNow;
            db.SaveChanges();
            return (row.Id, series.SeriesName);
        });

        var cover = await _covers.EnsureIssueCoverAsync(path, id);
        if (cover != null)
        {
            using var db = Factory.Create();
            if (await db.Comics.FindAsync(id) is { } row)
            {
                row.CoverLocal = cover;
                await db.SaveChangesAsync();
            }
        }
        _log($"[ComicOps] Filed \"{seriesName}\" #{parsed.IssueNumber ?? "?"} → {path}");
    }

    // ── Issue fields ──────────────────────────────────────────────────────────

    /// <summary>Writes an entry's issue-level fields to its issue row. An entry without a row is skipped.</summary>
    public static async Task PersistComicIssueToDbAsync(ComicLibraryEntry entry)
    {
        if (entry.DbId <= 0) return;
        using var db = App.DbFactory.Create();
        var row = await db.Comics.FindAsync(entry.DbId);
        if (row == null) return;
        row.IssueNumber = entry.IssueNumber;
        row.IssueTitle = entry.IssueTitle;
        row.Volume = entry.Volume;
        row.CoverYear = entry.CoverYear;
        row.CoverDate = entry.CoverDate;
        row.Genre = entry.Genre;
        row.Description = entry.Description;
        row.Writer = entry.Writer;
        row.Penciller = entry.Penciller;
        row.Inker = entry.Inker;
        row.Colorist = entry.Colorist;
        row.Letterer = entry.Letterer;
        row.CoverArtist = entry.CoverArtist;
        row.Editor = entry.Editor;
        row.Characters = entry.Characters;
        row.StoryArc = entry.StoryArc;
        row.Teams = entry.Teams;
        row.Locations = entry.Locations;
        row.ComicFormat = entry.ComicFormat;
        row.Variant = entry.Variant;
        row.PageCount = entry.PageCount;
        row.ComicVineId = entry.ComicVineId;
        row.MetronId = entry.MetronId;
        row.LastUpdated = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies a provider's issue details onto an entry: empty fields are filled, set ones replaced
    /// only with <paramref name="overwrite"/>. A missing provider value never clears a field, and the
    /// series-level fields (name, publisher) and the issue number are left alone.
    /// </summary>
    public static void ApplyComicDetails(ComicLibraryEntry entry, ComicDetails d, bool overwrite)
    {
        string? Pick(string? current, string? value) =>
            !string.IsNullOrWhiteSpace(value) && (overwrite || string.IsNullOrWhiteSpace(current)) ? value.Trim() : current;
        int? PickInt(int? current, int? value) => value.HasValue && (overwrite || !current.HasValue) ? value : current;

        entry.IssueTitle = Pick(entry.IssueTitle, d.IssueTitle);
        entry.CoverDate = Pick(entry.CoverDate, d.CoverDate);
        entry.CoverYear = PickInt(entry.CoverYear, d.CoverYear ?? YearOf(d.CoverDate));
        entry.CoverMonthYear = ComicLibraryReader.MonthYear(entry.CoverDate) ?? entry.CoverMonthYear;
        entry.Variant = Pick(entry.Variant, d.Variant);
        entry.PageCount = PickInt(entry.PageCount, d.PageCount);
        entry.Volume = PickInt(entry.Volume, d.Volume);
        entry.Description = Pick(entry.Description,
            d.Description ?? d.DescriptionMetron ?? d.DescriptionComicVine ?? d.DescriptionGcd);
        entry.Writer = Pick(entry.Writer, d.Writer);
        entry.Penciller = Pick(entry.Penciller, d.Penciller);
        entry.Inker = Pick(entry.Inker, d.Inker);
        entry.Colorist = Pick(entry.Colorist, d.Colorist);
        entry.Letterer = Pick(entry.Letterer, d.Letterer);
        entry.CoverArtist = Pick(entry.CoverArtist, d.CoverArtist);
        entry.Editor = Pick(entry.Editor, d.Editor);
        entry.Characters = Pick(entry.Characters, d.Characters);
        entry.StoryArc = Pick(entry.StoryArc, d.StoryArc);
        entry.Teams = Pick(entry.Teams, d.Teams);
        entry.MetronId = PickInt(entry.MetronId, d.MetronId);
        entry.ComicVineId = PickInt(entry.ComicVineId, d.ComicVineId);
        // Genres belong to the series, so they only fill an empty one.
        if (string.IsNullOrWhiteSpace(entry.Genre) && d.Genres.Count > 0) entry.Genre = string.Join(", ", d.Genres);
        entry.IssueNumber ??= d.IssueNumber;
    }

    /// <summary>
    /// Saves an edited issue: its row, then its archive's ComicInfo.xml. An archive that is not a ZIP
    /// becomes a .cbz, and the entry and row follow the new file. Throws when the archive cannot be
    /// written.
    /// </summary>
    public async Task SaveIssueToDbAndFileAsync(ComicLibraryEntry entry)
    {
        await PersistComicIssueToDbAsync(entry);
        if (string.IsNullOrEmpty(entry.FilePath) || !File.Exists(entry.FilePath)) return;

        var oldPath = entry.FilePath;
        var written = await Task.Run(() => new ComicInfoService(_log, _settings).UpsertComicInfo(oldPath, ToParsed(entry), keepCopy: false));
        if (written == null)
            throw new IOException($"ComicInfo.xml could not be written into \"{Path.GetFileName(oldPath)}\"");
        if (written != oldPath)
            await MoveRowAsync(entry, written);
        _log($"[ComicOps] Saved \"{entry.SeriesName}\" #{entry.IssueNumber} to the database and {Path.GetFileName(written)}");
    }

    /// <summary>
    /// Renames an issue's file, in its folder, to the name the comics naming convention gives it.
    /// <paramref name="seriesYear"/> is the series year for the convention. A file already named so is
    /// left alone; a different file under the new name stops the rename (IOException).
    /// </summary>
    public async Task RenameComicFileAsync(ComicLibraryEntry entry, MediaParser parser, int? seriesYear)
    {
        if (string.IsNullOrEmpty(entry.FilePath) || !File.Exists(entry.FilePath)) return;
        var parsed = ToParsed(entry);
        parsed.Year = seriesYear ?? entry.SeriesStartYear ?? parsed.Year;
        var built = new PathBuilderService(_settings, parser, new DirectoryCacheService(), _naming, _log).BuildComicPath(parsed);
        if (string.IsNullOrEmpty(built))
        {
            _log($"[ComicOps] No convention name for {Path.GetFileName(entry.FilePath)} — not renamed");
            return;
        }
        var target = Path.Combine(Path.GetDirectoryName(entry.FilePath)!, Path.GetFileName(built));
        if (target == entry.FilePath) return;
        if (File.Exists(target) && !string.Equals(target, entry.FilePath, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"\"{Path.GetFileName(target)}\" already exists");

        File.Move(entry.FilePath, target);
        _log($"[ComicOps] Renamed {Path.GetFileName(entry.FilePath)} → {Path.GetFileName(target)}");
        await MoveRowAsync(entry, target);
    }

    /// <summary>Points the entry and its issue row at the file's new path.</summary>
    private static async Task MoveRowAsync(ComicLibraryEntry entry, string newPath)
    {
        entry.FilePath = newPath;
        entry.FolderPath = Path.GetDirectoryName(newPath) ?? entry.FolderPath;
        if (entry.DbId <= 0) return;
        using var db = Factory.Create();
        if (await db.Comics.FindAsync(entry.DbId) is not { } row) return;
        row.FilePath = newPath;
        row.FolderPath = entry.FolderPath;
        row.LastUpdated = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    // ── Series ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Pins or unpins a series (Manage Manually): a pinned series' data is no longer changed by scans
    /// and Indicia look-ups. A series without a row gets one, so the pin is kept.
    /// </summary>
    public void ToggleManagedManually(ComicLibraryEntry series)
    {
        using var db = Factory.Create();
        var row = ComicSeriesResolver.FindSeriesRow(db, series);
        if (row == null)
        {
            row = new DbComicSeries
            {
                SeriesName = series.SeriesName ?? Path.GetFileName(series.FolderPath.TrimEnd('\\', '/')),
                Publisher = series.Publisher,
                StartYear = series.SeriesStartYear ?? series.CoverYear,
                FolderPath = series.FolderPath,
            };
            db.ComicSeries.Add(row);
        }
        row.IsManagedManually = !row.IsManagedManually;
        row.LastUpdated = DateTime.UtcNow;
        db.SaveChanges();
        series.ComicSeriesId = row.Id;
        series.IsManagedManually = row.IsManagedManually;
        _log($"[ComicOps] \"{row.SeriesName}\" {(row.IsManagedManually ? "pinned (Manage Manually)" : "back under automation")}");
    }

    /// <summary>
    /// Reloads a series entry from its saved row (the card year follows the start year). True when
    /// that changed anything on the entry.
    /// </summary>
    public bool RefreshSeriesEntry(ComicLibraryEntry series)
    {
        var before = Snapshot(series);
        if (!ComicSeriesResolver.RefreshFromSavedRow(Factory, series)) return false;
        if (series.FilePath == null && series.SeriesStartYear.HasValue) series.CoverYear = series.SeriesStartYear;
        return Snapshot(series) != before;
    }

    private static string Snapshot(ComicLibraryEntry e) => string.Join("|", e.ComicSeriesId, e.SeriesName, e.Publisher,
        e.SeriesStartYear, e.CoverYear, e.Volume, e.Genre, e.Description, e.MetronSeriesId, e.ComicVineSeriesId,
        e.IndiciaSeriesId, e.CoverLocal, e.IsManagedManually);

    // ── Fetching metadata ─────────────────────────────────────────────────────

    /// <summary>
    /// Fetches an issue's metadata and stores it on the entry and its row. Indicia comes first: a series
    /// without an Indicia id (and not pinned) is searched for under its name (or the canonical name an
    /// alias gives it) and the volume stored when the search chose one that agrees with the series'
    /// other ids. Then Metron and Comic Vine by the issue's or the series' ids. The first source
    /// replaces the fields, later ones only fill gaps. Returns the sources that answered.
    /// </summary>
    public async Task<List<string>> RefetchIssueMetadataAsync(ComicLibraryEntry entry)
    {
        LastIndiciaSearch = null;
        var sources = new List<string>();
        var ct = CancellationToken.None;
        LoadSeriesIds(entry);

        if (_meta?.ComicResolver is { } resolver)
        {
            try
            {
                var volume = entry.IndiciaSeriesId?.Trim();
                if (string.IsNullOrEmpty(volume) && !entry.IsManagedManually && !string.IsNullOrWhiteSpace(entry.SeriesName))
                {
                    var name = await CanonicalNameAsync(entry);
                    var found = await resolver.FindVolumeAsync(name, entry.SeriesStartYear, ct);
                    LastIndiciaSearch = found.Choice;
                    if (found.Choice == VolumeChoice.Chosen
                        && !await resolver.ConflictsWithUserIdsAsync(found.Chosen!.ProviderId, entry.MetronSeriesId, entry.ComicVineSeriesId, ct))
                    {
                        var series = SeriesPart(entry);
                        if (await resolver.ApplyVolumeAsync(series, found.Chosen.ProviderId, overwrite: false, ct) != null)
                        {
                            entry.ComicSeriesId = series.ComicSeriesId;
                            entry.IndiciaSeriesId = series.IndiciaSeriesId;
                            entry.MetronSeriesId = series.MetronSeriesId;
                            entry.ComicVineSeriesId = series.ComicVineSeriesId;
                            volume = series.IndiciaSeriesId;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(volume) && await resolver.FillIssueAsync(entry, volume, ct))
                    sources.Add("Indicia");
            }
            catch (Exception ex) { _log($"[ComicOps] Indicia fetch failed: {ex.Message}"); }
        }

        if (_meta != null)
        {
            try
            {
                ComicDetails? metron = null;
                if (entry.MetronId is int metronIssue)
                    metron = await _meta.EnrichMetronIssueAsync(metronIssue, ct);
                if (metron == null && !string.IsNullOrWhiteSpace(entry.MetronSeriesId) && !string.IsNullOrWhiteSpace(entry.IssueNumber))
                    metron = await _meta.GetComicDetailsAsync("metron", entry.MetronSeriesId.Trim(), entry.IssueNumber, ct);
                if (metron != null)
                {
                    ApplyComicDetails(entry, metron, overwrite: sources.Count == 0);
                    sources.Add("Metron");
                }
            }
            catch (Exception ex) { _log($"[ComicOps] Metron fetch failed: {ex.Message}"); }

            try
            {
                var cvIssue = entry.ComicVineId;
                if (cvIssue == null && int.TryParse(entry.ComicVineSeriesId?.Trim(), out var cvVolume) && !string.IsNullOrWhiteSpace(entry.IssueNumber))
                    cvIssue = await _meta.SyncComicVineVolumeAsync(cvVolume, entry.IssueNumber, ct);
                var cv = cvIssue is int id
                    ? await _meta.GetComicVineIssueByIdAsync(id, entry.SeriesName ?? "", entry.Publisher, ct)
                    : null;
                if (cv != null)
                {
                    ApplyComicDetails(entry, cv, overwrite: sources.Count == 0);
                    sources.Add("ComicVine");
                }
            }
            catch (Exception ex) { _log($"[ComicOps] Comic Vine fetch failed: {ex.Message}"); }
        }

        if (sources.Count > 0) await PersistComicIssueToDbAsync(entry);
        _log($"[ComicOps] Fetched \"{entry.SeriesName}\" #{entry.IssueNumber}: " +
             (sources.Count > 0 ? string.Join(", ", sources) : "no provider had it"));
        return sources;
    }

    /// <summary>Copies the series row's ids and pin onto an issue entry (its own issue fields stay).</summary>
    private static void LoadSeriesIds(ComicLibraryEntry entry)
    {
        using var db = Factory.Create();
        if (ComicSeriesResolver.FindSeriesRow(db, entry) is not { } row) return;
        entry.ComicSeriesId = row.Id;
        entry.SeriesName ??= row.SeriesName;
        entry.SeriesStartYear = row.StartYear ?? entry.SeriesStartYear;
        entry.MetronSeriesId = row.MetronSeriesId;
        entry.ComicVineSeriesId = row.ComicVineSeriesId;
        entry.IndiciaSeriesId = row.IndiciaSeriesId;
        entry.IsManagedManually = row.IsManagedManually;
    }

    /// <summary>The series-level part of an issue entry, for the resolver to write into.</summary>
    private static ComicLibraryEntry SeriesPart(ComicLibraryEntry e) => new()
    {
        ComicSeriesId = e.ComicSeriesId,
        FolderPath = e.FolderPath,
        SeriesName = e.SeriesName,
        Publisher = e.Publisher,
        SeriesStartYear = e.SeriesStartYear,
        MetronSeriesId = e.MetronSeriesId,
        ComicVineSeriesId = e.ComicVineSeriesId,
        IndiciaSeriesId = e.IndiciaSeriesId,
        IsManagedManually = e.IsManagedManually,
    };

    /// <summary>
    /// The name to search the providers under: the canonical name of the alias matching the series
    /// name (an alias with a year or publisher matches only that one, and the more specific wins).
    /// </summary>
    private async Task<string> CanonicalNameAsync(ComicLibraryEntry entry)
    {
        var name = entry.SeriesName!.Trim();
        var aliases = await new ComicAliasService(Factory.AsFunc, _log).GetAllAliasesAsync();
        var alias = aliases
            .Where(a => string.Equals(a.AliasName.Trim(), name, StringComparison.OrdinalIgnoreCase)
                        && (a.StartYear == null || a.StartYear == entry.SeriesStartYear)
                        && (a.Publisher == null || string.Equals(a.Publisher, entry.Publisher, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(a => (a.StartYear.HasValue ? 1 : 0) + (a.Publisher != null ? 1 : 0))
            .FirstOrDefault();
        if (alias == null || string.IsNullOrWhiteSpace(alias.CanonicalName)) return name;
        _log($"[ComicOps] \"{name}\" is an alias of \"{alias.CanonicalName}\"");
        return alias.CanonicalName.Trim();
    }

    // ── Reorganize ────────────────────────────────────────────────────────────

    public List<(string OldPath, string NewPath)> PreviewReorganizePublisher(string folder, string name)
    {
        var plan = Plan(c => LibraryPaths.IsUnderRoot(c.FilePath, folder));
        _log($"[ComicOps] Reorganize \"{name}\": {plan.Count} file(s) to move");
        return plan;
    }

    public List<(string OldPath, string NewPath)> PreviewReorganizeSeries(ComicLibraryEntry series) =>
        Plan(c => LibraryPaths.IsUnderRoot(c.FilePath, series.FolderPath));

    public List<(string OldPath, string NewPath)> PreviewReorganizeIssue(ComicLibraryEntry issue) =>
        Plan(c => c.Id == issue.DbId);

    public bool ReorganizePublisher(string folder, string name) => Execute(PreviewReorganizePublisher(folder, name));

    public bool ReorganizeSeries(ComicLibraryEntry series) => Execute(PreviewReorganizeSeries(series));

    public bool ReorganizeIssue(ComicLibraryEntry issue) => Execute(PreviewReorganizeIssue(issue));

    /// <summary>
    /// Where the convention puts each chosen issue file (under the comics library that holds it),
    /// for the files not there already.
    /// </summary>
    private List<(string OldPath, string NewPath)> Plan(Func<DbComic, bool> which)
    {
        using var db = Factory.Create();
        var series = db.ComicSeries.ToDictionary(s => s.Id);
        var plan = new List<(string, string)>();
        foreach (var c in db.Comics.Where(c => c.FilePath != null).ToList().Where(which))
        {
            if (!File.Exists(c.FilePath)) continue;
            var root = LibraryFolderGroups.OwningLibrary(_settings.Libraries, c.FilePath!, "Comic")?.Path;
            if (string.IsNullOrWhiteSpace(root)) continue;
            var target = ConventionPath(root, c, c.ComicSeriesId is int id && series.TryGetValue(id, out var s) ? s : null);
            if (target != null && target != c.FilePath) plan.Add((c.FilePath!, target));
        }
        return plan;
    }

    /// <summary>The issue's path under the root as the comics naming convention builds it.</summary>
    private string? ConventionPath(string root, DbComic c, DbComicSeries? s)
    {
        var ext = Path.GetExtension(c.FilePath!);
        var year = s?.StartYear ?? c.CoverYear;
        var meta = ConventionMetadata.Comic(
            publisher: s?.Publisher ?? c.Publisher, title: s?.SeriesName ?? c.SeriesName, volume: s?.Volume ?? c.Volume,
            issueNumber: c.IssueNumber, issueTitle: c.IssueTitle, year: year?.ToString(CultureInfo.InvariantCulture) ?? "",
            coverDate: c.CoverDate, startYear: s?.StartYear, format: ext.TrimStart('.').ToUpperInvariant(),
            genre: s?.Genre ?? c.Genre, writer: c.Writer, storyArc: c.StoryArc, comicFormat: c.ComicFormat,
            comicVariant: c.Variant, scanVersion: null, limitedSeriesTotal: null);
        var sub = _naming.BuildSubfolderStructure("Comics", meta);
        if (string.IsNullOrWhiteSpace(sub)) return null;
        var parts = sub.Split('/').Select(PathHelper.SanitizeFileName).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return null;
        parts[^1] += ext;
        return Path.Combine([root, .. parts]);
    }

    /// <summary>
    /// Moves each planned file (never over another file) and its row. A folder left without archives
    /// hands its other files (covers) and its series row to the folder its issues went to, and is
    /// removed when empty, as is its publisher folder.
    /// </summary>
    private bool Execute(List<(string OldPath, string NewPath)> plan)
    {
        if (plan.Count == 0) return false;
        using var db = Factory.Create();
        var folderMoves = new Dictionary<string, string>();
        int moved = 0;
        foreach (var (oldPath, newPath) in plan)
        {
            try
            {
                if (!File.Exists(oldPath)) continue;
                if (File.Exists(newPath) && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    _log($"[ComicOps] Reorganize skipped — {newPath} already exists");
                    continue;
                }
                var newFolder = Path.GetDirectoryName(newPath)!;
                Directory.CreateDirectory(newFolder);
                File.Move(oldPath, newPath);
                foreach (var row in db.Comics.Where(c => c.FilePath == oldPath).ToList())
                {
                    row.FilePath = newPath;
                    row.FolderPath = newFolder;
                    row.LastUpdated = DateTime.UtcNow;
                }
                folderMoves.TryAdd(Path.GetDirectoryName(oldPath)!, newFolder);
                moved++;
            }
            catch (Exception ex)
            {
                _log($"[ComicOps] Reorganize of {Path.GetFileName(oldPath)} failed: {ex.Message}");
            }
        }

        foreach (var (oldFolder, newFolder) in folderMoves.Where(m => m.Key != m.Value))
        {
            if (!Directory.Exists(oldFolder) || Directory.EnumerateFiles(oldFolder).Any(f => IsArchive(f))) continue;
            foreach (var file in Directory.EnumerateFiles(oldFolder).ToList())
            {
                var dest = Path.Combine(newFolder, Path.GetFileName(file));
                if (!File.Exists(dest)) File.Move(file, dest);
            }
            foreach (var s in db.ComicSeries.ToList().Where(s => string.Equals(LibraryPaths.Normalize(s.FolderPath ?? ""),
                         LibraryPaths.Normalize(oldFolder), StringComparison.OrdinalIgnoreCase)))
            {
                s.FolderPath = newFolder;
                if (s.CoverLocal != null && LibraryPaths.IsUnderRoot(s.CoverLocal, oldFolder))
                    s.CoverLocal = Path.Combine(newFolder, Path.GetFileName(s.CoverLocal));
                s.LastUpdated = DateTime.UtcNow;
            }
            RemoveIfEmpty(oldFolder);
            RemoveIfEmpty(Path.GetDirectoryName(oldFolder));
        }
        db.SaveChanges();
        _log($"[ComicOps] Reorganized {moved}/{plan.Count} file(s)");
        return moved > 0;
    }

    private static void RemoveIfEmpty(string? folder)
    {
        if (folder != null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsArchive(string fileName) =>
        ArchiveExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);

    private static int? YearOf(string? date) =>
        DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Year
        : date?.Length >= 4 && int.TryParse(date[..4], out var y) ? y : null;

    /// <summary>An entry as a parse, for ComicInfo.xml and the path builder.</summary>
    internal static ParsedComicMedia ToParsed(ComicLibraryEntry e) => new()
    {
        OriginalName = e.FilePath ?? "",
        Title = e.SeriesName ?? "",
        Year = e.CoverYear,
        Publisher = e.Publisher,
        IssueNumber = e.IssueNumber,
        IssueTitle = e.IssueTitle,
        ComicVolume = e.Volume,
        ComicVariant = e.Variant,
        ComicFormat = e.ComicFormat,
        Description = e.Description,
        Genres = string.IsNullOrWhiteSpace(e.Genre)
            ? []
            : e.Genre.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        Writer = e.Writer,
        Penciller = e.Penciller,
        Inker = e.Inker,
        Colorist = e.Colorist,
        Letterer = e.Letterer,
        CoverArtist = e.CoverArtist,
        Editor = e.Editor,
        Characters = e.Characters,
        StoryArc = e.StoryArc,
        Teams = e.Teams,
        Locations = e.Locations,
        PageCount = e.PageCount,
        CoverDate = e.CoverDate,
        SeriesFirstYear = e.SeriesStartYear,
        ComicVineId = e.ComicVineId,
        MetronId = e.MetronId,
        IndiciaSeriesId = e.IndiciaSeriesId,
    };
}
