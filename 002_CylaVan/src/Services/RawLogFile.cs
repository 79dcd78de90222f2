namespace CylaVan.Services;

/// <summary>
/// Appends text to a log file as it is, one writer at a time.
/// </summary>
public static class RawLogFile
{
    private static readonly object Gate = new();

    public static void AppendRaw(string path, string text)
    {
        lock (Gate)
            File.AppendAllText(path, text);
    }
}
