using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// One quality problem found in a file. StreamIndex names the stream it is about (-1 for the file
/// as a whole), so a repair can pick that track.
/// </summary>
public sealed record LibraryReportIssue(LibraryReportIssueKind Kind, QualityIssueSeverity Severity, string Message,
    int StreamIndex = -1, string Codec = "");

/// <summary>What kind of problem a LibraryReportIssue is.</summary>
public enum LibraryReportIssueKind
{
    /// <summary>A picture-based subtitle (PGS, VobSub, DVB) that OCR can turn into SRT.</summary>
    ImageSubtitle,
    /// <summary>An ASS/SSA subtitle that converts to plain SRT.</summary>
    StyledSubtitle,
    NoVideo,
    NoAudio,
}
