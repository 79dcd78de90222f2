using System.Globalization;
using System.Text.RegularExpressions;

namespace CylaVan.SeConv;

/// <summary>
/// Reads a DVD VobSub pair: the .idx gives the palette and each subtitle's time and byte offset
/// in the .sub, an MPEG program stream whose private-stream-1 packets carry the subtitle pictures.
/// </summary>
public static class VobSubReader
{
    private static readonly Regex TimestampLine = new(
        @"^timestamp:\s*(\d+):(\d+):(\d+):(\d+),\s*filepos:\s*([0-9a-fA-F]+)", RegexOptions.Multiline);

    public static List<SubtitleImage> Read(string idxPath)
    {
        var idx = File.ReadAllText(idxPath);
        var sub = File.ReadAllBytes(Path.ChangeExtension(idxPath, ".sub"));
        var lumas = new int[16];
        var paletteLine = Regex.Match(idx, @"^palette:\s*(.+)$", RegexOptions.Multiline);
        if (paletteLine.Success)
        {
            var colors = paletteLine.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
            for (int i = 0; i < Math.Min(16, colors.Length); i++)
            {
                int rgb = int.Parse(colors[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                lumas[i] = (299 * (rgb >> 16) + 587 * ((rgb >> 8) & 0xFF) + 114 * (rgb & 0xFF)) / 1000;
            }
        }

        var result = new List<SubtitleImage>();
        foreach (Match m in TimestampLine.Matches(idx))
        {
            var at = new TimeSpan(0, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
            var spu = ReadSpu(sub, long.Parse(m.Groups[5].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            var img = DecodeSpu(spu, lumas, at);
            if (img != null) result.Add(img);
        }
        // A picture without its own stop time shows until the next one (or 4 seconds).
        for (int i = 0; i < result.Count; i++)
            if (result[i].End <= result[i].Start)
                result[i].End = i + 1 < result.Count ? result[i + 1].Start : result[i].Start + TimeSpan.FromSeconds(4);
        return result;
    }

    /// <summary>Joins the payloads of the packets from pos on until the subtitle unit's stated size is read.</summary>
    private static byte[] ReadSpu(byte[] sub, long pos)
    {
        var spu = new List<byte>();
        int want = -1;
        int p = (int)pos;
        while (p + 6 <= sub.Length && (want < 0 || spu.Count < want))
        {
            if (sub[p] != 0 || sub[p + 1] != 0 || sub[p + 2] != 1) throw new InvalidDataException($"no start code at byte {p}");
            byte code = sub[p + 3];
            if (code == 0xBA)
            {
                // Pack header: MPEG-2 is 14 bytes plus stuffing, MPEG-1 is 12.
                p += (sub[p + 4] & 0xC0) == 0x40 ? 14 + (sub[p + 13] & 7) : 12;
                continue;
            }
            int len = (sub[p + 4] << 8) | sub[p + 5];
            if (code == 0xBD)
            {
                int headerLen = sub[p + 8];
                int payload = p + 9 + headerLen + 1;          // +1 skips the sub-stream id
                int end = p + 6 + len;
                var bytes = sub[payload..end];
                if (want < 0) want = (bytes[0] << 8) | bytes[1];
                spu.AddRange(bytes);
            }
            p += 6 + len;
        }
        return spu.Take(want < 0 ? 0 : want).ToArray();
    }

    /// <summary>
    /// A subtitle unit: its size, the offset of its control sequences, and the two interlaced
    /// fields of 2-bit run-length pixels. The control sequences give the colours, opacity,
    /// position, field offsets and the start and stop delays.
    /// </summary>
    private static SubtitleImage? DecodeSpu(byte[] spu, int[] lumas, TimeSpan at)
    {
        if (spu.Length < 4) return null;
        int ctrl = (spu[2] << 8) | spu[3];
        var colorIdx = new int[4];
        var alpha = new int[4];
        int x1 = 0, x2 = -1, y1 = 0, y2 = -1, top = 0, bottom = 0;
        TimeSpan start = at, end = at;
        for (int seq = ctrl, guard = 0; seq + 4 <= spu.Length && guard < 64; guard++)
        {
            var delay = TimeSpan.FromSeconds(((spu[seq] << 8) | spu[seq + 1]) * 1024 / 90000.0);
            int next = (spu[seq + 2] << 8) | spu[seq + 3];
            for (int i = seq + 4; i < spu.Length;)
            {
                byte cmd = spu[i++];
                if (cmd == 0xFF) break;
                switch (cmd)
                {
                    case 0x01: start = at + delay; break;
                    case 0x02: end = at + delay; break;
                    case 0x03:
                        colorIdx = [spu[i + 1] & 0xF, spu[i + 1] >> 4, spu[i] & 0xF, spu[i] >> 4];
                        i += 2; break;
                    case 0x04:
                        alpha = [(spu[i + 1] & 0xF) * 17, (spu[i + 1] >> 4) * 17, (spu[i] & 0xF) * 17, (spu[i] >> 4) * 17];
                        i += 2; break;
                    case 0x05:
                        x1 = (spu[i] << 4) | (spu[i + 1] >> 4); x2 = ((spu[i + 1] & 0xF) << 8) | spu[i + 2];
                        y1 = (spu[i + 3] << 4) | (spu[i + 4] >> 4); y2 = ((spu[i + 4] & 0xF) << 8) | spu[i + 5];
                        i += 6; break;
                    case 0x06:
                        top = (spu[i] << 8) | spu[i + 1]; bottom = (spu[i + 2] << 8) | spu[i + 3];
                        i += 4; break;
                }
            }
            if (next == seq) break;
            seq = next;
        }
        int w = x2 - x1 + 1, h = y2 - y1 + 1;
        if (w <= 0 || h <= 0) return null;

        var gray = new byte[w * h];
        int[] fieldPos = [top * 2, bottom * 2];          // in nibbles
        for (int y = 0; y < h; y++)
        {
            int n = fieldPos[y & 1];
            int Nibble() { int b = spu[n >> 1]; int v = (n & 1) == 0 ? b >> 4 : b & 0xF; n++; return v; }
            for (int x = 0; x < w;)
            {
                int v = Nibble();
                if (v < 0x4) { v = (v << 4) | Nibble(); if (v < 0x10) { v = (v << 4) | Nibble(); if (v < 0x40) v = (v << 4) | Nibble(); } }
                int run = v >> 2, c = v & 3;
                if (run == 0) run = w - x;                   // to the end of the line
                var ink = SubtitleImage.Ink(lumas[colorIdx[c]], alpha[c]);
                for (int k = 0; k < run && x < w; k++) gray[y * w + x++] = ink;
            }
            fieldPos[y & 1] = (n + 1) & ~1;                  // lines start on a byte
        }
        return new SubtitleImage(start, end, w, h, gray);
    }
}
