namespace CylaVan.Services;

/// <summary>
/// The assessment of one file: its probe figures and the issues found.
/// </summary>
public sealed class LibraryReportRow
{
    public string FilePath { get; init; } = "";
    public string VideoCodec { get; init; } = "";
    public int HeightPx { get; init; }
    public long SizeBytes { get; init; }
    public List<LibraryReportIssue> Issues { get; init; } = [];
}
