/*
 * Builds the window's whole object graph in its constructor and hands the shared instances around.
 * Logging comes first, then the library maintenance, download, metadata and art services. The
 * parsers, the path builder and the rename pipeline follow, and the tab views that receive them
 * come last. Work that should wait until the window is up is attached to Loaded: loading plugins,
 * starting the web server, the discography refresh, the edition check and the offline-drive check.
 * The encode queue, the discography service and the web server are released on Closed. The tab
 * views all sit in one host panel, and selecting a tab only switches which one is visible.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CylaVan.Models;
using CylaVan.Providers;
using CylaVan.Services;
using CylaVan.Services.DownloadQueue;
using CylaVan.Services.NamingConventions;
using CylaVan.Services.Parsers;
using CylaVan.Services.Transcode;
using CylaVan.Services.Usenet;
using CylaVan.Views;
using CylaVan.Web;
using CylaVan.Web.Security;

namespace CylaVan;

/// <summary>
/// The composition root: creates each service once and hands it to the library tabs, the renamer and
/// the tool windows; the log pane shows what they log.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LoggingService _logging;
    private readonly LibraryContentRemover _remover;
    private readonly OfflineLibraryPrompt _offlinePrompt;
    private readonly TranscodeQueueManager _encodeQueue;
    private readonly ToastService _toast;
    private readonly PluginManager _plugins;
    private readonly UsenetSearchService _usenet;
    private readonly DownloadSearchService _downloadSearch;
    private readonly DownloadQueueService _downloadQueue;
    private readonly WantListService _wantList;
    private readonly WebServer _webServer;
    private readonly TmdbClient _tmdb;
    private readonly TvdbClient _tvdb;
    private readonly DeezerClient _deezer;
    private readonly OpenLibraryClient _openLibrary;
    private readonly MusicBrainzClient _musicBrainz;
    private readonly DiscogsClient _discogs;
    private readonly MetadataProviderRegistry _registry;
    private readonly MetadataService _metadata;
    private readonly ArtCacheService _artCache;
    private readonly ArtAggregatorService _artAggregator;
    private readonly MetadataEnrichmentService _enrichment;
    private readonly NamingConventionService _naming;
    private readonly MusicDiscographyService _discography;
    private readonly MediaParser _parser;
    private readonly PathBuilderService _pathBuilder;
    private readonly RenameHistoryService _renameHistory;
    private readonly NfoWriterService _nfoWriter;
    private readonly WmcMetadataWriter _wmcWriter;

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // Log forwards to _logging, so this must be created before anything below can log; every
        // service built afterwards receives Log as its output.
        _logging = new LoggingService(settings, AppendLog);
        AppLog.Sink = Log;

        _remover = new LibraryContentRemover(App.DbFactory, Log);
        _offlinePrompt = new OfflineLibraryPrompt(settings, _remover, Log);
        // This is set before any tab view is constructed, so the views find it already in place on
        // App.
        App.LibrarySync = new LibrarySyncService(settings, App.DbFactory, Log);
        _encodeQueue = new TranscodeQueueManager(settings, Log);
        // Each Closed handler in this constructor releases one service that the window created and
        // owns.
        Closed += (_, _) => _encodeQueue.Dispose();
        _toast = new ToastService(this);

        _plugins = new PluginManager(Log);
        _usenet = new UsenetSearchService(settings, Log);
        _downloadSearch = new DownloadSearchService(_plugins, settings, Log, _usenet);
        _downloadQueue = new DownloadQueueService(settings, Log);
        _wantList = new WantListService(App.DbFactory, Log);

        // Metadata: the clients and providers, the registry that orders them, art and enrichment.
        _tmdb = new TmdbClient(settings, Log);
        _tvdb = new TvdbClient(settings, Log);
        _deezer = new DeezerClient(settings, Log);
        _openLibrary = new OpenLibraryClient(Log, settings);
        _musicBrainz = new MusicBrainzClient(Log, settings);
        _discogs = new DiscogsClient(settings, Log);
        var audiobooks = new AudiobookMetadataProvider(settings, Log);
        var metron = new MetronMetadataProvider(new MetronClient(settings, Log, new ComicApiRateLimiter()), App.DbFactory, Log);
        var comicVine = new ComicVineMetadataProvider(settings, App.DbFactory, Log);
        var indicia = new IndiciaMetadataProvider(new IndiciaClient(settings, Log), Log);
        // The same client instances kept in fields for the tabs are passed here as providers, so
        // searches and tab views share one client per service.
        _registry = new MetadataProviderRegistry(
            new Interfaces.IMetadataProvider[] { _tmdb, _tvdb, _deezer, _openLibrary, audiobooks, indicia, comicVine, metron }, Log);
        // This needs _toast, which is why ToastService is created earlier in the constructor.
        _artCache = new ArtCacheService(_tmdb, settings, Log, _toast);
        var fanart = new FanartTvClient(settings.FanartTvApiKey, settings, Log);
        // The seven collection arguments are positional, and one instance may appear in several of
        // them: _deezer is in two lists, and _tmdb with fanart in two.
        _artAggregator = new ArtAggregatorService([_deezer], [_musicBrainz, _deezer], [_tmdb, fanart], [_tmdb, fanart],
            [_openLibrary], [audiobooks], [comicVine, metron], Log);
        // MetadataService gets the plugin manager now, although plugins are only loaded later,
        // when the window's Loaded event fires.
        _metadata = new MetadataService(_registry, Log, _plugins);
        _enrichment = new MetadataEnrichmentService(_tmdb, _tvdb, Log);

        // Discography tracking: the artists due are refreshed at start, then on the settings' interval
        // (System.Timers.Timer takes at most about 24.8 days).
        _discography = new MusicDiscographyService(settings, _musicBrainz, _discogs, Log);
        Closed += (_, _) => _discography.Dispose();
        Loaded += (_, _) =>
        {
            // The interval is clamped to 1–24 whole days, which stays under the timer limit. For
            // example, a setting of 0 gives 1 day and a setting of 30 gives 24 days.
            _discography.StartPeriodicRefresh(TimeSpan.FromDays(Math.Clamp(settings.Music.DiscographyRefreshIntervalDays, 1, 24)));
            // The first full refresh is started without being awaited, so the window finishes
            // loading while it runs.
            _ = _discography.RefreshAllArtistsAsync(false, CancellationToken.None);
        };

        // The renamer: naming templates.
        _naming = new NamingConventionService(settings, Log);
        // The migration reports whether it changed anything, so settings.json is only rewritten
        // when it did.
        if (NamingConventionService.MigratePlexEditions(settings)) settings.Save();
        // One FfprobeService is shared by the TV and movie parsers.
        var ffprobe = new FfprobeService(settings.TranscodeSettings, Log);
        _parser = new MediaParser(settings, [
            new TvParser(settings, _metadata, Log, ffprobe), new MovieParser(settings, _metadata, Log, ffprobe),
            new MusicParser(settings, _metadata, Log), new BookParser(settings, _metadata, Log, new EbookMetadataReader(Log)),
            new AudiobookParser(settings, _metadata, Log), new ComicParser(settings, Log)], Log);
        // This has to come after _parser, which it takes. The tabs and the renamer then share this
        // one path builder.
        _pathBuilder = new PathBuilderService(settings, _parser, new DirectoryCacheService(), _naming, Log);

        // The library tabs.
        _renameHistory = new RenameHistoryService(Log);
        _nfoWriter = new NfoWriterService(Log);
        _wmcWriter = new WmcMetadataWriter(Log);
        // The NFO writer is passed only if the setting is on when the window is built; a later
        // change to that setting is not seen by this view until the next start.
        AddTab("TV", new TvLibraryControl(settings, _tmdb, _tvdb, _parser, _artCache, _naming, _pathBuilder, Log,
            _renameHistory, _downloadSearch, _usenet, _wantList, _encodeQueue, _wmcWriter,
            settings.WriteEpisodeNfoDuringAutoRename ? _nfoWriter : null, new CopyOperationsTracker(), _toast));
        AddTab("Movies", new MovieLibraryControl(settings, _tmdb, _tvdb, _pathBuilder, _artCache, Log, _artAggregator, _encodeQueue));
        AddTab("Music", new MusicLibraryControl(settings, _metadata, _musicBrainz, _artAggregator, Log, _discography, _pathBuilder));
        AddTab("Books", new BooksLibraryControl(settings, _tmdb, _tvdb, _metadata, _naming, Log, _artAggregator));
        AddTab("Audiobooks", new AudiobooksLibraryControl(settings, _tmdb, _tvdb, _metadata, _naming, Log, _artAggregator));
        var comics = new ComicsLibraryManagerWindow(settings, _metadata, _parser, _naming, Log,
            _wantList, _downloadSearch, _usenet, _artAggregator, _toast);
        AddTab("Comics", comics);

        // The renamer: parse, build the destination, copy or move, finish, then bring the library up to date.
        var comicOps = new ComicLibraryOperations(settings, _metadata, _naming, new ComicCoverService(Log, settings), Log);
        // UpdateAfterRenameAsync is handed to RenameService below as a delegate, which is how a
        // finished rename leads to the library update.
        var libraryUpdate = new LibraryCacheUpdateService(settings, Log, _enrichment, comicOps, _artCache, _nfoWriter, _wmcWriter);
        libraryUpdate.SetShowMerge(new TvShowMergeService(Log));
        // One rescue instance goes both to the finisher and directly to the renamer.
        var rescue = new SubtitleAndCoverRescueService(Log);
        var finisher = new PostCopyFinisher(settings, rescue, new WatchFolderCleanupService(Log), Log);
        var renamer = new RenameService(settings, _pathBuilder, new FileCopyService(), finisher, rescue, _renameHistory,
            libraryUpdate.UpdateAfterRenameAsync, Log);
        AddTab("Renamer", new RenamerControl(settings, _parser, renamer, new ParserTester(settings, _parser, _pathBuilder),
            _metadata, _renameHistory, Log));
        // The background edition check: edition links follow the files on disk.
        Loaded += (_, _) => _ = Task.Run(() => MovieEditionLinks.ReconcileAll(App.DbFactory));
        // The LAN web player starts when the settings enable it.
        _webServer = new WebServer(settings, App.DbFactory, Log, _downloadSearch, _usenet, _downloadQueue);
        Loaded += async (_, _) => await _webServer.ApplySettingsAsync();
        Closed += async (_, _) => await _webServer.DisposeAsync();
        // Loaded on the UI thread: an untrusted plugin DLL is asked about in a dialog.
        Loaded += (_, _) => _plugins.LoadAllPlugins(_settings);

        // The offline-drive check runs once the window shows, then every minute.
        Loaded += async (_, _) => { _offlinePrompt.Armed = true; await _offlinePrompt.CheckWhenIdleAsync(); };
        // A DispatcherTimer ticks on the UI thread, the same thread the Loaded check runs on. It
        // starts here in the constructor, so its timing is not tied to Loaded.
        var offlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        offlineTimer.Tick += async (_, _) => await _offlinePrompt.CheckWhenIdleAsync();
        offlineTimer.Start();
    }

    /// <summary>
    /// The other half of the path is AppendLog, which LoggingService was given as its pane output.
    /// </summary>
    private void Log(string message) => _logging.Log(message);

    private void AddTab(string header, UIElement view)
    {
        // Only the first view added starts visible; each later one stays collapsed until its tab
        // is selected.
        view.Visibility = LibraryTabs.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryHost.Children.Add(view);
        // The view lives in the TabItem's Tag rather than its Content, and SelectionChanged reads
        // it back from there to switch visibility.
        LibraryTabs.Items.Add(new TabItem { Header = header, Tag = view });
    }

    private void LibraryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from list boxes and combo boxes
        // inside the views. Checking OriginalSource ignores those, so only real tab changes switch
        // views.
        if (e.OriginalSource != LibraryTabs) return;
        foreach (TabItem tab in LibraryTabs.Items)
            ((UIElement)tab.Tag).Visibility = tab.IsSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Adds a line to the log pane from any thread.</summary>
    private void AppendLog(string line) => Dispatcher.BeginInvoke(() =>
    {
        // BeginInvoke queues this work without waiting, so a background thread that logs is not
        // held up by the UI, and lines are appended in the order they were queued.
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// async void because this is an event handler; the awaited web server restart runs after the
    /// dialog has closed.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings) { Owner = this };
        // These panels are built fresh each time the dialog opens and are given the same settings
        // object the rest of the window uses.
        window.PluginsTab.Content = new PluginSettingsPanel(_plugins, _settings);
        window.WebTab.Content = new WebSettingsPanel(_settings, new WebAccountService(App.DbFactory));
        window.AudiobookshelfTab.Content = new AudiobookshelfSettingsPanel(_settings, Log);
        // Any result other than true leaves the registry and the web server as they were.
        if (window.ShowDialog() != true) return;
        // A provider key just entered makes its provider active; the web player restarts on the new address and port.
        _registry.Reload();
        await _webServer.ApplySettingsAsync();
    }

    private void LibraryManager_Click(object sender, RoutedEventArgs e) =>
        new LibraryManagerWindow(_settings, _remover, _offlinePrompt) { Owner = this }.ShowDialog();

    private void MissingEpisodes_Click(object sender, RoutedEventArgs e) =>
        new MissingEpisodesWindow(_settings, _tmdb, _tvdb, _downloadSearch, _usenet, _wantList, _toast) { Owner = this }.Show();

    private void MetadataSearch_Click(object sender, RoutedEventArgs e) =>
        new MetadataSearchWindow(_tmdb, _tvdb, _settings, _wantList, _metadata, _artAggregator, _deezer, Log) { Owner = this }.Show();

    private void NamingTemplates_Click(object sender, RoutedEventArgs e) =>
        new NamingTemplateEditorWindow(_settings, _naming) { Owner = this }.ShowDialog();

    private void EncodeQueue_Click(object sender, RoutedEventArgs e) => EncodeQueueWindow.ShowShared(_encodeQueue, _settings);

    private void DownloadSearch_Click(object sender, RoutedEventArgs e) =>
        new DownloadSearchWindow(_downloadSearch, _settings, _usenet, wantList: _wantList, toast: _toast) { Owner = this }.Show();

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_settings, "CylaVan v" + Assembly.GetExecutingAssembly().GetName().Version!.ToString(3)) { Owner = this }.ShowDialog();
}
