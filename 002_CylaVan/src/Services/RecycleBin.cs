using Microsoft.VisualBasic.FileIO;

namespace CylaVan.Services;

/// <summary>
/// Deletes through the Windows shell, so files and folders go to the Recycle Bin where the drive
/// has one (on drives without one, such as network shares, the shell deletes them outright).
/// </summary>
public static class RecycleBin
{
    /// <summary>Sends a file or a folder with its contents to the Recycle Bin.</summary>
    public static void Send(string path)
    {
        if (Directory.Exists(path))
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
}
