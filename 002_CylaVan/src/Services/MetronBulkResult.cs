/*
 * Plain mutable data holder for one series, with identifiers and metadata whose optional fields
 * default to null, and genre and issue lists that start empty rather than null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using CylaVan.Models.Metadata;

namespace CylaVan.Services;

/// <summary>
/// Result of a bulk series fetch from Metron.
/// </summary>
public sealed class MetronBulkResult
{
    public int MetronSeriesId { get; set; }
    public string SeriesName { get; set; } = "";
    public string? Publisher { get; set; }
    public string? Description { get; set; }
    public int? YearBegan { get; set; }
    public int? Volume { get; set; }
    public List<string> Genres { get; set; } = [];
    public List<ComicDetails> Issues { get; set; } = [];
    /// <summary>
    /// Set separately from Issues; nothing here keeps the two equal.
    /// </summary>
    public int IssueCount { get; set; }
}
