/*
 * Shows one unified search result in a window, first from the fields the search already returned
 * and then, once the window has loaded, from a fuller lookup chosen by the item's content type and
 * provider. The constructor fills the basic fields at once and hooks the Loaded event, so network
 * lookups start only after the window is shown. Each type-specific loader overwrites the rating,
 * genres, extra label/value pairs, overview and poster where it finds data. The loaders also write
 * the _resolved fields, which AddToWantList_Click reads when building the want-list entry, so a
 * click before loading ends uses whatever has been resolved by then.
 */
using System.Text.Json;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Models.Metadata;

namespace CylaVan.Views;

/// <summary>
/// Detail window for a unified search result. Shows the poster, title, year,
/// genres, overview, and media-type-specific extras (cast, narrator, etc.)
/// by re-fetching richer metadata from the originating provider.
///
/// Also offers an "Add to Wantlist" convenience button that inserts the
/// item into <see cref="WantListService"/>.
/// </summary>
public partial class MetadataSearchDetailWindow : Window
{
    private readonly UnifiedSearchResultItem _item;
    private readonly TmdbClient _tmdb;
    private readonly TvdbClient _tvdb;
    private readonly MetadataService _metaService;
    private readonly ArtAggregatorService _artAggregator;
    private readonly DeezerClient _deezer;
    private readonly WantListService _wantList;
    /// <summary>
    /// Receives status and error messages, and is also handed to each MusicBrainzClient that a
    /// music lookup creates.
    /// </summary>
    private readonly Action<string> _log;

    // Cached state shared between metadata refresh and the "Add to Wantlist" button.
    private string? _resolvedCoverUrl;
    /// <summary>
    /// These stay null until a book or audiobook loader succeeds; a click made earlier, or after a
    /// failed load, passes null for them.
    /// </summary>
    private string? _resolvedIsbn;
    private string? _resolvedAsin;
    private string? _resolvedSeriesName;
    private double? _resolvedSeriesPosition;

    /// <summary>
    /// Every service comes from the caller; the only client this window builds itself is the
    /// MusicBrainz one, which each music lookup creates and disposes.
    /// </summary>
    public MetadataSearchDetailWindow(
        UnifiedSearchResultItem item,
        TmdbClient tmdb,
        TvdbClient tvdb,
        MetadataService metaService,
        ArtAggregatorService artAggregator,
        DeezerClient deezer,
        WantListService wantList,
        Action<string> log)
    {
        InitializeComponent();
        _item = item;
        _tmdb = tmdb;
        _tvdb = tvdb;
        _metaService = metaService;
        _artAggregator = artAggregator;
        _deezer = deezer;
        _wantList = wantList;
        _log = log;
        // Seeding the cover from the search result means the want-list entry still gets a cover
        // URL when no loader finds a better one or loading throws.
        _resolvedCoverUrl = item.CoverUrl;

        PopulateBasicFields();

        // LoadFullDetailsAsync catches exceptions from the loaders itself, so this async handler
        // does not pass them on to the dispatcher.
        Loaded += async (_, _) => await LoadFullDetailsAsync();
    }

    /// <summary>
    /// Uses only the search result's own fields, so the window shows useful content before any
    /// detail lookup finishes.
    /// </summary>
    private void PopulateBasicFields()
    {
        Title = $"{_item.Title} — Details";
        TitleText.Text = _item.Title;
        SubtitleText.Text = $"{_item.ContentType}  ·  {_item.YearDisplay}  ·  via {_item.ProviderName}";
        ProviderText.Text = _item.ProviderName;
        YearText.Text = _item.YearDisplay;
        OverviewText.Text = _item.Overview ?? "";

        // Music/Audiobook posters are square — use the square presenter
        // instead of the default portrait sizing.
        if (_item.ContentType is "Music" or "Audiobook")
        {
            // Music and audiobook covers get a fixed 200×200 frame; other types keep the border
            // size they already have.
            PosterBorder.Width  = 200;
            PosterBorder.Height = 200;
        }
        if (!string.IsNullOrEmpty(_item.CoverUrl))
            TrySetPoster(_item.CoverUrl);

        // Runs before the detail load, so the check can only use search-result fields, not the
        // ISBN, ASIN or series that loaders resolve later.
        if (IsAlreadyInWantList())
        {
            AddToWantListButton.IsEnabled = false;
            WantListStatus.Text = "Already in Wantlist";
        }
    }

