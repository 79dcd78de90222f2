using System.Windows;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Views;

namespace CylaVan;

/// <summary>
/// The program's start: loads the settings, creates the database, hooks the unhandled-error policy and
/// opens MainWindow.
/// </summary>
public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    public static MediaDbContextFactory DbFactory { get; private set; } = null!;

    private readonly UnhandledErrorPolicy _errorPolicy = new();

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

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Error("Unhandled error", (Exception)args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task error", args.Exception);
            args.SetObserved();
        };

        Initialize();
        MainWindow = new MainWindow(Settings);
        MainWindow.Show();
    }

    /// <summary>
    /// A fatal error ends the program; any other is logged and, at most once in a quiet period, shown.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled error", e.Exception);
        if (UnhandledErrorPolicy.IsFatal(e.Exception)) return;
        e.Handled = true;
        if (_errorPolicy.ShouldTellUser())
            ThemedMessageDialog.Show(MainWindow, "Something went wrong: " + e.Exception.Message, "CylaVan",
                MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
