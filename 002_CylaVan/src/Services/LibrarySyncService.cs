using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// The library rescan behind the Refresh buttons: brings the book, audiobook and comic tables in step with
/// the folders of the Book, Audiobook and Comic libraries. Rows whose folder (for comic issues, file) is gone
/// from a reachable root are dropped; new folders get a plain row named after the folder. A root that can't
/// be reached is left alone, so an unplugged drive loses nothing.
/// </summary>
public sealed class LibrarySyncService
{
    private static readonly string[] BookExtensions = [".epub", ".pdf", ".mobi", ".azw", ".azw3", ".fb2", ".djvu"];
    private static readonly string[] ComicExtensions = [".cbz", ".cbr", ".cb7", ".cbt"];
    private static readonly Regex YearSuffix = new(@"\s*\((\d{4})\)\s*$");
    private static readonly Regex IssueMark = new(@"#\s*0*(\d+(?:\.\d+)?)");

    private readonly AppSettings _settings;
    private readonly MediaDbContextFactory _dbFactory;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LibrarySyncService(AppSettings settings, MediaDbContextFactory dbFactory, Action<string> log)
    {
        _settings = settings;
        _dbFactory = dbFactory;
        _log = log;
    }

    /// <summary>
    /// Rescans every Book, Audiobook and Comic library off the UI thread. A second call waits for the running
    /// one, so two Refresh buttons never add the same folder twice. Errors are logged, not thrown: the
    /// callers reload their view afterwards either way.
    /// </summary>
    public async Task SyncAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                foreach (var lib in _settings.Libraries.ToList())
                {
                    if (string.IsNullOrWhiteSpace(lib.Path) || !Directory.Exists(lib.Path))
                        continue;
                    var (added, removed) = lib.Type.ToLowerInvariant() switch
                    {
                        "book" => SyncBooks(lib.Path),
                        "audiobook" => SyncAudiobooks(lib.Path),
                        "comic" => SyncComics(lib.Path),
                        _ => (0, 0)
                    };
                    if (added + removed > 0)
                        _log($"[LibrarySync] {lib.Name}: {added} added, {removed} removed");
                }
            });
        }
        catch (Exception ex)
        {
            _log($"[ERROR][LibrarySync] Library sync failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Root/Author/Title (Year): a folder under an author folder that holds an e-book file.</summary>
    private (int Added, int Removed) SyncBooks(string root)
    {
        using var db = _dbFactory.Create();
        var rows = db.Books.ToList().Where(b => LibraryPaths.IsUnderRoot(b.FolderPath, root)).ToList();
        var gone = rows.Where(b => !Directory.Exists(b.FolderPath)).ToList();
        db.Books.RemoveRange(gone);
        var known = Known(rows.Select(b => b.FolderPath));

        int added = 0;
        foreach (var authorDir in Directory.EnumerateDirectories(root))
            foreach (var bookDir in Directory.EnumerateDirectories(authorDir))
            {
                var files = FilesIn(bookDir, BookExtensions);
                if (files.Count == 0 || known.Contains(LibraryPaths.Normalize(bookDir))) continue;
                var (title, year) = SplitYear(Path.GetFileName(bookDir));
                var author = Path.GetFileName(authorDir);
                db.Books.Add(new DbBook
                {
                    Title = title,
                    Author = author,
                    AuthorId = AuthorId(db, author),
                    ReleaseDate = year is int y ? new DateTime(y, 1, 1) : null,
                    FolderPath = bookDir,
                    SizeBytes = files.Sum(f => f.Length)
                });
                added++;
            }
        db.SaveChanges();
        return (added, gone.Count);
    }

    /// <summary>Root/Author/.../Title: any folder under an author folder that holds audio files itself.</summary>
    private (int Added, int Removed) SyncAudiobooks(string root)
    {
        using var db = _dbFactory.Create();
        var rows = db.Audiobooks.ToList().Where(b => LibraryPaths.IsUnderRoot(b.FolderPath, root)).ToList();
        var gone = rows.Where(b => !Directory.Exists(b.FolderPath)).ToList();
        db.Audiobooks.RemoveRange(gone);
        var known = Known(rows.Select(b => b.FolderPath));

        int added = 0;
        foreach (var authorDir in Directory.EnumerateDirectories(root))
            foreach (var bookDir in Directory.EnumerateDirectories(authorDir, "*", SearchOption.AllDirectories))
            {
                var files = FilesIn(bookDir, AppSettings.AudioExtensions);
                if (files.Count == 0 || known.Contains(LibraryPaths.Normalize(bookDir))) continue;
                var author = Path.GetFileName(authorDir);
                db.Audiobooks.Add(new DbAudiobook
                {
                    Title = SplitYear(Path.GetFileName(bookDir)).Title,
                    Author = author,
                    AuthorId = AuthorId(db, author),
                    FolderPath = bookDir,
                    SizeBytes = files.Sum(f => f.Length)
                });
                added++;
            }
        db.SaveChanges();
        return (added, gone.Count);
    }

    /// <summary>
    /// Root/Publisher/Series (Year)/#001.cbz: a folder holding comic files is a series (its parent, below the
    /// root, the publisher) and each file an issue, numbered from the "#" in its name.
    /// </summary>
    private (int Added, int Removed) SyncComics(string root)
    {
        using var db = _dbFactory.Create();
        var series = db.ComicSeries.ToList().Where(s => LibraryPaths.IsUnderRoot(s.FolderPath, root)).ToList();
        var issues = db.Comics.ToList().Where(c => LibraryPaths.IsUnderRoot(c.FilePath ?? c.FolderPath, root)).ToList();
        var goneSeries = series.Where(s => !Directory.Exists(s.FolderPath)).ToList();
        var goneIssues = issues.Where(c => c.FilePath != null ? !File.Exists(c.FilePath) : !Directory.Exists(c.FolderPath)).ToList();
        db.ComicSeries.RemoveRange(goneSeries);
        db.Comics.RemoveRange(goneIssues);

        var seriesByFolder = series.Except(goneSeries)
            .GroupBy(s => LibraryPaths.Normalize(s.FolderPath!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var knownFiles = Known(issues.Select(c => c.FilePath));

        int added = 0;
        var newIssues = new List<(DbComicSeries Series, string File)>();
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
        {
            var files = FilesIn(dir, ComicExtensions);
            if (files.Count == 0) continue;
            if (!seriesByFolder.TryGetValue(LibraryPaths.Normalize(dir), out var row))
            {
                var (name, year) = SplitYear(Path.GetFileName(dir));
                var parent = Path.GetDirectoryName(dir)!;
                row = new DbComicSeries
                {
                    SeriesName = name,
                    StartYear = year,
                    Publisher = LibraryPaths.Normalize(parent).Equals(LibraryPaths.Normalize(root), StringComparison.OrdinalIgnoreCase)
                        ? null : Path.GetFileName(parent),
                    FolderPath = dir,
                    SizeBytes = files.Sum(f => f.Length)
                };
                db.ComicSeries.Add(row);
                added++;
            }
            newIssues.AddRange(files.Where(f => !knownFiles.Contains(LibraryPaths.Normalize(f.FullName))).Select(f => (row, f.FullName)));
        }
        // The new series get their ids here, for the issues below.
        db.SaveChanges();

        foreach (var (row, file) in newIssues)
        {
            var mark = IssueMark.Match(Path.GetFileNameWithoutExtension(file));
            db.Comics.Add(new DbComic
            {
                SeriesName = row.SeriesName,
                ComicSeriesId = row.Id,
                Publisher = row.Publisher,
                IssueNumber = mark.Success ? mark.Groups[1].Value : null,
                FolderPath = row.FolderPath,
                FilePath = file
            });
        }
        db.SaveChanges();
        return (added + newIssues.Count, goneSeries.Count + goneIssues.Count);
    }

    private static HashSet<string> Known(IEnumerable<string?> paths) =>
        paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => LibraryPaths.Normalize(p!)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The files directly in the folder whose extension is one of the given ones.</summary>
    private static List<FileInfo> FilesIn(string dir, string[] extensions) =>
        new DirectoryInfo(dir).EnumerateFiles()
            .Where(f => extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>"1984 (1949)" gives ("1984", 1949); a name without a year is kept whole.</summary>
    private static (string Title, int? Year) SplitYear(string folderName)
    {
        var m = YearSuffix.Match(folderName);
        return m.Success ? (folderName[..m.Index], int.Parse(m.Groups[1].Value)) : (folderName, null);
    }

    /// <summary>The author row of that name, added when there is none yet.</summary>
    private static int AuthorId(MediaDbContext db, string name)
    {
        var author = db.Authors.Local.FirstOrDefault(a => a.Name == name)
                     ?? db.Authors.FirstOrDefault(a => a.Name == name);
        if (author == null)
        {
            author = new DbAuthor { Name = name };
            db.Authors.Add(author);
            db.SaveChanges();
        }
        return author.Id;
    }
}
