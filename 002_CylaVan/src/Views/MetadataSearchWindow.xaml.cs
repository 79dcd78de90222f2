/*
 * A WPF window that takes a query, and for some content types a second field, then searches movie,
 * TV, music, book, audiobook and comic metadata providers and lists the merged hits. The Enter key
 * or the Search button calls RunSearchAsync. It cancels the previous search through the shared
 * _cts, clears the bound collection and awaits SearchAllProvidersAsync. That method queries each
 * wanted provider one after another, maps every hit to a UnifiedSearchResultItem and sorts them.
 * Clicking a row opens a detail window that receives the same injected clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;

namespace CylaVan.Views;

public partial class MetadataSearchWindow : Window {
    private readonly TmdbClient _tmdb;
    private readonly TvdbClient _tvdb;
    private readonly AppSettings _settings;
    private readonly WantListService _wantList;
    private readonly MetadataService _metaService;
    private readonly ArtAggregatorService _artAggregator;
    private readonly DeezerClient _deezer;
    private readonly Action<string> _log;
    /// <summary>
    /// Shared by overlapping searches: each new search cancels the previous source and replaces it,
    /// so an older search that finishes late fails its next token check and discards its results.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Bound to ResultsList once in the constructor, then cleared and refilled in place, so the
    /// list updates without reassigning ItemsSource.
    /// </summary>
    private readonly ObservableCollection<UnifiedSearchResultItem> _results = new();

    public MetadataSearchWindow(
        TmdbClient tmdb,
        TvdbClient tvdb,
        AppSettings settings,
        WantListService wantList,
        MetadataService metaService,
        ArtAggregatorService artAggregator,
        DeezerClient deezer,
        Action<string> log)
    {
        InitializeComponent();
        _tmdb = tmdb;
        _tvdb = tvdb;
        _settings = settings;
        _wantList = wantList;
        _metaService = metaService;
        _artAggregator = artAggregator;
        _deezer = deezer;
        _log = log;
        ResultsList.ItemsSource = _results;
    }

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The returned task is not awaited; RunSearchAsync handles its own failures inside its try
        // block.
        if (e.Key == Key.Enter)
            RunSearchAsync();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => RunSearchAsync();

    /// <summary>
    /// Falls back to "All" when nothing is selected or the item content is not a string, and "All"
    /// turns on every provider branch in SearchAllProvidersAsync.
    /// </summary>
    private string SelectedContentType =>
        (ContentTypeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "All";

    private void ContentTypeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // the named elements exist, so relabelling is skipped then.
        if (QueryLabel == null) return;
        // Only Music, Book and Audiobook show the second field; hidden panels are ignored by
        // RunSearchAsync, so switching to Comic drops a typed artist or author from the search.
        switch (SelectedContentType)
        {
            case "Music":
                QueryLabel.Text = "Album";
                SecondaryLabel.Text = "Artist";
                SecondaryFieldPanel.Visibility = Visibility.Visible;
                break;
            case "Book":
            case "Audiobook":
                QueryLabel.Text = "Title";
                SecondaryLabel.Text = "Author";
                SecondaryFieldPanel.Visibility = Visibility.Visible;
                break;
            case "Comic":
                QueryLabel.Text = "Series";
                SecondaryFieldPanel.Visibility = Visibility.Collapsed;
                break;
            default:
                QueryLabel.Text = "Title";
                SecondaryFieldPanel.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private async Task RunSearchAsync()
    {
        var query = QueryBox.Text.Trim();
        var secondary = SecondaryFieldPanel.Visibility == Visibility.Visible ? SecondaryBox.Text.Trim() : "";
        // A blank query returns before touching _cts, so any search already running keeps going
        // and its results still appear.
        if (string.IsNullOrWhiteSpace(query))
            return;

        // Cancelling before replacing the source is what lets a still-running earlier search
        // notice it has been superseded.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // Clearing now removes stale rows while providers are queried; the second Clear below
        // makes sure only this search's rows are added.
        _results.Clear();

        StatusText.Text = "Searching…";
        SearchButton.IsEnabled = false;
        try {
            var results = await SearchAllProvidersAsync(query, secondary, SelectedContentType, ct);
            // If a newer search cancelled this one while providers were in flight, this throws,
            // and the catch returns without touching the list or status text, which now belong to
            // the newer search.
            ct.ThrowIfCancellationRequested();

            _results.Clear();
            foreach (var r in results)
                _results.Add(r);

            StatusText.Text = _results.Count == 0
                ? "No results found."
                : $"{_results.Count} result(s) — click one to view details and add to Wantlist";
        } catch (OperationCanceledException) {
            return;
        } catch (Exception ex) {
            StatusText.Text = "Search error: " + ex.Message;
            _log($"[MetadataSearch] Error: {ex.Message}");
            return;
        } finally {
            // Runs on every path, including cancellation and errors.
            SearchButton.IsEnabled = true;
        }
    }

    private async Task<List<UnifiedSearchResultItem>> SearchAllProvidersAsync(
        string query, string secondary, string contentType, CancellationToken ct)
    {
        var results = new List<UnifiedSearchResultItem>();

        // Each flag is true for "All" or its own type only, so an unrecognised content type string
        // enables no provider.
        bool wantMovie     = contentType is "All" or "Movie";
        bool wantTv        = contentType is "All" or "TV";
        bool wantMusic     = contentType is "All" or "Music";
        bool wantBook      = contentType is "All" or "Book";
        bool wantAudiobook = contentType is "All" or "Audiobook";
        bool wantComic     = contentType is "All" or "Comic";
        // A blank second field is passed to providers as null rather than an empty string.
        var secondaryOrNull = string.IsNullOrWhiteSpace(secondary) ? null : secondary;

        // ---- TMDB (movies + TV) ----

        bool tmdbConfigured = !string.IsNullOrWhiteSpace(_settings.TmdbApiKey);
        // TMDB is used only when an API key is set; its calls take no token, so cancellation is
        // only noticed after each call returns.
        if (tmdbConfigured && wantMovie)
        {
            var movies = await _tmdb.SearchMovieAsync(query, true);
            ct.ThrowIfCancellationRequested();
            // A null response or null result list adds nothing; at most 15 hits are kept per TMDB
            // search.
            if (movies?.Results is { } ml)
                foreach (var m in ml.Take(15))
                    results.Add(new UnifiedSearchResultItem
                    {
                        ContentType = "Movie",
                        ProviderKey = "tmdb",
                        ProviderName = "TMDB",
                        ProviderId  = m.Id.ToString(),
                        Title       = m.Title ?? "",
                        Year        = ParseYear(m.ReleaseDate),
                        Popularity  = m.Popularity,
                        Overview    = m.Overview,
                        CoverUrl    = TmdbPosterUrl(m.PosterPath)
                    });
        }

        if (tmdbConfigured && wantTv)
        {
            var tv = await _tmdb.SearchSeriesAsync(query);
            ct.ThrowIfCancellationRequested();
            if (tv?.Results is { } tl)
                foreach (var s in tl.Take(15))
                    results.Add(new UnifiedSearchResultItem
                    {
                        ContentType = "TV",
                        ProviderKey = "tmdb",
                        ProviderName = "TMDB",
                        ProviderId  = s.Id.ToString(),
                        Title       = s.Name ?? "",
                        Year        = ParseYear(s.FirstAirDate),
                        Popularity  = s.Popularity,
                        Overview    = s.Overview,
                        CoverUrl    = TmdbPosterUrl(s.PosterPath)
                    });
        }

        // ---- TVDB (TV fallback) ----

        if (_tvdb.IsConfigured && wantTv)
        {
            ct.ThrowIfCancellationRequested();
            var tvdbHits = await _tvdb.SearchSeriesAsync(query);
            foreach (var t in tvdbHits.Take(10))
            {
                // Skips a TVDB show whose name matches, ignoring case, any TV row already added,
                // whether from TMDB or earlier TVDB hits. Example: TMDB added "The Office", so a
                // TVDB "the office" is dropped. Up to 10 hits are considered before this
                // filtering.
                if (results.Any(x => x.ContentType == "TV" &&
                        string.Equals(x.Title, t.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Popularity is not set here, so TVDB rows keep the property's default value when
                // sorted.
                results.Add(new UnifiedSearchResultItem
                {
                    ContentType = "TV",
                    ProviderKey = "tvdb",
                    ProviderName = "TVDB",
                    ProviderId  = t.NumericId.GetValueOrDefault().ToString(),
                    Title       = t.Name ?? "",
                    Year        = ParseYear(t.FirstAirTime),
                    Overview    = t.Overview
                });
            }
        }

        // ---- Music (Deezer) ----

        if (wantMusic)
        {
            // Music has no configuration check in this method and runs whenever it is wanted;
            // unlike the TMDB calls, the Deezer call receives the token.
            ct.ThrowIfCancellationRequested();
            var music = await _deezer.SearchAlbumMetadataAsync(query, secondaryOrNull, ct);
            foreach (var c in music.Take(15))
                results.Add(new UnifiedSearchResultItem
                {
                    ContentType = "Music",
                    ProviderKey = c.ProviderKey,
                    ProviderName = ProviderDisplayName(c.ProviderKey),
                    ProviderId  = c.ProviderId,
                    Title       = c.Title ?? "",
                    Secondary   = c.Artist ?? secondaryOrNull,
                    Year        = c.Year,
                    Popularity  = c.Popularity,
                    Overview    = c.Overview,
                    CoverUrl    = c.CoverUrl
                });
        }

        // ---- Books ----

        if (wantBook)
        {
            ct.ThrowIfCancellationRequested();
            // Book and audiobook searches take no token, so cancellation is checked only before
            // each call.
            var books = await _metaService.SearchBookAsync(query, secondaryOrNull);
            foreach (var c in books.Take(15))
                results.Add(new UnifiedSearchResultItem
                {
                    ContentType = "Book",
                    ProviderKey = c.ProviderKey,
                    ProviderName = ProviderDisplayName(c.ProviderKey),
                    ProviderId  = c.ProviderId,
                    Title       = c.Title ?? "",
                    Secondary   = c.Author ?? secondaryOrNull,
                    Year        = c.Year,
                    Popularity  = c.Popularity,
                    Overview    = c.Overview,
                    CoverUrl    = c.CoverUrl
                });
        }

        // ---- Audiobooks ----

        if (wantAudiobook)
        {
            ct.ThrowIfCancellationRequested();
            var audiobooks = await _metaService.SearchAudiobookAsync(query, secondaryOrNull);
            foreach (var c in audiobooks.Take(15))
                results.Add(new UnifiedSearchResultItem
                {
                    ContentType = "Audiobook",
                    ProviderKey = c.ProviderKey,
                    ProviderName = ProviderDisplayName(c.ProviderKey),
                    ProviderId  = c.ProviderId,
                    Title       = c.Title ?? "",
                    Secondary   = c.Author ?? secondaryOrNull,
                    Year        = c.Year,
                    Overview    = c.Overview,
                    CoverUrl    = c.CoverUrl
                });
        }

        // ---- Comics (searched by series name alone) ----

        if (wantComic)
        {
            ct.ThrowIfCancellationRequested();
            // Comics are searched by the query alone; the second field is never passed here.
            var comics = await _metaService.SearchComicAsync(query, null, ct, false);
            foreach (var c in comics.Take(15))
                results.Add(new UnifiedSearchResultItem
                {
                    ContentType = "Comic",
                    ProviderKey = c.ProviderKey,
                    ProviderName = ProviderDisplayName(c.ProviderKey),
                    ProviderId  = c.ProviderId,
                    Title       = c.SeriesName ?? "",
                    Secondary   = c.Publisher,
                    Year        = c.StartYear,
                    Overview    = c.Overview,
                    CoverUrl    = c.CoverUrl
                });
        }

        // Checked only after every search has run. Deezer is not part of this check, so music hits
        // can still be returned when it is false.
        bool anyConfigured = tmdbConfigured
            || _tvdb.IsConfigured
            || _metaService.GetActiveBookProviders().Count > 0
            || _metaService.GetActiveAudiobookProviders().Count > 0
            || _metaService.GetActiveComicProviders().Count > 0;

        // When nothing is configured, the results come back in provider order without the sort
        // below.
        if (!anyConfigured)
        {
            StatusText.Text = "No metadata providers are configured. Add API keys in Settings.";
            return results;
        }

        // Movies/TV first, then other types; within each group sort by popularity descending.
        return results
            .OrderBy(r => r.ContentType is "Movie" or "TV" ? 0 : 1)
            .ThenByDescending(r => r.Popularity)
            .ToList();
    }

    /// <summary>
    /// Unknown keys are shown as-is.
    /// </summary>
    private static string ProviderDisplayName(string key) => key switch
    {
        "deezer"      => "Deezer",
        "discogs"     => "Discogs",
        "goodreads"   => "GoodReads",
        "googlebooks" => "Google Books",
        "openlibrary" => "OpenLibrary",
        "audiobook"   => "Audnexus",
        "comicvine"   => "ComicVine",
        "metron"      => "Metron",
        _             => key
    };

    /// <summary>
    /// Appends the path to a fixed base and size segment; for example, "/abc.jpg" becomes
    /// ".../w185/abc.jpg". A null or empty path gives no cover URL.
    /// </summary>
    private static string? TmdbPosterUrl(string? posterPath)
        => !string.IsNullOrEmpty(posterPath) ? $"https://image.tmdb.org/t/p/w185{posterPath}" : null;

    /// <summary>
    /// DateTime.TryParse uses the current culture; for example, "2010-05-14" gives 2010. Blank or
    /// unparsable text gives null.
    /// </summary>
    private static int? ParseYear(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr)) return null;
        return DateTime.TryParse(dateStr, out var dt) ? dt.Year : null;
    }

    private void ResultRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The row's Tag must hold the result item; clicks from any other element are ignored.
        if (sender is not FrameworkElement { Tag: UnifiedSearchResultItem item })
            return;

        // Owner ties the detail window to this one, so it stays above it and closes with it. Show
        // is non-modal, so several detail windows can be open at once.
        var detail = new MetadataSearchDetailWindow(
            item, _tmdb, _tvdb, _metaService, _artAggregator, _deezer, _wantList, _log)
        {
            Owner = this
        };
        detail.Show();
    }
}
