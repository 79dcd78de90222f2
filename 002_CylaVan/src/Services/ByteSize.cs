namespace CylaVan.Services;

/// <summary>
/// Sizes for people: 512 B, 3.4 KB, 12.0 MB, 1.50 GB.
/// </summary>
public static class ByteSize
{
    public static string Format(long bytes)
    {
        if (bytes >= 1L << 40) return $"{bytes / (double)(1L << 40):F2} TB";
        if (bytes >= 1L << 30) return $"{bytes / (double)(1L << 30):F2} GB";
        if (bytes >= 1L << 20) return $"{bytes / (double)(1L << 20):F1} MB";
        if (bytes >= 1L << 10) return $"{bytes / (double)(1L << 10):F1} KB";
        return $"{bytes} B";
    }

    /// <summary>The size, or the fallback when there is none (zero or less).</summary>
    public static string FormatOr(long bytes, string fallback = "—") => bytes > 0 ? Format(bytes) : fallback;

    public static string FormatOrDash(long bytes) => FormatOr(bytes);
}
