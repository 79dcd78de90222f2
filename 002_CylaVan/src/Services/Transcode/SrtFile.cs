/*
 * Reads and writes SubRip subtitle files as lists of SubtitleCue. Parse splits the text on blank
 * lines into blocks, finds each block's timing line with the shared TimeLine pattern, and converts
 * its captured groups through ParseTime. Write renumbers cues from 1 and formats times through
 * Fmt, so a parse-then-write round trip normalizes indices and millisecond separators.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Minimal SubRip (.srt) reader/writer — enough for editing cue text and writing it back.
/// Supports both the standard comma millisecond separator and the dot some tools use.
/// </summary>
public static class SrtFile
{
    /// <summary>
    /// Groups 1–4 capture the start hours, minutes, seconds and milliseconds, and groups 5–8 the
    /// end; either a comma or a dot may precede the milliseconds.
    /// </summary>
    private static readonly Regex TimeLine = new(
        @"(\d{2}):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d{2}):(\d{2}):(\d{2})[,.](\d{3})",
        RegexOptions.Compiled);

    public static List<SubtitleCue> Parse(string path)
    {
        var cues = new List<SubtitleCue>();
        if (!File.Exists(path)) return cues;

        // Line endings are unified first so the split on "\n\n" also finds blank lines in CRLF
        // files.
        var content = File.ReadAllText(path).Replace("\r\n", "\n");
        foreach (var block in content.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) continue;

            // Standard blocks: index, then timing, then text. Some files skip the index line.
            int idx = 0;
            var m = TimeLine.Match(lines[0]);
            // Falls back to the second line so blocks without an index still parse; idx marks
            // where the cue text begins.
            if (!m.Success && lines.Length > 1) { m = TimeLine.Match(lines[1]); idx = 1; }

            if (!m.Success) continue;
            var cue = new SubtitleCue
            {
                Index = cues.Count + 1,
                Start = ParseTime(m, 1),
                End   = ParseTime(m, 5),
                Text  = string.Join("\n", lines.Skip(idx + 1)).Trim()
            };
            cues.Add(cue);
        }
        return cues;
    }

    /// <summary>
    /// For example, "01:02:03,456" yields 1 h 2 min 3 s 456 ms.
    /// </summary>
    private static TimeSpan ParseTime(Match m, int group)
        => new(0,
               int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture),
               int.Parse(m.Groups[group + 1].Value, CultureInfo.InvariantCulture),
               int.Parse(m.Groups[group + 2].Value, CultureInfo.InvariantCulture),
               int.Parse(m.Groups[group + 3].Value, CultureInfo.InvariantCulture));

    public static void Write(string path, IEnumerable<SubtitleCue> cues)
    {
        var sb = new StringBuilder();
        int i = 1;
        foreach (var cue in cues)
        {
            sb.AppendLine(i++.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine($"{Fmt(cue.Start)} --> {Fmt(cue.End)}");
            sb.AppendLine(cue.Text);
            sb.AppendLine();
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// TotalHours keeps hours past 24, so 25 hours prints as 25 rather than wrapping to 01.
    /// </summary>
    private static string Fmt(TimeSpan t)
        => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";
}
