/*
 * Plain data holders with no behaviour: one pairs a movie's identifiers and poster with an
 * optional library entry, the other carries nullable metadata and a source string.
 */
using CylaVan.Models;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

public class MovieCollectionSibling
{
    public string         Title        { get; set; } = "";
    public int            TmdbId       { get; set; }
    public int?           Year         { get; set; }
    public string?        PosterUrl    { get; set; }
    public MovieLibraryEntry? OwnedEntry { get; set; }
}

public class MovieProposal
{
    public int? TmdbId    { get; set; }
    public int? TvdbId    { get; set; }
    /// <summary>
    /// With no initializer, Title stays null until assigned, even though its type is non-nullable.
    /// </summary>
    public string Title   { get; set; }
    public int? Year      { get; set; }
    public string? Director { get; set; }
    public string? Genres   { get; set; }
    public string? Overview { get; set; }
    public double? Rating   { get; set; }
    public int?    Runtime  { get; set; }
    public string Source  { get; set; } = "";
}
