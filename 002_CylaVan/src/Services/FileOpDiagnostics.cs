namespace CylaVan.Services;

/// <summary>
/// Says in one line which file step failed, on which files, and the likely reason.
/// </summary>
public static class FileOpDiagnostics
{
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);

    /// <summary>E.g. "Deleting source file failed for 'a.mkv' → 'b.mkv': the file is in use by another program (IOException: …)".</summary>
    public static string Describe(string step, Exception ex, string source, string dest)
    {
        var reason = ex switch
        {
            UnauthorizedAccessException => "access was denied (read-only file or no permission)",
            PathTooLongException => "the path is too long",
            DirectoryNotFoundException => "a folder on the path does not exist",
            FileNotFoundException => "the file is gone",
            IOException io when io.HResult is SharingViolation or LockViolation => "the file is in use by another program",
            IOException io when io.HResult is DiskFull or HandleDiskFull => "the disk is full",
            OperationCanceledException => "it was cancelled",
            _ => null
        };
        var what = $"{step} failed for '{source}' → '{dest}'";
        return reason == null
            ? $"{what}: {ex.GetType().Name}: {ex.Message}"
            : $"{what}: {reason} ({ex.GetType().Name}: {ex.Message})";
    }
}
