using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Transcode;
using CylaVan.Views;

namespace CylaVan;

/// <summary>
/// The composition root: creates each service once and hands it to the library tabs, the renamer and
/// the tool windows; the log pane shows what they log.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LoggingService _logging;
    private readonly LibraryContentRemover _remover;
    private readonly OfflineLibraryPrompt _offlinePrompt;
    private readonly TranscodeQueueManager _encodeQueue;

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _logging = new LoggingService(settings, AppendLog);
        AppLog.Sink = Log;

        _remover = new LibraryContentRemover(App.DbFactory, Log);
        _offlinePrompt = new OfflineLibraryPrompt(settings, _remover, Log);
        App.LibrarySync = new LibrarySyncService(settings, App.DbFactory, Log);
        _encodeQueue = new TranscodeQueueManager(settings, Log);
        Closed += (_, _) => _encodeQueue.Dispose();

        // The offline-drive check runs once the window shows, then every minute.
        Loaded += async (_, _) => { _offlinePrompt.Armed = true; await _offlinePrompt.CheckWhenIdleAsync(); };
        var offlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        offlineTimer.Tick += async (_, _) => await _offlinePrompt.CheckWhenIdleAsync();
        offlineTimer.Start();
    }

    private void Log(string message) => _logging.Log(message);

    /// <summary>Adds a line to the log pane from any thread.</summary>
    private void AppendLog(string line) => Dispatcher.BeginInvoke(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings) { Owner = this };
        window.ShowDialog();
    }

    private void LibraryManager_Click(object sender, RoutedEventArgs e) =>
        new LibraryManagerWindow(_settings, _remover, _offlinePrompt) { Owner = this }.ShowDialog();

    private void EncodeQueue_Click(object sender, RoutedEventArgs e) => EncodeQueueWindow.ShowShared(_encodeQueue, _settings);

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_settings, "CylaVan v" + Assembly.GetExecutingAssembly().GetName().Version!.ToString(3)) { Owner = this }.ShowDialog();
}
