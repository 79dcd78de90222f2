/*
 * A modal window that searches metadata providers by title and optional creator for one music,
 * audiobook or book item, lists the candidates and hands back the one picked. The constructor
 * seeds the text boxes. The Enter key or the Search button starts RunSearchAsync, which calls the
 * MetadataService search that matches the content type. It then flattens each candidate into a
 * ResultVM so one list binding serves all three kinds. OK or a double-click runs Confirm, which
 * fills SelectedResult and closes with DialogResult true; Cancel closes with false, so callers
 * should read SelectedResult only after a true result.
 */
using System.Windows;
using System.Windows.Media;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// Creator carries the artist for music and the author otherwise; Narrator is only given a value by
/// audiobook searches.
/// </summary>
public sealed record NonVideoFixMatchResult(
    string Title,
    string Creator,
    string Narrator,
    int? Year,
    string ProviderKey,
    string ProviderId);

/// <summary>
/// Manual provider search + match picker for non-video renamer items
/// (Music, Audiobook, Book).
/// </summary>
public partial class NonVideoFixMatchDialog : Window
{
    /// <summary>
    /// Stays null unless Confirm ran while a ResultVM was selected.
    /// </summary>
    public NonVideoFixMatchResult? SelectedResult { get; private set; }

    private readonly ContentType _contentType;
    private readonly MetadataService _metadata;

    public NonVideoFixMatchDialog(
        ContentType contentType,
        MetadataService metadata,
        string initialTitle,
        string initialCreator)
    {
        InitializeComponent();
        _contentType = contentType;
        _metadata = metadata;
        // Other content types get the generic title, and the search switch has no branch for them,
        // so a search always ends with the no-results message.
        Title = contentType switch
        {
            ContentType.Music => "Fetch Metadata — Music",
            ContentType.Audiobook => "Fetch Metadata — Audiobook",
            ContentType.Book => "Fetch Metadata — Book",
            _ => "Fetch Metadata"
        };
        CreatorLabel.Text = contentType == ContentType.Music ? "Artist:" : "Author:";
        // Null arguments are stored as empty text; with an empty title, searching does nothing
        // until the user types one.
        TitleBox.Text = initialTitle ?? "";
        CreatorBox.Text = initialCreator ?? "";
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking the key handled stops Enter from routing on to other handlers once the
            // search has been started here.
            e.Handled = true;
            // The task is discarded, but failures inside RunSearchAsync's try block are caught and
            // shown in SearchStatus.
            _ = RunSearchAsync();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = RunSearchAsync();

    /// <summary>
    /// Wrapper shape for the per-provider candidate lists. Provider-specific
    /// classes (MusicAlbumCandidate / AudiobookCandidate / BookCandidate) have
    /// the same shape (Title/Year/Author/...) but no common interface, so
    /// this VM lets us feed the same XAML binding regardless of provider.
    /// </summary>
    private sealed class ResultVM
    {
        public string ProviderId { get; init; } = "";
        public string ProviderKey { get; init; } = "";
        /// <summary>
        /// Provider is the uppercased ProviderKey, used as the badge text, while ProviderKey keeps
        /// the raw value for the result.
        /// </summary>
        public string Provider { get; init; } = "";
        public System.Windows.Media.Brush ProviderBackground { get; init; } = System.Windows.Media.Brushes.Gray;
        public string Title { get; init; } = "";
        public string? Creator { get; init; }
        public string? Narrator { get; init; }
        public int? Year { get; init; }
        public string YearDisplay { get; init; } = "";
        public string CreatorDisplay { get; init; } = "";
        public string OverviewSnippet { get; init; } = "";
    }

    private async Task RunSearchAsync()
    {
        var title = TitleBox.Text.Trim();
        var creator = CreatorBox.Text.Trim();
        // A blank title returns before any control changes, so earlier results and the OK state
        // remain as they were.
        if (string.IsNullOrWhiteSpace(title)) return;

        SearchStatus.Text = "Searching…";
        SearchProgress.Visibility = Visibility.Visible;
        SearchButton.IsEnabled = false;
        // The list is cleared and OK disabled before awaiting, so a candidate from the previous
        // search cannot be confirmed while the new one runs.
        ResultsList.ItemsSource = null;
        OkButton.IsEnabled = false;

        try
        {
            var all = new List<ResultVM>();
            switch (_contentType)
            {
                case ContentType.Music:
                    // The creator was trimmed above, so a whitespace-only entry becomes empty and
                    // is sent as null.
                    foreach (var c in await _metadata.SearchAlbumAsync(title, string.IsNullOrEmpty(creator) ? null : creator))
                        all.Add(new ResultVM
                        {
                            ProviderId = c.ProviderId, ProviderKey = c.ProviderKey,
                            Provider = c.ProviderKey.ToUpperInvariant(),
                            ProviderBackground = ProviderBrush(c.ProviderKey),
                            Title = c.Title ?? "(no title)",
                            Creator = c.Artist, Year = c.Year,
                            YearDisplay = c.Year.HasValue ? $"({c.Year})" : "",
                            CreatorDisplay = c.Artist ?? "",
                            OverviewSnippet = Snippet(c.Overview),
                        });
                    break;

                case ContentType.Audiobook:
                    foreach (var c in await _metadata.SearchAudiobookAsync(title, string.IsNullOrEmpty(creator) ? null : creator))
                        all.Add(new ResultVM
                        {
                            ProviderId = c.ProviderId, ProviderKey = c.ProviderKey,
                            Provider = c.ProviderKey.ToUpperInvariant(),
                            ProviderBackground = ProviderBrush(c.ProviderKey),
                            Title = c.Title ?? "(no title)",
                            Creator = c.Author, Narrator = c.Narrator, Year = c.Year,
                            YearDisplay = c.Year.HasValue ? $"({c.Year})" : "",
                            CreatorDisplay = BuildCreatorDisplay(c.Author, c.Narrator),
                            OverviewSnippet = Snippet(c.Overview),
                        });
                    break;

                case ContentType.Book:
                    foreach (var c in await _metadata.SearchBookAsync(title, string.IsNullOrEmpty(creator) ? null : creator))
                        all.Add(new ResultVM
                        {
                            ProviderId = c.ProviderId, ProviderKey = c.ProviderKey,
                            Provider = c.ProviderKey.ToUpperInvariant(),
                            ProviderBackground = ProviderBrush(c.ProviderKey),
                            Title = c.Title ?? "(no title)",
                            Creator = c.Author, Year = c.Year,
                            YearDisplay = c.Year.HasValue ? $"({c.Year})" : "",
                            CreatorDisplay = c.Author ?? "",
                            OverviewSnippet = Snippet(c.Overview),
                        });
                    break;
            }

            // With no candidates the list stays empty and OK stays disabled; the finally block
            // still hides the progress bar and re-enables Search.
            if (all.Count == 0)
            {
                SearchStatus.Text = "No results — try adjusting your search terms.";
                return;
            }

            // One candidate shows "1 result", three show "3 results".
            SearchStatus.Text = $"{all.Count} result{(all.Count == 1 ? "" : "s")}";
            ResultsList.ItemsSource = all;
            // Selecting the first row raises SelectionChanged, which enables OK.
            ResultsList.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            SearchStatus.Text = $"Search failed: {ex.Message}";
        }
        finally
        {
            SearchProgress.Visibility = Visibility.Collapsed;
            SearchButton.IsEnabled = true;
        }
    }

    private void ResultsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        OkButton.IsEnabled = ResultsList.SelectedItem is ResultVM;
    }

