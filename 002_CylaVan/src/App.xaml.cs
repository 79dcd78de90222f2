using System.Windows;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Views;

namespace CylaVan;

/// <summary>
/// The WPF application: the theme (App.xaml), the unhandled-error hooks, and the start, which sets up
/// <see cref="App"/> and opens MainWindow.
/// </summary>
public partial class DesktopApp : Application
{
    private readonly UnhandledErrorPolicy _errorPolicy = new();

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

        App.Initialize();
        MainWindow = new MainWindow(App.Settings);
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
