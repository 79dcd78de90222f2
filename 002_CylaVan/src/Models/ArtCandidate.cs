namespace CylaVan.Models;

/// <summary>
/// One piece of art a provider offers: the full-size URL, a smaller one for the picker's grid, who
/// offers it, its language, and the votes and rating the provider gives it.
/// </summary>
public record ArtCandidate(string Url, string? ThumbUrl, string Source, string? Language, int Votes, double Rating);
