using CylaVan.Models.Transcode;
using System.Diagnostics;
using System.IO;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Subtitle "special handling" — converting non-SRT subtitle tracks to SRT. Two kinds:
///  - Text tracks (ASS/SSA, WebVTT, MP4 timed text): ffmpeg transcodes them straight to SRT.
///  - Image tracks (PGS/HDMV from Blu-ray, DVD/VobSub, DVB from broadcast TV): there is no text
///    to transcode — only images. These need OCR, done by Subtitle Edit's `seconv.exe`
///    together with Tesseract.
///    Either tool missing → that track is skipped with a warning.
/// </summary>
public sealed class SubtitleOcrService
{
    /// <summary>
    /// Both the long ffmpeg codec names and their short aliases are listed. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ImageSubtitleCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "hdmv_pgs_subtitle", "pgssub",       // Blu-ray (PGS) – needs OCR
        "dvd_subtitle", "dvdsub",            // DVD (VobSub) – needs OCR
        "dvb_subtitle", "dvbsub"             // DVB (broadcast TV) – needs OCR
    };

    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public SubtitleOcrService(TranscodeSettings ts, Action<string> log)
    {
        _ts = ts;
        _log = log;
    }

    public static bool NeedsOcr(string codec) => ImageSubtitleCodecs.Contains(codec);
    public static bool NeedsPlainConversion(string codec)
        => codec.Equals("ass", StringComparison.OrdinalIgnoreCase) ||
           codec.Equals("ssa", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the codec needs either OCR or a plain text conversion.
    /// </summary>
    public static bool CanFix(string codec) => NeedsOcr(codec) || NeedsPlainConversion(codec);

    /// <summary>
    /// True for text subtitle codecs that ffmpeg can turn into SRT by itself, without any
    /// OCR tool.
    /// </summary>
    public static bool IsPlainTextTrack(string codec)
        => codec.Equals("subrip", StringComparison.OrdinalIgnoreCase) ||
           codec.Equals("srt", StringComparison.OrdinalIgnoreCase) ||
           codec.Equals("mov_text", StringComparison.OrdinalIgnoreCase) ||
           codec.Equals("webvtt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both paths must be set and must exist on disk. This is checked on every call, so changed
    /// settings apply to the next track.
    /// </summary>
    public bool IsOcrAvailable() =>
        !string.IsNullOrWhiteSpace(_ts.SeConvPath) && File.Exists(_ts.SeConvPath) &&
        !string.IsNullOrWhiteSpace(_ts.TesseractPath) && File.Exists(_ts.TesseractPath);

    /// <summary>
    /// Extracts a text-based subtitle stream and converts it to SubRip (.srt) using ffmpeg.
    /// Returns the produced .srt path, or null on failure.
    /// </summary>
    public async Task<string?> ExtractTextTrackAsync(
        string videoPath, int streamIndex, string outDir,
        CancellationToken ct = default)
    {
        var ffmpegPath = _ts.FfmpegPath;
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
        {
            _log("[WARN] [SubtitleOCR] ffmpeg not configured — set the path in Settings → Transcode."); return null;
        }

        Directory.CreateDirectory(outDir);
        // The file name comes from the stream index, so several tracks can share one folder. The
        // same index overwrites the earlier file.
        var outPath = Path.Combine(outDir, $"track_{streamIndex}.srt");
        // Any stale output is removed so that the existence check after the run reflects this run
        // only.
        TryDelete(outPath);

        var extractArgs =
            $"-y -i \"{videoPath}\" -map 0:{streamIndex} -c:s srt \"{outPath}\"";
        var (ok, lastLines) = await RunProcessAsync(ffmpegPath, extractArgs, ct);
        // Success needs both a zero exit code and an output file.
        if (!ok || !File.Exists(outPath))
        {
            _log($"[WARN] [SubtitleOCR] Failed to extract subtitle stream {streamIndex} as text." +
                 (string.IsNullOrEmpty(lastLines) ? "" : " ffmpeg: " + lastLines));
            return null;
        }

        return outPath;
    }

    /// <summary>
    /// Extracts an image-based subtitle stream from the source video and OCRs it into an SRT
    /// file via Subtitle Edit's seconv.exe + Tesseract. Returns the produced .srt path, or
    /// null if anything needed isn't installed yet or failed.
    ///  - PGS / DVB — extracted with ffmpeg as a stream copy.
    ///  - VobSub (dvd_subtitle) — an .idx + .sub pair, extracted with MKVToolNix's mkvextract.
    /// </summary>
    public async Task<string?> OcrImageTrackAsync(
        string videoPath, int streamIndex, string codec, string language, string outDir,
        CancellationToken ct = default)
    {
        if (!IsOcrAvailable())
        {
            _log("[WARN] [SubtitleOCR] seconv and/or Tesseract not configured — set both paths in Settings → Transcode."); return null;
        }

        var ffmpegPath = _ts.FfmpegPath;
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
        {
            _log("[WARN] [SubtitleOCR] ffmpeg not configured — set the path in Settings → Transcode."); return null;
        }

        Directory.CreateDirectory(outDir);
        // VobSub is written as an .idx/.sub pair. Every other image codec goes to a single .sup
        // file.
        var isVobsub = VobsubCodecs.Contains(codec);
        var baseName = $"ocr_{streamIndex}";
        var extractedPath = Path.Combine(outDir, baseName + (isVobsub ? ".idx" : ".sup"));
        TryDelete(extractedPath);
        // The matching .sub is cleared as well so a leftover file is never paired with a new .idx.
        if (isVobsub) TryDelete(Path.ChangeExtension(extractedPath, ".sub"));

        bool extracted;
        string extractLastLines;
        if (isVobsub)
        {
            // mkvextract is only looked for in the folder of the configured mkvmerge.
            var mkvextractPath = Path.Combine(Path.GetDirectoryName(_ts.MkvmergePath) ?? "",
                OperatingSystem.IsWindows() ? "mkvextract.exe" : "mkvextract");
            if (!File.Exists(mkvextractPath))
            {
                _log("[WARN] [SubtitleOCR] mkvextract.exe not found next to the configured mkvmerge path — needed for VobSub/DVD subtitle extraction. Reinstall MKVToolNix, or check Settings → Transcode.");
                return null;
            }

            // mkvextract writes the .idx together with its .sub; it only reads Matroska sources.
            if (!videoPath.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
            {
                _log($"[WARN] [SubtitleOCR] mkvextract requires a Matroska (.mkv) source — \"{Path.GetFileName(videoPath)}\" isn't one.");
                return null;
            }

            // mkvextract takes the track as "id:output path" after the "tracks" mode.
            var mkvextractArgs = $"\"{videoPath}\" tracks \"{streamIndex}:{extractedPath}\"";
            (extracted, extractLastLines) = await RunProcessAsync(mkvextractPath, mkvextractArgs, ct);
        }
        else
        {
            // PGS/DVB: ffmpeg's own mux of a single image-sub track to .sup works fine.
            var extractArgs = $"-y -i \"{videoPath}\" -map 0:{streamIndex} -c:s copy \"{extractedPath}\"";
            (extracted, extractLastLines) = await RunProcessAsync(ffmpegPath, extractArgs, ct);
        }

        if (!extracted || !File.Exists(extractedPath))
        {
            _log($"[WARN] [SubtitleOCR] Failed to extract image subtitle stream {streamIndex}." +
                 (string.IsNullOrEmpty(extractLastLines) ? "" : (isVobsub ? " mkvextract: " : " ffmpeg: ") + extractLastLines));
            return null;
        }

        // Falls back to "eng" when the language is empty, "und", or contains anything other than
        // letters, digits, '-' and '_'. For example, "fre" is kept and "en US" becomes "eng". This
        // also keeps the value from breaking the argument string.
        var ocrLanguage = string.IsNullOrWhiteSpace(language) || language.Equals("und", StringComparison.OrdinalIgnoreCase) ||
                          language.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')
            ? "eng" : language;

        // Deleting any stale output first guarantees a missing output file can only mean
        // this run produced nothing.
        var producedSrt = Path.Combine(outDir, baseName + ".srt");
        TryDelete(producedSrt);

        // producedSrt expects seconv to name its output after the extracted file. For example,
        // ocr_3.sup gives ocr_3.srt in outDir.
        var seconvArgs = $"\"{extractedPath}\" subrip --ocr-engine:tesseract --ocr-language:{ocrLanguage} " +
                         $"--output-folder:\"{outDir}\" --overwrite";
        // This folder is added to PATH for the seconv process so the configured Tesseract is found
        // first.
        var tesseractDir = Path.GetDirectoryName(_ts.TesseractPath);

        // The OCR-fix rules are only passed when Subtitle Edit's dictionaries hold a replace
        // list for this language.
        var dictionariesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Subtitle Edit", "Dictionaries");
        // For example, language "eng" needs eng_OCRFixReplaceList.xml.
        if (File.Exists(Path.Combine(dictionariesDir, ocrLanguage + "_OCRFixReplaceList.xml")))
        {
            seconvArgs += $" --fix-common-errors-rules:FixCommonOcrErrors --dictionary-folder:\"{dictionariesDir}\"";
        }

        var (converted, lastLines) = await RunProcessAsync(_ts.SeConvPath, seconvArgs, ct, tesseractDir);

        if (!converted || !File.Exists(producedSrt))
        {
            _log($"[WARN] [SubtitleOCR] seconv did not produce an OCR'd .srt file." +
                 (string.IsNullOrEmpty(lastLines) ? "" : " seconv: " + lastLines));
            return null;
        }
        return producedSrt;
    }

    /// <summary>
    /// Returns whether the exit code was 0, plus the last three non-blank lines of stdout and
    /// stderr combined for warning messages.
    /// </summary>
    private async Task<(bool Ok, string LastLines)> RunProcessAsync(string exe, string args, CancellationToken ct, string? extraPathDir = null)
    {
        _log($"[SubtitleOCR] {exe} {args}");
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        if (!string.IsNullOrEmpty(extraPathDir))
        {
            // Prepended so the given folder is searched before the rest of the system PATH.
            psi.EnvironmentVariables["PATH"] = extraPathDir + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
        }

        using var p = new Process { StartInfo = psi };

        var outputLines = new List<string>();
        p.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream, so it is neither logged nor kept.
            if (e.Data != null) { _log(e.Data); outputLines.Add(e.Data); }
        };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) { _log(e.Data); outputLines.Add(e.Data); }
        };

        p.Start();
        // Registered only after Start, so there is a process to act on. The registration is
        // released when this method returns.
        using var _ = ProcessCancellation.KillOnCancel(p, ct);
        // Both streams are read asynchronously so a full pipe buffer cannot stall the child
        // process. The handlers must be attached before these calls.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // On cancellation this throws instead of returning (false, ...).
        await p.WaitForExitAsync(ct);

        // For example, the lines "a", "", "b", "c", "d" give "b | c | d".
        var lastLines = string.Join(" | ", outputLines.Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(3));
        return (p.ExitCode == 0, lastLines);
    }

    private static void TryDelete(string path)
    {
        // Failures are ignored, so a file that is locked or missing never stops the run.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static readonly HashSet<string> TextSubtitleCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "mov_text", "webvtt"
    };
    private static readonly HashSet<string> VobsubCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "dvd_subtitle", "dvdsub"
    };
}
