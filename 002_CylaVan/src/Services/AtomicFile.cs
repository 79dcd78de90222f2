namespace CylaVan.Services;

/// <summary>
/// Writes a file so that a crash mid-write never leaves it half written: the text goes to a temporary
/// file beside it, which then replaces the original.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        File.Move(temp, path, overwrite: true);
    }
}
