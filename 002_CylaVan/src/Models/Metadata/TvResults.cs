namespace CylaVan.Models.Metadata;

/// <summary>One series found by a TV provider. Plugin results get negative ids.</summary>
public sealed class TvSeriesCandidate
{
    public string ProviderKey { get; set; } = "";
    public int ProviderId { get; set; }
    public string? Title { get; set; }
    public int? Year { get; set; }
    public double Popularity { get; set; }
    public string? Overview { get; set; }
}

/// <summary>Series-level details from a TV provider.</summary>
public sealed class TvSeriesDetails
{
    public string? Title { get; set; }
    public int? Year { get; set; }
    public string? Overview { get; set; }
    public string? Status { get; set; }
    public int? NumberOfSeasons { get; set; }
    public List<string> Genres { get; set; } = [];
}

/// <summary>One episode's title and air date.</summary>
public sealed class TvEpisodeResult
{
    public string? Title { get; set; }
    public DateTime? AirDate { get; set; }
}
