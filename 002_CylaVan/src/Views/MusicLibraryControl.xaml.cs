/*
 * Runs a three-level music browser (artists, then one artist's albums, then one album's tracks)
 * whose lists and current level live in a view model created on first load. Property changes from
 * that view model are routed to methods that switch panels, toggle grid or list mode and show the
 * missing-albums section. Each context menu is rebuilt from the current selection when it opens,
 * and its items call back into this control's edit, fetch, art, delete and reorganize methods.
 * Those methods show dialogs, call the operations object or the metadata, art and discography
 * services, report through the status line or an info dialog, then reload the affected level. A
 * reachability cache is refreshed at the start of every scan and is consulted for offline checks
 * and for the empty-state message.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CylaVan.Models;
using CylaVan.Services;
using CylaVan.Services.ContextMenus;
using CylaVan.ViewModels.Music;

namespace CylaVan.Views;

/// <summary>
/// The music library tab: artists, an artist's albums with the missing ones below, an album's tracks.
/// The view model holds the lists and the level; this control loads an album's tracks itself and runs
/// the menu actions, which end in MusicLibraryOperations and the metadata, art and discography services.
/// </summary>
public partial class MusicLibraryControl : UserControl
{
    /// <summary>
    /// Length of the slide-in animation that ShowLevel starts on the incoming panel, in
    /// milliseconds.
    /// </summary>
    private const double SlideDurationMs = 200;

    private readonly AppSettings _settings;
    private readonly MetadataService _metadata;
    private readonly MusicBrainzClient _musicBrainz;
    private readonly ArtAggregatorService _art;
    /// <summary>
    /// Optional. When null, the Discography and Upcoming buttons are collapsed and the discography
    /// fetch after an artist lookup is skipped.
    /// </summary>
    private readonly MusicDiscographyService? _discography;
    /// <summary>
    /// Optional. When null, the artist and album menus get no reorganize action, and
    /// ReorganizeAsync returns at once.
    /// </summary>
    private readonly PathBuilderService? _pathBuilder;
    private readonly Action<string> _log;
    private readonly MusicLibraryOperations _ops;
    /// <summary>
    /// Shared by the empty-state resolver, the menu offline checks and the delete calls;
    /// RefreshAsync runs at the start of ScanAndReloadAsync.
    /// </summary>
    private readonly LibraryReachabilityCache _reach = new();
    private readonly LibraryDeleteHelper _deleteHelper;
    private readonly MusicArtistMenuBuilder _artistMenu;
    private readonly MusicAlbumMenuBuilder _albumMenu;
    private readonly MusicTrackMenuBuilder _trackMenu;
    /// <summary>Created in Control_Loaded; handlers that can run earlier check it for null.</summary>
    private MusicLibraryViewModel _vm = null!;
    /// <summary>
    /// True only while ScanAndReloadAsync is awaiting its steps. It is passed to EmptyStateResolver
    /// as isLoading.
    /// </summary>
    private bool _loading;

    public MusicLibraryControl(AppSettings settings, MetadataService metadata, MusicBrainzClient musicBrainz,
        ArtAggregatorService artAggregator, Action<string> log,
        MusicDiscographyService? discography = null, PathBuilderService? pathBuilder = null)
    {
        InitializeComponent();
        _settings = settings;
        _metadata = metadata;
        _musicBrainz = musicBrainz;
        _art = artAggregator;
        _discography = discography;
        _pathBuilder = pathBuilder;
        _log = log;
        // Every library read and write goes through this one operations object, which uses the
        // shared database factory from App.
        _ops = new MusicLibraryOperations(settings, App.DbFactory, log);
        _deleteHelper = new LibraryDeleteHelper(log);
        // Visibility is set once here. The discography buttons need a discography service, and
        // Upcoming also needs UpcomingMusicEnabled, so a later settings change does not affect a
        // control that already exists.
        DiscographyButton.Visibility = discography is null ? Visibility.Collapsed : Visibility.Visible;
        UpcomingButton.Visibility = discography is null || !settings.Music.UpcomingMusicEnabled ? Visibility.Collapsed : Visibility.Visible;
        // The lambda reads _vm when it is clicked, not now, so it uses the view model that
        // Control_Loaded creates later.
        ArtistsEmptyState.ActionClicked += (_, _) => _vm.SearchText = "";
        // Each list gets a placeholder menu so the opening event has one to replace with the built menu.
        foreach (var list in new FrameworkElement[] { ArtistsGrid, ArtistsList, AlbumsList, MissingList, TracksList })
            list.ContextMenu = new ContextMenu();

        // Menu builders get callbacks instead of a reference to the control. The reorganize slot
        // is null without a path builder, so the builder gets no action for it. IsOffline is
        // evaluated against the reachability cache whenever a menu is built.
        _artistMenu = new MusicArtistMenuBuilder(
            EditArtist,
            FetchArtistAsync,
            DeleteArtistAsync,
            pathBuilder is null ? null : a => _ = ReorganizeAsync(a.FolderPath))
        { IsOffline = a => _reach.IsOffline(a.FolderPath) };
        // FetchAndCompareAsync and ReorganizeAsync are started with a discard so they fit an
        // Action. The last callback flips the album's managed-manually flag through the operations
        // object.
        _albumMenu = new MusicAlbumMenuBuilder(
            EditAlbum,
            a => _ = FetchAndCompareAsync(a),
            DownloadArtAsync,
            AssignArtAsync,
            DeleteAlbumAsync,
            pathBuilder is null ? null : a => _ = ReorganizeAsync(a.FolderPath),
            a => _ops.ToggleManagedManually(a.SourceEntry))
        { IsOffline = a => _reach.IsOffline(a.FolderPath) };
        // Tracks have a single menu action: batch tag editing of the selected rows.
        _trackMenu = new MusicTrackMenuBuilder(EditTracksAsync);
    }

    /// <summary>
    /// Looked up on each use because the control has no window until it is in a visual tree; before
    /// then this is null.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    private async void Control_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again when the tab is re-shown; the first time creates the view model and loads.
        if (_vm != null) return;
        // The handlers are attached before DataContext is set and before the first scan, so
        // changes raised during the initial load reach ShowLevel, ShowMissing and
        // UpdateEmptyState.
        _vm = new MusicLibraryViewModel(_ops, _log, Dispatcher, _discography);
        _vm.PropertyChanged += Vm_PropertyChanged;
        // The collection can change without HasMissingAlbums changing (for example 3 items
        // dropping to 2), so the header count is refreshed on every collection change as well.
        _vm.MissingAlbums.CollectionChanged += (_, _) => ShowMissing();
        DataContext = _vm;
        await ScanAndReloadAsync();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four property names drive code-behind; other names are ignored here.
        switch (e.PropertyName)
        {
            case nameof(MusicLibraryViewModel.CurrentLevel): ShowLevel(); break;
            case nameof(MusicLibraryViewModel.IsGridModeArtists): ShowArtistMode(); break;
            case nameof(MusicLibraryViewModel.HasMissingAlbums): ShowMissing(); break;
            // A change to ArtistHeaderText is the trigger for re-checking whether the filtered
            // artist list is empty.
            case nameof(MusicLibraryViewModel.ArtistHeaderText): UpdateEmptyState(); break;
        }
    }

    // ── Loading ───────────────────────────────────────────────────────────────

    /// <summary>Scans the Music libraries into the database, then shows the artists.</summary>
    private async Task ScanAndReloadAsync()
    {
        Status("Scanning music libraries…");
        // _loading is set before the first UpdateEmptyState, so an empty list is resolved as
        // loading during the scan. The finally clears it even if a step throws; in that case the
        // exception goes to the caller and the two lines after the block do not run.
        _loading = true;
        UpdateEmptyState();
        try
        {
            // The reachability refresh comes first, so the empty-state check after loading sees
            // current folder state. The sync must finish before LoadArtistsAsync reads the
            // database.
            await _reach.RefreshAsync(LibraryFolders.For(_settings.Libraries, "Music"));
            await _ops.SyncAsync();
            await _vm.LoadArtistsAsync();
        }
        finally { _loading = false; }
        UpdateEmptyState();
        Status("");
    }

    private void UpdateEmptyState()
    {
        if (_vm == null) return;
        // Empty can mean that no library exists or that the search matched nothing; the resolver
        // gets the search text and folder existence so it can pick the message.
        bool empty = _vm.FilteredArtists.Count == 0;
        ArtistsEmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty)
            ArtistsEmptyState.Apply(EmptyStateResolver.Resolve(
                medium: "music",
                singularNoun: "artist",
                libraryFolders: LibraryFolders.For(_settings.Libraries, "Music"),
                isLoading: _loading,
                searchText: _vm.SearchText,
                folderExists: _reach.Exists));
    }

    private async void EnterArtist(MusicArtistCardViewModel artist)
    {
        // The status names the artist until NavigateToArtistAsync completes, then it is cleared.
        Status("Loading " + artist.Name + "…");
        await _vm.NavigateToArtistAsync(artist);
        Status("");
    }

    private async void EnterAlbum(MusicAlbumCardViewModel album)
    {
        // Navigation happens first, so the tracks panel slides in at once; the track list is
        // filled when GetTracksAsync returns.
        _vm.NavigateToAlbum(album);
        _vm.SetTracks(await _ops.GetTracksAsync(album.SourceEntry));
    }

    private async Task ReloadTracksAsync()
    {
        // Reads the selection at call time, so after a tag edit it reloads whichever album is
        // open. It does nothing when no album is selected.
        if (_vm.SelectedAlbum is { } album)
            _vm.SetTracks(await _ops.GetTracksAsync(album.SourceEntry));
    }

    // ── Levels ────────────────────────────────────────────────────────────────

    /// <summary>Shows the panel of the current level, sliding it in from the side the move came from.</summary>
    private void ShowLevel()
    {
        var level = _vm.CurrentLevel;
        // Artists hides both breadcrumb segments, Albums shows only the artist segment, and Tracks
        // shows both; the grid/list toggle exists only at the artist level.
        BreadcrumbArtistSegment.Visibility = level == MusicLevel.Artists ? Visibility.Collapsed : Visibility.Visible;
        BreadcrumbAlbumSegment.Visibility = level == MusicLevel.Tracks ? Visibility.Visible : Visibility.Collapsed;
        ViewModeButton.Visibility = level == MusicLevel.Artists ? Visibility.Visible : Visibility.Collapsed;
        var incoming = level switch
        {
            MusicLevel.Albums => AlbumsPanel,
            MusicLevel.Tracks => TracksPanel,
            _ => ArtistsPanel,
        };
        foreach (var panel in new[] { ArtistsPanel, AlbumsPanel, TracksPanel })
            panel.Visibility = ReferenceEquals(panel, incoming) ? Visibility.Visible : Visibility.Collapsed;
        // ActualWidth is 0 before the first layout pass, so 1200 is used to keep the panel
        // starting off-screen. Forward starts at +width (right), back at -width (left); for
        // example, going back at width 900 animates X from -900 to 0.
        var width = ActualWidth > 0 ? ActualWidth : 1200.0;
        var from = _vm.NavigationDirection == MusicNavDirection.Forward ? width : -width;
        ((TranslateTransform)incoming.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(SlideDurationMs)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void ShowArtistMode()
    {
        ArtistsGrid.Visibility = _vm.IsGridModeArtists ? Visibility.Visible : Visibility.Collapsed;
        ArtistsList.Visibility = _vm.IsGridModeArtists ? Visibility.Collapsed : Visibility.Visible;
        // The label names the mode a click switches to, not the current one.
        ViewModeButton.Content = _vm.IsGridModeArtists ? "≣ List" : "⊞ Grid";
    }

    private void ShowMissing()
    {
        var v = _vm.HasMissingAlbums ? Visibility.Visible : Visibility.Collapsed;
        MissingHeader.Visibility = v;
        MissingList.Visibility = v;
        // The count is written even while hidden, so it is already current when the header becomes
        // visible.
        MissingHeader.Text = $"Missing albums ({_vm.MissingAlbums.Count})";
    }

    private void Status(string text) => StatusText.Text = text;

    private void Info(string text) => ThemedMessageDialog.ShowInfo(Owner, text, "Music");

    // ── Toolbar and breadcrumb ─────────────────────────────────────────────────

    private void ViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks can arrive before Loaded has created the view model.
        if (_vm != null) _vm.IsGridModeArtists = !_vm.IsGridModeArtists;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Returning to the artist level first means no artist or album view stays open over the
        // rescanned list.
        _vm.NavigateToRoot();
        await ScanAndReloadAsync();
    }

    /// <summary>Fetches every tracked artist's discography now, then re-reads the open artist's missing albums.</summary>
    private async void DiscographyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_discography is null || _vm == null) return;
        // The button is disabled while the refresh runs, so a second click cannot start another. A
        // failure is only logged, and the open artist's missing albums are still re-read
        // afterwards.
        DiscographyButton.IsEnabled = false;
        Status("Refreshing discographies…");
        try { await _discography.TriggerManualRefreshAsync(); }
        catch (Exception ex) { _log($"[MusicLibrary] Discography refresh failed: {ex.Message}"); }
        finally { DiscographyButton.IsEnabled = true; }
        Status("");
        if (_vm.SelectedArtist is { } artist) await _vm.LoadMissingAlbumsAsync(artist);
    }

    /// <summary>Lists the releases not in the library that come out within MusicSettings.UpcomingLookaheadDays.</summary>
    private async void UpcomingButton_Click(object sender, RoutedEventArgs e)
    {
        if (_discography is null) return;
        var today = DateTime.Today;
        // The range is from today to today plus the lookahead; with a lookahead of 14, that is
        // today through 14 days ahead. Each release becomes one line of the info dialog.
        var releases = await _discography.GetUpcomingReleasesAsync(today, today.AddDays(_settings.Music.UpcomingLookaheadDays));
        Info(releases.Count == 0
            ? $"No releases of tracked artists are due in the next {_settings.Music.UpcomingLookaheadDays} days."
            : string.Join("\n", releases.Select(r => $"{r.ReleaseDate}  {r.ArtistName} — {r.Title} ({r.AlbumType})")));
    }

    private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null) return;
        // The displayed text of the chosen item is the sort key. It falls back to "Name" when
        // nothing is selected or the item has no content.
        _vm.SortMode = (SortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Name";
    }

    private void BreadcrumbRoot_Click(object sender, RoutedEventArgs e) => _vm?.NavigateToRoot();

    private void BreadcrumbArtist_Click(object sender, RoutedEventArgs e)
    {
        // From Tracks, going back one level shows the artist's albums. At the Albums level this
        // click does nothing because that view is already showing.
        if (_vm?.CurrentLevel == MusicLevel.Tracks) _vm.NavigateBack();
    }

    // ── Lists ─────────────────────────────────────────────────────────────────

    private void Artists_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Shared by the grid and list forms of the artist view, so the item is read from whichever
        // Selector raised the event.
        if (((Selector)sender).SelectedItem is MusicArtistCardViewModel artist) EnterArtist(artist);
    }

    private void Albums_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AlbumsList.SelectedItem is MusicAlbumCardViewModel album) EnterAlbum(album);
    }

    private void Artists_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var list = (FrameworkElement)sender;
        // The built menu replaces the current one before WPF opens it. With nothing selected,
        // marking the event handled stops any menu from opening.
        if (((Selector)sender).SelectedItem is MusicArtistCardViewModel artist) list.ContextMenu = _artistMenu.Build(artist);
        else e.Handled = true;
    }

    private void Albums_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (AlbumsList.SelectedItem is MusicAlbumCardViewModel album) AlbumsList.ContextMenu = _albumMenu.Build(album);
        else e.Handled = true;
    }

    private void Tracks_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (TracksList.SelectedItem is MusicTrackRowViewModel track)
            TracksList.ContextMenu = _trackMenu.Build(track, TracksList.SelectedItems.Cast<MusicTrackRowViewModel>().ToList());
        else e.Handled = true;
    }

    /// <summary>A missing release can be ignored: it joins MusicSettings.IgnoredReleaseGroupIds and leaves the list.</summary>
    private void Missing_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Only rows that carry a release-group ID can be ignored; rows without one get no menu.
        if (MissingList.SelectedItem is not MissingAlbumViewModel { MusicBrainzReleaseGroupId: { } id } missing)
        {
            e.Handled = true;
            return;
        }
        var ignore = new MenuItem { Header = "🚫 Ignore This Release" };
        ignore.Click += async (_, _) =>
        {
            // The setting is saved at once. The missing list is then re-read for the open artist,
            // so the ignored release drops out.
            _settings.Music.IgnoredReleaseGroupIds.Add(id);
            _settings.Save();
            _log($"[MusicLibrary] Ignoring release group {id} (\"{missing.AlbumTitle}\")");
            if (_vm.SelectedArtist is { } artist) await _vm.LoadMissingAlbumsAsync(artist);
        };
        MissingList.ContextMenu = new ContextMenu { Items = { ignore } };
    }

    // ── Artist actions ────────────────────────────────────────────────────────

    private void EditArtist(MusicArtistCardViewModel artist)
    {
        var dlg = new BatchEditDialog("Edit Artist — " + artist.Name, _ops.ArtistFields(artist.SourceEntry)) { Owner = Owner };
        // Nothing is written on Cancel or when no field was changed; otherwise only the changed
        // fields are saved.
        if (dlg.ShowDialog() == true && dlg.ChangedFields.Count > 0)
            _ops.SaveArtistFields(artist.SourceEntry, dlg.ChangedFields);
    }

    /// <summary>
    /// Identifies the artist on MusicBrainz, then fetches its discography so the missing albums show.
    /// </summary>
    private async Task FetchArtistAsync(MusicArtistCardViewModel artist)
    {
        try
        {
            Status("Looking up " + artist.Name + " on MusicBrainz…");
            var match = await _ops.FetchArtistMetadataAsync(artist.SourceEntry, _musicBrainz);
            // A null match ends the action with a hint, and the discography fetch is skipped.
            if (match is null)
            {
                Status("");
                Info($"No MusicBrainz artist could be chosen for \"{artist.Name}\". Enter its MusicBrainz ID with Edit Metadata.");
                return;
            }
            // This needs both the service and the artist's database ID. Missing albums are re-read
            // only if this card is still the open artist, so a fetch started elsewhere does not
            // replace another artist's view.
            if (_discography != null && artist.SourceEntry.DbArtistId is int id)
            {
                Status("Fetching the discography of " + artist.Name + "…");
                await _discography.RefreshDiscographyForArtistAsync(id, CancellationToken.None);
                if (_vm.SelectedArtist == artist) await _vm.LoadMissingAlbumsAsync(artist);
            }
            // An unknown country or formation value prints as a question mark.
            Status($"{artist.Name}: MusicBrainz {match.Name} ({match.Country ?? "?"}, {match.Formed ?? "?"})");
        }
        catch (Exception ex)
        {
            Status("");
            _log($"[MusicLibrary] Artist fetch failed: {ex.Message}");
            Info("Fetching the artist failed: " + ex.Message);
        }
    }

    private async Task<bool> DeleteArtistAsync(MusicArtistCardViewModel artist)
    {
        // The helper gets a one-row preview, the database removal as a callback, the folder to
        // delete and the offline flag taken from the cache. ok is whatever the helper returns.
        var ok = await _deleteHelper.ConfirmAndDeleteAsync(
            "Delete Artist — " + artist.Name,
            [new PreviewRow { DisplayName = artist.Name, PathOrDetail = artist.FolderPath }],
            () => _ops.RemoveArtistAsync(artist.SourceEntry),
            [artist.FolderPath], Owner!, _reach.IsOffline(artist.FolderPath));
        if (ok)
        {
            // After a successful delete, the view returns to the root and the artist list is
            // reloaded from the database.
            _vm.NavigateToRoot();
            await _vm.LoadArtistsAsync();
        }
        return ok;
    }

    /// <summary>Moves the tracks under the folder to where the naming convention puts them, after a confirmation.</summary>
    private async Task ReorganizeAsync(string folder)
    {
        if (_pathBuilder is null) return;
        var plan = await _ops.PlanReorganizeAsync(folder, _pathBuilder);
        if (plan.Count == 0)
        {
            Info("Every track is already where the naming convention puts it.");
            return;
        }
        // The preview is capped at 10 moves; a plan of 25 shows 10 lines followed by "… and 15
        // more".
        var preview = string.Join("\n", plan.Take(10).Select(m => $"{Path.GetFileName(m.From)}  →  {m.To}"))
                      + (plan.Count > 10 ? $"\n… and {plan.Count - 10} more" : "");
        // The default button is No, so pressing Enter does not move files.
        if (ThemedMessageDialog.Show(Owner, $"Move {plan.Count} track(s)?\n\n{preview}", "Reorganize Files",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // moved can be lower than the plan count, and the status shows both, for example
        // "Reorganized 8 of 10". A full rescan follows because files now sit at new paths.
        var moved = await _ops.ApplyReorganizeAsync(plan);
        Status($"Reorganized {moved} of {plan.Count} track(s)");
        _vm.NavigateToRoot();
        await ScanAndReloadAsync();
    }

    // ── Album actions ─────────────────────────────────────────────────────────

    /// <summary>Edits the album-wide tags of all its tracks.</summary>
    private async void EditAlbum(MusicAlbumCardViewModel album)
    {
        // The same file list is used to read the current values of the five album-wide fields and
        // to write the changes.
        var files = _ops.AlbumFiles(album.SourceEntry);
        var dlg = new BatchEditDialog("Edit Album — " + album.DisplayName,
            _ops.TrackTagFields(files, ["Album", "AlbumArtist", "Year", "Genre", "Label"])) { Owner = Owner };
        if (dlg.ShowDialog() != true || dlg.ChangedFields.Count == 0) return;
        await _ops.WriteTrackTagsAsync(files, dlg.ChangedFields);
        await _vm.RefreshAlbumsAsync();
    }

    /// <summary>
    /// Searches the music providers for the album, shows how the chosen match differs, and on Yes
    /// writes the differences into the album's tags.
    /// </summary>
    private async Task FetchAndCompareAsync(MusicAlbumCardViewModel album)
    {
        var entry = album.SourceEntry;
        // When the album entry has no artist, the breadcrumb artist is used as the search artist.
        var dlg = new NonVideoFixMatchDialog(ContentType.Music, _metadata, entry.Title, entry.Artist ?? _vm.BreadcrumbArtist) { Owner = Owner };
        if (dlg.ShowDialog() != true || dlg.SelectedResult is not { } match) return;
        try
        {
            Status("Fetching album details…");
            var details = await _metadata.GetAlbumDetailsAsync(match.ProviderKey, match.ProviderId);
            Status("");
            if (details is null)
            {
                Info("The provider returned no details for that album.");
                return;
            }
            // Each difference is shown as field: "current" → "new", and the same list is written
            // back as field/value pairs.
            var changes = MusicLibraryOperations.AlbumChanges(entry, details);
            if (changes.Count == 0)
            {
                Info("The album already matches " + match.ProviderKey + ".");
                return;
            }
            var text = string.Join("\n", changes.Select(c => $"{c.FieldKey}: \"{c.Current}\"  →  \"{c.NewValue}\""));
            if (ThemedMessageDialog.Show(Owner, $"Apply these changes to the album's tags?\n\n{text}", "Fetch & Compare",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The changes are written to every file of the album, then the album cards are
            // refreshed.
            await _ops.WriteTrackTagsAsync(_ops.AlbumFiles(entry), changes.Select(c => (c.FieldKey, c.NewValue)).ToList());
            await _vm.RefreshAlbumsAsync();
        }
        catch (Exception ex)
        {
            Status("");
            _log($"[MusicLibrary] Fetch & Compare failed: {ex.Message}");
            Info("Fetching the album failed: " + ex.Message);
        }
    }

    private async Task DownloadArtAsync(MusicAlbumCardViewModel album)
    {
        Status("Downloading album art…");
        var ok = await _ops.DownloadAlbumArtAsync(album.SourceEntry, _art);
        // The cover path is shown only on success; on failure the status is cleared and an info
        // dialog follows.
        Status(ok ? "Saved " + MusicLibraryOperations.AlbumCoverPath(album.SourceEntry) : "");
        if (!ok) Info("No album art found.");
    }

    private async Task AssignArtAsync(MusicAlbumCardViewModel album)
    {
        Status("Searching album art…");
        // An unknown artist is searched as an empty string. Candidates without a URL are dropped
        // before the count check, so a result made up only of such candidates counts as none
        // found.
        var candidates = (await _art.GetAlbumArtCandidatesAsync(album.SourceEntry.Title, album.SourceEntry.Artist ?? ""))
            .Where(c => !string.IsNullOrEmpty(c.Url)).ToList();
        Status("");
        if (candidates.Count == 0)
        {
            Info("No album art found.");
            return;
        }
        var picker = new ArtPickerDialog("Album Art — " + album.DisplayName, candidates) { Owner = Owner };
        if (picker.ShowDialog() != true || picker.SelectedCandidate is not { } chosen) return;
        if (!await _ops.SaveAlbumArtAsync(album.SourceEntry, chosen)) Info("The download failed.");
    }

    private async Task<bool> DeleteAlbumAsync(MusicAlbumCardViewModel album)
    {
        var ok = await _deleteHelper.ConfirmAndDeleteAsync(
            "Delete Album — " + album.DisplayName,
            [new PreviewRow { DisplayName = album.DisplayName, PathOrDetail = album.FolderPath }],
            () => _ops.RemoveAlbumAsync(album.SourceEntry),
            [album.FolderPath], Owner!, _reach.IsOffline(album.FolderPath));
        // After an album delete, the view stays at the artist level and only the album list is
        // refreshed.
        if (ok) await _vm.RefreshAlbumsAsync();
        return ok;
    }

    // ── Track actions ─────────────────────────────────────────────────────────

    private async Task EditTracksAsync(IReadOnlyList<MusicTrackRowViewModel> tracks)
    {
        // Rows without a file path are skipped, so counts are of files, not selected rows; five
        // selected rows with one lacking a path give "Edit 4 Tracks".
        var files = tracks.Select(t => t.Source.FilePath).OfType<string>().ToList();
        var dlg = new BatchEditDialog($"Edit {files.Count} Tracks", _ops.TrackTagFields(files)) { Owner = Owner };
        if (dlg.ShowDialog() != true || dlg.ChangedFields.Count == 0) return;
        // written is the number of files whose tags were written. The open album's tracks are then
        // reloaded to show the new values.
        var written = await _ops.WriteTrackTagsAsync(files, dlg.ChangedFields);
        Status($"Tags written to {written} of {files.Count} track(s)");
        await ReloadTracksAsync();
    }
}
