using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.Data;
using CylaVan.Services.NamingConventions;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// What the Audiobook Library tab does with the library: the authors and books of the Audiobooks table
/// (kept in step with the Audiobook library folders by the library sync), a book's parts and tags, saving
/// the tags of every part and the row, covers, the audiobook provider's proposal, reorganizing to the
/// Audiobooks naming template, the Audiobookshelf metadata.json, and the author rows with their push to
/// Audiobookshelf.
/// </summary>
/// <remarks>
/// The part tags: Album is the book title, AlbumArtist the author, Performer the narrator, Grouping the
/// series, Description the summary, AmazonId the ASIN and Title the part's own title.
/// </remarks>
public sealed class AudiobookLibraryOperations
{
    private readonly AppSettings _settings;
    private readonly MetadataService _metadata;
    private readonly NamingConventionService _naming;
    private readonly Action<string> _log;
    private readonly AudiobookshelfAuthorClient _audiobookshelf;

    public AudiobookLibraryOperations(AppSettings settings, MetadataService metadata, UnifiedMetadataHandler unified,
        NamingConventionService naming, Action<string> log)
    {
        _settings = settings;
        _metadata = metadata;
        _naming = naming;
        _log = log;
        _audiobookshelf = new AudiobookshelfAuthorClient(log);
    }

    // ── Browse ──────────────────────────────────────────────────────────────

