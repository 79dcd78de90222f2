using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Data;
using CylaVan.Services.Transcode;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// TV-series library operations: subtitle track fixing and per-episode metadata backfill.
/// </summary>
public partial class TvLibraryOperations : IDisposable
{
	// ── Subtitle fix (OCR re-creation of a bad track) ───────────────────────
	/// <summary>
	/// Extracts the target subtitle track to plain text. Image codecs go through the OCR service
	/// (OcrImageTrackAsync); text codecs go through the direct extraction path
	/// (ExtractTextTrackAsync) with no OCR involvement. Also grabs another text track from the
	/// file so the review window can show a side-by-side of the new output vs. the existing track.
	/// </summary>
	private async Task<SubtitleFixExtractResult?> ExtractSubtitleFixTracksAsync(string path, SubtitleTrack target, SubtitleOcrService ocr, ProbeResult probe, string workDir, bool needsOcr, IProgress<string> progress)
	{
		progress.Report(needsOcr
			? $"Extracting and OCRing the {target.Codec.ToUpperInvariant()} track…"
			: $"Extracting the {target.Codec.ToUpperInvariant()} track…");
		string? ocrSrtPath = needsOcr
			? await ocr.OcrImageTrackAsync(path, target.StreamIndex, target.Codec, target.Language, workDir)
			: await ocr.ExtractTextTrackAsync(path, target.StreamIndex, workDir);
		// Null means extraction or OCR failed; the comparison track is then never extracted.
		if (ocrSrtPath == null) return null;

		// "Original" reference for the comparison window: a different text track in the same file.
		var existingTextTrack = probe.SubtitleTracks.FirstOrDefault(s =>
			s.StreamIndex != target.StreamIndex && SubtitleOcrService.IsPlainTextTrack(s.Codec));
		// Stays empty when the file has no other plain-text track or its extraction fails, so the
		// review window can still open without a reference.
		var existingCues = new List<SubtitleCue>();
		if (existingTextTrack != null)
		{
			progress.Report("Extracting the existing subtitle track for comparison…");
			var existingSrt = await ocr.ExtractTextTrackAsync(path, existingTextTrack.StreamIndex, workDir);
			if (existingSrt != null) existingCues = SrtFile.Parse(existingSrt);
		}

		return new SubtitleFixExtractResult
		{
			OcrCues = SrtFile.Parse(ocrSrtPath),
			ExistingCues = existingCues,
		};
	}

	private sealed class SubtitleFixExtractResult
	{
		public List<SubtitleCue> OcrCues = new();
		public List<SubtitleCue> ExistingCues = new();
	}

	/// <summary>
	/// Writes the approved cues out and remuxes the file with the fixed track added, then
	/// refreshes its report-index cache entry. Null FailureReason + Severity set = success.
	/// </summary>
	private async Task<SubtitleFixRemuxResult> RemuxSubtitleFixAsync(string path, SubtitleOcrReviewWindow reviewDlg, SubtitleTrack target, TranscodeSettings ts, string workDir, bool needsOcr, IProgress<string> progress)
	{
		string originalSrtPath = Path.Combine(workDir, "final.srt");
		// The cues written here are the reviewed result, not the raw extraction output.
		SrtFile.Write(originalSrtPath, reviewDlg.ResultCues);

		progress.Report("Remuxing the fixed subtitle into the file…");
		var mkvmerge = new MkvmergeService(ts, _log);
		var fileMgr = new TranscodeFileManager(ts, new ProbeService(ts, _ => { }), _log);
		// Mkvmerge writes to a temp path; the source is only replaced through FinalizeAsync below.
		string tempMp4 = fileMgr.GetTempOutputPath(path);
		// "OCR Fixed" for OCR'd tracks, "Converted" for directly extracted text tracks.
		string priorTitle = needsOcr ? "OCR Fixed" : "Converted";
		string? muxed = await mkvmerge.AddSubtitleTrackAsync(path, originalSrtPath,
			target.Language, priorTitle, target.StreamIndex, tempMp4);
		if (muxed == null)
			return new SubtitleFixRemuxResult { FailureReason = "mkvmerge failed to add the fixed subtitle track. Check the log." };

		progress.Report("Finalizing…");
		var finalizeJob = new TranscodeJob { SourcePath = path, Type = TranscodeJobType.Repair };
		// Finalize progress is discarded; this method reports only its own coarse steps.
		if (!await fileMgr.FinalizeAsync(finalizeJob, path, muxed, new Progress<string>(_ => { })))
			return new SubtitleFixRemuxResult { FailureReason = "Failed to finalize the fixed file. Check the log." };

		// The finalized file is looked up under the original name with an .mkv extension, so
		// assessment and the cache entry use that path even when the source had another extension.
		string finalPath = Path.ChangeExtension(path, ".mkv");
		var reportSvc = new LibraryReportService(_settings, _log);
		var row = await reportSvc.AssessSingleFileAsync(finalPath, default);
		// A file the report service cannot assess is cached as severity None rather than left
		// without an entry.
		var severity = row != null ? LibraryReportIssueIndex.ComputeSeverity(row.Issues) : QualityIssueSeverity.None;
		LibraryReportIssueIndex.SetSingle(finalPath, severity);
		_log($"[SubtitleOCR] Fixed subtitle track remuxed into: {finalPath}");
		return new SubtitleFixRemuxResult { Severity = severity };
	}

	/// <summary>
	/// Success is a null FailureReason; Severity is meaningful only then.
	/// </summary>
	private sealed class SubtitleFixRemuxResult
	{
		public QualityIssueSeverity Severity;
		public string? FailureReason;
	}

	/// <summary>
	/// One episode's backfill decision: identity (season/episode for matching the fetched
	/// summary rows) plus a flag per field restricting the upsert to what is missing.
	/// </summary>
	private sealed class EpisodeBackfill
	{
		public int Season;
		public int Episode;
		public bool NeedsDescription;
		public bool NeedsRating;
		public bool NeedsStill;
		public bool NeedsAirDate;
		// filled in by the per-show fetch, null when the source has nothing for a field:
		public string? Description;
		public double? Rating;
		public string? StillPath;
		public string? AirDate;
	}

	// One video file as seen on disk.
	internal sealed partial record ScannedEpisodeFile;
}
