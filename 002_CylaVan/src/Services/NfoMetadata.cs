namespace CylaVan.Services;

/// <summary>
/// The fields NfoReaderService takes from a .nfo or Media Center .xml file; any of them may be null.
/// </summary>
public class NfoMetadata
{
    public string? Title { get; set; }
    public int? Year { get; set; }
    public string? Plot { get; set; }
    public double? Rating { get; set; }
    public string? Director { get; set; }
    public int? Runtime { get; set; }
    public string? ImdbId { get; set; }
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }
    public string? Premiered { get; set; }
    public string? Studio { get; set; }
    public string? Mpaa { get; set; }
    public string? Tagline { get; set; }
    public string? Status { get; set; }
    /// <summary>Comma-separated, e.g. "Action, Adventure".</summary>
    public string? Genres { get; set; }

    /// <summary>True when at least one field was found.</summary>
    public bool HasAnything =>
        Title != null || Year.HasValue || Plot != null || Rating.HasValue || Director != null ||
        Runtime.HasValue || ImdbId != null || TmdbId.HasValue || TvdbId.HasValue || Premiered != null ||
        Studio != null || Mpaa != null || Tagline != null || Status != null || Genres != null;
}
