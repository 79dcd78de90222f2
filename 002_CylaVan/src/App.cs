using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;

namespace CylaVan;

/// <summary>
/// What the whole program shares: the settings and the media database. It is kept apart from the WPF
/// application class (DesktopApp) so that the services that use it also run where WPF does not.
/// </summary>
public static class App
{
    public static AppSettings Settings { get; private set; } = new();
    public static MediaDbContextFactory DbFactory { get; private set; } = null!;
    /// <summary>The library rescan behind the Books, Audiobooks and Comics refresh buttons; MainWindow sets it.</summary>
    public static LibrarySyncService? LibrarySync { get; set; }

    public static string DatabasePath => Path.Combine(AppSettings.AppDataFolder, "media.db");

    /// <summary>
    /// Loads settings.json and opens (creating when new) the SQLite database in AppDataFolder.
    /// </summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(AppSettings.AppDataFolder);
        Settings = AppSettings.Load();
        DbFactory = new MediaDbContextFactory(DatabasePath);
        using var db = DbFactory.Create();
        db.Database.EnsureCreated();
    }
}
