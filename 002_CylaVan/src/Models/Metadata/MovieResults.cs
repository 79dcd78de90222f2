namespace CylaVan.Models.Metadata;

/// <summary>One movie found by a movie provider. Plugin results get negative ids.</summary>
public sealed class MovieCandidate
{
    public string ProviderKey { get; set; } = "";
    public int ProviderId { get; set; }
    public string? Title { get; set; }
    public int? Year { get; set; }
    public double Popularity { get; set; }
    public string? Overview { get; set; }
}

/// <summary>The details the parser takes from a movie provider: canonical title, year and genres.</summary>
public sealed class MovieDetails
{
    public string? Title { get; set; }
    public int? Year { get; set; }
    public List<string> Genres { get; set; } = [];
}
