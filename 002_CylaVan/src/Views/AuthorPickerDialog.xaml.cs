/*
 * Searches Open Library for authors by the name typed in, starting automatically once the window
 * loads. Each result becomes a Row that keeps the original result alongside its display strings.
 * Selecting a row enables the Select button. Select or a double-click sets SelectedAuthor to that
 * row's source and closes the dialog with true.
 */
using System.Windows;
using System.Windows.Input;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// Searches Open Library's authors by name (the author folder's name to start with) and lets the user
/// pick the right one; SelectedAuthor is the pick.
/// </summary>
public partial class AuthorPickerDialog : Window
{
    private readonly OpenLibraryClient _openLibrary;

    /// <summary>Null until Select closes the dialog.</summary>
    public OpenLibraryAuthorResult? SelectedAuthor { get; private set; }

    public AuthorPickerDialog(OpenLibraryClient openLibrary, string authorName)
    {
        InitializeComponent();
        _openLibrary = openLibrary;
        SearchBox.Text = authorName ?? "";
        // The async handler awaits RunSearchAsync, which catches search errors itself, so a failed
        // first search only shows in the status text.
        Loaded += async (_, _) => await RunSearchAsync();
    }

    /// <summary>
    /// Source is kept so Select can return the untouched result; Name falls back to the Olid when
    /// the result has no name.
    /// </summary>
    private sealed record Row(OpenLibraryAuthorResult Source, string Name, string Dates, string Works);

    private async Task RunSearchAsync()
    {
        var name = SearchBox.Text.Trim();
        // An empty box leaves the previous results and status as they were.
        if (name.Length == 0) return;
        SearchStatus.Text = "Searching…";
        // Clearing the list before awaiting stops an old row from being picked during a search,
        // and it disables Select through SelectionChanged.
        MatchesList.ItemsSource = null;
        try
        {
            // A result with only a death date gets an empty Dates string. WorkCount 1 with no
            // TopWork gives "1 work", and neither value gives an empty Works string.
            var results = await _openLibrary.SearchAuthorsAsync(name);
            // "1903–1950", "b. 1947" or nothing; "Known for: Animal Farm · 120 works".
            var rows = results.Select(r => new Row(r, r.Name ?? r.Olid,
                r.BirthDate != null && r.DeathDate != null ? $"({r.BirthDate} – {r.DeathDate})"
                    : r.BirthDate != null ? $"(b. {r.BirthDate})" : "",
                string.Join(" · ", new[]
                {
                    r.TopWork != null ? "Known for: " + r.TopWork : null,
                    r.WorkCount is int n ? $"{n} work{(n == 1 ? "" : "s")}" : null
                }.Where(s => s != null)))).ToList();
            SearchStatus.Text = rows.Count == 0 ? "No authors found — try another spelling." : $"{rows.Count} result{(rows.Count == 1 ? "" : "s")}";
            MatchesList.ItemsSource = rows;
            // Preselecting the first row enables Select at once through SelectionChanged.
            if (rows.Count > 0) MatchesList.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // The list stays empty after a failure, so nothing can be selected.
            SearchStatus.Text = "Search failed: " + ex.Message;
        }
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled stops it from being routed on to other handlers.
        e.Handled = true;
        // The task is discarded; RunSearchAsync reports its own errors in the status text.
        _ = RunSearchAsync();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = RunSearchAsync();

    private void MatchesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        SelectButton.IsEnabled = MatchesList.SelectedItem is Row;

    private void MatchesList_DoubleClick(object sender, MouseButtonEventArgs e) => Select();

    private void Select_Click(object sender, RoutedEventArgs e) => Select();

    private void Select()
    {
        // Guards the double-click and button paths when nothing is selected.
        if (MatchesList.SelectedItem is not Row row) return;
        SelectedAuthor = row.Source;
        DialogResult = true;
    }
}
