using System.Globalization;
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Reads the comics library from the database for the library view: publishers (the folders below
/// each comics root), a publisher's series and a series' issues. Each read runs on a thread-pool
/// thread so the WPF UI thread is not blocked.
/// </summary>
internal sealed class ComicLibraryReader
{
    private readonly MediaDbContextFactory _factory;

    public ComicLibraryReader(MediaDbContextFactory factory)
    {
        _factory = factory;
    }

    /// <summary>The publisher folders holding at least one series, sorted by name.</summary>
    public Task<List<ComicPublisherEntry>> LoadPublishersAsync(IReadOnlyList<LibrarySetting> libraries) => Task.Run(() =>
    {
        List<DbComicSeries> series;
        using (var db = _factory.Create())
            series = db.ComicSeries.AsNoTracking().Where(s => s.FolderPath != null).ToList();

        return LibraryFolderGroups.Group(libraries, "Comic",
                series.Select(s => (s.FolderPath!, s.SizeBytes ?? 0, 0)))
            .Select(g => new ComicPublisherEntry
            {
                FolderPath = g.Folder,
                FolderName = Path.GetFileName(g.Folder.TrimEnd('\\', '/')),
                SeriesCount = g.Items,
                SizeDisplay = ByteSize.FormatOrDash(g.Bytes),
            })
            .OrderBy(p => p.FolderName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    });

    /// <summary>
    /// The series under a publisher folder, each with its issue count, the issue count its providers
    /// list (variants left out), its size and whether any of its issues lacks metadata.
    /// </summary>
    public Task<List<(ComicLibraryEntry Series, int IssueCount, int ProviderIssueCount, long Bytes, bool IssuesNeedReview)>>
        LoadSeriesAsync(string publisherFolder) => Task.Run(() =>
    {
        using var db = _factory.Create();
        var allSeries = db.ComicSeries.AsNoTracking().ToList();
        var comics = db.Comics.AsNoTracking().ToList();
        var result = new List<(ComicLibraryEntry, int, int, long, bool)>();
        foreach (var s in LibraryRowSelection.UnderFolder(allSeries, publisherFolder, s => s.FolderPath,
                     s => !string.IsNullOrWhiteSpace(s.MetronSeriesId) || !string.IsNullOrWhiteSpace(s.ComicVineSeriesId)
                          || !string.IsNullOrWhiteSpace(s.IndiciaSeriesId), s => s.Id))
        {
            var issues = IssueRowsUnder(comics, s.FolderPath!);
            var listed = ComicSeriesIssueList.Load(db, Blank(s.IndiciaSeriesId) ? null : s.IndiciaSeriesId!.Trim(),
                    IntOf(s.MetronSeriesId), IntOf(s.ComicVineSeriesId))
                .Count(i => !i.IsVariant);
            result.Add((SeriesEntry(s), issues.Count, listed, s.SizeBytes ?? 0, issues.Any(NeedsReview)));
        }
        return result.OrderBy(r => r.Item1.SeriesName, StringComparer.OrdinalIgnoreCase).ToList();
    });

    /// <summary>The issue rows of a series folder, joined with their series row, in issue order.</summary>
    public Task<List<ComicLibraryEntry>> LoadIssuesAsync(string seriesFolder) => Task.Run(() =>
    {
        using var db = _factory.Create();
        var rows = IssueRowsUnder(db.Comics.AsNoTracking().ToList(), seriesFolder);
        var seriesIds = rows.Select(r => r.ComicSeriesId).OfType<int>().Distinct().ToList();
        var series = db.ComicSeries.AsNoTracking().Where(s => seriesIds.Contains(s.Id)).ToDictionary(s => s.Id);
        return rows.Select(r => IssueEntry(r, r.ComicSeriesId is int id && series.TryGetValue(id, out var s) ? s : null))
            .OrderBy(e => e.IssueNumber, IssueOrder.Instance)
            .ToList();
    });

    private static readonly string[] ArchiveExtensions = [".cbz", ".cbr", ".cb7", ".cbt"];

    /// <summary>
    /// A series' issue list in issue order: its rows (Complete with a provider id or a title, else
    /// NeedsReview), the archives in its folder without a row (NotInDb), and the issues its providers
    /// list that nothing owns (Missing; variants left out).
    /// </summary>
    public async Task<List<(ComicLibraryEntry Entry, ViewModels.Comics.IssueStatus Status)>> LoadIssueListAsync(ComicLibraryEntry series)
    {
        var owned = await LoadIssuesAsync(series.FolderPath);
        var listed = await LoadProviderIssuesAsync(series);
        var known = owned.Where(e => e.FilePath != null).Select(e => e.FilePath!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var onDisk = Directory.Exists(series.FolderPath)
            ? Directory.EnumerateFiles(series.FolderPath)
                .Where(f => ArchiveExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase) && !known.Contains(f))
                .Select(f => SeriesChild(series, f, ComicIssueRowService.IssueNumberOf(Path.GetFileNameWithoutExtension(f))))
                .ToList()
            : [];
        var ownedNumbers = owned.Concat(onDisk).Select(e => ComicSeriesIssueList.Normalise(e.IssueNumber)).ToHashSet();
        var missing = listed
            .Where(i => !i.IsVariant && !ownedNumbers.Contains(i.NormalisedNumber))
            .Select(i =>
            {
                var e = SeriesChild(series, null, i.IssueNumber);
                e.IssueTitle = i.IssueTitle;
                e.CoverDate = i.CoverDate;
                e.CoverMonthYear = MonthYear(i.CoverDate) ?? i.CoverDate;
                e.Description = i.Description;
                e.MetronId = i.MetronId;
                e.ComicVineId = i.ComicVineId;
                return e;
            });

        return owned.Select(e => (e, e.MetronId.HasValue || e.ComicVineId.HasValue || !Blank(e.IssueTitle)
                                      ? ViewModels.Comics.IssueStatus.Complete : ViewModels.Comics.IssueStatus.NeedsReview))
            .Concat(onDisk.Select(e => (e, ViewModels.Comics.IssueStatus.NotInDb)))
            .Concat(missing.Select(e => (e, ViewModels.Comics.IssueStatus.Missing)))
            .OrderBy(x => x.e.IssueNumber, IssueOrder.Instance)
            .ToList();
    }

    /// <summary>An issue entry of the series that has no database row (a bare file, or a missing issue).</summary>
    private static ComicLibraryEntry SeriesChild(ComicLibraryEntry s, string? file, string? issueNumber) => new()
    {
        ComicSeriesId = s.ComicSeriesId,
        FolderPath = s.FolderPath,
        FilePath = file,
        SeriesName = s.SeriesName,
        Publisher = s.Publisher,
        Genre = s.Genre,
        Volume = s.Volume,
        SeriesStartYear = s.SeriesStartYear,
        IsManagedManually = s.IsManagedManually,
        IssueNumber = issueNumber,
        SizeDisplay = file != null ? ByteSize.FormatOrDash(new FileInfo(file).Length) : "—",
        MetronSeriesId = s.MetronSeriesId,
        ComicVineSeriesId = s.ComicVineSeriesId,
        IndiciaSeriesId = s.IndiciaSeriesId,
    };

    /// <summary>Every issue the series' providers list (from the stored provider caches).</summary>
    public Task<List<SeriesIssue>> LoadProviderIssuesAsync(ComicLibraryEntry series) => Task.Run(() =>
    {
        using var db = _factory.Create();
        return ComicSeriesIssueList.Load(db, Blank(series.IndiciaSeriesId) ? null : series.IndiciaSeriesId!.Trim(),
            IntOf(series.MetronSeriesId), IntOf(series.ComicVineSeriesId));
    });

    /// <summary>Rows whose folder is the series folder or whose file lies under it.</summary>
    private static List<DbComic> IssueRowsUnder(IEnumerable<DbComic> comics, string folder) =>
        comics.Where(c => LibraryPaths.IsUnderRoot(c.FilePath, folder)
                          || (c.FilePath == null && LibraryPaths.IsUnderRoot(c.FolderPath, folder)))
              .ToList();

    /// <summary>An issue with neither a provider id nor a title.</summary>
    private static bool NeedsReview(DbComic c) =>
        c.MetronId == null && c.ComicVineId == null && c.IndiciaId == null && c.GcdId == null && Blank(c.IssueTitle);

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    private static int? IntOf(string? s) => int.TryParse(s?.Trim(), out var n) ? n : null;

    /// <summary>A series card's entry: the series fields only, with its start year as the card year.</summary>
    internal static ComicLibraryEntry SeriesEntry(DbComicSeries s)
    {
        var e = new ComicLibraryEntry { FolderPath = s.FolderPath ?? "", CoverYear = s.StartYear, SizeDisplay = ByteSize.FormatOrDash(s.SizeBytes ?? 0) };
        e.ApplySavedSeriesFields(s);
        return e;
    }

    /// <summary>An issue's entry: the row's own fields over its series' fields.</summary>
    internal static ComicLibraryEntry IssueEntry(DbComic c, DbComicSeries? s)
    {
        long size = c.FilePath != null && File.Exists(c.FilePath) ? new FileInfo(c.FilePath).Length : 0;
        return new ComicLibraryEntry
        {
            DbId = c.Id,
            ComicSeriesId = c.ComicSeriesId,
            FolderPath = c.FolderPath ?? Path.GetDirectoryName(c.FilePath) ?? "",
            FilePath = c.FilePath,
            SeriesName = s?.SeriesName ?? c.SeriesName,
            Publisher = c.Publisher ?? s?.Publisher,
            Genre = c.Genre ?? s?.Genre,
            Description = c.Description,
            Volume = c.Volume ?? s?.Volume,
            CoverYear = c.CoverYear,
            SeriesStartYear = s?.StartYear,
            CoverLocal = c.CoverLocal,
            IsManagedManually = s?.IsManagedManually ?? false,
            IssueNumber = c.IssueNumber,
            IssueTitle = c.IssueTitle,
            CoverDate = c.CoverDate,
            CoverMonthYear = MonthYear(c.CoverDate) ?? c.CoverYear?.ToString(CultureInfo.InvariantCulture),
            ComicFormat = c.ComicFormat,
            Variant = c.Variant,
            PageCount = c.PageCount,
            SizeDisplay = ByteSize.FormatOrDash(size),
            Writer = c.Writer, Penciller = c.Penciller, Inker = c.Inker, Colorist = c.Colorist,
            Letterer = c.Letterer, CoverArtist = c.CoverArtist, Editor = c.Editor,
            Characters = c.Characters, StoryArc = c.StoryArc, Teams = c.Teams, Locations = c.Locations,
            ComicVineId = c.ComicVineId,
            MetronId = c.MetronId,
            ComicVineSeriesId = s?.ComicVineSeriesId ?? c.ComicVineSeriesId,
            MetronSeriesId = s?.MetronSeriesId ?? c.MetronSeriesId,
            IndiciaSeriesId = s?.IndiciaSeriesId,
        };
    }

    /// <summary>"2012-03-14" gives "Mar 2012"; a date that does not parse gives null.</summary>
    internal static string? MonthYear(string? coverDate) =>
        DateTime.TryParse(coverDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMM yyyy", CultureInfo.InvariantCulture)
            : null;

    /// <summary>Issue numbers in reading order: by numeric value where they have one, then as text.</summary>
    internal sealed class IssueOrder : IComparer<string?>
    {
        public static readonly IssueOrder Instance = new();

        public int Compare(string? a, string? b)
        {
            var x = ComicSeriesIssueList.Normalise(a);
            var y = ComicSeriesIssueList.Normalise(b);
            var xn = decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out var dx);
            var yn = decimal.TryParse(y, NumberStyles.Number, CultureInfo.InvariantCulture, out var dy);
            if (xn && yn) return dx.CompareTo(dy);
            if (xn != yn) return xn ? -1 : 1;
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
