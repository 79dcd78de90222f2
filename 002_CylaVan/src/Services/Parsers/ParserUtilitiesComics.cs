namespace CylaVan.Services.Parsers;

/// <summary>
/// Comic issue-number helpers for the metadata look-ups.
/// </summary>
public static class ParserUtilitiesComics
{
    /// <summary>The comparable form of an issue number; see ComicSeriesIssueList.Normalise.</summary>
    public static string NormalizeIssueNumber(string? issueNumber) => ComicSeriesIssueList.Normalise(issueNumber);
}
