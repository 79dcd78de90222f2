namespace CylaVan.SeConv;

/// <summary>
/// Reads a Blu-ray PGS subtitle file (.sup): a run of "PG" segments grouped into display sets.
/// A display set with objects shows them from its time; one without objects clears the screen.
/// </summary>
public static class PgsReader
{
    private const byte Palette = 0x14, Object = 0x15, Composition = 0x16, End = 0x80;

    public static List<SubtitleImage> Read(string path)
    {
        var data = File.ReadAllBytes(path);
        var result = new List<SubtitleImage>();
        var palette = new (int Luma, int Alpha)[256];
        var objects = new Dictionary<int, (int W, int H, List<byte> Rle)>();
        var placements = new List<(int Id, int X, int Y)>();
        long setPts = 0;
        SubtitleImage? showing = null;

        for (int pos = 0; pos + 13 <= data.Length;)
        {
            if (data[pos] != 'P' || data[pos + 1] != 'G') throw new InvalidDataException($"no segment at byte {pos}");
            long pts = (long)U32(data, pos + 2);
            byte type = data[pos + 10];
            int size = U16(data, pos + 11);
            int s = pos + 13;
            pos = s + size;
            switch (type)
            {
                case Composition:
                    setPts = pts;
                    placements.Clear();
                    int count = data[s + 10];
                    for (int i = 0, o = s + 11; i < count; i++)
                    {
                        placements.Add((U16(data, o), U16(data, o + 4), U16(data, o + 6)));
                        o += (data[o + 3] & 0xC0) != 0 ? 16 : 8;
                    }
                    break;
                case Palette:
                    for (int o = s + 2; o + 5 <= s + size; o += 5)
                        palette[data[o]] = (data[o + 1], data[o + 4]);
                    break;
                case Object:
                    int id = U16(data, s);
                    if ((data[s + 3] & 0x80) != 0)
                        objects[id] = (U16(data, s + 7), U16(data, s + 9), new List<byte>(data[(s + 11)..(s + size)]));
                    else if (objects.TryGetValue(id, out var part))
                        part.Rle.AddRange(data[(s + 4)..(s + size)]);
                    break;
                case End:
                    var at = TimeSpan.FromSeconds(setPts / 90000.0);
                    if (showing != null) { showing.End = at; result.Add(showing); showing = null; }
                    if (placements.Count > 0) showing = Compose(placements, objects, palette, at);
                    break;
            }
        }
        if (showing != null) { showing.End = showing.Start + TimeSpan.FromSeconds(4); result.Add(showing); }
        return result;
    }

    /// <summary>Draws the display set's objects onto one picture spanning them all.</summary>
    private static SubtitleImage? Compose(List<(int Id, int X, int Y)> placements,
        Dictionary<int, (int W, int H, List<byte> Rle)> objects, (int Luma, int Alpha)[] palette, TimeSpan start)
    {
        var shown = placements.Where(p => objects.ContainsKey(p.Id)).ToList();
        if (shown.Count == 0) return null;
        int left = shown.Min(p => p.X), top = shown.Min(p => p.Y);
        int width = shown.Max(p => p.X + objects[p.Id].W) - left, height = shown.Max(p => p.Y + objects[p.Id].H) - top;
        var gray = new byte[width * height];
        Array.Fill(gray, (byte)255);
        foreach (var p in shown)
        {
            var (w, h, rle) = objects[p.Id];
            var indexes = DecodeRle(rle, w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var (luma, alpha) = palette[indexes[y * w + x]];
                    gray[(p.Y - top + y) * width + p.X - left + x] = SubtitleImage.Ink(luma, alpha);
                }
        }
        return new SubtitleImage(start, start, width, height, gray);
    }

    /// <summary>
    /// PGS run-length code: a non-zero byte is one pixel of that colour; 0 then a flag byte gives
    /// a run (of colour 0, or of the colour byte that follows), and 0 0 ends the line.
    /// </summary>
    private static byte[] DecodeRle(List<byte> rle, int w, int h)
    {
        var pixels = new byte[w * h];
        int x = 0, y = 0, i = 0;
        while (i < rle.Count && y < h)
        {
            byte b = rle[i++];
            int run = 1;
            byte color = b;
            if (b == 0)
            {
                byte flags = rle[i++];
                if (flags == 0) { x = 0; y++; continue; }
                run = flags & 0x3F;
                if ((flags & 0x40) != 0) run = (run << 8) | rle[i++];
                color = (flags & 0x80) != 0 ? rle[i++] : (byte)0;
            }
            for (int k = 0; k < run && x < w; k++) pixels[y * w + x++] = color;
        }
        return pixels;
    }

    private static int U16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
    private static uint U32(byte[] d, int o) => (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);
}
