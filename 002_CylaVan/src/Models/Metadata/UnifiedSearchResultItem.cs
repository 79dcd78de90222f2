namespace CylaVan.Models.Metadata;

/// <summary>
/// One row of the metadata search window, whatever the provider and media type. ContentType is
/// "Movie", "TV", "Music", "Book", "Audiobook" or "Comic".
/// </summary>
public sealed class UnifiedSearchResultItem
{
    public string ContentType { get; set; } = "";
    public string ProviderKey { get; set; } = "";
    public string ProviderName { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Artist, author or publisher, depending on the type.</summary>
    public string? Secondary { get; set; }
    public int? Year { get; set; }
    public double Popularity { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }

    /// <summary>The year as text, or "—" when unknown.</summary>
    public string YearDisplay => Year?.ToString() ?? "—";
}
