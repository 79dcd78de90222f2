using System.Windows;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan;

/// <summary>
/// The composition root: creates each service once and hands it to the library tabs, the renamer and
/// the tool windows; the log pane shows what they log.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LoggingService _logging;

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _logging = new LoggingService(settings, AppendLog);
        AppLog.Sink = Log;
    }

    private void Log(string message) => _logging.Log(message);

    /// <summary>Adds a line to the log pane from any thread.</summary>
    private void AppendLog(string line) => Dispatcher.BeginInvoke(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
