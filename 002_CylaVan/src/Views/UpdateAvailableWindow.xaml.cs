using System.Diagnostics;
using System.Windows;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// Tells the user a newer release is out, with its notes; Download saves the installer and starts it.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateCheckResult _result;

    public UpdateAvailableWindow(AppSettings settings, UpdateService updateService, UpdateCheckResult result)
    {
        InitializeComponent();
        _updateService = updateService;
        _result = result;
        HeaderText.Text = $"Version {result.LatestVersion} is available (you have {result.CurrentVersion}).";
        DateText.Text = string.IsNullOrEmpty(result.ReleaseDate) ? "" : "Released " + result.ReleaseDate;
        NotesBox.Text = result.Notes;
    }

    /// <summary>
    /// The installer goes to the updates folder in AppDataFolder and is opened through the shell. This is
    /// an async void handler, so every error is caught and shown here.
    /// </summary>
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        DownloadButton.IsEnabled = false;
        StatusText.Text = "Downloading…";
        try
        {
            var path = await _updateService.DownloadUpdateAsync(_result, Path.Combine(AppSettings.AppDataFolder, "updates"));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            DownloadButton.IsEnabled = true;
            ThemedMessageDialog.ShowInfo(this, "Couldn't download the update: " + ex.Message, "Update Failed");
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