    private bool IsAlreadyInWantList()
    {
        // A TV item keyed by TVDB fails the when-guard and falls through to false, as does any
        // Movie/TV item whose id is not numeric; music passes an empty artist when Secondary is
        // null, and comics match on title alone.
        return _item.ContentType switch
        {
            "Movie" or "TV" when _item.ProviderKey == "tmdb" && int.TryParse(_item.ProviderId, out var tmdbId)
                => _wantList.IsInList(tmdbId),
            "Music" => _wantList.IsAlbumInList(_item.Secondary ?? "", _item.Title),
            "Book" => _wantList.IsBookInList(_item.Title, _item.Secondary),
            "Audiobook" => _wantList.IsAudiobookInList(_item.Title, _item.Secondary),
            "Comic" => _wantList.IsComicSeriesInList(_item.Title),
            _ => false,
        };
    }

    /// <summary>
    /// An unrecognised content type matches no case, so the loading text is shown and hidden with
    /// nothing loaded.
    /// </summary>
    private async Task LoadFullDetailsAsync()
    {
        LoadingText.Visibility = Visibility.Visible;
        try
        {
            switch (_item.ContentType)
            {
                case "Movie": await LoadMovieDetailsAsync(); break;
                case "TV":    await LoadTvDetailsAsync();    break;
                case "Music": await LoadMusicDetailsAsync(); break;
                case "Book":  await LoadBookDetailsAsync();  break;
                case "Audiobook": await LoadAudiobookDetailsAsync(); break;
                case "Comic": await LoadComicDetailsAsync(); break;
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; any fields a loader set before it threw stay on screen.
            _log($"[MetadataSearchDetail] Failed to load details: {ex.Message}");
        }
        finally
        {
            LoadingText.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadMovieDetailsAsync()
    {
        // Without a numeric TMDB id there is nothing to query, so even the poster lookup is
        // skipped.
        if (_item.ProviderKey != "tmdb" || !int.TryParse(_item.ProviderId, out int tmdbId)) return;
        var details = await _tmdb.GetMovieDetailsAsync(tmdbId);
        if (details is not null)
        {
            // A zero average counts as unrated; 7.46 would show as "7.5 / 10".
            RatingText.Text = details.VoteAverage > 0 ? $"{details.VoteAverage:F1} / 10" : "—";
            GenresText.Text  = details.Genres.Count > 0
                ? string.Join(", ", details.Genres.Select(g => g.Name))
                : "—";
            ExtraLabel1.Text = "Director"; ExtraValue1.Text = details.Director ?? "—";
            ExtraLabel2.Text = "Runtime";  ExtraValue2.Text = details.Runtime.HasValue ? $"{details.Runtime.Value} min" : "—";
            if (!string.IsNullOrEmpty(details.Overview))
                OverviewText.Text = details.Overview;
        }
        // Runs even when the details call returned null; the first candidate is taken as the best
        // poster.
        var candidates = await _artAggregator.GetMoviePosterCandidatesAsync(tmdbId, App.Settings.PreferredLanguageCode);
        var poster = candidates.FirstOrDefault()?.Url;
        if (!string.IsNullOrEmpty(poster))
        {
            _resolvedCoverUrl = poster;
            TrySetPoster(poster);
        }
    }

    private async Task LoadTvDetailsAsync()
    {
        // At most one of the two ids gets set, because ProviderKey holds a single provider.
        int? tmdbId = null, tvdbId = null;
        if (_item.ProviderKey == "tmdb" && int.TryParse(_item.ProviderId, out var t))  tmdbId = t;
        if (_item.ProviderKey == "tvdb" && int.TryParse(_item.ProviderId, out var v))  tvdbId = v;

        if (tmdbId.HasValue)
        {
            var details = await _tmdb.GetSeriesDetailsAsync(tmdbId.Value);
            if (details is not null)
            {
                RatingText.Text = details.VoteAverage > 0 ? $"{details.VoteAverage:F1} / 10" : "—";
                GenresText.Text = details.Genres.Count > 0 ? string.Join(", ", details.Genres.Select(g => g.Name)) : "—";
                ExtraLabel1.Text = "Status";   ExtraValue1.Text = details.Status ?? "—";
                ExtraLabel2.Text = "Seasons";  ExtraValue2.Text = details.NumberOfSeasons > 0 ? details.NumberOfSeasons.ToString() : "—";
                if (!string.IsNullOrEmpty(details.Overview))
                    OverviewText.Text = details.Overview;
            }
        }
        else if (tvdbId.HasValue)
        {
            var details = await _tvdb.GetSeriesDetailsAsync(tvdbId.Value);
            if (details is not null)
            {
                // TVDB's score is shown without a "/ 10" scale, for example 7.56 as "7.6".
                RatingText.Text = details.Score > 0 ? $"{details.Score:F1}" : "—";
                GenresText.Text = details.Genres.Count > 0 ? string.Join(", ", details.Genres.Select(g => g.Name)) : "—";
                ExtraLabel1.Text = "Status";   ExtraValue1.Text = details.Status?.Name ?? "—";
                ExtraLabel2.Text = "Runtime";  ExtraValue2.Text = details.AverageRuntime.HasValue ? $"{details.AverageRuntime.Value} min" : "—";
                if (!string.IsNullOrEmpty(details.Overview))
                    OverviewText.Text = details.Overview;
            }
        }

        // When only a TVDB id exists, 0 is passed in place of the TMDB id.
        var candidates = await _artAggregator.GetTvPosterCandidatesAsync(tmdbId ?? 0, tvdbId, App.Settings.PreferredLanguageCode);
        var poster = candidates.FirstOrDefault()?.Url;
        if (!string.IsNullOrEmpty(poster))
        {
            _resolvedCoverUrl = poster;
            TrySetPoster(poster);
        }
    }

    private async Task LoadMusicDetailsAsync()
    {
        // Dispatch by provider: MusicBrainz release group or Deezer album.
        if (_item.ProviderKey == "musicbrainz")
        {
            // Disposed when this if-block ends, after the art lookup below.
            using var mb = new MusicBrainzClient(_log);
            MusicAlbumDetails? details = await mb.GetReleaseGroupDetailsAsync(_item.ProviderId);
            string? title = _item.Title, artist = _item.Secondary;
            if (details is not null)
            {
                GenresText.Text = details.Genres.Count > 0 ? string.Join(", ", details.Genres) : "—";
                // Prefers the artist MusicBrainz returned, then the search result's Secondary,
                // then a dash; MusicBrainz items leave the second extra pair untouched.
                ExtraLabel1.Text = "Artist"; ExtraValue1.Text = details.Artist ?? artist ?? "—";
                title  = details.Title  ?? title;
                artist = details.Artist ?? artist;
            }
            // The art search uses the merged title and artist, so MusicBrainz values win over the
            // search result's where present.
            if (!string.IsNullOrEmpty(title))
            {
                var candidates = await _artAggregator.GetAlbumArtCandidatesAsync(title, artist);
                var cover = candidates.FirstOrDefault()?.Url;
                if (!string.IsNullOrEmpty(cover))
                {
                    _resolvedCoverUrl = cover;
                    TrySetPoster(cover);
                }
            }
        }
        else
        {
            // Deezer: fetch album details, including the tracklist for display.
            MusicAlbumDetails? album = await _deezer.GetAlbumMetadataDetailsAsync(_item.ProviderId);
            // A failed Deezer lookup leaves the search-result fields and cover as they were.
            if (album is null) return;
            if (album.Year.HasValue) YearText.Text = album.Year.Value.ToString();
            GenresText.Text = album.Genres.Count > 0 ? string.Join(", ", album.Genres) : "—";
            ExtraLabel1.Text = "Label"; ExtraValue1.Text = album.Label ?? "—";
            ExtraLabel2.Text = "Tracks"; ExtraValue2.Text = album.Tracks.Count > 0 ? album.Tracks.Count.ToString() : "—";
            if (album.Tracks.Count > 0)
            {
                OverviewHeader.Text = "Tracklist";
                // With a tracklist to show, it takes the place of the overview text under the same
                // header.
                OverviewText.Visibility = Visibility.Collapsed;
                TracklistList.ItemsSource = album.Tracks
                    .OrderBy(t => t.DiscNumber).ThenBy(t => t.TrackNumber)
                    .Select(t => new TrackRow(
                        album.Tracks.Any(o => o.DiscNumber != t.DiscNumber)
                            ? $"{t.DiscNumber}-{t.TrackNumber:00}"
                            : $"{t.TrackNumber}.",
                        t.Title))
                    .ToList();
                TracklistList.Visibility = Visibility.Visible;
            }
            // Deezer falls back only to the search cover, with no art-aggregator search.
            string? cover = album.CoverUrl ?? _item.CoverUrl;
            if (!string.IsNullOrEmpty(cover))
            {
                _resolvedCoverUrl = cover;
                TrySetPoster(cover);
            }
        }
    }

    private async Task LoadBookDetailsAsync()
    {
        BookDetails? details = await _metaService.GetBookDetailsAsync(_item.ProviderKey, _item.ProviderId);
        // Returning here leaves _resolvedIsbn and the series fields null for the want-list add.
        if (details is null) return;
        ExtraLabel1.Text = "Author";    ExtraValue1.Text = details.Author   ?? _item.Secondary ?? "—";
        ExtraLabel2.Text = "Publisher"; ExtraValue2.Text = details.Publisher ?? "—";
        // Shows the series with its position when known, e.g. series "Dune" at 2 gives "Dune #2"
        // and at 2.5 gives "Dune #2.5"; a series without a position shows its name alone.
        ExtraLabel3.Text = "Series";    ExtraValue3.Text = !string.IsNullOrEmpty(details.Series)
            ? (details.SeriesPosition.HasValue ? $"{details.Series} #{details.SeriesPosition}" : details.Series!)
            : "—";
        GenresText.Text = details.Genres.Count > 0 ? string.Join(", ", details.Genres) : "—";

        // Stash the ISBN/series for the Add-to-Wantlist path — BookDetails carries
        // richer info than the search result item.
        _resolvedIsbn = details.Isbn;
        _resolvedSeriesName = details.Series;
        _resolvedSeriesPosition = details.SeriesPosition;

        if (!string.IsNullOrEmpty(details.Description))
            OverviewText.Text = details.Description;

        // Cover order is provider details, then the search result, then the first art-aggregator
        // candidate searched by title, author and ISBN.
        string? cover = details.CoverUrl ?? _item.CoverUrl;
        if (string.IsNullOrEmpty(cover))
        {
            var candidates = await _artAggregator.GetBookArtCandidatesAsync(
                _item.Title, details.Author ?? _item.Secondary, details.Isbn);
            cover = candidates.FirstOrDefault()?.Url;
        }
        if (!string.IsNullOrEmpty(cover))
        {
            _resolvedCoverUrl = cover;
            TrySetPoster(cover);
        }
    }

    private async Task LoadAudiobookDetailsAsync()
    {
        // Mirrors the book loader, but shows the narrator and resolves an ASIN instead of an ISBN.
        AudiobookDetails? details = await _metaService.GetAudiobookDetailsAsync(_item.ProviderKey, _item.ProviderId);
        if (details is null) return;
        ExtraLabel1.Text = "Author";   ExtraValue1.Text = details.Author   ?? _item.Secondary ?? "—";
        ExtraLabel2.Text = "Narrator"; ExtraValue2.Text = details.Narrator ?? "—";
        ExtraLabel3.Text = "Series";   ExtraValue3.Text = !string.IsNullOrEmpty(details.Series)
            ? (details.SeriesPosition.HasValue ? $"{details.Series} #{details.SeriesPosition}" : details.Series!)
            : "—";
        GenresText.Text = details.Genres.Count > 0 ? string.Join(", ", details.Genres) : "—";

        // Stash ASIN/series for the Wantlist add path.
        _resolvedAsin = details.Asin;
        _resolvedSeriesName = details.Series;
        _resolvedSeriesPosition = details.SeriesPosition;

        if (!string.IsNullOrEmpty(details.Overview))
            OverviewText.Text = details.Overview;

        string? cover = details.CoverUrl ?? _item.CoverUrl;
        if (string.IsNullOrEmpty(cover))
        {
            var candidates = await _artAggregator.GetAudiobookArtCandidatesAsync(
                _item.Title, details.Author ?? _item.Secondary, details.Asin);
            cover = candidates.FirstOrDefault()?.Url;
        }
        if (!string.IsNullOrEmpty(cover))
        {
            _resolvedCoverUrl = cover;
            TrySetPoster(cover);
        }
    }

    private async Task LoadComicDetailsAsync()
    {
        // Comics resolve no ISBN, ASIN or series, so their want-list entry uses only title and
        // cover.
        ComicDetails? details = await _metaService.GetComicDetailsAsync(_item.ProviderKey, _item.ProviderId, null);
        if (details is null) return;
        ExtraLabel1.Text = "Publisher"; ExtraValue1.Text = details.Publisher ?? _item.Secondary ?? "—";
        ExtraLabel2.Text = "Started";   ExtraValue2.Text = details.StartYear?.ToString() ?? "—";
        if (!string.IsNullOrEmpty(details.Description))
            OverviewText.Text = details.Description;

        // Comic covers fall back only to the search cover, with no art-aggregator search.
        string? cover = details.CoverUrl ?? _item.CoverUrl;
        if (!string.IsNullOrEmpty(cover))
        {
            _resolvedCoverUrl = cover;
            TrySetPoster(cover);
        }
    }

    /// <summary>
    /// Called up to twice per window: once with the search cover and again if a loader finds
    /// another, the later call replacing the image.
    /// </summary>
    private void TrySetPoster(string url)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // A malformed or relative URL throws here and is swallowed by the catch, leaving any
            // earlier poster and the placeholder as they were.
            bmp.UriSource = new Uri(url);
            // OnLoad keeps the decoded image in memory instead of reading from the source again
            // later.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.None;
            bmp.EndInit();
            PosterImg.Source = bmp;
            PosterPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Broken URL — leave placeholder in place.
        }
    }

    /// <summary>
    /// Builds the want-list entry from the search result plus whatever the detail loaders have
    /// resolved so far.
    /// </summary>
    private void AddToWantList_Click(object sender, RoutedEventArgs e)
    {
        bool added = _item.ContentType switch
        {
            "Movie" or "TV" => AddMovieOrTv(),
            "Music" => _wantList.AddMissingAlbum(
                artist: _item.Secondary ?? "",
                album: _item.Title,
                year: _item.Year,
                filePaths: null,
                coverUrl: _resolvedCoverUrl,
                mbReleaseGroupId: _item.ProviderKey == "musicbrainz" ? _item.ProviderId : null),
            "Book" => _wantList.AddMissingBook(
                title: _item.Title,
                author: _item.Secondary,
                isbn: _resolvedIsbn,
                series: _resolvedSeriesName,
                seriesPosition: _resolvedSeriesPosition,
                year: _item.Year,
                coverUrl: _resolvedCoverUrl),
            "Audiobook" => _wantList.AddMissingAudiobook(
                title: _item.Title,
                author: _item.Secondary,
                asin: _resolvedAsin,
                series: _resolvedSeriesName,
                seriesPosition: _resolvedSeriesPosition,
                year: _item.Year,
                coverUrl: _resolvedCoverUrl),
            "Comic" => _wantList.AddMissingComicSeries(
                title: _item.Title,
                issueCount: null,
                coverUrl: _resolvedCoverUrl),
            _ => false,
        };

        // On success the button is disabled so the same item cannot be added twice from this
        // window.
        if (added)
        {
            AddToWantListButton.IsEnabled = false;
            WantListStatus.Text = "Added to Wantlist!";
            _log($"[MetadataSearch] Added to Wantlist: {_item.Title}");
        }
        else
        {
            // A false result is shown as already listed and the button stays enabled, including
            // for content types no arm handles.
            WantListStatus.Text = "Already in Wantlist";
        }
    }

    /// <summary>
    /// Builds a WantListItem from the search result and tags it with whichever provider id parses.
    /// </summary>
    private bool AddMovieOrTv()
    {
        var wantItem = new WantListItem
        {
            Title = _item.Title,
            MediaType = _item.ContentType,  // "Movie" or "TV"
            PosterUrl = _resolvedCoverUrl ?? "",
            Overview = _item.Overview ?? "",
            ReleaseYear = _item.Year,
        };

        // A TMDB id takes priority; if the provider is neither or the id is not numeric, the item
        // is added with no provider id.
        if (_item.ProviderKey == "tmdb" && int.TryParse(_item.ProviderId, out int tmdbId))
            wantItem.TmdbId = tmdbId;
        else if (_item.ProviderKey == "tvdb" && int.TryParse(_item.ProviderId, out int tvdbId))
            wantItem.TvdbId = tvdbId;

        return _wantList.TryAddItem(wantItem);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One tracklist row: the disc/track label built in LoadMusicDetailsAsync and the track title.
    /// </summary>
    private sealed record TrackRow(string Number, string Title);
}
