using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Linq;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// What the Book Library tab does with the library: the authors and books of the Books table (which the
/// library sync keeps in step with the Book library folders), a book's metadata from its e-book and its
/// row, saving (the row and a Calibre-style metadata.opf beside the book), covers, the book providers'
/// proposal, reorganizing a folder to the Books naming template, and the author rows.
/// </summary>
public sealed class BookLibraryOperations
{
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    private readonly AppSettings _settings;
    private readonly MetadataService _metadata;
    private readonly NamingConventionService _naming;
    private readonly Action<string> _log;
    private readonly EbookMetadataReader _ebookReader;

    public BookLibraryOperations(AppSettings settings, MetadataService metadata, UnifiedMetadataHandler unified,
        NamingConventionService naming, Action<string> log)
    {
        _settings = settings;
        _metadata = metadata;
        _naming = naming;
        _log = log;
        _ebookReader = new EbookMetadataReader(log);
    }

    // ── Browse ──────────────────────────────────────────────────────────────

    /// <summary>Every author folder holding a book row, with the author row of that name.</summary>
    public Task<IEnumerable<BookAuthorEntry>> LoadAuthorsAsync() => Task.Run<IEnumerable<BookAuthorEntry>>(() =>
    {
        using var db = App.DbFactory.Create();
        var books = db.Books.AsNoTracking().ToList();
        var authors = db.Authors.AsNoTracking().ToList();
        var result = new List<BookAuthorEntry>();
        foreach (var lib in LibraryFolders.For(_settings.Libraries, "Book"))
            foreach (var group in books.Select(b => (Book: b, Author: BookFolderFiles.AuthorFolderOf(lib.Path, b.FolderPath)))
                         .Where(x => x.Author != null).GroupBy(x => x.Author!, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(group.Key);
                var row = authors.FirstOrDefault(a => a.Name == name);
                result.Add(new BookAuthorEntry
                {
                    FolderName = name,
                    FolderPath = group.Key,
                    BookCount = group.Count(),
                    SizeDisplay = ByteSize.FormatOrDash(group.Sum(x => x.Book.SizeBytes ?? 0)),
                    SizeBytes = group.Sum(x => x.Book.SizeBytes ?? 0),
                    DbAuthorId = row?.Id,
                    Bio = row?.Bio,
                    BirthDate = row?.BirthDate,
                    DeathDate = row?.DeathDate,
                    PhotoPath = row?.PhotoPath,
                    Website = row?.Website,
                    TopWork = row?.TopWork
                });
            }
        return result;
    });

    /// <summary>The author's book rows, by title; the formats are read from each folder.</summary>
    public Task<IEnumerable<BookLibraryEntry>> GetBooksAsync(BookAuthorEntry author) => Task.Run<IEnumerable<BookLibraryEntry>>(() =>
    {
        using var db = App.DbFactory.Create();
        return db.Books.AsNoTracking().ToList()
            .Where(b => LibraryPaths.IsUnderRoot(b.FolderPath, author.FolderPath) && !LibraryPaths.Normalize(b.FolderPath!).Equals(LibraryPaths.Normalize(author.FolderPath), StringComparison.OrdinalIgnoreCase))
            .OrderBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(b => new BookLibraryEntry
            {
                FolderPath = b.FolderPath!,
                FolderName = Path.GetFileName(b.FolderPath!),
                Title = b.Title,
                IsManagedManually = b.IsManagedManually,
                Series = b.Series,
                SeriesNumber = b.SeriesIndex?.ToString(CultureInfo.InvariantCulture),
                Year = b.ReleaseDate?.Year,
                Isbn = b.Isbn,
                Format = BookFolderFiles.Formats(BookFolderFiles.FilesIn(b.FolderPath!, LibrarySyncService.BookExtensions)),
                SizeDisplay = ByteSize.FormatOrDash(b.SizeBytes ?? 0)
            })
            .ToList();
    });

    /// <summary>
    /// The book's files and metadata: title, author and year from the e-book's own metadata (a
    /// metadata.opf beside it, or the epub's package), the rest from its row; the folder names stand in
    /// when neither has a value.
    /// </summary>
    public Task<BookLoadResult> LoadBookAsync(BookLibraryEntry entry) => Task.Run(() => Load(entry));

    private BookLoadResult Load(BookLibraryEntry entry)
    {
        DbBook? row;
        using (var db = App.DbFactory.Create())
            row = db.Books.AsNoTracking().FirstOrDefault(b => b.FolderPath == entry.FolderPath);
        var files = BookFolderFiles.FilesIn(entry.FolderPath, LibrarySyncService.BookExtensions);
        var first = files.FirstOrDefault(f => f.Extension.Equals(".epub", StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault();
        EbookMetadata? meta = null;
        if (first != null)
        {
            try { meta = _ebookReader.ReadMetadata(first.FullName); }
            catch (Exception ex) { _log($"[Books] Could not read the metadata of {first.Name}: {ex.Message}"); }
        }
        return new BookLoadResult
        {
            Title = Text(meta?.Title) ?? Text(row?.Title) ?? entry.Title ?? entry.FolderName,
            Author = Text(meta?.Author) ?? Text(row?.Author) ?? Path.GetFileName(Path.GetDirectoryName(entry.FolderPath)) ?? "",
            Year = meta?.Year ?? row?.ReleaseDate?.Year ?? entry.Year ?? 0,
            Series = row?.Series ?? "",
            SeriesNumber = row?.SeriesIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
            Isbn = row?.Isbn ?? "",
            Publisher = row?.Publisher ?? "",
            Genre = row?.Genre ?? "",
            PlotSummary = row?.PlotSummary ?? "",
            CoverPath = CoverFiles.Find(entry.FolderPath) ?? meta?.CoverLocal,
            Files = files.Select(f => new BookFileInfo
            {
                FileName = f.Name,
                FilePath = f.FullName,
                Format = f.Extension.TrimStart('.').ToUpperInvariant(),
                SizeDisplay = ByteSize.Format(f.Length)
            }).ToList()
        };
    }

    // ── Metadata ────────────────────────────────────────────────────────────

    /// <summary>
    /// What the book providers propose. With a window the user picks the match (NonVideoFixMatchDialog);
    /// without one the first match of the provider search is taken. Null when nothing was found or the
    /// pick was cancelled.
    /// </summary>
    public async Task<BookProposal?> FetchProposalAsync(BookLoadResult book, Window? owner)
    {
        if (owner == null) return await BestProposalAsync(book);
        var picked = PickMatch(owner, book);
        if (picked == null) return null;
        return await ProposalAsync(picked.ProviderKey, picked.ProviderId,
            new BookCandidate { Title = picked.Title, Author = picked.Creator, Year = picked.Year });
    }

    /// <summary>The proposal from the first match of the provider search; null when there is none.</summary>
    internal async Task<BookProposal?> BestProposalAsync(BookLoadResult book)
    {
        var candidates = await _metadata.SearchBookAsync(book.Title, Text(book.Author));
        if (candidates.Count == 0)
        {
            _log($"[Books] No provider found \"{book.Title}\"");
            return null;
        }
        return await ProposalAsync(candidates[0].ProviderKey, candidates[0].ProviderId, candidates[0]);
    }

    /// <summary>The match's details from its provider; what the match itself says where they are missing.</summary>
    private async Task<BookProposal> ProposalAsync(string providerKey, string providerId, BookCandidate candidate)
    {
        var details = await _metadata.GetBookDetailsAsync(providerKey, providerId);
        var overview = details?.Description ?? candidate.Overview;
        return new BookProposal
        {
            Title = details?.Title ?? candidate.Title,
            Author = details?.Author ?? candidate.Author,
            Series = details?.Series ?? candidate.Series,
            SeriesNumber = details?.SeriesPosition?.ToString("0.##", CultureInfo.InvariantCulture),
            Year = details?.Year ?? candidate.Year,
            Isbn = details?.Isbn,
            Publisher = details?.Publisher,
            Genre = details?.Genres.FirstOrDefault(),
            Overview = string.IsNullOrWhiteSpace(overview) ? null : OpenLibraryClient.StripMarkup(overview)
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private NonVideoFixMatchResult? PickMatch(Window owner, BookLoadResult book)
    {
        var dialog = new NonVideoFixMatchDialog(ContentType.Book, _metadata, book.Title, book.Author) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.SelectedResult : null;
    }

    /// <summary>
    /// Saves the edited values to the book's row (added when missing) and to metadata.opf in its folder,
    /// where the e-book readers and Calibre look; the cover, when given, becomes cover.jpg.
    /// </summary>
    public Task SaveBookAsync(BookLibraryEntry entry, string title, string author, string publisher, string series,
        string seriesNumber, int? year, string genre, string isbn, string plot, byte[]? cover) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(title)) title = entry.Title ?? entry.FolderName;
        int? seriesIndex = int.TryParse(seriesNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        using (var db = App.DbFactory.Create())
        {
            var row = db.Books.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
            if (row == null)
            {
                row = new DbBook
                {
                    FolderPath = entry.FolderPath,
                    SizeBytes = BookFolderFiles.FilesIn(entry.FolderPath, LibrarySyncService.BookExtensions).Sum(f => f.Length)
                };
                db.Books.Add(row);
            }
            row.Title = title;
            row.Author = Text(author);
            row.AuthorId = Text(author) is { } name ? AuthorMetadataService.GetOrCreate(name, _log)?.Id : null;
            row.Publisher = Text(publisher);
            row.Series = Text(series);
            row.SeriesIndex = seriesIndex;
            row.ReleaseDate = year is >= 1 and <= 9999 ? new DateTime(year.Value, 1, 1) : null;
            row.Genre = Text(genre);
            row.Isbn = Text(isbn);
            row.PlotSummary = Text(plot);
            row.LastUpdated = DateTime.UtcNow;
            db.SaveChanges();
        }
        WriteOpf(entry.FolderPath, title, author, publisher, series, seriesNumber, year, genre, isbn, plot);
        if (cover != null) BookFolderFiles.WriteCover(entry.FolderPath, cover, _log);

        entry.Title = title;
        entry.Series = Text(series);
        entry.SeriesNumber = Text(seriesNumber);
        entry.Year = year;
        entry.Isbn = Text(isbn);
        _log($"[Books] Saved \"{title}\" ({entry.FolderPath})");
    });

    /// <summary>
    /// Sets the saved values in the folder's metadata.opf, keeping whatever else an existing one holds;
    /// a blank value removes its element.
    /// </summary>
    private void WriteOpf(string folder, string title, string author, string publisher, string series,
        string seriesNumber, int? year, string genre, string isbn, string plot)
    {
        var path = Path.Combine(folder, "metadata.opf");
        XDocument? doc = null;
        if (File.Exists(path))
        {
            try { doc = XDocument.Load(path); }
            catch (Exception ex) { _log($"[Books] Replacing unreadable {path}: {ex.Message}"); }
        }
        doc ??= new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(Opf + "package", new XAttribute("version", "2.0"),
                new XElement(Opf + "metadata", new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "opf", Opf.NamespaceName))));
        var metadata = doc.Root!.Element(Opf + "metadata");
        if (metadata == null) doc.Root.AddFirst(metadata = new XElement(Opf + "metadata"));

        void SetDc(string name, string? value, params XAttribute[] attributes)
        {
            metadata.Elements(Dc + name).Remove();
            if (Text(value) is { } v) metadata.Add(new XElement(Dc + name, attributes, v));
        }
        void SetMeta(string name, string? value)
        {
            metadata.Elements(Opf + "meta").Where(m => (string?)m.Attribute("name") == name).Remove();
            if (Text(value) is { } v) metadata.Add(new XElement(Opf + "meta", new XAttribute("name", name), new XAttribute("content", v)));
        }

        SetDc("title", title);
        SetDc("creator", author, new XAttribute(Opf + "role", "aut"));
        SetDc("publisher", publisher);
        SetDc("date", year is >= 1 and <= 9999 ? $"{year:0000}-01-01" : null);
        SetDc("subject", genre);
        SetDc("description", plot);
        metadata.Elements(Dc + "identifier")
            .Where(e => string.Equals((string?)e.Attribute(Opf + "scheme"), "ISBN", StringComparison.OrdinalIgnoreCase)).Remove();
        if (Text(isbn) is { } i) metadata.Add(new XElement(Dc + "identifier", new XAttribute(Opf + "scheme", "ISBN"), i));
        SetMeta("calibre:series", series);
        SetMeta("calibre:series_index", Text(series) == null ? null : seriesNumber);
        AtomicFile.WriteAllText(path, doc.Declaration + Environment.NewLine + doc.ToString());
    }

    // ── Covers ──────────────────────────────────────────────────────────────

    /// <summary>The first cover the book providers offer, saved as cover.jpg in the book folder.</summary>
    public Task<bool> DownloadArtAsync(BookLibraryEntry entry, string isbn, string title, string author) =>
        BookFolderFiles.DownloadCoverAsync(
            _metadata.GetActiveBookProviders().OfType<ICanProvideBookArt>()
                .Select(p => (Func<Task<List<ArtCandidate>>>)(() => p.GetBookArtCandidatesAsync(title, Text(author), Text(isbn)))),
            entry.FolderPath, _log);

    public byte[]? PickLocalArtBytes() => BookFolderFiles.PickImageBytes(_log);

    public bool WriteCover(string folder, byte[] bytes) => BookFolderFiles.WriteCover(folder, bytes, _log);

    // ── Reorganize ──────────────────────────────────────────────────────────

    /// <summary>
    /// The renames that put the book where the Books template says: the folder (from → to) and each
    /// e-book file named after the new folder (the only one of its format keeps a name of its own
    /// otherwise). Empty when the book is in place or outside every Book library.
    /// </summary>
    public IList<(string From, string To)> PreviewReorganize(BookLibraryEntry entry) => Plan(entry).Moves;

    /// <summary>Does the renames of PreviewReorganize and moves the row with the folder.</summary>
    public bool ReorganizeEntry(BookLibraryEntry entry, Window? owner) =>
        Reorganize(entry, owner == null ? null : message => BookFolderFiles.Warn(owner, message, "Reorganize"));

    /// <summary>ReorganizeEntry; warn tells the user why a book stays where it is.</summary>
    internal bool Reorganize(BookLibraryEntry entry, Action<string>? warn)
    {
        var (root, target, moves) = Plan(entry);
        if (moves.Count == 0 || root == null || target == null) return true;
        var folderMoves = !string.Equals(entry.FolderPath, target, StringComparison.Ordinal);
        if (folderMoves && Directory.Exists(target) && !string.Equals(entry.FolderPath, target, StringComparison.OrdinalIgnoreCase))
        {
            var message = $"\"{target}\" already exists, so the book was not moved.";
            _log("[Books] " + message);
            warn?.Invoke(message);
            return false;
        }
        BookFolderFiles.MoveFolder(entry.FolderPath, target, root);
        foreach (var (from, to) in moves.Skip(folderMoves ? 1 : 0))
            File.Move(Path.Combine(target, Path.GetFileName(from)), to);
        using (var db = App.DbFactory.Create())
        {
            var row = db.Books.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
            if (row != null)
            {
                row.FolderPath = target;
                db.SaveChanges();
            }
        }
        _log($"[Books] Reorganized {entry.FolderPath} → {target} ({moves.Count} rename(s))");
        return true;
    }

    private (string? Root, string? Target, List<(string From, string To)> Moves) Plan(BookLibraryEntry entry)
    {
        var root = BookFolderFiles.RootOf(_settings, "Book", entry.FolderPath);
        if (root == null)
        {
            _log($"[Books] {entry.FolderPath} is in no Book library — nothing to reorganize");
            return (null, null, []);
        }
        var book = Load(entry);
        double? position = double.TryParse(book.SeriesNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
        var meta = ConventionMetadata.Book(book.Author, book.Title, null, Text(book.Series), position,
            book.Year > 0 ? book.Year.ToString(CultureInfo.InvariantCulture) : "", book.Files.FirstOrDefault()?.Format,
            null, Text(book.Isbn), Text(book.Genre), Text(book.Publisher));
        var target = BookFolderFiles.FolderFor(root, _naming.BuildSubfolderStructure("Books", meta));
        if (target == null) return (root, null, []);

        var moves = new List<(string From, string To)>();
        if (!string.Equals(entry.FolderPath, target, StringComparison.Ordinal))
            moves.Add((entry.FolderPath, target));
        var leaf = Path.GetFileName(target);
        foreach (var format in book.Files.GroupBy(f => Path.GetExtension(f.FileName), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 1))
        {
            var file = format.Single();
            var name = leaf + Path.GetExtension(file.FileName);
            if (!string.Equals(file.FileName, name, StringComparison.Ordinal))
                moves.Add((file.FilePath, Path.Combine(target, name)));
        }
        return (root, target, moves);
    }

    // ── Library state ───────────────────────────────────────────────────────

    /// <summary>Flips "managed manually" on the book's row (adding the row when missing) and on the entry.</summary>
    public void ToggleManagedManually(BookLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = db.Books.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
        if (row == null)
            db.Books.Add(row = new DbBook { Title = entry.Title ?? entry.FolderName, FolderPath = entry.FolderPath });
        row.IsManagedManually = !row.IsManagedManually;
        db.SaveChanges();
        entry.IsManagedManually = row.IsManagedManually;
        _log($"[Books] \"{row.Title}\" {(row.IsManagedManually ? "is now managed manually" : "is automated again")}");
    }

    // ── Authors ─────────────────────────────────────────────────────────────

    public DbAuthor? GetOrCreateDbAuthor(string name) => AuthorMetadataService.GetOrCreate(name, _log);

    public Task<OpenLibraryAuthorFill> FetchAuthorFillAsync(OpenLibraryClient ol, OpenLibraryAuthorResult picked) =>
        AuthorMetadataService.FetchFillAsync(ol, picked, _log);

    public void SaveAuthorMetadata(DbAuthor author) => AuthorMetadataService.Save(author, _log);

    private static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
