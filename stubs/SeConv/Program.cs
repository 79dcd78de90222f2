// Stand-in for Subtitle Edit's command-line converter (seconv), which is a Windows program that no
// package registry serves. It does only what SubtitleOcrService asks of it: OCR a picture-based
// subtitle file (a Blu-ray .sup, or a VobSub .idx with its .sub) into a SubRip file, running the
// tesseract found on PATH for each subtitle picture. Usage, as seconv takes it:
//   seconv <input.sup|input.idx> subrip --ocr-engine:tesseract --ocr-language:<lang>
//          --output-folder:<dir> [--overwrite] [other --options, ignored]
// The output is <dir>/<input name>.srt. Exit code 0 on success, 1 on any failure.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace CylaVan.SeConv;

public static class Program
{
    /// <summary>ISO 639-2/B codes that tesseract names by their 639-2/T form.</summary>
    private static readonly Dictionary<string, string> TesseractLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fre"] = "fra", ["ger"] = "deu", ["dut"] = "nld", ["chi"] = "chi_sim", ["cze"] = "ces", ["gre"] = "ell",
        ["rum"] = "ron", ["per"] = "fas", ["slo"] = "slk", ["alb"] = "sqi", ["arm"] = "hye", ["baq"] = "eus",
        ["bur"] = "mya", ["geo"] = "kat", ["ice"] = "isl", ["mac"] = "mkd", ["may"] = "msa", ["wel"] = "cym",
    };

    public static async Task<int> Main(string[] args)
    {
        var positional = args.Where(a => !a.StartsWith("--")).ToList();
        string Option(string name) => args.FirstOrDefault(a => a.StartsWith($"--{name}:", StringComparison.OrdinalIgnoreCase))
            ?.Substring(name.Length + 3).Trim('"') ?? "";
        if (positional.Count < 2 || !positional[1].Equals("subrip", StringComparison.OrdinalIgnoreCase))
            return Fail("usage: seconv <input.sup|input.idx> subrip --ocr-language:<lang> --output-folder:<dir> [--overwrite]");

        var input = positional[0];
        if (!File.Exists(input)) return Fail($"input not found: {input}");
        var outDir = Option("output-folder");
        if (outDir.Length == 0) outDir = Path.GetDirectoryName(Path.GetFullPath(input))!;
        var outPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(input) + ".srt");
        if (File.Exists(outPath) && !args.Contains("--overwrite")) return Fail($"output exists: {outPath}");
        var lang = Option("ocr-language");
        lang = lang.Length == 0 ? "eng" : TesseractLanguage.GetValueOrDefault(lang, lang);

        List<SubtitleImage> images;
        try
        {
            images = Path.GetExtension(input).ToLowerInvariant() switch
            {
                ".sup" => PgsReader.Read(input),
                ".idx" => VobSubReader.Read(input),
                var ext => throw new InvalidDataException($"unsupported input type {ext}"),
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IndexOutOfRangeException)
        {
            return Fail($"cannot read {input}: {ex.Message}");
        }
        Console.WriteLine($"{images.Count} subtitle pictures in {Path.GetFileName(input)}, OCR language {lang}");

        var work = Directory.CreateTempSubdirectory("seconv").FullName;
        try
        {
            var srt = new StringBuilder();
            int n = 0;
            foreach (var img in images)
            {
                var pgm = Path.Combine(work, $"{n}.pgm");
                img.WritePgm(pgm);
                var text = await OcrAsync(pgm, lang);
                if (text == null) return Fail("tesseract failed (is it on PATH, with the language's data?)");
                if (text.Length == 0) continue;
                n++;
                srt.Append(CultureInfo.InvariantCulture, $"{n}\n{Time(img.Start)} --> {Time(img.End)}\n{text}\n\n");
            }
            File.WriteAllText(outPath, srt.ToString(), new UTF8Encoding(false));
            Console.WriteLine($"Wrote {n} cues to {outPath}");
            return 0;
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    /// <summary>The recognised lines, blank lines dropped; null when tesseract could not run.</summary>
    private static async Task<string?> OcrAsync(string image, string lang)
    {
        var psi = new ProcessStartInfo("tesseract")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var a in new[] { image, "stdout", "-l", lang, "--psm", "6" }) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) { Console.Error.WriteLine(await errTask); return null; }
            var lines = (await outTask).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return null;
        }
    }

    private static string Time(TimeSpan t)
        => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";

    private static int Fail(string message)
    {
        Console.Error.WriteLine("seconv: " + message);
        return 1;
    }
}
