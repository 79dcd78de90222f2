namespace CylaVan.Models.Metadata;

/// <summary>One book found by a book provider; ProviderId is the provider's own id.</summary>
public sealed class BookCandidate
{
    public string ProviderKey { get; set; } = "";
    public string ProviderId { get; set; } = "";
    public string? Title { get; set; }
    public string? Author { get; set; }
    public int? Year { get; set; }
    public string? Series { get; set; }
    public double Popularity { get; set; }
    public string? Overview { get; set; }
    public string? CoverUrl { get; set; }
}

/// <summary>Book details. CoverLocal is a cover file a provider saved on disk, if any.</summary>
public sealed class BookDetails
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public int? Year { get; set; }
    public string? Isbn { get; set; }
    public string? Publisher { get; set; }
    public string? Series { get; set; }
    public double? SeriesPosition { get; set; }
    public string? Description { get; set; }
    public string? CoverUrl { get; set; }
    public string? CoverLocal { get; set; }
    public List<string> Genres { get; set; } = [];
}
