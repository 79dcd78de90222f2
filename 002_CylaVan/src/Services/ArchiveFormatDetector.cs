namespace CylaVan.Services;

/// <summary>The container a comic archive really is, whatever its extension says.</summary>
public enum ArchiveFormat
{
    Unknown,
    Zip,
    Rar,
    SevenZip,
    Tar
}

/// <summary>
/// Tells a comic archive's format from its first bytes, so a .cbr that is really a ZIP (or the other
/// way round) is treated as what it is.
/// </summary>
public static class ArchiveFormatDetector
{
    public static ArchiveFormat Detect(string path)
    {
        var head = new byte[262];
        int read;
        try
        {
            using var fs = File.OpenRead(path);
            read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (IOException) { return ArchiveFormat.Unknown; }
        catch (UnauthorizedAccessException) { return ArchiveFormat.Unknown; }

        ReadOnlySpan<byte> b = head.AsSpan(0, read);
        // "PK" followed by a local file header, an empty archive's end record or a spanned marker.
        if (b.StartsWith("PK\x03\x04"u8) || b.StartsWith("PK\x05\x06"u8) || b.StartsWith("PK\x07\x08"u8))
            return ArchiveFormat.Zip;
        if (b.StartsWith("Rar!\x1A\x07"u8))
            return ArchiveFormat.Rar;
        if (b.StartsWith(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }))
            return ArchiveFormat.SevenZip;
        // A tar header carries "ustar" at offset 257.
        if (read >= 262 && b.Slice(257, 5).SequenceEqual("ustar"u8))
            return ArchiveFormat.Tar;
        return ArchiveFormat.Unknown;
    }
}
