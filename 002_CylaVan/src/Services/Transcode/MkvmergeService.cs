using System.Globalization;
using System.Text.Json;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Writes new MKV files with mkvmerge (TranscodeSettings.MkvmergePath): adds a subtitle file as a
/// track, or copies a file's tracks as the track editor chose them. The source is never changed;
/// TranscodeFileManager puts the output in its place.
/// </summary>
/// <remarks>
/// mkvmerge numbers a source's tracks from 0 in stream order, as ffprobe numbers its streams, so a
/// probe's StreamIndex is used as the mkvmerge track ID. Each ID is checked against
/// "mkvmerge -J" first, so a file whose numbering differs fails instead of losing the wrong track.
/// </remarks>
public sealed class MkvmergeService
{
    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public MkvmergeService(TranscodeSettings ts, Action<string> log)
    {
        _ts = ts;
        _log = log;
    }

    /// <summary>
    /// Writes path's tracks plus srtPath as a new subtitle track (with the given language and
    /// title) to outPath. The subtitle track at streamIndex is left out, as the new track replaces
    /// it; a negative streamIndex keeps every track. Returns outPath, or null on failure.
    /// </summary>
    public async Task<string?> AddSubtitleTrackAsync(string path, string srtPath, string language, string title,
        int streamIndex, string outPath, CancellationToken ct = default)
    {
        var args = new List<string> { "-o", outPath };
        if (streamIndex >= 0)
        {
            var types = await IdentifyAsync(path, ct);
            if (types == null || !types.TryGetValue(streamIndex, out var type) || type != "subtitles")
            {
                _log($"[WARN] [mkvmerge] Track {streamIndex} of {Path.GetFileName(path)} is not a subtitle track.");
                return null;
            }
            args.AddRange(["--subtitle-tracks", "!" + streamIndex.ToString(CultureInfo.InvariantCulture)]);
        }
        args.Add(path);
        args.AddRange(["--language", "0:" + (string.IsNullOrWhiteSpace(language) ? "und" : language),
                       "--track-name", "0:" + title, srtPath]);
        return await RunAsync(args, outPath, null, ct) ? outPath : null;
    }

    /// <summary>
    /// Copies path to outPath keeping the video and the audio and subtitle tracks marked Keep,
    /// with their default flag, language and title as chosen. Tracks not listed are kept as they
    /// are, so an empty list copies the whole file.
    /// </summary>
    public async Task<bool> RemuxAsync(string path, IReadOnlyList<TrackSelection> tracks, string outPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var args = new List<string> { "-o", outPath };
        if (tracks.Count > 0)
        {
            var types = await IdentifyAsync(path, ct);
            if (types == null) return false;
            foreach (var t in tracks)
            {
                if (!types.TryGetValue(t.StreamIndex, out var type) || type != (t.IsSubtitle ? "subtitles" : "audio"))
                {
                    _log($"[WARN] [mkvmerge] Track {t.StreamIndex} of {Path.GetFileName(path)} does not match the probe.");
                    return false;
                }
            }
            // Listed tracks that are dropped are excluded by ID; tracks not listed stay.
            var dropAudio = tracks.Where(t => !t.IsSubtitle && !t.Keep).Select(t => t.StreamIndex).ToList();
            var dropSubs = tracks.Where(t => t.IsSubtitle && !t.Keep).Select(t => t.StreamIndex).ToList();
            if (dropAudio.Count > 0) args.AddRange(["--audio-tracks", "!" + string.Join(",", dropAudio)]);
            if (dropSubs.Count > 0) args.AddRange(["--subtitle-tracks", "!" + string.Join(",", dropSubs)]);
            foreach (var t in tracks.Where(t => t.Keep))
            {
                var id = t.StreamIndex.ToString(CultureInfo.InvariantCulture);
                args.AddRange(["--language", $"{id}:{(string.IsNullOrWhiteSpace(t.Language) ? "und" : t.Language)}",
                               "--track-name", $"{id}:{t.Title}",
                               "--default-track-flag", $"{id}:{(t.IsDefault ? "yes" : "no")}"]);
            }
        }
        args.Add(path);
        return await RunAsync(args, outPath, progress, ct);
    }

    /// <summary>Track ID to type ("video", "audio", "subtitles"), or null when mkvmerge cannot read the file.</summary>
    private async Task<Dictionary<int, string>?> IdentifyAsync(string path, CancellationToken ct)
    {
        var (exit, json, err) = await ToolProcess.RunAsync(_ts.MkvmergePath, ["-J", path], ct);
        if (exit != 0 && exit != 1)
        {
            _log($"[WARN] [mkvmerge] Could not identify {Path.GetFileName(path)}: {err}");
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var map = new Dictionary<int, string>();
            if (doc.RootElement.TryGetProperty("tracks", out var tracks))
                foreach (var t in tracks.EnumerateArray())
                    map[t.GetProperty("id").GetInt32()] = t.GetProperty("type").GetString() ?? "";
            return map;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            _log($"[WARN] [mkvmerge] Unreadable identify output for {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Exit code 1 is mkvmerge's "finished with warnings" and still a good file. A failed or
    /// cancelled run leaves no partial output behind.
    /// </summary>
    private async Task<bool> RunAsync(List<string> args, string outPath, IProgress<double>? progress, CancellationToken ct)
    {
        args.Insert(0, "--gui-mode");
        _log($"[mkvmerge] {_ts.MkvmergePath} {string.Join(" ", args)}");
        var lastError = "";
        int exit;
        try
        {
            (exit, _, _) = await ToolProcess.RunAsync(_ts.MkvmergePath, args, ct, line =>
            {
                // --gui-mode writes "#GUI#progress 45%" and "#GUI#error ..." lines to stdout.
                if (line.StartsWith("#GUI#progress ") &&
                    double.TryParse(line[14..].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                    progress?.Report(pct);
                else if (line.StartsWith("#GUI#error")) lastError = line;
            });
        }
        catch (OperationCanceledException)
        {
            TryDelete(outPath);
            throw;
        }
        if (exit is 0 or 1 && File.Exists(outPath)) return true;
        _log($"[WARN] [mkvmerge] Failed (exit {exit}) writing {Path.GetFileName(outPath)}. {lastError}");
        TryDelete(outPath);
        return false;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
