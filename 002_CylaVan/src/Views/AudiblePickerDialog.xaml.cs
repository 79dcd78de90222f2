using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan.Views;

public partial class AudiblePickerDialog : Window
{
    private readonly MetadataService _metaService;
    private readonly Action<string> _log;

    // Both 10-char alphanumeric with a digit (Audible format), so a one-word title such as
    // "Foundation" is still searched. Detect this pattern → skip search and hit Audnexus directly.
    private static readonly Regex AsinPattern = new(@"^(?=.*\d)[A-Z0-9]{10}$", RegexOptions.IgnoreCase);

    // Picker's chosen result, set when the user clicks Select. Holds the
    // full Audnexus/Audible-enriched details so FileScanner can apply them
    // after the dialog closes.
    public AudiobookDetails? SelectedDetails { get; private set; }

    public AudiblePickerDialog(
        string bookTitle, string author,
        MetadataService metaService, Action<string> log)
    {
        InitializeComponent();
        _metaService = metaService;
        _log         = log;
        BookLabel.Text       = string.IsNullOrWhiteSpace(bookTitle) ? "(unknown title)" : bookTitle;
        SearchBox.Text       = bookTitle ?? "";
        // Seed the author filter with whatever we extracted from the tags.
        // Cleans up the common case where Audible match is right but our
        // title search drowns it in same-titled hits from other authors.
        AuthorBox.Text       = author ?? "";
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking the key handled keeps Enter from being processed again further up the
            // window.
            e.Handled = true;
            // The task is discarded; failures inside the try are shown in SearchStatus rather than
            // thrown.
            _ = RunSearchAsync();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = RunSearchAsync();

    private async Task RunSearchAsync()
    {
        var query  = SearchBox.Text.Trim();
        var author = AuthorBox.Text.Trim();
        // A blank query leaves the status text and the current list unchanged.
        if (string.IsNullOrWhiteSpace(query)) return;

        SearchStatus.Text     = "Searching…";
        // Clearing the list before the await leaves nothing selected, so Select or a double-click
        // during a search does nothing.
        MatchesList.ItemsSource = null;

        try
        {
            // ASIN shortcut — user pasted an ASIN → go straight to
            // Audnexus for that one book and close with it as the result.
            if (AsinPattern.IsMatch(query))
            {
                _log($"[AudiobookPicker] Direct ASIN lookup: {query}");
                var details = await _metaService.GetAudiobookDetailsAsync("audiobook", query);
                if (details != null)
                {
                    SelectedDetails = details;
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog; on a modeless window it throws.
                    DialogResult = true;
                    Close();
                    return;
                }
                // Audnexus returned nothing for this ASIN — build a minimal
                // stub carrying the CoverUrl so the MetadataWindow can at
                // least show the cover.
                _log($"[AudiobookPicker] Audnexus returned null for {query} — creating cover-only stub");
                // Only Asin and CoverUrl are set; every other field keeps its default. The cover
                // URL uses the query exactly as typed, casing included.
                SelectedDetails = new AudiobookDetails
                {
                    Asin     = query,
                    CoverUrl = $"https://m.media-amazon.com/images/P/{query}.01._SL500_.jpg",
                };
                DialogResult = true;
                Close();
                return;
            }

            // Full search — both title AND author go to Audnexus so it can
            // apply both filters server-side. No local re-filter; don't want
            // to second-guess Audnexus's ranking.
            _log($"[AudiobookPicker] Searching for \"{query}\"" +
                 (string.IsNullOrWhiteSpace(author) ? "" : $" by \"{author}\""));
            var candidates = await _metaService.SearchAudiobookAsync(
                query, string.IsNullOrWhiteSpace(author) ? null : author);
            if (candidates.Count == 0)
            {
                SearchStatus.Text = "No results. Try pasting an ASIN directly.";
                return;
            }
            // 1 gives "1 result", 3 gives "3 results".
            SearchStatus.Text = $"{candidates.Count} result{(candidates.Count == 1 ? "" : "s")}";
            PopulateList(candidates);
        }
        catch (Exception ex)
        {
            _log($"[AudiobookPicker] Search error: {ex.Message}");
            SearchStatus.Text = $"Error: {ex.Message}";
        }
    }

    private void PopulateList(IEnumerable<AudiobookCandidate> candidates)
    {
        var items = candidates.Select(c =>
        {
            // Blank parts are dropped, giving "A  ·  Narrated by B", just "A", or an empty string.
            var authorNarr = string.Join("  ·  ", new[]
            {
                string.IsNullOrWhiteSpace(c.Author)   ? null : c.Author,
                string.IsNullOrWhiteSpace(c.Narrator) ? null : $"Narrated by {c.Narrator}",
            }.Where(s => s != null));

            return new MatchVM
            {
                Source                = c,
                Title                 = c.Title ?? "(no title)",
                YearDisplay           = c.Year.HasValue ? $"({c.Year})" : "",
                AuthorNarratorDisplay = authorNarr,
                SeriesDisplay         = "",
                SeriesVisibility      = Visibility.Collapsed,
                SummarySnippet        = $"{c.ProviderKey} · {c.ProviderId}",
            };
        }).ToList();
        MatchesList.ItemsSource = items;
        // Preselecting the first row lets Select work without a click. This runs only with a
        // non-empty list.
        MatchesList.SelectedIndex = 0;
    }

    // Row VM — preformatted display fields so the XAML can stay dumb.
    private sealed class MatchVM
    {
        public required AudiobookCandidate Source { get; init; }
        public string Title                 { get; init; } = "";
        public string YearDisplay           { get; init; } = "";
        public string AuthorNarratorDisplay { get; init; } = "";
        public string SeriesDisplay         { get; init; } = "";
        public Visibility SeriesVisibility  { get; init; } = Visibility.Collapsed;
        public string SummarySnippet        { get; init; } = "";
    }

    /// <summary>
    /// async void is acceptable here because FetchAndClose catches its own errors.
    /// </summary>
    private async void Select_Click(object sender, RoutedEventArgs e)
        => await FetchAndClose();

    private async void MatchesList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => await FetchAndClose();

    // Grab the full AudiobookDetails for the picked candidate, then close.
    private async Task FetchAndClose()
    {
        // With no row selected, Select and double-click do nothing.
        if (MatchesList.SelectedItem is not MatchVM vm) return;
        SearchStatus.Text = "Fetching full details…";
        try
        {
            _log($"[AudiobookPicker] Fetching details for \"{vm.Source.Title}\" (provider={vm.Source.ProviderKey} id={vm.Source.ProviderId})");
            var details = await _metaService.GetAudiobookDetailsAsync(vm.Source.ProviderKey, vm.Source.ProviderId);

            // If Audnexus returns null, fall back to a details object built
            // from what the search already gave us. Better than closing empty.
            SelectedDetails = new AudiobookDetails
            {
                Title          = details?.Title          ?? vm.Source.Title,
                Author         = details?.Author         ?? vm.Source.Author,
                Narrator       = details?.Narrator       ?? vm.Source.Narrator,
                Year           = details?.Year           ?? vm.Source.Year,
                Asin           = details?.Asin           ?? vm.Source.ProviderId,
                CoverUrl       = details?.CoverUrl       ?? vm.Source.CoverUrl,
                Overview       = details?.Overview,
                Series         = details?.Series,
                SeriesPosition = details?.SeriesPosition,
                Publisher      = details?.Publisher,
                RuntimeMinutes = details?.RuntimeMinutes,
                Genres         = details?.Genres.Count > 0 ? details.Genres : new List<string>(),
            };
            if (details == null)
                _log("[AudiobookPicker] Audnexus returned null — merged with candidate data");

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _log($"[AudiobookPicker] Details fetch error: {ex.Message}");
            // The dialog stays open on a failed fetch so the user can retry or pick another row.
            SearchStatus.Text = $"Error fetching details: {ex.Message}";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cleared so the caller never sees a result after Cancel.
        SelectedDetails = null;
        DialogResult = false;
        Close();
    }

    // Thin delegate — the actual sanitisation lives in DescriptionText so the
    // audiobook + TV/Movie metadata windows share one implementation.
    internal static string StripHtml(string? html) => DescriptionText.Clean(html);
}
