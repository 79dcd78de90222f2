using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CylaVan.Services;

/// <summary>
/// Saving downloaded art: scaling it down to a height, telling image bytes from other content
/// (such as an HTML error page), writing without leaving half a file, and spotting a full disk.
/// </summary>
public static class ImageResizeHelper
{
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;
    private const int UnixNoSpace = 28;

    /// <summary>
    /// Scales the image down to <paramref name="maxHeight"/> pixels high (keeping its shape; a
    /// smaller image keeps its size) and writes it to <paramref name="destPath"/>, as PNG for a
    /// ".png" name and as JPEG otherwise. A PNG or JPEG that already fits, in the format the name
    /// asks for, is written as it is. Content that is not an image throws InvalidDataException
    /// before anything is written.
    /// </summary>
    public static void SaveResized(byte[] bytes, string destPath, int maxHeight)
    {
        if (!IsValidImage(bytes))
            throw new InvalidDataException($"Content for {destPath} is not a valid image ({bytes.Length:N0} bytes)");

        bool png = string.Equals(Path.GetExtension(destPath), ".png", StringComparison.OrdinalIgnoreCase);
        if ((png ? bytes[0] == 0x89 : bytes[0] == 0xFF) && HeaderHeight(bytes, png) <= maxHeight)
            WriteAllBytesAtomic(destPath, bytes);
        else
            Reencode(bytes, destPath, maxHeight, png);
    }

    /// <summary>The pixel height in a PNG's or JPEG's header, or null when no frame header is found.</summary>
    private static int? HeaderHeight(ReadOnlySpan<byte> b, bool png)
    {
        if (png) return b.Length >= 24 ? BinaryPrimitives.ReadInt32BigEndian(b[20..]) : null;
        // The JPEG segments ("FF type length ...") after the start marker, up to a start of frame
        // (C0-CF, which also holds the table markers C4, C8 and CC).
        for (int i = 2; i + 8 < b.Length && b[i] == 0xFF; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]))
            if (b[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]);
        return null;
    }

    /// <summary>Decodes, scales and encodes with WPF imaging; kept apart so the rest runs where WPF does not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Reencode(byte[] bytes, string destPath, int maxHeight, bool png)
    {
        BitmapSource image;
        using (var input = new MemoryStream(bytes))
            image = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (image.PixelHeight > maxHeight)
        {
            double scale = (double)maxHeight / image.PixelHeight;
            image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }

        BitmapEncoder encoder = png
            ? new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        WriteAllBytesAtomic(destPath, output.ToArray());
    }

    /// <summary>True when the bytes start like a JPEG, PNG, GIF, BMP, WebP or TIFF file.</summary>
    public static bool IsValidImage(byte[] bytes)
    {
        if (bytes.Length < 12) return false;
        ReadOnlySpan<byte> b = bytes;
        return b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF                                  // JPEG
            || b.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })   // PNG
            || b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8)                           // GIF
            || b.StartsWith("BM"u8)                                                          // BMP
            || b.StartsWith("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8)               // WebP
            || b.StartsWith("II*\0"u8) || b.StartsWith("MM\0*"u8);                           // TIFF
    }

    /// <summary>
    /// Writes the bytes to a temporary file beside <paramref name="destPath"/> and then moves it
    /// over the destination, so a failed write never leaves a half-written image under the real
    /// name. The temporary file is removed on failure.
    /// </summary>
    public static async Task WriteAllBytesAtomicAsync(string destPath, byte[] bytes)
    {
        var temp = destPath + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, bytes);
            File.Move(temp, destPath, overwrite: true);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>True when the exception says the disk is full.</summary>
    public static bool IsDiskFullException(Exception ex)
    {
        if (ex is not IOException) return false;
        // On Windows the HResult carries the Win32 error in its low word; elsewhere it is errno.
        int code = ex.HResult & 0xFFFF;
        return OperatingSystem.IsWindows()
            ? code is ErrorDiskFull or ErrorHandleDiskFull
            : ex.HResult == UnixNoSpace;
    }

    public static void WriteAllBytesAtomic(string destPath, byte[] bytes)
    {
        var temp = destPath + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, destPath, overwrite: true);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
