/*
 * Runs ffprobe through ToolProcess to get JSON with format and stream sections, then Parse turns
 * that text into a ProbeResult. The helpers Str, Tag, Disposition and Num read leniently, giving
 * "" or 0 for absent or wrongly typed values, so a sparse file still yields a result with
 * defaults. Only the first video stream that is not a cover picture fills the video fields. Audio
 * and subtitle streams are appended in stream order.
 */
using System.Globalization;
using System.Text.Json;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Reads a media file's container and streams with ffprobe (TranscodeSettings.FfprobePath). The one
/// place the program runs ffprobe.
/// </summary>
public sealed class ProbeService
{
    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public ProbeService(TranscodeSettings ts, Action<string> log)
    {
        _ts = ts;
        _log = log;
    }

    /// <summary>
    /// Null when the file is missing, ffprobe cannot run, or it cannot read the file.
    /// </summary>
    public async Task<ProbeResult?> ProbeAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return null;
        var (exit, json, err) = await ToolProcess.RunAsync(_ts.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], ct);
        // ToolProcess reports exit -1 when ffprobe cannot be started, so that case also ends here,
        // with the start error in err.
        if (exit != 0)
        {
            _log($"[WARN] [Probe] ffprobe failed on {Path.GetFileName(path)}: {err}");
            return null;
        }
        try
        {
            // Malformed or empty stdout makes JsonDocument.Parse throw JsonException, which
            // becomes a logged null.
            return Parse(path, json);
        }
        catch (JsonException ex)
        {
            _log($"[WARN] [Probe] Unreadable ffprobe output for {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    private static ProbeResult Parse(string path, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new ProbeResult { FilePath = path };

        if (root.TryGetProperty("format", out var format))
        {
            result.FormatName = Str(format, "format_name");
            // ffprobe writes duration and size as JSON strings, hence Str then Num: "1325.480000"
            // becomes 1325.48, and an absent value becomes 0.
            result.DurationSeconds = Num(Str(format, "duration"));
            result.FileSizeBytes = (long)Num(Str(format, "size"));
        }
        // A missing or unparsable size leaves 0, so the file's length on disk is used instead.
        if (result.FileSizeBytes == 0) result.FileSizeBytes = new FileInfo(path).Length;

        if (!root.TryGetProperty("streams", out var streams)) return result;
        foreach (var s in streams.EnumerateArray())
        {
            // A stream without an index is treated as stream 0.
            int index = s.TryGetProperty("index", out var i) ? i.GetInt32() : 0;
            var codec = Str(s, "codec_name");
            var tags = s.TryGetProperty("tags", out var t) ? t : default;
            var language = Tag(tags, "language");
            var title = Tag(tags, "title");
            // The when clause lets only the first real video stream match; later video streams
            // match no case and are skipped.
            switch (Str(s, "codec_type"))
            {
                // Cover pictures are video streams with the attached_pic disposition; they are not the video.
                case "video" when result.VideoStreamIndex < 0 && Disposition(s, "attached_pic") == 0:
                    result.VideoStreamIndex = index;
                    result.VideoCodec = codec;
                    result.VideoWidthPx = s.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                    result.VideoHeightPx = s.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                    var transfer = Str(s, "color_transfer");
                    // PQ (smpte2084) and HLG (arib-std-b67) transfers count as HDR; any other
                    // transfer, or none, is SDR.
                    result.IsHdr = transfer is "smpte2084" or "arib-std-b67";
                    // A stereo_mode tag such as "left_right" marks 3D, and "mono" or an empty tag
                    // does not; a "Stereo 3D" side data entry also marks it.
                    result.Is3D = Tag(tags, "stereo_mode") is { Length: > 0 } mode && mode != "mono"
                        || (s.TryGetProperty("side_data_list", out var sd) &&
                            sd.EnumerateArray().Any(d => Str(d, "side_data_type") == "Stereo 3D"));
                    break;
                case "audio":
                    // Tracks are added in stream order, so list position k matches the a:k
                    // numbering FfmpegRunner uses when it picks a codec by Channels.
                    result.AudioTracks.Add(new AudioTrack
                    {
                        StreamIndex = index,
                        Codec = codec,
                        Language = language.Length > 0 ? language : "und",
                        Title = title,
                        Channels = s.TryGetProperty("channels", out var ch) ? ch.GetInt32() : 0,
                        IsDefault = Disposition(s, "default") == 1,
                    });
                    break;
                case "subtitle":
                    result.SubtitleTracks.Add(new SubtitleTrack
                    {
                        StreamIndex = index,
                        Codec = codec,
                        Language = language.Length > 0 ? language : "und",
                        Title = title,
                        IsDefault = Disposition(s, "default") == 1,
                        IsForced = Disposition(s, "forced") == 1,
                    });
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns "" for a non-object element or a missing or non-string value, so a numeric field
    /// read through Str gives "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>Tag names vary in case between containers ("language" vs "LANGUAGE").</summary>
    private static string Tag(JsonElement tags, string name)
    {
        // With no tags object the caller passes a default JsonElement, whose kind is Undefined, so
        // every tag reads as "".
        if (tags.ValueKind != JsonValueKind.Object) return "";
        foreach (var p in tags.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                return p.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Disposition flags are numbers, 1 when set; a missing disposition or flag counts as 0.
    /// </summary>
    private static int Disposition(JsonElement s, string name)
        => s.TryGetProperty("disposition", out var d) && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : 0;

    /// <summary>
    /// The invariant culture keeps "1325.48" parsing the same under every system locale.
    /// </summary>
    private static double Num(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
