using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views;

// Search-and-pick dialog for a single ambiguous movie folder. Opens pre-filled
// with the cleaned folder name and the auto-match's candidates. The user can
// re-search by title, narrow by year, or paste a numeric id directly. Double-
// clicking a row or pressing Select returns that result as the picker choice;
// Skip closes without a pick (caller treats null as "no match").
//
// Searches are delegated via callbacks (<c>searchByTitle</c>, <c>searchById</c>)
// so the dialog stays provider-agnostic.
public partial class MoviePickerDialog : Window
{
    public TmdbMovieResult? SelectedResult { get; private set; }

    private readonly Func<string, int?, Task<List<TmdbMovieResult>>> _searchByTitle;
    private readonly Func<int, Task<TmdbMovieResult?>>              _searchById;

    public MoviePickerDialog(
        string folderName,
        IEnumerable<TmdbMovieResult> candidates,
        string providerLabel,
        Func<string, int?, Task<List<TmdbMovieResult>>> searchByTitle,
        Func<int, Task<TmdbMovieResult?>> searchById)
    {
        InitializeComponent();
        _searchByTitle = searchByTitle;
        _searchById    = searchById;

        FolderLabel.Text   = folderName;
        ProviderLabel.Text = $"Search or enter {providerLabel} ID:";

        // Prime the search box with the cleaned folder name; if the folder had
        // a year token, also prime the Year box so narrowing is one keystroke.
        LibraryCacheService.ParseFolderName(folderName, out var titleGuess, out var yearGuess);
        // Falls back to the raw folder name when parsing leaves no title.
        var primedTitle = string.IsNullOrWhiteSpace(titleGuess) ? folderName : titleGuess;

        // Corrupted-name reorder: "Truman, The" -> "The Truman".
        var inverted = System.Text.RegularExpressions.Regex.Match(
            primedTitle, @"^(.*),\s*(The|A|An)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (inverted.Success)
            primedTitle = inverted.Groups[2].Value + " " + inverted.Groups[1].Value;

        SearchBox.Text = primedTitle;
        if (yearGuess.HasValue)
            YearBox.Text = yearGuess.Value.ToString();

        PopulateList(candidates);
    }

    /// <summary>
    /// Shared by SearchBox and YearBox, so Enter in either box runs a search.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = RunSearchAsync();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = RunSearchAsync();

    private async Task RunSearchAsync()
    {
        var query = SearchBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(query)) return;

        // A blank or non-numeric year, such as "abc", becomes null, meaning no year filter.
        int? year = int.TryParse(YearBox.Text.Trim(), out var y) ? y : null;
        SearchStatus.Text = "Searching…";
        // Cleared before awaiting so rows from the last search can't be picked meanwhile; after an
        // error or no results the list stays empty and Select returns false.
        MatchesList.ItemsSource = null;

        try
        {
            // Numeric query → treat as a direct id lookup. Falls through to a
            // title search with the same string if that doesn't pan out.
            List<TmdbMovieResult> results;
            // A number such as 1917 is tried as an id first; only a null lookup reaches the title
            // search, so a found id hides any film titled with that number.
            if (int.TryParse(query, out var id))
            {
                var byId = await _searchById(id);
                results = byId is not null
                    ? new List<TmdbMovieResult> { byId }
                    : await _searchByTitle(query, year);
            }
            else
            {
                results = await _searchByTitle(query, year);
            }

            if (results.Count == 0)
            {
                SearchStatus.Text = "No results found.";
                return;
            }
            SearchStatus.Text = $"{results.Count} result{(results.Count == 1 ? "" : "s")}";
            PopulateList(results);
        }
        catch (Exception ex)
        {
            SearchStatus.Text = $"Error: {ex.Message}";
        }
    }

    private void PopulateList(IEnumerable<TmdbMovieResult> items)
    {
        MatchesList.ItemsSource = items.Select(r => new MatchVM
        {
            Source          = r,
            Title           = r.Title ?? "(no title)",
            YearDisplay     = YearFrom(r.ReleaseDate) is { } y ? $"({y})" : "",
            OverviewSnippet = Snippet(r.Overview),
        }).ToList();
        // Preselecting the first row lets Select or Enter (the default button) take the top match
        // without a click; with no rows, Select closes with no pick.
        MatchesList.SelectedIndex = 0;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (MatchesList.SelectedItem is MatchVM vm) SelectedResult = vm.Source;
        // True only when a row was chosen, so the caller can rely on a non-null SelectedResult
        // whenever the dialog returns true.
        DialogResult = SelectedResult is not null;
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SelectedResult = null;
        DialogResult = false;
        Close();
    }

    private void MatchesList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (MatchesList.SelectedItem is MatchVM vm)
        {
            SelectedResult = vm.Source;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// "2019-05-01" gives "2019"; null, blank or shorter than four characters gives null, so no
    /// year is shown.
    /// </summary>
    private static string? YearFrom(string? date)
        => string.IsNullOrWhiteSpace(date) || date.Length < 4 ? null : date[..4];

    private static string Snippet(string? text, int max = 140)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Cut to 140 characters plus an ellipsis, so a snippet is at most 141 characters.
        return text.Length <= max ? text : text[..max] + "…";
    }

    private sealed class MatchVM
    {
        public TmdbMovieResult Source { get; init; } = null!;
        public string Title           { get; init; } = "";
        public string YearDisplay     { get; init; } = "";
        public string OverviewSnippet { get; init; } = "";
    }
}
