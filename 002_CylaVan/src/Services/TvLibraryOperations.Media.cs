/*
 * Sends TV files to the encode queue, assesses and repairs subtitle tracks, converts files to MKV,
 * and starts download searches for missing episodes and season packs. The public queue entry
 * points collect video paths, mostly through VideoFilesIn, and hand them to QueueFiles, which
 * checks that the queue exists, confirms batches of several files, tags each job with a profile
 * from ProfileFor and then offers to open the queue window. Conversion and repair point the
 * episode rows that stored the old path at the new MKV. Both download methods need
 * _downloadSearch, and DownloadMissingAsync passes the shared _declinedBatches set to the batch
 * guard.
 */
using System.Windows;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Data;
using CylaVan.Services.Transcode;
using CylaVan.Views;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// The TV area's uses of the encode queue (transcode, normalize, track edits), Assess and
/// Repair, Convert to MKV, and the download searches for missing episodes and season packs.
/// </summary>
public partial class TvLibraryOperations : IDisposable
{
    // ── Encode queue ──────────────────────────────────────────────────────────

    /// <summary>The x265 profile for a file: Animation when its series' genres say so, else TV.</summary>
    private ContentProfileKind ProfileFor(string path)
    {
        using var db = App.DbFactory.Create();
        // IsUnderRoot runs in memory, so AsEnumerable loads the folder and genre of every series
        // first. The first series whose folder contains the path supplies the genre. When no
        // series matches, the genre is null and IsAnimation decides the profile from that.
        var genre = db.TvShows.Where(s => s.FolderPath != null).Select(s => new { s.FolderPath, s.Genre }).AsEnumerable()
            .FirstOrDefault(s => LibraryPaths.IsUnderRoot(path, s.FolderPath))?.Genre;
        return ContentProfileHelper.IsAnimation(genre) ? ContentProfileKind.Animation : ContentProfileKind.Tv;
    }

