/*
 * Copies an author row's fields into text boxes and writes them back onto the same DbAuthor
 * instance when Save is clicked. It then stores that instance through AuthorMetadataService. The
 * name is shown but cannot be edited. On a failed save the error is logged and shown, and the
 * window stays open.
 */
using System.Windows;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.Data;

namespace CylaVan.Views;

/// <summary>
/// Edits an author row by hand (bio, dates, website, photo, the photo address and ASIN that
/// Audiobookshelf is sent) and saves it; WasSaved tells the caller to refresh what it shows.
/// </summary>
public partial class AuthorEditorWindow : Window
{
    private readonly DbAuthor _author;
    private readonly Action<string> _log;

    public bool WasSaved { get; private set; }

    public AuthorEditorWindow(DbAuthor author, AppSettings settings, Action<string> log)
    {
        InitializeComponent();
        _author = author;
        _log = log;
        Title = "Edit Author — " + author.Name;
        // NameText is display only; Save never writes the name back.
        NameText.Text = author.Name;
        BioBox.Text = author.Bio ?? "";
        BirthBox.Text = author.BirthDate ?? "";
        DeathBox.Text = author.DeathDate ?? "";
        TopWorkBox.Text = author.TopWork ?? "";
        WebsiteBox.Text = author.Website ?? "";
        PhotoPathBox.Text = author.PhotoPath ?? "";
        PhotoUrlBox.Text = author.PhotoUrl ?? "";
        AsinBox.Text = author.Asin ?? "";
        OlidBox.Text = author.OpenLibraryId ?? "";
    }

    private void BrowsePhoto_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the author's photo",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|All files|*.*"
        };
        // ShowDialog returns a nullable bool, so only a confirmed pick replaces the path; Cancel
        // keeps the old text.
        if (dialog.ShowDialog(this) == true) PhotoPathBox.Text = dialog.FileName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every field is assigned before the save is tried, so the caller's object holds the
        // edited values even when the save throws.
        _author.Bio = Text(BioBox.Text);
        _author.BirthDate = Text(BirthBox.Text);
        _author.DeathDate = Text(DeathBox.Text);
        _author.TopWork = Text(TopWorkBox.Text);
        _author.Website = Text(WebsiteBox.Text);
        _author.PhotoPath = Text(PhotoPathBox.Text);
        _author.PhotoUrl = Text(PhotoUrlBox.Text);
        _author.Asin = Text(AsinBox.Text);
        _author.OpenLibraryId = Text(OlidBox.Text);
        try
        {
            // Any exception is caught here: it is logged with the author's name, shown to the
            // user, and the window stays open so the save can be retried.
            AuthorMetadataService.Save(_author, _log);
        }
        catch (Exception ex)
        {
            _log($"[ERROR][Authors] Could not save \"{_author.Name}\": {ex.Message}");
            ThemedMessageDialog.Show(this, "The author could not be saved: " + ex.Message, "Edit Author",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Set only after a successful save; setting DialogResult then closes the dialog with true.
        WasSaved = true;
        DialogResult = true;
    }

    /// <summary>
    /// Blank boxes become null rather than "", so clearing a box removes the value: "  1947 " gives
    /// "1947", "   " gives null.
    /// </summary>
    private static string? Text(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