    private void ResultsList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on empty space with nothing selected is ignored.
        if (ResultsList.SelectedItem is ResultVM) Confirm();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirm()
    {
        // Runs from both OK and double-click, so it checks the selection again itself.
        if (ResultsList.SelectedItem is not ResultVM r) return;
        SelectedResult = new NonVideoFixMatchResult(
            r.Title,
            r.Creator!,
            r.Narrator!,
            r.Year,
            r.ProviderKey,
            r.ProviderId);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// For example, author "A" with narrator "N" gives "A · Narrated by N", narrator only gives
    /// "Narrated by N", and author only gives "A".
    /// </summary>
    private static string BuildCreatorDisplay(string? author, string? narrator)
    {
        var hasA = !string.IsNullOrWhiteSpace(author);
        var hasN = !string.IsNullOrWhiteSpace(narrator);
        if (!hasA && !hasN) return "";
        if (!hasN) return author!;
        if (!hasA) return $"Narrated by {narrator}";
        return $"{author} · Narrated by {narrator}";
    }

    /// <summary>
    /// Keys are lowercased first, so matching ignores case; "audible" and "audiobook" share one
    /// colour, and any other key gets SlateGray.
    /// </summary>
    private static Brush ProviderBrush(string key) => key.ToLowerInvariant() switch
    {
        "discogs" => new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
        "audible" => new SolidColorBrush(Color.FromRgb(0xF7, 0x97, 0x1E)),
        "audiobook" => new SolidColorBrush(Color.FromRgb(0xF7, 0x97, 0x1E)),
        _ => Brushes.SlateGray
    };

    /// <summary>
    /// A 200-character overview becomes its first 140 characters plus an ellipsis, while a text of
    /// exactly 140 characters is returned unchanged.
    /// </summary>
    private static string Snippet(string? text, int max = 140)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        return text.Length <= max ? text : text[..max] + "…";
    }
}