    /// <summary>
    /// A null, empty or absent folder gives an empty list, which QueueFiles reports as "No video
    /// files found". The extension is lowercased before the lookup. Sorting ignores case, so jobs
    /// are queued in name order; with zero-padded names S01E02 comes before S01E10.
    /// </summary>
    private static List<string> VideoFilesIn(string? folder, SearchOption depth) =>
        string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? [] :
        Directory.EnumerateFiles(folder, "*", depth)
            .Where(f => AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// After a confirmation, queues one job per file and offers to open the encode queue.
    /// </summary>
    private void QueueFiles(IReadOnlyList<string> files, TranscodeJobType type, string what, Window? owner)
    {
        // The queue is checked before the file count, so a missing queue is reported even when
        // there are no files.
        if (_encodeQueue == null)
        {
            ThemedMessageDialog.Show(owner, "The encode queue is not available.", what, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (files.Count == 0)
        {
            ThemedMessageDialog.Show(owner, "No video files found.", what, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A single file is queued without asking. Two or more files bring a Yes/No prompt, for
        // example "Queue normalize audio for 12 file(s)?", built from the lowercased caption;
        // anything but Yes queues nothing.
        if (files.Count > 1 && ThemedMessageDialog.Show(owner, $"Queue {what.ToLowerInvariant()} for {files.Count} file(s)?",
                what, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        foreach (var f in files)
        {
            // Each job gets its own profile from ProfileFor, which opens a database context on
            // every call.
            _encodeQueue.EnqueueManual(new TranscodeJob { SourcePath = f, Type = type, Profile = ProfileFor(f) });
            _log($"[{type}] Queued: {Path.GetFileName(f)}");
        }
        // The offer comes once, after every job has been added.
        OfferEncodeQueue(files.Count, owner);
    }

    private void OfferEncodeQueue(int count, Window? owner)
    {
        // The null-forgiving operator holds because both callers return early when _encodeQueue is
        // null.
        if (ThemedMessageDialog.Show(owner, $"{count} file(s) added to the Encode Queue.\n\nOpen Encode Queue now?",
                "Queued", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            EncodeQueueWindow.ShowShared(_encodeQueue!, _settings);
    }

    public void NormalizeAllAudio(TvLibraryEntry entry, Window? owner)
        => QueueFiles(VideoFilesIn(entry.FolderPath, SearchOption.AllDirectories), TranscodeJobType.NormalizeAudio, "Normalize Audio", owner);

    public void TranscodeSeries(TvLibraryEntry entry, Window? owner)
        => QueueFiles(VideoFilesIn(entry.FolderPath, SearchOption.AllDirectories), TranscodeJobType.Transcode, "Transcode", owner);

    /// <summary>The files directly in the season folder.</summary>
    public void TranscodeSeason(string? seasonFolder, string seasonLabel, Window? owner)
        => QueueFiles(VideoFilesIn(seasonFolder, SearchOption.TopDirectoryOnly), TranscodeJobType.Transcode, "Transcode " + seasonLabel, owner);

    /// <summary>
    /// A missing or empty path becomes an empty list, so the user sees the "No video files found"
    /// message instead of an error.
    /// </summary>
    public void NormalizeAudio(string? path, Window? owner)
        => QueueFiles(string.IsNullOrEmpty(path) || !File.Exists(path) ? [] : [path], TranscodeJobType.NormalizeAudio, "Normalize Audio", owner);

    /// <summary>Queues an x265 transcode; a file that is HEVC already is queued only when the user says so.</summary>
    public async Task TranscodeEpisodeAsync(string? path, Window? owner)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ThemedMessageDialog.Show(owner, "No video file found for this episode.", "Transcode", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // When the probe returns null, the codec test below is false and the file is queued
        // without a prompt.
        var probe = await new ProbeService(_settings.TranscodeSettings, _log).ProbeAsync(path);
        // Both "hevc" and "h265" codec names count as already x265.
        if (probe?.VideoCodec is "hevc" or "h265"
            && ThemedMessageDialog.Show(owner, "This file is already HEVC (x265). Transcode it anyway?", "Transcode",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A one-file list, so QueueFiles does not ask for confirmation again.
        QueueFiles([path], TranscodeJobType.Transcode, "Transcode", owner);
    }

    /// <summary>The track editor (MKV only); the chosen tracks are queued as a remux job.</summary>
    public async Task EditEpisodeTracksAsync(string? path, Window? owner)
    {
        // A null path reaches the picker as an empty string. A null job ends the method without a
        // message.
        var job = await TrackEditFlow.PickAsync(path ?? "", _settings.TranscodeSettings, owner);
        if (job == null) return;
        // The queue is only checked after the user has picked tracks, so a picked job is dropped
        // with this warning when there is no queue.
        if (_encodeQueue == null)
        {
            ThemedMessageDialog.Show(owner, "The encode queue is not available.", "Edit Tracks", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _encodeQueue.EnqueueManual(job);
        _log($"[Remux] Queued: {Path.GetFileName(job.SourcePath)}");
        OfferEncodeQueue(1, owner);
    }

    /// <summary>Copies the file's streams into an MKV beside it; the episode rows follow the new file.</summary>
    public async Task ConvertEpisodeToMkvAsync(string path, Window? owner)
    {
        var mkv = await new ConvertToMkvService(_settings.TranscodeSettings, _log).ConvertAsync(path);
        // On a null result the database is left untouched.
        if (mkv == null)
        {
            ThemedMessageDialog.Show(owner, "The file was not converted. Check the log.", "Convert to MKV", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        using (var db = App.DbFactory.Create())
        {
            // Rows are matched on the exact stored path string, so a row holding the same file
            // under different casing or separators keeps its old path.
            foreach (var row in await db.TvEpisodes.Where(e => e.FilePath == path).ToListAsync())
                row.FilePath = mkv;
            await db.SaveChangesAsync();
        }
        ThemedMessageDialog.Show(owner, "Converted to " + Path.GetFileName(mkv), "Convert to MKV", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── Assess and repair ─────────────────────────────────────────────────────

    /// <summary>
    /// Assesses the file and stores its severity for the quality glow. When a subtitle track can be
    /// fixed (picture-based: OCR; ASS/SSA: plain conversion), offers to fix the first one: the track
    /// is extracted, reviewed in SubtitleOcrReviewWindow, and remuxed into the file as SRT in its
    /// place. Returns the file's severity afterwards.
    /// </summary>
    public async Task<QualityIssueSeverity> AssessAndRepairAsync(string? path, Window? owner)
    {
        const string caption = "Assess and Repair";
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ThemedMessageDialog.Show(owner, "No video file found for this episode.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return QualityIssueSeverity.None;
        }
        // The default token means this assessment cannot be cancelled.
        var row = await new LibraryReportService(_settings, _log).AssessSingleFileAsync(path, default);
        if (row == null)
        {
            ThemedMessageDialog.Show(owner, "The file could not be assessed (ffprobe failed). Check the log.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return QualityIssueSeverity.None;
        }
        var severity = LibraryReportIssueIndex.ComputeSeverity(row.Issues);
        // The severity is recorded before any repair, so it stays in place for the glow if the
        // user declines the fix.
        LibraryReportIssueIndex.SetSingle(path, severity);

        // Only the first repairable image or styled subtitle issue is offered; any others remain
        // for a later run.
        var fix = row.Issues.FirstOrDefault(i => i.Severity == QualityIssueSeverity.Repairable
                                                 && i.Kind is LibraryReportIssueKind.ImageSubtitle or LibraryReportIssueKind.StyledSubtitle);
        if (fix == null)
        {
            ThemedMessageDialog.Show(owner, row.Issues.Count == 0 ? "No issues found." : string.Join("\n", row.Issues.Select(i => "• " + i.Message)),
                caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return severity;
        }
        if (ThemedMessageDialog.Show(owner, fix.Message + "\n\nFix this subtitle track now?", caption,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return severity;

        var ts = _settings.TranscodeSettings;
        var probe = await new ProbeService(ts, _log).ProbeAsync(path);
        // The track is found again by the stream index from the assessment. If the new probe fails
        // or lacks that index, the method returns the earlier severity without a message.
        var target = probe?.SubtitleTracks.FirstOrDefault(s => s.StreamIndex == fix.StreamIndex);
        if (probe == null || target == null) return severity;
        bool needsOcr = fix.Kind == LibraryReportIssueKind.ImageSubtitle;
        var ocr = new SubtitleOcrService(ts, _log);
        if (needsOcr && !ocr.IsOcrAvailable())
        {
            ThemedMessageDialog.Show(owner, "OCR needs SeConv and Tesseract; set their paths in Settings.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return severity;
        }

        // Each run gets its own temporary folder, and the finally block deletes it on every exit
        // path. Only IOException is swallowed there, so other deletion errors propagate.
        var workDir = Directory.CreateTempSubdirectory("cylavan-subfix-").FullName;
        var progress = new Progress<string>(m => _log("[SubtitleOCR] " + m));
        try
        {
            var extract = await ExtractSubtitleFixTracksAsync(path, target, ocr, probe, workDir, needsOcr, progress);
            if (extract == null)
            {
                ThemedMessageDialog.Show(owner, "The subtitle track could not be extracted. Check the log.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return severity;
            }
            var review = new SubtitleOcrReviewWindow($"Review subtitles — {Path.GetFileName(path)}",
                $"Track {target.StreamIndex} ({target.Language}, {target.Codec})", extract.OcrCues, extract.ExistingCues) { Owner = owner };
            // ShowDialog returns a nullable bool; false and null both count as cancelling.
            if (review.ShowDialog() != true) return severity;

            var result = await RemuxSubtitleFixAsync(path, review, target, ts, workDir, needsOcr, progress);
            if (result.FailureReason != null)
            {
                ThemedMessageDialog.Show(owner, result.FailureReason, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return severity;
            }
            // The fixed file is an .mkv; the episode rows follow it.
            var finalPath = Path.ChangeExtension(path, ".mkv");
            // The comparison is case-sensitive. "a.mp4" becomes "a.mkv" and the rows are
            // rewritten, while "a.mkv" is unchanged and no write happens. "A.MKV" becomes "A.mkv",
            // which differs, so its rows are rewritten too.
            if (finalPath != path)
            {
                using var db = App.DbFactory.Create();
                foreach (var ep in await db.TvEpisodes.Where(e => e.FilePath == path).ToListAsync()) ep.FilePath = finalPath;
                await db.SaveChangesAsync();
            }
            // The remux result's severity is returned here, not the one computed before the
            // repair.
            return result.Severity;
        }
        finally
        {
            try { Directory.Delete(workDir, true); } catch (IOException) { }
        }
    }

    // ── Downloads ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Scans the series (or one season) for aired episodes that have no file, lets the user
    /// confirm batches the guard finds suspicious, and sends the rest to the download search, which
    /// queues the best release of each.
    /// </summary>
    public async Task DownloadMissingAsync(TvLibraryEntry entry, Window? owner, IProgress<string> progress, int? season = null)
    {
        const string caption = "Download Missing Episodes";
        if (_downloadSearch == null)
        {
            ThemedMessageDialog.Show(owner, "No download service is set up.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DbTvShow? show;
        using (var db = App.DbFactory.Create())
            show = await db.TvShows.Include(s => s.Episodes).FirstOrDefaultAsync(s => s.FolderPath == entry.FolderPath);
        if (show == null || (show.TmdbId == null && show.TvdbId == null))
        {
            ThemedMessageDialog.Show(owner, "Identify this series first.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The season filter is applied after the whole series is scanned. For example, season 2
        // keeps only missing S02 entries, and null keeps them all.
        var missing = (await new MissingEpisodesScanner().ScanAsync([show], progress))
            .Where(m => season == null || m.Season == season).ToList();
        // The callback is only invoked for batches the guard flags, and Yes keeps that batch. The
        // session's _declinedBatches set is passed along with it.
        missing = MissingEpisodeBatchGuard.Resolve(missing, [show], batch => ThemedMessageDialog.Show(owner,
            $"{batch.MissingCount} of {batch.AiredCount} aired episodes of '{batch.SeriesTitle}' look missing. That is unusually many; the files may be named differently.\n\nSearch for all of them anyway?",
            caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes, _declinedBatches);
        // An empty list can mean nothing is missing or that every flagged batch was refused; both
        // cases get the same message.
        if (missing.Count == 0)
        {
            progress.Report("No missing episodes.");
            ThemedMessageDialog.Show(owner, "No missing episodes to download.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (ThemedMessageDialog.Show(owner, $"Search and queue {missing.Count} missing episode(s) of '{show.Title}'?", caption,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Failures from the search are logged and shown in a dialog rather than thrown to the
            // caller. A successful run also reports its totals through progress.
            var (queued, skipped) = await _downloadSearch.RunDownloadAllAsync(missing, progress);
            progress.Report($"{queued} queued, {skipped} skipped.");
            ThemedMessageDialog.Show(owner, $"{queued} queued, {skipped} skipped (no suitable result).", caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _log($"[TvLibrary] Download missing failed: {ex.Message}");
            ThemedMessageDialog.Show(owner, "Download failed: " + ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the download search for "Title Sxx": the season given, else the one the user enters
    /// in SeasonInputDialog.
    /// </summary>
    public void DownloadSeasonPack(TvLibraryEntry entry, Window? owner, int? season = null)
    {
        if (_downloadSearch == null)
        {
            ThemedMessageDialog.Show(owner, "No download service is set up.", "Download Season Pack", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // An unidentified series has no title, so its folder name is used in the search text.
        var title = entry.Title ?? entry.FolderName;
        if (season == null)
        {
            var dlg = new SeasonInputDialog(title) { Owner = owner };
            if (dlg.ShowDialog() != true) return;
            season = dlg.Season;
        }
        // The season is padded to two digits, so season 3 gives "Title S03" and season 12 gives
        // "Title S12". The window is shown without blocking, so the method returns at once while
        // the automatic search runs.
        new DownloadSearchWindow(_downloadSearch, _settings, _usenet, $"{title} S{season.Value:00}", autoSearch: true,
            wantList: _wantList, toast: _toast) { Owner = owner }.Show();
    }
}
