using CylaVan.Services.Data;

namespace CylaVan.Models;

/// <summary>
/// One comic as the comics library shows it: the issue's own fields (from DbComic) joined with the
/// fields of its series (from DbComicSeries). A series card holds an entry with only the series
/// fields filled.
/// </summary>
public class ComicLibraryEntry
{
    public int DbId { get; set; }
    public int? ComicSeriesId { get; set; }
    public string FolderPath { get; set; } = "";
    public string? FilePath { get; set; }

    public string? SeriesName { get; set; }
    public string? Publisher { get; set; }
    public string? Genre { get; set; }
    public string? Description { get; set; }
    public int? Volume { get; set; }
    public int? CoverYear { get; set; }
    public int? SeriesStartYear { get; set; }
    public string? CoverLocal { get; set; }
    public bool IsManagedManually { get; set; }

    public string? IssueNumber { get; set; }
    public string? IssueTitle { get; set; }
    public string? CoverDate { get; set; }
    public string? CoverMonthYear { get; set; }
    public string? ComicFormat { get; set; }
    public string? Variant { get; set; }
    public int? PageCount { get; set; }
    public string SizeDisplay { get; set; } = "—";

    public string? Writer { get; set; }
    public string? Penciller { get; set; }
    public string? Inker { get; set; }
    public string? Colorist { get; set; }
    public string? Letterer { get; set; }
    public string? CoverArtist { get; set; }
    public string? Editor { get; set; }

    public string? Characters { get; set; }
    public string? StoryArc { get; set; }
    public string? Teams { get; set; }
    public string? Locations { get; set; }

    public int? ComicVineId { get; set; }
    public int? MetronId { get; set; }
    public string? ComicVineSeriesId { get; set; }
    public string? MetronSeriesId { get; set; }
    public string? IndiciaSeriesId { get; set; }

    /// <summary>
    /// Copies the saved series row's fields over this entry, so the card shows what is stored.
    /// </summary>
    public void ApplySavedSeriesFields(DbComicSeries row)
    {
        ComicSeriesId = row.Id;
        SeriesName = row.SeriesName;
        Publisher = row.Publisher;
        SeriesStartYear = row.StartYear;
        Volume = row.Volume;
        Genre = row.Genre;
        Description = row.Description;
        MetronSeriesId = row.MetronSeriesId;
        ComicVineSeriesId = row.ComicVineSeriesId;
        IndiciaSeriesId = row.IndiciaSeriesId;
        CoverLocal = row.CoverLocal;
        IsManagedManually = row.IsManagedManually;
    }
}
