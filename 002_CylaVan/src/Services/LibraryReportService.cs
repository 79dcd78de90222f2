using CylaVan.Models;
using CylaVan.Services.Transcode;

namespace CylaVan.Services;

/// <summary>
/// Assesses video files for quality problems from their ffprobe streams. Subtitle tracks that
/// the subtitle fix can turn into SRT are Repairable; a file without video or audio needs the user.
/// </summary>
public sealed class LibraryReportService
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;

    public LibraryReportService(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Null when the file is missing or cannot be probed.</summary>
    public async Task<LibraryReportRow?> AssessSingleFileAsync(string path, CancellationToken ct)
    {
        var probe = await new ProbeService(_settings.TranscodeSettings, _log).ProbeAsync(path, ct);
        if (probe == null) return null;

        var issues = new List<LibraryReportIssue>();
        if (probe.VideoStreamIndex < 0)
            issues.Add(new(LibraryReportIssueKind.NoVideo, QualityIssueSeverity.ManualOnly, "The file has no video stream."));
        if (probe.AudioTracks.Count == 0)
            issues.Add(new(LibraryReportIssueKind.NoAudio, QualityIssueSeverity.ManualOnly, "The file has no audio track."));
        foreach (var s in probe.SubtitleTracks)
        {
            if (SubtitleOcrService.NeedsOcr(s.Codec))
                issues.Add(new(LibraryReportIssueKind.ImageSubtitle, QualityIssueSeverity.Repairable,
                    $"Subtitle track {s.StreamIndex} ({s.Language}) is a picture-based {s.Codec} track; OCR can make it text.",
                    s.StreamIndex, s.Codec));
            else if (SubtitleOcrService.NeedsPlainConversion(s.Codec))
                issues.Add(new(LibraryReportIssueKind.StyledSubtitle, QualityIssueSeverity.Repairable,
                    $"Subtitle track {s.StreamIndex} ({s.Language}) is {s.Codec.ToUpperInvariant()}; it can be converted to SRT.",
                    s.StreamIndex, s.Codec));
        }

        return new LibraryReportRow
        {
            FilePath = path,
            VideoCodec = probe.VideoCodec,
            HeightPx = probe.VideoHeightPx,
            SizeBytes = probe.FileSizeBytes,
            Issues = issues,
        };
    }
}
