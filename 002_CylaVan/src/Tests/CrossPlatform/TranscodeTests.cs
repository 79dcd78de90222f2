/*
 * Runs the transcode services for real against ffmpeg, ffprobe and mkvmerge found on PATH, on
 * clips that MakeClip builds in a per-test temporary folder. Each clip has video at stream 0,
 * English audio at stream 1 and one subtitle at stream 2; later tests rely on these indexes. Jobs
 * go through the encode queue, and the test waits for its JobFinished event. Other tests call the
 * probe, file manager, muxer, subtitle extractor, quality report, library analyzer and MKV
 * converter directly. Every result is checked by probing the output again.
 */
using System.Diagnostics;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Services.Transcode;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// The transcode jobs run for real on short files made with ffmpeg: a 2-second clip with a video,
/// an English audio track and a subtitle track.
/// </summary>
public class TranscodeTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cylavan-transcode").FullName;
    private readonly List<string> _log = [];
    /// <summary>
    /// Tool paths are resolved once when the instance is built and are shared by every service the
    /// test creates.
    /// </summary>
    private readonly TranscodeSettings _ts = new()
    {
        FfmpegPath = OnPath("ffmpeg"), FfprobePath = OnPath("ffprobe"), MkvmergePath = OnPath("mkvmerge"),
    };

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the first PATH directory that holds a file with exactly this name; when none
    /// matches, for instance a name that needs an extension, the bare name is returned and process
    /// start searches for it itself.
    /// </summary>
    private static string OnPath(string name)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? name;

    /// <summary>Makes name (the container follows the extension) with a subtitle in the given codec.</summary>
    private string MakeClip(string name, string subCodec = "srt")
    {
        var srt = Path.Combine(_dir, "in.srt");
        // A single cue from 0.5 to 1.5 seconds reading "Hello there"; the extract test expects
        // this text and start time back.
        File.WriteAllText(srt, "1\n00:00:00,500 --> 00:00:01,500\nHello there\n\n");
        var path = Path.Combine(_dir, name);
        var psi = new ProcessStartInfo(_ts.FfmpegPath) { RedirectStandardError = true };
        // Three inputs: a generated test pattern, a sine tone and the SRT. The three maps put them
        // at streams 0, 1 and 2, and subCodec lets a test choose mov_text for MP4 or ass for a
        // styled track.
        foreach (var a in new[] {
            "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-i", srt,
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac",
            "-c:s", subCodec, "-metadata:s:a:0", "language=eng", "-metadata:s:s:0", "language=eng", path })
            psi.ArgumentList.Add(a);
        // Process.Start returns null only when no new process starts, so the null-forgiving
        // operator is used.
        using var p = Process.Start(psi)!;
        // Standard error is read to its end before WaitForExit, because a full redirected pipe
        // would otherwise block ffmpeg and hang the wait.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Any nonzero exit fails the test and shows ffmpeg's own error text.
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    private ProbeService Probe() => new(_ts, _log.Add);

    [Fact]
    public async Task Probe_reads_the_streams()
    {
        var probe = await Probe().ProbeAsync(MakeClip("a.mkv"));
        Assert.NotNull(probe);
        // The height 240 comes from the 320x240 test pattern, and the video is the first stream
        // mapped.
        Assert.Equal(("h264", 240, 0), (probe.VideoCodec, probe.VideoHeightPx, probe.VideoStreamIndex));
        // The range allows for a little container overhead around the 2-second clip.
        Assert.InRange(probe.DurationSeconds, 1.9, 2.2);
        Assert.Equal("eng", Assert.Single(probe.AudioTracks).Language);
        var sub = Assert.Single(probe.SubtitleTracks);
        // ffprobe names the SRT codec "subrip", and the subtitle sits at stream 2, after video and
        // audio.
        Assert.Equal((2, "subrip", "eng"), (sub.StreamIndex, sub.Codec, sub.Language));
    }

    [Fact]
    public async Task Probe_of_a_file_that_is_not_media_is_null()
    {
        var path = Path.Combine(_dir, "notes.mkv");
        File.WriteAllText(path, "not a video");
        // A text file with a video extension makes the probe return null instead of throwing.
        Assert.Null(await Probe().ProbeAsync(path));
    }

    /// <summary>Runs one job through the encode queue and returns it once it has finished.</summary>
    private async Task<TranscodeJob> RunQueuedAsync(TranscodeJob job)
    {
        // A new queue for each job keeps earlier jobs and their events out of the result.
        var queue = new TranscodeQueueManager(new AppSettings { TranscodeSettings = _ts }, _log.Add);
        var finished = new TaskCompletionSource<TranscodeJob>();
        // The handler is attached before EnqueueManual so that a job that finishes quickly still
        // gets seen; TrySetResult ignores any later events.
        queue.JobFinished += j => finished.TrySetResult(j);
        queue.EnqueueManual(job);
        // The 60-second limit turns a job that never finishes into a TimeoutException instead of a
        // test that hangs.
        return await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task NormalizeAudio_job_replaces_the_file_and_keeps_its_tracks()
    {
        // The MP4 container takes mov_text subtitles, so the clip is made with that codec.
        var path = MakeClip("show.mp4", "mov_text");
        var job = await RunQueuedAsync(new TranscodeJob { SourcePath = path, Type = TranscodeJobType.NormalizeAudio });

        Assert.True(job.Status == TranscodeJobStatus.Done, job.Message + "\n" + string.Join("\n", _log));
        Assert.Equal(Path.ChangeExtension(path, ".mkv"), job.OutputPath);
        Assert.False(File.Exists(path));
        var probe = await Probe().ProbeAsync(job.OutputPath!);
        Assert.Equal("eng", Assert.Single(probe!.AudioTracks).Language);
        // The MP4 text subtitle came across as SRT.
        Assert.Equal("subrip", Assert.Single(probe.SubtitleTracks).Codec);
        // No file matching "*.cylavan-*" remains in the folder once the job is done.
        Assert.Empty(Directory.GetFiles(_dir, "*.cylavan-*"));
    }

    [Fact]
    public async Task Transcode_job_encodes_the_video_to_x265()
    {
        var path = MakeClip("a.mkv");
        var job = await RunQueuedAsync(new TranscodeJob { SourcePath = path, Type = TranscodeJobType.Transcode, Profile = ContentProfileKind.Animation });
        Assert.Equal(TranscodeJobStatus.Done, job.Status);
        // The source path is probed again because the job replaces the file in place under the
        // same name.
        Assert.Equal("hevc", (await Probe().ProbeAsync(path))!.VideoCodec);
    }

    [Fact]
    public async Task Remux_job_writes_the_track_editor_choices()
    {
        var path = MakeClip("a.mkv");
        var job = await RunQueuedAsync(new TranscodeJob
        {
            SourcePath = path, Type = TranscodeJobType.Remux,
            Tracks = [new() { StreamIndex = 1, Language = "fre", Title = "French", IsDefault = true },
                      new() { StreamIndex = 2, IsSubtitle = true, Keep = false }],
        });
        Assert.Equal(TranscodeJobStatus.Done, job.Status);
        var probe = await Probe().ProbeAsync(path);
        Assert.Equal(("fre", "French"), (probe!.AudioTracks[0].Language, probe.AudioTracks[0].Title));
        Assert.Empty(probe.SubtitleTracks);
    }

    [Fact]
    public async Task Queue_job_on_a_missing_file_fails()
    {
        // A source that does not exist ends in Failed status rather than leaving the wait to time
        // out.
        var job = await RunQueuedAsync(new TranscodeJob { SourcePath = Path.Combine(_dir, "gone.mkv"), Type = TranscodeJobType.Transcode });
        Assert.Equal(TranscodeJobStatus.Failed, job.Status);
    }

    [Fact]
    public async Task Finalize_keeps_the_original_when_the_output_is_too_short()
    {
        var path = MakeClip("a.mkv");
        var files = new TranscodeFileManager(_ts, Probe(), _log.Add);
        // The temp path comes from the manager itself so that FinalizeAsync recognizes the file as
        // its own.
        var temp = files.GetTempOutputPath(path);
        // The first half second is copied from the 2-second clip, making an output far shorter
        // than its source.
        var cut = Process.Start(_ts.FfmpegPath, ["-v", "error", "-i", path, "-t", "0.5", "-c", "copy", temp])!;
        await cut.WaitForExitAsync();
        var job = new TranscodeJob { SourcePath = path, Type = TranscodeJobType.Repair };

        // Finalize returns false for the short output, keeps the original file and deletes the
        // temp file.
        Assert.False(await files.FinalizeAsync(job, path, temp, new Progress<string>()));
        Assert.True(File.Exists(path));
        Assert.False(File.Exists(temp));
    }

    [Fact]
    public async Task AddSubtitleTrack_replaces_the_given_track()
    {
        var path = MakeClip("a.mkv");
        var srt = Path.Combine(_dir, "fixed.srt");
        SrtFile.Write(srt, [new SubtitleCue { Start = TimeSpan.FromSeconds(0.5), End = TimeSpan.FromSeconds(1.5), Text = "Bonjour" }]);
        var outPath = Path.Combine(_dir, "out.mkv");

        // The last two arguments are the subtitle stream to replace and the file to write to.
        var muxed = await new MkvmergeService(_ts, _log.Add).AddSubtitleTrackAsync(path, srt, "fre", "OCR Fixed", 2, outPath);

        Assert.Equal(outPath, muxed);
        // A single subtitle track in the output means stream 2 was replaced, not joined by a
        // second track.
        var sub = Assert.Single((await Probe().ProbeAsync(outPath))!.SubtitleTracks);
        Assert.Equal(("fre", "OCR Fixed"), (sub.Language, sub.Title));
    }

    [Fact]
    public async Task AddSubtitleTrack_refuses_a_track_that_is_not_a_subtitle()
    {
        var path = MakeClip("a.mkv");
        var outPath = Path.Combine(_dir, "out.mkv");
        // Stream 1 is the audio track.
        Assert.Null(await new MkvmergeService(_ts, _log.Add).AddSubtitleTrackAsync(path, path, "eng", "x", 1, outPath));
        // A refused request returns null and writes no output file.
        Assert.False(File.Exists(outPath));
    }

    [Fact]
    public async Task ExtractTextTrack_gives_an_srt_that_parses()
    {
        var path = MakeClip("a.mkv");
        // Text stream 2 is extracted to an SRT under a separate work folder.
        var srt = await new SubtitleOcrService(_ts, _log.Add).ExtractTextTrackAsync(path, 2, Path.Combine(_dir, "work"));
        var cue = Assert.Single(SrtFile.Parse(srt!));
        Assert.Equal("Hello there", cue.Text);
        // The muxer may shift the start by a few tens of milliseconds.
        Assert.InRange(cue.Start.TotalSeconds, 0.4, 0.6);
    }

    [Fact]
    public async Task Assess_flags_a_styled_subtitle_as_repairable()
    {
        var report = new LibraryReportService(new AppSettings { TranscodeSettings = _ts }, _log.Add);
        // The SRT clip gives issues of severity None, while the ASS clip gives exactly one issue.
        var plain = await report.AssessSingleFileAsync(MakeClip("plain.mkv"), default);
        var styled = await report.AssessSingleFileAsync(MakeClip("styled.mkv", "ass"), default);

        Assert.Equal(QualityIssueSeverity.None, LibraryReportIssueIndex.ComputeSeverity(plain!.Issues));
        var issue = Assert.Single(styled!.Issues);
        // The issue is StyledSubtitle on stream 2, and it rates as repairable.
        Assert.Equal((LibraryReportIssueKind.StyledSubtitle, 2), (issue.Kind, issue.StreamIndex));
        Assert.Equal(QualityIssueSeverity.Repairable, LibraryReportIssueIndex.ComputeSeverity(styled.Issues));
    }

    [Fact]
    public async Task Analyzer_scan_probes_new_files_skips_unchanged_and_drops_deleted()
    {
        var lib = Path.Combine(_dir, "lib");
        Directory.CreateDirectory(lib);
        var clip = MakeClip("a.mkv");
        // The clip is moved into the library folder so that only it lies under the scanned root.
        File.Move(clip, Path.Combine(lib, "a.mkv"));
        var factory = new MediaDbContextFactory(Path.Combine(_dir, "media.db"));
        // The schema is created before the analyzer opens its own contexts through the same
        // factory.
        using (var db = factory.Create()) db.Database.EnsureCreated();
        var analyzer = new TranscodeAnalyzerService(factory, _ts, _log.Add);
        // The second root points at a folder that is never created.
        ScanRoot[] roots = [new(lib, "Movies", "Movie"), new(Path.Combine(_dir, "unplugged"), "Old", "TV")];

        // Across the three scans the first three values go 1,0,0 then 0,1,0 then 0,0,1 as the file
        // is found, left unchanged and then deleted; the fourth stays 1 throughout, matching the
        // one root whose folder does not exist.
        Assert.Equal(new ScanResult(1, 0, 0, 1, false), await analyzer.ScanAsync(roots));
        Assert.Equal(("h264", 240), (Assert.Single(analyzer.LoadSuggestions()).VideoCodec, analyzer.LoadSuggestions()[0].HeightPx));
        Assert.Equal(new ScanResult(0, 1, 0, 1, false), await analyzer.ScanAsync(roots));
        File.Delete(Path.Combine(lib, "a.mkv"));
        // After the file is deleted, the scan drops its row, so no suggestion is left.
        Assert.Equal(new ScanResult(0, 0, 1, 1, false), await analyzer.ScanAsync(roots));
        Assert.Empty(analyzer.LoadSuggestions());
    }

    [Fact]
    public async Task ConvertToMkv_remuxes_an_mp4_and_deletes_it()
    {
        var mp4 = MakeClip("a.mp4", "mov_text");
        // Conversion writes the MKV beside the MP4, returns its path and deletes the MP4.
        var mkv = await new ConvertToMkvService(_ts, _log.Add).ConvertAsync(mp4);
        Assert.Equal(Path.ChangeExtension(mp4, ".mkv"), mkv);
        Assert.False(File.Exists(mp4));
        var probe = await Probe().ProbeAsync(mkv!);
        // One audio track and one subtitle track come through the remux.
        Assert.Equal((1, 1), (probe!.AudioTracks.Count, probe.SubtitleTracks.Count));
    }

    [Fact]
    public async Task ConvertToMkv_overwrites_an_existing_mkv_only_as_the_prompt_says()
    {
        var mp4 = MakeClip("a.mp4", "mov_text");
        var existing = Path.ChangeExtension(mp4, ".mkv");
        File.WriteAllText(existing, "another file");
        var choice = MkvConflictChoice.Skip;
        var asked = new List<string>();
        // The callback records the file name it is asked about and returns choice, captured by the
        // closure, so changing the variable changes the next answer.
        var svc = new ConvertToMkvService(_ts, _log.Add) { AskConflict = name => { asked.Add(name); return choice; } };

        // Skip returns null and leaves both the existing MKV and the MP4 untouched.
        Assert.Null(await svc.ConvertAsync(mp4));
        Assert.Equal("another file", File.ReadAllText(existing));
        Assert.True(File.Exists(mp4));

        choice = MkvConflictChoice.KeepBoth;
        // KeepBoth writes a numbered name beside the existing file: "a.mkv" is taken, so the
        // result is "a (2).mkv".
        Assert.Equal(Path.Combine(_dir, "a (2).mkv"), await svc.ConvertAsync(mp4));
        Assert.Equal("another file", File.ReadAllText(existing));
        // The prompt came twice, once per call, each time with the bare file name of the
        // conflicting MKV.
        Assert.Equal(["a.mkv", "a.mkv"], asked);
    }
}
