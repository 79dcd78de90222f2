using System.Text.Json;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// The list of renames the renamer has done, newest first, kept in rename-history.json in the app
/// data folder. A rename can be rolled back: the file goes back where it came from.
/// </summary>
public class RenameHistoryService
{
    private readonly string _path;
    private readonly Action<string> _log;
    private readonly List<RenameHistoryItem> _items;
    private readonly object _lock = new();

    public RenameHistoryService(Action<string> log)
    {
        _log = log;
        _path = Path.Combine(AppSettings.AppDataFolder, "rename-history.json");
        _items = Load();
    }

    public IReadOnlyList<RenameHistoryItem> Items
    {
        get { lock (_lock) return _items.ToList(); }
    }

    /// <summary>Records one rename and saves the list.</summary>
    public RenameHistoryItem Add(string originalPath, string destinationPath)
    {
        var item = new RenameHistoryItem { RenamedAt = DateTime.Now, OriginalPath = originalPath, DestinationPath = destinationPath };
        lock (_lock)
        {
            _items.Insert(0, item);
            Save();
        }
        return item;
    }

    /// <summary>
    /// Moves the renamed file back to its original path. False (and logged) when the renamed file is
    /// gone or a file now sits at the original path.
    /// </summary>
    public bool RollBack(RenameHistoryItem item)
    {
        if (item.RolledBack) return false;
        if (!File.Exists(item.DestinationPath))
        {
            _log($"[History] Cannot roll back: {item.DestinationPath} is gone");
            return false;
        }
        if (File.Exists(item.OriginalPath))
        {
            _log($"[History] Cannot roll back: a file already exists at {item.OriginalPath}");
            return false;
        }
        var folder = Path.GetDirectoryName(item.OriginalPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.Move(item.DestinationPath, item.OriginalPath);
        item.RolledBack = true;
        lock (_lock) Save();
        _log($"[History] Rolled back {item.DestinationName} → {item.OriginalPath}");
        return true;
    }

    private List<RenameHistoryItem> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<RenameHistoryItem>>(File.ReadAllText(_path)) ?? [];
        }
        catch (JsonException ex)
        {
            _log($"[History] {_path} is unreadable, starting a new history: {ex.Message}");
        }
        return [];
    }

    private void Save()
    {
        Directory.CreateDirectory(AppSettings.AppDataFolder);
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
    }
}
