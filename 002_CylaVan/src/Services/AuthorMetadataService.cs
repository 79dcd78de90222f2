using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The author rows the Books and Audiobooks tabs share: finding or adding one by name, saving it, and
/// filling it from Open Library (the author record plus the photo, kept under the app data folder).
/// </summary>
public static class AuthorMetadataService
{
    /// <summary>Where downloaded author photos are kept, one "{olid}.jpg" each.</summary>
    public static string PhotoFolder => Path.Combine(AppSettings.AppDataFolder, "AuthorPhotos");

    /// <summary>
    /// Copies what Open Library gave onto the row. A value Open Library lacks leaves the stored one, so a
    /// re-fetch never wipes a hand-typed bio. The photo address is kept only when no other was entered,
    /// since Audiobookshelf is sent that address.
    /// </summary>
    public static void Apply(DbAuthor author, OpenLibraryAuthorFill fill)
    {
        author.OpenLibraryId = fill.Olid ?? author.OpenLibraryId;
        author.Bio = string.IsNullOrWhiteSpace(fill.Bio) ? author.Bio : fill.Bio;
        author.BirthDate = fill.BirthDate ?? author.BirthDate;
        author.DeathDate = fill.DeathDate ?? author.DeathDate;
        author.Website = fill.Website ?? author.Website;
        author.TopWork = fill.TopWork ?? author.TopWork;
        author.WorkCount = fill.WorkCount ?? author.WorkCount;
        author.PhotoPath = fill.PhotoPath ?? author.PhotoPath;
        if (string.IsNullOrWhiteSpace(author.PhotoUrl))
            author.PhotoUrl = fill.PhotoUrl;
        author.LastUpdated = DateTime.UtcNow;
    }

    /// <summary>The author row of that exact name, added when there is none; null for a blank name or a database error.</summary>
    public static DbAuthor? GetOrCreate(string name, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            using var db = App.DbFactory.Create();
            var author = db.Authors.AsNoTracking().FirstOrDefault(a => a.Name == name);
            if (author != null) return author;
            author = new DbAuthor { Name = name };
            db.Authors.Add(author);
            db.SaveChanges();
            return author;
        }
        catch (Exception ex)
        {
            log($"[ERROR][Authors] Could not read or add author \"{name}\": {ex.Message}");
            return null;
        }
    }

    /// <summary>Writes the row back (it carries its id from GetOrCreate).</summary>
    public static void Save(DbAuthor author, Action<string> log)
    {
        using var db = App.DbFactory.Create();
        author.LastUpdated = DateTime.UtcNow;
        db.Authors.Update(author);
        db.SaveChanges();
        log($"[Authors] Saved \"{author.Name}\" (id {author.Id})");
    }

    /// <summary>
    /// The picked author's record: bio without markup, dates, first link, and the photo downloaded to
    /// PhotoFolder. When the record can't be had, what the search gave is used.
    /// </summary>
    public static async Task<OpenLibraryAuthorFill> FetchFillAsync(OpenLibraryClient ol, OpenLibraryAuthorResult picked, Action<string> log)
    {
        var details = await ol.GetAuthorAsync(picked.Olid);
        string? photoPath = null;
        if (!string.IsNullOrEmpty(details?.PhotoUrl))
        {
            Directory.CreateDirectory(PhotoFolder);
            photoPath = await ArtCacheService.DownloadToFileAsync(details.PhotoUrl, Path.Combine(PhotoFolder, picked.Olid + ".jpg"), null, log);
        }
        var bio = string.IsNullOrWhiteSpace(details?.Bio) ? null : OpenLibraryClient.StripMarkup(details.Bio);
        return new OpenLibraryAuthorFill(picked.Olid, bio,
            details?.BirthDate ?? picked.BirthDate, details?.DeathDate ?? picked.DeathDate,
            details?.Website, picked.TopWork, picked.WorkCount, photoPath,
            photoPath != null ? details!.PhotoUrl : null);
    }
}
