namespace CylaVan.Models;

/// <summary>A book opened in the detail panel: its metadata and its e-book files. Year 0 is unknown.</summary>
public class BookLoadResult
{
    public string Title { get; init; } = "";
    public string Author { get; init; } = "";
    public string Series { get; init; } = "";
    public string SeriesNumber { get; init; } = "";
    public int Year { get; init; }
    public string Isbn { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Genre { get; init; } = "";
    public string PlotSummary { get; init; } = "";
    public string? CoverPath { get; set; }
    public List<BookFileInfo> Files { get; init; } = [];
}

/// <summary>One e-book file of a book folder.</summary>
public class BookFileInfo
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    /// <summary>The extension in capitals, e.g. "EPUB".</summary>
    public string Format { get; init; } = "";
    public string SizeDisplay { get; init; } = "";
}

/// <summary>The values an online look-up proposes for a book; the editor offers each beside the current one.</summary>
public class BookProposal
{
    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Series { get; init; }
    public string? SeriesNumber { get; init; }
    public int? Year { get; init; }
    public string? Isbn { get; init; }
    public string? Publisher { get; init; }
    public string? Genre { get; init; }
    public string? Overview { get; init; }
}
