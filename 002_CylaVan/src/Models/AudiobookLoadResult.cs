namespace CylaVan.Models;

/// <summary>
/// An audiobook opened in the detail panel: the tags of its parts, filled in from the database where the
/// tags are blank. Year 0 is unknown; CoverBytes is the picture embedded in the first part.
/// </summary>
public class AudiobookLoadResult
{
    public string Title { get; init; } = "";
    public string Author { get; init; } = "";
    public string Narrator { get; init; } = "";
    public string Series { get; init; } = "";
    public string SeriesNumber { get; init; } = "";
    public int Year { get; init; }
    public string Genre { get; init; } = "";
    public string Asin { get; init; } = "";
    public string PlotSummary { get; init; } = "";
    public string? CoverPath { get; set; }
    public byte[]? CoverBytes { get; set; }
    public List<AudiobookPartInfo> Parts { get; init; } = [];
}

/// <summary>One audio file of an audiobook, in play order.</summary>
public class AudiobookPartInfo
{
    /// <summary>"Part 1", "Part 2"… by play order.</summary>
    public string PartLabel { get; init; } = "";
    /// <summary>The part's own title tag (the file name when untagged); the editor changes it.</summary>
    public string Title { get; set; } = "";
    /// <summary>"h:mm:ss".</summary>
    public string Duration { get; init; } = "";
    public string FilePath { get; init; } = "";
    /// <summary>The track number tag, or the position when untagged.</summary>
    public int Track { get; init; }
}

/// <summary>The values the audiobook look-up proposes; the editor offers each beside the current one.</summary>
public class AudiobookProposal
{
    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Narrator { get; init; }
    public string? Series { get; init; }
    public string? SeriesNumber { get; init; }
    public int? Year { get; init; }
    public string? Genre { get; init; }
    public string? Asin { get; init; }
    public string? Overview { get; init; }
}
