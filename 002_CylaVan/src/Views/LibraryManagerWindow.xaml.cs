using System.Windows;
using CylaVan.Models;
using CylaVan.Services;
using Forms = System.Windows.Forms;

namespace CylaVan.Views;

/// <summary>
/// Lists the configured libraries with whether their folder can be reached and how many entries the
/// database holds under it; adds and removes libraries (saved at once), and runs the offline check on demand.
/// </summary>
public partial class LibraryManagerWindow : Window
{
    /// <summary>The kinds of library the program knows, as LibrarySetting.Type holds them.</summary>
    public static readonly string[] LibraryTypes = ["TV", "Movie", "Music", "Book", "Audiobook", "Comic"];

    private readonly AppSettings _settings;
    private readonly LibraryContentRemover _remover;
    private readonly OfflineLibraryPrompt _prompt;

    /// <summary>One line of the list.</summary>
    public sealed record LibraryRow(LibrarySetting Library, string Name, string Type, string Path, string Status, int Entries);

    internal LibraryManagerWindow(AppSettings settings, LibraryContentRemover remover, OfflineLibraryPrompt prompt)
    {
        InitializeComponent();
        _settings = settings;
        _remover = remover;
        _prompt = prompt;
        TypeBox.ItemsSource = LibraryTypes;
        TypeBox.SelectedIndex = 0;
        // A removal made by the prompt changes the entry counts.
        _prompt.ContentRemoved += OnContentRemoved;
        Closed += (_, _) => _prompt.ContentRemoved -= OnContentRemoved;
        Loaded += async (_, _) => await ReloadAsync();
    }

    private void OnContentRemoved() => Dispatcher.BeginInvoke(async () => await ReloadAsync());

    /// <summary>Checks each folder and counts its entries off the UI thread, then fills the list.</summary>
    private async Task ReloadAsync()
    {
        StatusText.Text = "Checking folders…";
        var rows = new List<LibraryRow>();
        try
        {
            foreach (var lib in _settings.Libraries.ToList())
            {
                var reachable = await Task.Run(() => Directory.Exists(lib.Path));
                var entries = await _remover.CountAsync(lib.Path);
                rows.Add(new LibraryRow(lib, lib.Name, lib.Type, lib.Path, reachable ? "Reachable" : "Unreachable", entries));
            }
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't read the libraries: " + ex.Message;
        }
        LibraryList.ItemsSource = rows;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog { Description = "Select the library folder" };
        if (!string.IsNullOrWhiteSpace(PathBox.Text)) dialog.SelectedPath = PathBox.Text;
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            PathBox.Text = dialog.SelectedPath;
    }

    /// <summary>Adds the library and saves the settings. With no name given, the folder's name is used.</summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim();
        if (path.Length == 0)
        {
            ThemedMessageDialog.ShowInfo(this, "Choose the library's folder first.", "Add Library");
            return;
        }
        var name = NameBox.Text.Trim();
        _settings.Libraries.Add(new LibrarySetting
        {
            Name = name.Length > 0 ? name : System.IO.Path.GetFileName(path.TrimEnd('\\', '/')),
            Path = path,
            Type = (string)TypeBox.SelectedItem
        });
        _settings.Save();
        NameBox.Text = PathBox.Text = "";
        await ReloadAsync();
    }

    /// <summary>
    /// Removes the selected library from the settings; its entries stay in the database and its files
    /// are not touched.
    /// </summary>
    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not LibraryRow row) return;
        if (!ThemedMessageDialog.Confirm(this,
                $"Remove the library \"{row.Name}\" ({row.Path})? The files in the folder are not touched.",
                "Remove Library", "Remove", "Cancel"))
            return;
        _settings.Libraries.Remove(row.Library);
        _settings.Save();
        await ReloadAsync();
    }

    /// <summary>Runs the offline check now; it asks about any unreachable folder that holds entries.</summary>
    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNowButton.IsEnabled = false;
        try
        {
            await _prompt.CheckAsync(this);
            await ReloadAsync();
        }
        finally
        {
            CheckNowButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
