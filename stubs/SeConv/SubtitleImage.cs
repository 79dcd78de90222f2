namespace CylaVan.SeConv;

/// <summary>
/// One subtitle picture and when it shows. Gray holds Width x Height bytes, dark text on white.
/// </summary>
public sealed class SubtitleImage(TimeSpan start, TimeSpan end, int width, int height, byte[] gray)
{
    public TimeSpan Start { get; set; } = start;
    public TimeSpan End { get; set; } = end;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Gray { get; } = gray;

    /// <summary>A palette colour as it lands on white: 255 minus its luma weighted by its opacity.</summary>
    public static byte Ink(int luma, int alpha) => (byte)(255 - luma * alpha / 255);

    /// <summary>
    /// Writes a binary PGM with a white margin, doubled in size when the text is small, which is
    /// what tesseract reads best.
    /// </summary>
    public void WritePgm(string path)
    {
        int scale = Height < 80 ? 2 : 1, pad = 16;
        int w = Width * scale + 2 * pad, h = Height * scale + 2 * pad;
        var pixels = new byte[w * h];
        Array.Fill(pixels, (byte)255);
        for (int y = 0; y < Height * scale; y++)
            for (int x = 0; x < Width * scale; x++)
                pixels[(y + pad) * w + x + pad] = Gray[y / scale * Width + x / scale];
        using var f = File.Create(path);
        var header = System.Text.Encoding.ASCII.GetBytes($"P5\n{w} {h}\n255\n");
        f.Write(header);
        f.Write(pixels);
    }
}
