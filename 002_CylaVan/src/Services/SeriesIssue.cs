/*
 * An immutable record for one issue: positional members are required at construction, while the
 * init-only extras below are set with object initialisers or with-expressions.
 */
namespace CylaVan.Services;

/// <summary>
/// Normalised comic metadata fetched from CV/Metron/GCD sources.
/// </summary>
public sealed record SeriesIssue(
    string IssueNumber,
    string NormalisedNumber,
    string? IssueTitle,
    string? CoverDate,
    string? CoverUrl,
    string? Description,
    int? IndiciaId,
    int? GcdId,
    int? MetronId,
    int? ComicVineId,
    string Source)
{
    /// <summary>
    /// Init-only members count toward record value equality, so issues that differ only by Variant
    /// compare unequal.
    /// </summary>
    public string? Variant { get; init; }
    public bool IsVariant { get; init; }
    public string? MetronCoverUrl { get; init; }
    public string? ComicVineCoverUrl { get; init; }
    public string? IssueTitleSource { get; init; }
    public string? CoverDateSource { get; init; }
    public string? CoverUrlSource { get; init; }
    public string? ComicVineIdSource { get; init; }
    /// <summary>
    /// Each credit is one string, so several names must be combined into it by whoever builds the
    /// record.
    /// </summary>
    public string? Writer { get; init; }
    public string? Penciller { get; init; }
    public string? Inker { get; init; }
    public string? Colorist { get; init; }
    public string? Letterer { get; init; }
    public string? CoverArtist { get; init; }
    public string? Editor { get; init; }
    public string? Characters { get; init; }
    public string? StoryArc { get; init; }
    public string? Teams { get; init; }
    public int? PageCount { get; init; }
}
