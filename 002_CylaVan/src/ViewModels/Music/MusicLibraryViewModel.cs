/*
 * Drives a three-level drill-down from artists to albums to tracks. LoadArtistsAsync fills
 * Artists, and ApplyFilters derives FilteredArtists and the header from it. NavigateToArtistAsync
 * loads that artist's albums and then the missing-album list from the optional discography
 * service. A version counter lets a superseded load drop its results. Tracks are not loaded here;
 * callers push them in with SetTracks after NavigateToAlbum. NavigateBack moves up one level,
 * while NavigateToRoot clears the tracks, albums and both selections.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CylaVan.Services;
using CylaVan.Services.Data;

namespace CylaVan.ViewModels.Music;

/// <summary>
/// ViewModel for the Music Library screen. Owns navigation state and card/row collections.
/// </summary>
public class MusicLibraryViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly MusicLibraryOperations            _ops;
    private readonly Action<string>                    _log;
    private readonly Dispatcher                        _dispatcher;
    /// <summary>
    /// Optional. When it is null, LoadMissingAlbumsAsync leaves MissingAlbums empty.
    /// </summary>
    private readonly MusicDiscographyService?          _discography;

    /// <summary>
    /// Collection changes do not raise this property. Only LoadMissingAlbumsAsync notifies it
    /// explicitly.
    /// </summary>
    public bool HasMissingAlbums => MissingAlbums.Count > 0;

    public MusicLibraryViewModel(
        MusicLibraryOperations   ops,
        Action<string>           log,
        Dispatcher               dispatcher,
        MusicDiscographyService? discography = null)
    {
        _ops        = ops;
        _log        = log;
        _dispatcher = dispatcher;
        _discography = discography;
    }

    // -------------------------------------------------------------------------
    // Observable collections
    // -------------------------------------------------------------------------

    public ObservableCollection<MusicArtistCardViewModel> Artists         { get; } = [];
    /// <summary>
    /// Contains the same artist card instances as Artists, filtered and reordered by ApplyFilters.
    /// </summary>
    public ObservableCollection<MusicArtistCardViewModel> FilteredArtists { get; } = [];
    public ObservableCollection<MusicAlbumCardViewModel>  Albums          { get; } = [];
    public ObservableCollection<MusicTrackRowViewModel>   Tracks          { get; } = [];
    public ObservableCollection<MissingAlbumViewModel>    MissingAlbums   { get; } = [];

    // -------------------------------------------------------------------------
    // Navigation state
    // -------------------------------------------------------------------------

    private MusicLevel         _currentLevel = MusicLevel.Artists;
    private MusicNavDirection  _navDirection = MusicNavDirection.Forward;
    private MusicArtistCardViewModel? _selectedArtist;
    private MusicAlbumCardViewModel?  _selectedAlbum;
    /// <summary>
    /// Incremented by each NavigateToArtistAsync call and compared after its await, so only the
    /// most recent album load applies its results.
    /// </summary>
    private int                       _albumLoadVersion;

    public MusicLevel CurrentLevel
    {
        get => _currentLevel;
        private set { _currentLevel = value; Notify(nameof(CurrentLevel)); }
    }

    public MusicNavDirection NavigationDirection
    {
        get => _navDirection;
        private set { _navDirection = value; Notify(nameof(NavigationDirection)); }
    }

    public MusicArtistCardViewModel? SelectedArtist
    {
        get => _selectedArtist;
        // BreadcrumbArtist is computed from this field and is raised alongside it.
        private set { _selectedArtist = value; Notify(nameof(SelectedArtist)); Notify(nameof(BreadcrumbArtist)); }
    }

    public MusicAlbumCardViewModel? SelectedAlbum
    {
        get => _selectedAlbum;
        private set { _selectedAlbum = value; Notify(nameof(SelectedAlbum)); Notify(nameof(BreadcrumbAlbum)); }
    }

    private bool _isGridModeArtists = true;
    public bool IsGridModeArtists
    {
        get => _isGridModeArtists;
        set { _isGridModeArtists = value; Notify(nameof(IsGridModeArtists)); }
    }

    private string _artistHeaderText = "";
    public string ArtistHeaderText
    {
        get => _artistHeaderText;
        private set { _artistHeaderText = value; Notify(nameof(ArtistHeaderText)); }
    }

    public string BreadcrumbArtist => _selectedArtist?.Name ?? "";
    public string BreadcrumbAlbum  => _selectedAlbum?.DisplayName ?? "";

    // -------------------------------------------------------------------------
    // Filters
    // -------------------------------------------------------------------------

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Each change reruns ApplyFilters immediately.
        set { _searchText = value; Notify(nameof(SearchText)); Notify(nameof(IsSearchActive)); ApplyFilters(); }
    }

    public bool IsSearchActive => !string.IsNullOrEmpty(_searchText);

    private string _sortMode = "Name";
    public string SortMode
    {
        get => _sortMode;
        // "Albums" and "Size" are recognised. Any other value sorts by name, and the setter raises
        // no change event.
        set { _sortMode = value; ApplyFilters(); }
    }

    // -------------------------------------------------------------------------
    // Data loading
    // -------------------------------------------------------------------------

    public async Task LoadArtistsAsync()
    {
        // Both lists are cleared before the await, so views are empty while loading.
        Artists.Clear();
        FilteredArtists.Clear();

        var entries = await _ops.LoadArtistsAsync();
        foreach (var e in entries)
            Artists.Add(new MusicArtistCardViewModel { SourceEntry = e });

        ApplyFilters();
        _log($"[MusicLibrary] Loaded {Artists.Count} artists");
    }

    public async Task NavigateToArtistAsync(MusicArtistCardViewModel artist)
    {
        // Selection, direction and level are set before the albums load, so the albums view opens
        // at once and fills when the data arrives.
        SelectedArtist        = artist;
        NavigationDirection   = MusicNavDirection.Forward;
        CurrentLevel          = MusicLevel.Albums;
        Albums.Clear();

        // Suppose artist A is opened (version 1) and then artist B (version 2) before A's albums
        // return. A's results then fail the check and are dropped. They are also dropped if the
        // selection no longer refers to this card, for example after NavigateBack set it to null.
        var version = ++_albumLoadVersion;
        var albums = await _ops.GetAlbumsAsync(artist.SourceEntry);
        if (version != _albumLoadVersion || !ReferenceEquals(_selectedArtist, artist)) return;
        foreach (var a in albums)
            Albums.Add(new MusicAlbumCardViewModel { SourceEntry = a });

        _log($"[MusicLibrary] Artist → Albums: \"{artist.Name}\" ({Albums.Count} albums)");
        // Runs only after the albums were applied. A superseded load returns early and never
        // reaches it.
        await LoadMissingAlbumsAsync(artist);
    }

    public async Task LoadMissingAlbumsAsync(MusicArtistCardViewModel artist)
    {
        // Cleared and notified first, so a previous artist's list disappears even when the early
        // return below is taken.
        MissingAlbums.Clear();
        Notify(nameof(HasMissingAlbums));

        if (_discography is null || artist.SourceEntry.DbArtistId is null)
            return;

        // Errors are logged and swallowed. Any entries added before the failure stay, and the
        // notification below still runs.
        try
        {
            var releases = await _discography.GetMissingAlbumsForArtistAsync(artist.SourceEntry.DbArtistId.Value);
            foreach (var r in releases)
                MissingAlbums.Add(new MissingAlbumViewModel
                {
                    DbReleaseId             = r.Id,
                    ArtistName              = r.ArtistName,
                    AlbumTitle              = r.Title,
                    ReleaseYear             = r.ReleaseYear,
                    AlbumType               = r.AlbumType,
                    CoverUrl                = r.CoverUrl,
                    MusicBrainzReleaseGroupId = r.MusicBrainzReleaseGroupId,
                });
        }
        catch (Exception ex)
        {
            _log($"[MusicLibrary] LoadMissingAlbums error: {ex.Message}");
        }

        Notify(nameof(HasMissingAlbums));
    }

    public void NavigateToAlbum(MusicAlbumCardViewModel album)
    {
        // Only switches level and empties Tracks. The track list fills when the caller later
        // passes tracks to SetTracks.
        SelectedAlbum      = album;
        NavigationDirection = MusicNavDirection.Forward;
        CurrentLevel        = MusicLevel.Tracks;
        Tracks.Clear();
    }

    public void SetTracks(IEnumerable<MusicTrackInfo> tracks)
    {
        // Replaces the current rows entirely rather than appending.
        Tracks.Clear();
        foreach (var t in tracks)
            Tracks.Add(new MusicTrackRowViewModel { Source = t });
    }

    public async Task RefreshAlbumsAsync()
    {
        // Does nothing without a selected artist. Reloads only albums; the missing-album list is
        // left as it is.
        if (_selectedArtist is null) return;
        Albums.Clear();
        var albums = await _ops.GetAlbumsAsync(_selectedArtist.SourceEntry);
        foreach (var a in albums)
            Albums.Add(new MusicAlbumCardViewModel { SourceEntry = a });
    }

    // -------------------------------------------------------------------------
    // Navigation helpers
    // -------------------------------------------------------------------------

    public void NavigateBack()
    {
        // From the Artists level, only the direction changes, since neither case matches.
        NavigationDirection = MusicNavDirection.Back;
        switch (_currentLevel)
        {
            case MusicLevel.Albums:
                // Going up from albums drops the album list and the artist selection.
                CurrentLevel = MusicLevel.Artists;
                Albums.Clear();
                SelectedArtist = null;
                break;
            case MusicLevel.Tracks:
                // Going up from tracks keeps the album list and artist, dropping only tracks and
                // the album selection.
                CurrentLevel = MusicLevel.Albums;
                Tracks.Clear();
                SelectedAlbum = null;
                break;
        }
    }

    public void NavigateToRoot()
    {
        // Clears both levels below the root in one step, whatever the current level is.
        NavigationDirection = MusicNavDirection.Back;
        Tracks.Clear();
        Albums.Clear();
        SelectedAlbum  = null;
        SelectedArtist = null;
        CurrentLevel   = MusicLevel.Artists;
    }

    // -------------------------------------------------------------------------
    // Filtering / sorting
    // -------------------------------------------------------------------------

    public void ApplyFilters()
    {
        IEnumerable<MusicArtistCardViewModel> query = Artists.AsEnumerable();

        // Unlike the movie search, only the artist name is matched.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var term = _searchText.Trim();
            query = query.Where(a => a.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        query = _sortMode switch
        {
            "Albums" => query.OrderByDescending(a => a.AlbumCount).ThenBy(a => a.Name),
            "Size"   => query.OrderByDescending(a => a.SourceEntry.SizeBytes),
            _        => query.OrderBy(a => a.Name),
        };

        var filtered = query.ToList();
        FilteredArtists.Clear();
        foreach (var a in filtered) FilteredArtists.Add(a);

        var total    = Artists.Count;
        var filteredCount = filtered.Count;
        // For example, 5 matches out of 80 gives "Music Library — 5 of 80 artists".
        ArtistHeaderText = filteredCount == total
            ? $"Music Library — {total} artists"
            : $"Music Library — {filteredCount} of {total} artists";
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>Row view-model for a single track.</summary>
public class MusicTrackRowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Every property reads through to Source, set once at initialization, so rows show fixed
    /// values and raise no change events.
    /// </summary>
    public MusicTrackInfo Source { get; init; } = new();

    public string TrackLabel => Source.TrackLabel;
    public string Title      => Source.Title;
    public string Duration   => Source.Duration;
    public string Artist     => Source.Artist;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
