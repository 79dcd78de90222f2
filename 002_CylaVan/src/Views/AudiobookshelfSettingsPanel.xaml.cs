using System.Windows;
using System.Windows.Controls;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// The Audiobookshelf page of the settings: the server address and API token the author push uses, and
/// a connection test. When the dialog hosting it closes with OK, the values are written to AppSettings
/// and saved; Cancel leaves them.
/// </summary>
public partial class AudiobookshelfSettingsPanel : UserControl
{
    private readonly AppSettings _settings;
    private readonly AudiobookshelfAuthorClient _client;
    private Window? _host;

    public AudiobookshelfSettingsPanel(AppSettings settings, Action<string> log)
    {
        InitializeComponent();
        _settings = settings;
        _client = new AudiobookshelfAuthorClient(log);
        UrlBox.Text = settings.AudiobookshelfBaseUrl;
        TokenBox.Password = settings.AudiobookshelfApiToken;

        // Loaded comes again each time the tab is shown, so the host is hooked once.
        Loaded += (_, _) =>
        {
            if (_host != null || Window.GetWindow(this) is not { } host) return;
            _host = host;
            host.Closing += (_, _) =>
            {
                if (host.DialogResult != true) return;
                _settings.AudiobookshelfBaseUrl = UrlBox.Text.Trim();
                _settings.AudiobookshelfApiToken = TokenBox.Password.Trim();
                _settings.Save();
            };
        };
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        StatusText.Text = "Connecting…";
        var (ok, message) = await _client.TestConnectionAsync(UrlBox.Text, TokenBox.Password);
        StatusText.Text = (ok ? "✓ " : "✗ ") + message;
        TestButton.IsEnabled = true;
    }
}
