/*
 * Shows an about window with the version string it is given and a fixed notes text, opens external
 * links through the shell, and runs an update check when the user asks for one. The update check
 * compares the version's last space-separated token against what UpdateService reports. If an
 * update is found, it opens an UpdateAvailableWindow that shares this window's settings and
 * service; otherwise it shows an info dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// About dialog showing version info and external links.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Built from the same settings passed in and handed on to UpdateAvailableWindow, so both
    /// windows work with one service instance.
    /// </summary>
    private readonly UpdateService _updateService;
    private readonly AppSettings _settings;
    private readonly string _rawVersion;

    public AboutWindow(AppSettings settings, string appVersion)
    {
        InitializeComponent();
        _settings = settings;
        _updateService = new UpdateService(settings);
        VersionText.Text = appVersion;
        // The last token is taken and every leading 'v' removed, e.g. "Version v1.2.3" gives
        // "1.2.3"; a string with no space is used whole.
        var parts = appVersion.Split(' ');
        _rawVersion = parts[^1].TrimStart('v');

        NotesText.Text = "Alvelin’s Media Renamer began as a pile of regex, a stubborn dream, and one woman’s refusal to keep juggling six different apps just to keep her media tidy.\n\n" +
                         "I’m Alvelin — a nerd from New Zealand who loves movies, music, and organising things way more than is probably normal. After years of bouncing between MediaMonkey, TVRename, Plex tools, FFmpeg wrappers, and MKV utilities, I finally decided to build the all‑in‑one solution I always wanted.\n\n" +
                         "This app brings together smart renaming, metadata magic, stream editing, transcoding, automatic moving, and even built‑in torrent searching — all wrapped in a friendly, playful interface designed to be simple enough for my girlfriend to use, but powerful enough for fellow organisation gremlins and metadata enthusiasts.\n\n" +
                         "Built with C#, WPF, .NET, FFmpeg, mkvmerge, and a whole lot of help from Copilot and Claude, this project has been equal parts chaos and joy. The best moments are when something finally works exactly the way I imagined it.\n\n" +
                         "If you love tidy libraries, accurate metadata, and making your media collection look just right, then you’re in good company. \n\n" +
                         "Also, I love cats and dislike dogs — this is not relevant to the app, but it feels important to share.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void KoFi_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the operating system open the URL with its default handler instead
        // of trying to start it as an executable.
        Process.Start(new ProcessStartInfo("https://ko-fi.com/examplestudio") { UseShellExecute = true });
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.studio.example") { UseShellExecute = true });
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("mailto:hello@studio.example") { UseShellExecute = true });
    }

    private void Provider_Click(object sender, MouseButtonEventArgs e)
    {
        // The URL comes from the clicked element's Tag, so one handler serves every provider link;
        // a missing, non-string or empty Tag does nothing.
        if (sender is FrameworkElement element && element.Tag is string url && !string.IsNullOrEmpty(url))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button while the await is pending stops a second overlapping check from
        // starting.
        CheckForUpdatesButton.IsEnabled = false;
        CheckForUpdatesButtonText.Text = "Checking…";
        try
        {
            var result = await _updateService.CheckForUpdateAsync(_rawVersion);
            // The property pattern also rejects a null result, so a null reply is reported as up
            // to date.
            if (result is { UpdateAvailable: true })
            {
                var win = new UpdateAvailableWindow(_settings, _updateService, result) { Owner = this };
                // Show keeps the window non-modal, and setting Owner keeps it tied to this window.
                win.Show();
            }
            else
            {
                ThemedMessageDialog.ShowInfo(this, "You're already running the latest version.", "Up to Date");
            }
        }
        catch (Exception ex)
        {
            ThemedMessageDialog.ShowInfo(this, "Couldn't check for updates: " + ex.Message, "Update Check Failed");
        }
        finally
        {
            // Runs after success, the up-to-date message or a failure alike, so the button never
            // stays stuck on "Checking…".
            CheckForUpdatesButton.IsEnabled = true;
            CheckForUpdatesButtonText.Text = "Check for Updates";
        }
    }
}