    /// <summary>Every author folder holding an audiobook row, with the author row of that name.</summary>
    public Task<IEnumerable<AudiobookAuthorEntry>> LoadAuthorsAsync() => Task.Run<IEnumerable<AudiobookAuthorEntry>>(() =>
    {
        using var db = App.DbFactory.Create();
        var books = db.Audiobooks.AsNoTracking().ToList();
        var authors = db.Authors.AsNoTracking().ToList();
        var result = new List<AudiobookAuthorEntry>();
        foreach (var lib in LibraryFolders.For(_settings.Libraries, "Audiobook"))
            foreach (var group in books.Select(b => (Book: b, Author: BookFolderFiles.AuthorFolderOf(lib.Path, b.FolderPath)))
                         .Where(x => x.Author != null).GroupBy(x => x.Author!, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(group.Key);
                var row = authors.FirstOrDefault(a => a.Name == name);
                result.Add(new AudiobookAuthorEntry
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

    /// <summary>The author's audiobook rows, by title; formats and part counts are read from each folder.</summary>
    public Task<IEnumerable<AudiobookLibraryEntry>> GetBooksAsync(AudiobookAuthorEntry author) => Task.Run<IEnumerable<AudiobookLibraryEntry>>(() =>
    {
        using var db = App.DbFactory.Create();
        return db.Audiobooks.AsNoTracking().ToList()
            .Where(b => LibraryPaths.IsUnderRoot(b.FolderPath, author.FolderPath) && !LibraryPaths.Normalize(b.FolderPath!).Equals(LibraryPaths.Normalize(author.FolderPath), StringComparison.OrdinalIgnoreCase))
            .OrderBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(b =>
            {
                var files = Directory.Exists(b.FolderPath) ? BookFolderFiles.FilesIn(b.FolderPath!, AppSettings.AudioExtensions) : null;
                return new AudiobookLibraryEntry
                {
                    FolderPath = b.FolderPath!,
                    FolderName = Path.GetFileName(b.FolderPath!),
                    Title = b.Title,
                    IsManagedManually = b.IsManagedManually,
                    Series = b.Series,
                    SeriesNumber = b.SeriesIndex?.ToString(CultureInfo.InvariantCulture),
                    Year = b.ReleaseDate?.Year,
                    Asin = b.Asin,
                    Format = files == null ? "" : BookFolderFiles.Formats(files),
                    TrackCount = files?.Count,
                    SizeDisplay = ByteSize.FormatOrDash(b.SizeBytes ?? 0)
                };
            })
            .ToList();
    });

    /// <summary>
    /// The book's parts in play order (track tag, then file name) and its metadata from the part tags,
    /// the row filling what the tags leave blank (the series number only the row holds).
    /// </summary>
    public Task<AudiobookLoadResult> LoadBookAsync(AudiobookLibraryEntry entry) => Task.Run(() => Load(entry));

    private AudiobookLoadResult Load(AudiobookLibraryEntry entry)
    {
        DbAudiobook? row;
        using (var db = App.DbFactory.Create())
            row = db.Audiobooks.AsNoTracking().FirstOrDefault(b => b.FolderPath == entry.FolderPath);

        string? title = null, author = null, narrator = null, genre = null, series = null, plot = null, asin = null;
        uint year = 0;
        byte[]? cover = null;
        var parts = new List<(FileInfo File, int Track, string Title, TimeSpan Duration)>();
        foreach (var file in BookFolderFiles.FilesIn(entry.FolderPath, AppSettings.AudioExtensions))
        {
            try
            {
                using var tagFile = TagLib.File.Create(file.FullName);
                var tag = tagFile.Tag;
                title ??= Text(tag.Album);
                var tagAuthor = Text(tag.FirstAlbumArtist) ?? Text(tag.FirstPerformer);
                author ??= tagAuthor;
                // A performer that is the author too (files tagged Artist = Author) is no narrator.
                if (Text(tag.FirstPerformer) is { } performer && performer != tagAuthor) narrator ??= performer;
                genre ??= Text(tag.FirstGenre);
                series ??= Text(tag.Grouping);
                plot ??= Text(tag.Description) ?? Text(tag.Comment);
                asin ??= Text(tag.AmazonId);
                if (year == 0) year = tag.Year;
                cover ??= tag.Pictures.FirstOrDefault()?.Data.Data;
                parts.Add((file, (int)tag.Track, Text(tag.Title) ?? Path.GetFileNameWithoutExtension(file.Name), tagFile.Properties?.Duration ?? TimeSpan.Zero));
            }
            catch (Exception ex)
            {
                _log($"[Audiobooks] Could not read the tags of {file.Name}: {ex.Message}");
                parts.Add((file, 0, Path.GetFileNameWithoutExtension(file.Name), TimeSpan.Zero));
            }
        }

        var ordered = parts.OrderBy(p => p.Track > 0 ? p.Track : int.MaxValue)
            .ThenBy(p => p.File.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new AudiobookLoadResult
        {
            Title = title ?? Text(row?.Title) ?? entry.Title ?? entry.FolderName,
            Author = author ?? Text(row?.Author) ?? "",
            Narrator = narrator ?? row?.Narrator ?? "",
            Series = series ?? row?.Series ?? "",
            SeriesNumber = row?.SeriesIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
            Year = year > 0 ? (int)year : row?.ReleaseDate?.Year ?? 0,
            Genre = genre ?? row?.Genre ?? "",
            Asin = asin ?? row?.Asin ?? "",
            PlotSummary = plot ?? row?.PlotSummary ?? "",
            CoverPath = CoverFiles.Find(entry.FolderPath),
            CoverBytes = cover,
            Parts = ordered.Select((p, i) => new AudiobookPartInfo
            {
                PartLabel = $"Part {i + 1}",
                Title = p.Title,
                Duration = $"{(int)p.Duration.TotalHours}:{p.Duration.Minutes:00}:{p.Duration.Seconds:00}",
                FilePath = p.File.FullName,
                Track = p.Track > 0 ? p.Track : i + 1
            }).ToList()
        };
    }

    // ── Metadata ────────────────────────────────────────────────────────────

    /// <summary>
    /// What the audiobook provider proposes. With a window the user picks in AudiblePickerDialog; without
    /// one the first match of the provider search is taken. Null when nothing was found or the pick was
    /// cancelled.
    /// </summary>
    public AudiobookProposal? FetchProposal(AudiobookLoadResult book, Window? owner)
    {
        if (owner == null) return BestProposal(book);
        return PickDetails(owner, book) is { } details ? Proposal(details) : null;
    }

    /// <summary>The proposal from the first match of the provider search; null when there is none.</summary>
    internal AudiobookProposal? BestProposal(AudiobookLoadResult book) =>
        Task.Run(() => BestMatchAsync(book)).GetAwaiter().GetResult() is { } details ? Proposal(details) : null;

    private static AudiobookProposal Proposal(AudiobookDetails details) =>
        new AudiobookProposal
        {
            Title = details.Title,
            Author = details.Author,
            Narrator = details.Narrator,
            Series = details.Series,
            SeriesNumber = details.SeriesPosition?.ToString("0.##", CultureInfo.InvariantCulture),
            Year = details.Year,
            Genre = details.Genres.FirstOrDefault(),
            Asin = details.Asin,
            Overview = DescriptionText.CleanOrNull(details.Overview)
        };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AudiobookDetails? PickDetails(Window owner, AudiobookLoadResult book)
    {
        var dialog = new AudiblePickerDialog(book.Title, book.Author, _metadata, _log) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.SelectedDetails : null;
    }

    /// <summary>The details of the first search match; the match itself when the details can't be had.</summary>
    private async Task<AudiobookDetails?> BestMatchAsync(AudiobookLoadResult book)
    {
        var candidates = await _metadata.SearchAudiobookAsync(book.Title, Text(book.Author));
        if (candidates.Count == 0)
        {
            _log($"[Audiobooks] No provider found \"{book.Title}\"");
            return null;
        }
        var best = candidates[0];
        return await _metadata.GetAudiobookDetailsAsync(best.ProviderKey, best.ProviderId)
               ?? new AudiobookDetails
               {
                   Title = best.Title, Author = best.Author, Narrator = best.Narrator, Year = best.Year,
                   Asin = best.ProviderId, CoverUrl = best.CoverUrl, Overview = best.Overview
               };
    }

    /// <summary>
    /// Writes the edited values into the tags of every part (with each part's own title) and into the
    /// book's row (added when missing); the cover, when given, becomes cover.jpg. Returns how many part
    /// files were saved and how many failed.
    /// </summary>
    public Task<(int Saved, int Errors)> SaveBookAsync(AudiobookLibraryEntry entry, string title, string author,
        string narrator, string series, string seriesNumber, uint year, string genre, string asin, string plot,
        List<AudiobookPartInfo> parts, byte[]? cover) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(title)) title = entry.Title ?? entry.FolderName;
        int saved = 0, errors = 0;
        foreach (var part in parts)
        {
            try
            {
                using var tagFile = TagLib.File.Create(part.FilePath);
                var tag = tagFile.Tag;
                tag.Title = Text(part.Title);
                tag.Album = title;
                tag.AlbumArtists = One(author);
                tag.Performers = One(narrator);
                tag.Genres = One(genre);
                tag.Year = year;
                tag.Grouping = Text(series);
                tag.Description = Text(plot);
                tag.AmazonId = Text(asin);
                tag.Track = (uint)Math.Max(part.Track, 0);
                tagFile.Save();
                saved++;
            }
            catch (Exception ex)
            {
                _log($"[Audiobooks] Could not save the tags of {part.FilePath}: {ex.Message}");
                errors++;
            }
        }

        int? seriesIndex = int.TryParse(seriesNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        using (var db = App.DbFactory.Create())
        {
            var row = db.Audiobooks.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
            if (row == null)
            {
                row = new DbAudiobook
                {
                    FolderPath = entry.FolderPath,
                    SizeBytes = BookFolderFiles.FilesIn(entry.FolderPath, AppSettings.AudioExtensions).Sum(f => f.Length)
                };
                db.Audiobooks.Add(row);
            }
            row.Title = title;
            row.Author = Text(author);
            row.AuthorId = Text(author) is { } name ? AuthorMetadataService.GetOrCreate(name, _log)?.Id : null;
            row.Narrator = Text(narrator);
            row.Series = Text(series);
            row.SeriesIndex = seriesIndex;
            row.ReleaseDate = year is >= 1 and <= 9999 ? new DateTime((int)year, 1, 1) : null;
            row.Genre = Text(genre);
            row.Asin = Text(asin);
            row.PlotSummary = Text(plot);
            row.LastUpdated = DateTime.UtcNow;
            db.SaveChanges();
        }
        if (cover != null) BookFolderFiles.WriteCover(entry.FolderPath, cover, _log);

        entry.Title = title;
        entry.Series = Text(series);
        entry.SeriesNumber = Text(seriesNumber);
        entry.Year = year > 0 ? (int)year : null;
        entry.Asin = Text(asin);
        _log($"[Audiobooks] Saved \"{title}\": {saved} part(s), {errors} error(s)");
        return (saved, errors);
    });

    // ── Covers ──────────────────────────────────────────────────────────────

    /// <summary>The first cover the audiobook providers offer, saved as cover.jpg in the book folder.</summary>
    public Task<bool> DownloadArtAsync(AudiobookLibraryEntry entry, string asin, string title, string author) =>
        BookFolderFiles.DownloadCoverAsync(
            _metadata.GetActiveAudiobookProviders().OfType<ICanProvideAudiobookArt>()
                .Select(p => (Func<Task<List<ArtCandidate>>>)(() => p.GetAudiobookArtCandidatesAsync(title, Text(author), Text(asin)))),
            entry.FolderPath, _log);

    public byte[]? PickLocalArtBytes() => BookFolderFiles.PickImageBytes(_log);

    public bool WriteCover(string folder, byte[] bytes) => BookFolderFiles.WriteCover(folder, bytes, _log);

    // ── Audiobookshelf ──────────────────────────────────────────────────────

    /// <summary>
    /// Writes the book's metadata.json in its folder, the file Audiobookshelf reads the book's details
    /// from on its next scan. False (and logged) when it can't be written.
    /// </summary>
    public bool ExportAudiobookshelf(AudiobookLibraryEntry entry)
    {
        try
        {
            var book = Load(entry);
            DbAudiobook? row;
            using (var db = App.DbFactory.Create())
                row = db.Audiobooks.AsNoTracking().FirstOrDefault(b => b.FolderPath == entry.FolderPath);
            var series = Text(book.Series) is { } s ? (Text(book.SeriesNumber) is { } number ? $"{s} #{number}" : s) : null;
            var json = new JsonObject
            {
                ["tags"] = new JsonArray(),
                ["chapters"] = new JsonArray(),
                ["title"] = book.Title,
                ["subtitle"] = null,
                ["authors"] = Array(book.Author),
                ["narrators"] = Array(book.Narrator),
                ["series"] = Array(series),
                ["genres"] = Array(book.Genre),
                ["publishedYear"] = book.Year > 0 ? book.Year.ToString(CultureInfo.InvariantCulture) : null,
                ["publishedDate"] = null,
                ["publisher"] = Text(row?.Publisher),
                ["description"] = Text(book.PlotSummary),
                ["isbn"] = null,
                ["asin"] = Text(book.Asin),
                ["language"] = Text(row?.Language),
                ["explicit"] = false,
                ["abridged"] = false
            };
            var path = Path.Combine(entry.FolderPath, "metadata.json");
            AtomicFile.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _log($"[Audiobooks] Wrote {path}");
            return true;
        }
        catch (Exception ex)
        {
            _log($"[ERROR][Audiobooks] Could not write metadata.json in {entry.FolderPath}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends the author's bio, photo address and ASIN to the Audiobookshelf server of the settings. Null
    /// when no server or token is set, so nothing is reported.
    /// </summary>
    public async Task<AudiobookshelfPushResult?> PushAuthorToAudiobookshelfAsync(DbAuthor author)
    {
        if (string.IsNullOrWhiteSpace(_settings.AudiobookshelfBaseUrl) || string.IsNullOrWhiteSpace(_settings.AudiobookshelfApiToken))
        {
            _log($"[Audiobooks] No Audiobookshelf server set — \"{author.Name}\" not pushed");
            return null;
        }
        return await _audiobookshelf.PushAuthorAsync(_settings.AudiobookshelfBaseUrl, _settings.AudiobookshelfApiToken,
            author.Name, Text(author.Bio), Text(author.PhotoUrl), Text(author.Asin));
    }

    // ── Reorganize ──────────────────────────────────────────────────────────

    /// <summary>The renames of every book of the author (see PreviewReorganizeBook).</summary>
    public IList<(string From, string To)> PreviewReorganizeAuthor(AudiobookAuthorEntry author) =>
        BooksOf(author).SelectMany(b => Plan(b).Moves).ToList();

    /// <summary>Reorganizes each book of the author; false when any could not be moved.</summary>
    public bool ReorganizeAuthor(AudiobookAuthorEntry author, Window? owner) => Reorganize(author, Warning(owner));

    /// <summary>ReorganizeAuthor; warn tells the user why a book stays where it is.</summary>
    internal bool Reorganize(AudiobookAuthorEntry author, Action<string>? warn)
    {
        var ok = true;
        foreach (var book in BooksOf(author))
            ok &= Reorganize(book, warn);
        return ok;
    }

    /// <summary>
    /// The renames that put the book where the Audiobooks template says: the folder (from → to), then
    /// each part named "01 - Title.m4b" in play order ("Title.m4b" for a single part). Empty when the
    /// book is in place or outside every Audiobook library.
    /// </summary>
    public IList<(string From, string To)> PreviewReorganizeBook(AudiobookLibraryEntry entry) => Plan(entry).Moves;

    /// <summary>Does the renames of PreviewReorganizeBook and moves the row with the folder.</summary>
    public bool ReorganizeBook(AudiobookLibraryEntry entry, Window? owner) => Reorganize(entry, Warning(owner));

    private static Action<string>? Warning(Window? owner) =>
        owner == null ? null : message => BookFolderFiles.Warn(owner, message, "Reorganize");

    /// <summary>ReorganizeBook; warn tells the user why the book stays where it is.</summary>
    internal bool Reorganize(AudiobookLibraryEntry entry, Action<string>? warn)
    {
        var (root, target, moves) = Plan(entry);
        if (moves.Count == 0 || root == null || target == null) return true;
        var folderMoves = !string.Equals(entry.FolderPath, target, StringComparison.Ordinal);
        if (folderMoves && Directory.Exists(target) && !string.Equals(entry.FolderPath, target, StringComparison.OrdinalIgnoreCase))
        {
            var message = $"\"{target}\" already exists, so the audiobook was not moved.";
            _log("[Audiobooks] " + message);
            warn?.Invoke(message);
            return false;
        }
        BookFolderFiles.MoveFolder(entry.FolderPath, target, root);
        // Two parts may swap names, so every part goes to a temporary name first.
        var partMoves = moves.Skip(folderMoves ? 1 : 0)
            .Select(m => (Current: Path.Combine(target, Path.GetFileName(m.From)), m.To)).ToList();
        foreach (var (current, _) in partMoves)
            File.Move(current, current + ".renaming");
        foreach (var (current, to) in partMoves)
            File.Move(current + ".renaming", to);
        using (var db = App.DbFactory.Create())
        {
            var row = db.Audiobooks.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
            if (row != null)
            {
                row.FolderPath = target;
                db.SaveChanges();
            }
        }
        _log($"[Audiobooks] Reorganized {entry.FolderPath} → {target} ({moves.Count} rename(s))");
        return true;
    }

    private List<AudiobookLibraryEntry> BooksOf(AudiobookAuthorEntry author) => GetBooksAsync(author).GetAwaiter().GetResult().ToList();

    private (string? Root, string? Target, List<(string From, string To)> Moves) Plan(AudiobookLibraryEntry entry)
    {
        var root = BookFolderFiles.RootOf(_settings, "Audiobook", entry.FolderPath);
        if (root == null)
        {
            _log($"[Audiobooks] {entry.FolderPath} is in no Audiobook library — nothing to reorganize");
            return (null, null, []);
        }
        var book = Load(entry);
        double? position = double.TryParse(book.SeriesNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
        var format = book.Parts.Count > 0 ? Path.GetExtension(book.Parts[0].FilePath).TrimStart('.').ToUpperInvariant() : null;
        var meta = ConventionMetadata.Audiobook(Text(book.Author), Text(book.Narrator), Text(book.Series), position, book.Title,
            null, book.Year > 0 ? book.Year.ToString(CultureInfo.InvariantCulture) : "", null, null, format, null, null, Text(book.Asin));
        var target = BookFolderFiles.FolderFor(root, _naming.BuildSubfolderStructure("Audiobooks", meta));
        if (target == null) return (root, null, []);

        var moves = new List<(string From, string To)>();
        if (!string.Equals(entry.FolderPath, target, StringComparison.Ordinal))
            moves.Add((entry.FolderPath, target));
        var leaf = Path.GetFileName(target);
        for (int i = 0; i < book.Parts.Count; i++)
        {
            var from = book.Parts[i].FilePath;
            var name = (book.Parts.Count == 1 ? leaf : $"{i + 1:00} - {leaf}") + Path.GetExtension(from);
            if (!string.Equals(Path.GetFileName(from), name, StringComparison.Ordinal))
                moves.Add((from, Path.Combine(target, name)));
        }
        return (root, target, moves);
    }

    // ── Library state ───────────────────────────────────────────────────────

    /// <summary>Flips "managed manually" on the book's row (adding the row when missing) and on the entry.</summary>
    public void ToggleManagedManually(AudiobookLibraryEntry entry)
    {
        using var db = App.DbFactory.Create();
        var row = db.Audiobooks.FirstOrDefault(b => b.FolderPath == entry.FolderPath);
        if (row == null)
            db.Audiobooks.Add(row = new DbAudiobook { Title = entry.Title ?? entry.FolderName, FolderPath = entry.FolderPath });
        row.IsManagedManually = !row.IsManagedManually;
        db.SaveChanges();
        entry.IsManagedManually = row.IsManagedManually;
        _log($"[Audiobooks] \"{row.Title}\" {(row.IsManagedManually ? "is now managed manually" : "is automated again")}");
    }

    // ── Authors ─────────────────────────────────────────────────────────────

    public DbAuthor? GetOrCreateDbAuthor(string name) => AuthorMetadataService.GetOrCreate(name, _log);

    public Task<OpenLibraryAuthorFill> FetchAuthorFillAsync(OpenLibraryClient ol, OpenLibraryAuthorResult picked) =>
        AuthorMetadataService.FetchFillAsync(ol, picked, _log);

    public void SaveAuthorMetadata(DbAuthor author) => AuthorMetadataService.Save(author, _log);

    private static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string[] One(string? s) => Text(s) is { } v ? [v] : [];

    private static JsonArray Array(string? s) => Text(s) is { } v ? new JsonArray(v) : new JsonArray();
}
