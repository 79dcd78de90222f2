using System.Diagnostics;

namespace CylaVan.Services;

/// <summary>Opens folders and shows files in Windows Explorer.</summary>
public static class ExplorerHelper
{
    /// <summary>Opens the folder in Explorer; a missing or unreachable folder does nothing.</summary>
    public static void OpenFolder(string? path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{path}\"", UseShellExecute = true });
    }

    /// <summary>
    /// Opens the file's folder in Explorer with the file selected. When the file is gone, the
    /// fallback folder is opened instead.
    /// </summary>
    public static void SelectFile(string? file, string? fallbackFolder)
    {
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{file}\"", UseShellExecute = true });
        else
            OpenFolder(fallbackFolder);
    }
}
