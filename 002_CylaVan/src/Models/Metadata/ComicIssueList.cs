/*
 * Plain data holders for a comic issue list: each item has an issue number, optional details and
 * ids, and the list carries a truncation flag.
 */
using System.Collections.Generic;

namespace CylaVan.Models.Metadata;

public sealed class ComicIssueListItem
{
    /// <summary>
    /// Text, defaulting to empty rather than null; the other item fields stay null when unset.
    /// </summary>
    public string IssueNumber { get; set; } = "";
    public string? IssueTitle { get; set; }
    public string? CoverDate { get; set; }
    public int? CoverYear { get; set; }
    public string? Variant { get; set; }
    public int? IndiciaId { get; set; }
    public int? GcdId { get; set; }
    public int? MetronId { get; set; }
    public int? ComicVineId { get; set; }
}

public sealed class ComicIssueList
{
    public List<ComicIssueListItem> Issues { get; set; } = [];
    public bool Truncated { get; set; }
}
