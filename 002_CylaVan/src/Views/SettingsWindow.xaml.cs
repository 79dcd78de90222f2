/*
 * Copies every setting into its box when the window is built, and writes them all back only in
 * Ok_Click, so nothing changes in AppSettings until OK is pressed. The libraries are edited as
 * copies in an ObservableCollection and copied again on OK. Ok_Click checks its values in a fixed
 * order: the libraries, the upgrade wait, the Usenet port, and then the web panel's own Apply. The
 * first value that fails calls Refuse, which selects that value's tab by index in Tabs and shows
 * the message. After every check passes, the fields are written, the settings are saved, and
 * DialogResult closes the window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models;
using Forms = System.Windows.Forms;

namespace CylaVan.Views;

/// <summary>
/// Edits the settings the jobs read: libraries, API keys and accounts, preferred providers, the
/// downloader, the Usenet client, the transcode programs and the log. OK writes the boxes back to the
/// settings and saves them; Cancel leaves the settings as they were. PluginsTab, WebTab and
/// AudiobookshelfTab are empty until their owner sets their Content; an empty one is not shown.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The same object the caller passed in. Ok_Click writes into it and calls Save on it.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>Copies of the libraries, edited in the grid; they replace the settings' list on OK.</summary>
    private readonly ObservableCollection<LibrarySetting> _libraries;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        // Each library is copied, Id included, so edits, additions and removals in the grid leave
        // the settings' list alone until OK.
        _libraries = new(settings.Libraries.Select(l => new LibrarySetting { Id = l.Id, Name = l.Name, Path = l.Path, Type = l.Type }));
        // AddLibrary_Click takes its default type from index 0 of this same list.
        LibraryTypeColumn.ItemsSource = LibraryManagerWindow.LibraryTypes;
        LibrariesGrid.ItemsSource = _libraries;
        RenamerCopyFilesBox.IsChecked = settings.RenamerCopyFiles;

        TmdbApiKeyBox.Text = settings.TmdbApiKey;
        TvdbApiKeyBox.Text = settings.TvdbApiKey;
        ComicVineApiKeyBox.Text = settings.ComicVineApiKey;
        IndiciaBaseUrlBox.Text = settings.IndiciaBaseUrl;
        FanartTvApiKeyBox.Text = settings.FanartTvApiKey;
        MetronUsernameBox.Text = settings.MetronUsername;
        MetronPasswordBox.Password = settings.MetronPassword;
        // Each enum combo lists every value and selects the stored one. Ok_Click casts
        // SelectedItem back to the enum.
        PreferredTvProviderBox.ItemsSource = Enum.GetValues<MetadataProvider>();
        PreferredTvProviderBox.SelectedItem = settings.PreferredTvProvider;
        PreferredMovieProviderBox.ItemsSource = Enum.GetValues<MetadataProvider>();
        PreferredMovieProviderBox.SelectedItem = settings.PreferredMovieProvider;
        // The three names are only suggestions. The box's Text is what gets stored, so any typed
        // name is kept.
        PreferredComicsProviderBox.ItemsSource = new[] { "metron", "comicvine", "indicia" };
        // A null provider shows as an empty box. On OK, an empty box becomes null again through
        // NullIfEmpty.
        PreferredComicsProviderBox.Text = settings.PreferredComicsProvider ?? "";
        PreferredLanguageBox.Text = settings.PreferredLanguageCode;
        FetchEpisodeCastCrewBox.IsChecked = settings.FetchEpisodeCastCrew;
        SaveEpisodeThumbnailsBox.IsChecked = settings.SaveEpisodeThumbnails;
        WriteEpisodeNfoBox.IsChecked = settings.WriteEpisodeNfoDuringAutoRename;

        // d, u and t point at the nested settings objects. Ok_Click uses the same three names for
        // the same objects.
        var d = settings.DownloaderSettings;
        TorrentClientBox.ItemsSource = Enum.GetValues<TorrentClientType>();
        TorrentClientBox.SelectedItem = d.ActiveClient;
        QBittorrentUrlBox.Text = d.QBittorrentUrl;
        QBittorrentUsernameBox.Text = d.QBittorrentUsername;
        QBittorrentPasswordBox.Password = d.QBittorrentPassword;
        FlareSolverrUrlBox.Text = d.FlareSolverrUrl ?? "";
        StrictnessBox.ItemsSource = Enum.GetValues<DownloaderStrictness>();
        StrictnessBox.SelectedItem = d.Strictness;
        // The wait is edited as text and parsed back in Ok_Click.
        UpgradeCooldownBox.Text = d.UpgradeCooldownDays.ToString();

        var u = settings.UsenetSettings.Client;
        UsenetClientBox.ItemsSource = Enum.GetValues<UsenetClientType>();
        UsenetClientBox.SelectedItem = u.ClientType;
        UsenetHostBox.Text = u.Host;
        // The port is edited as text and checked in Ok_Click to be from 1 to 65535.
        UsenetPortBox.Text = u.Port.ToString();
        UsenetSslBox.IsChecked = u.UseSSL;
        UsenetUsernameBox.Text = u.Username;
        UsenetPasswordBox.Password = u.Password;
        UsenetApiKeyBox.Text = u.ApiKey;
        SabApiPathBox.Text = u.SabApiPath;
        NzbSavePathBox.Text = settings.UsenetSettings.NzbSavePath;

        var t = settings.TranscodeSettings;
        FfmpegPathBox.Text = t.FfmpegPath;
        FfprobePathBox.Text = t.FfprobePath;
        MkvmergePathBox.Text = t.MkvmergePath;
        SeConvPathBox.Text = t.SeConvPath;
        TesseractPathBox.Text = t.TesseractPath;

        LoggingLevelBox.ItemsSource = Enum.GetValues<LoggingLevel>();
        LoggingLevelBox.SelectedItem = settings.LoggingLevel;
        FileLoggingBox.IsChecked = settings.EnableFileLogging;
        LogFilePathBox.Text = settings.LogFilePath;
        UpdateFeedUrlBox.Text = settings.UpdateFeedUrl;

        // The check waits for Loaded because the owner sets the tabs' Content after the
        // constructor returns. A tab checked here in the constructor would always be empty.
        Loaded += (_, _) =>
        {
            PluginsTab.Visibility = PluginsTab.Content == null ? Visibility.Collapsed : Visibility.Visible;
            WebTab.Visibility = WebTab.Content == null ? Visibility.Collapsed : Visibility.Visible;
            AudiobookshelfTab.Visibility = AudiobookshelfTab.Content == null ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    private void AddLibrary_Click(object sender, RoutedEventArgs e)
    {
        // A new row gets the first library type but no path. OK refuses the list until a folder is
        // chosen for it.
        var lib = new LibrarySetting { Name = "New library", Type = LibraryManagerWindow.LibraryTypes[0] };
        _libraries.Add(lib);
        // Selecting the new row lets Browse act on it at once.
        LibrariesGrid.SelectedItem = lib;
        LibrariesGrid.ScrollIntoView(lib);
    }

    /// <summary>Picks the folder of the selected library.</summary>
    private void BrowseLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (LibrariesGrid.SelectedItem is not LibrarySetting lib) return;
        var path = PickFolder(lib.Path);
        if (path == null) return;
        // Any open cell edit is committed first, so what was typed is in the row before Path is
        // set.
        LibrariesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        lib.Path = path;
        // Refresh redraws the rows so the new Path shows in the grid.
        LibrariesGrid.Items.Refresh();
    }

    private void RemoveLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (LibrariesGrid.SelectedItem is LibrarySetting lib)
        {
            // Any open edit on the row is dropped before the row leaves the collection.
            LibrariesGrid.CancelEdit(DataGridEditingUnit.Row);
            _libraries.Remove(lib);
        }
    }

    /// <summary>The Browse button beside a folder box; its Tag is the box.</summary>
    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the button's Tag is not a TextBox or when the folder dialog is
        // cancelled.
        if (sender is FrameworkElement { Tag: TextBox box } && PickFolder(box.Text) is { } path)
            box.Text = path;
    }

    /// <summary>
    /// Returns the chosen folder, or null on cancel. A blank start path leaves the dialog's own
    /// starting folder.
    /// </summary>
    private static string? PickFolder(string? start)
    {
        using var dialog = new Forms.FolderBrowserDialog();
        if (!string.IsNullOrWhiteSpace(start)) dialog.SelectedPath = start;
        return dialog.ShowDialog() == Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Checks the numbers and the library folders, writes every box back to the settings and saves them.
    /// A wrong value keeps the window open on its tab.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commits the edit still open in the grid so the check below sees the last typed value. An
        // empty library list passes the check.
        LibrariesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_libraries.Any(l => string.IsNullOrWhiteSpace(l.Path) || string.IsNullOrWhiteSpace(l.Type)))
        {
            Refuse(0, "Each library needs a folder and a type.");
            return;
        }
        // For example, " 7 " gives 7. "-1", "1.5" and an empty box are all refused.
        if (!int.TryParse(UpgradeCooldownBox.Text.Trim(), out var cooldown) || cooldown < 0)
        {
            Refuse(2, "The upgrade wait must be a whole number of days.");
            return;
        }
        // For example, 0 and 70000 are refused, and 119 is accepted.
        if (!int.TryParse(UsenetPortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
        {
            Refuse(3, "The Usenet port must be a number from 1 to 65535.");
            return;
        }

        // Apply returns an error text, or null. When WebTab holds no WebSettingsPanel, the cast
        // gives null and this step is skipped. The web panel's fields are written here, before the
        // ones below.
        if ((WebTab.Content as WebSettingsPanel)?.Apply() is { } webError) { Refuse(7, webError); return; }
        var s = _settings;
        // The list is refilled in place: services hold on to it.
        s.Libraries.Clear();
        // Names and paths are stored trimmed, in fresh objects, so the grid's rows never enter the
        // settings.
        s.Libraries.AddRange(_libraries.Select(l => new LibrarySetting { Id = l.Id, Name = l.Name.Trim(), Path = l.Path.Trim(), Type = l.Type }));

        // An unchecked box and an indeterminate one are both stored as false.
        s.RenamerCopyFiles = RenamerCopyFilesBox.IsChecked == true;

        s.TmdbApiKey = TmdbApiKeyBox.Text.Trim();
        s.TvdbApiKey = TvdbApiKeyBox.Text.Trim();
        s.ComicVineApiKey = ComicVineApiKeyBox.Text.Trim();
        s.IndiciaBaseUrl = IndiciaBaseUrlBox.Text.Trim();
        s.FanartTvApiKey = FanartTvApiKeyBox.Text.Trim();
        s.MetronUsername = MetronUsernameBox.Text.Trim();
        // Passwords are stored as typed, with no trimming, so leading and trailing spaces are
        // kept.
        s.MetronPassword = MetronPasswordBox.Password;
        s.PreferredTvProvider = (MetadataProvider)PreferredTvProviderBox.SelectedItem;
        s.PreferredMovieProvider = (MetadataProvider)PreferredMovieProviderBox.SelectedItem;
        s.PreferredComicsProvider = NullIfEmpty(PreferredComicsProviderBox.Text);
        s.PreferredLanguageCode = PreferredLanguageBox.Text.Trim();
        s.FetchEpisodeCastCrew = FetchEpisodeCastCrewBox.IsChecked == true;
        s.SaveEpisodeThumbnails = SaveEpisodeThumbnailsBox.IsChecked == true;
        s.WriteEpisodeNfoDuringAutoRename = WriteEpisodeNfoBox.IsChecked == true;

        var d = s.DownloaderSettings;
        d.ActiveClient = (TorrentClientType)TorrentClientBox.SelectedItem;
        d.QBittorrentUrl = QBittorrentUrlBox.Text.Trim();
        d.QBittorrentUsername = QBittorrentUsernameBox.Text.Trim();
        d.QBittorrentPassword = QBittorrentPasswordBox.Password;
        d.FlareSolverrUrl = NullIfEmpty(FlareSolverrUrlBox.Text);
        d.Strictness = (DownloaderStrictness)StrictnessBox.SelectedItem;
        // The values parsed during the checks are reused here; the boxes are not read again.
        d.UpgradeCooldownDays = cooldown;

        var u = s.UsenetSettings.Client;
        u.ClientType = (UsenetClientType)UsenetClientBox.SelectedItem;
        u.Host = UsenetHostBox.Text.Trim();
        u.Port = port;
        u.UseSSL = UsenetSslBox.IsChecked == true;
        u.Username = UsenetUsernameBox.Text.Trim();
        u.Password = UsenetPasswordBox.Password;
        u.ApiKey = UsenetApiKeyBox.Text.Trim();
        u.SabApiPath = SabApiPathBox.Text.Trim();
        s.UsenetSettings.NzbSavePath = NzbSavePathBox.Text.Trim();

        var t = s.TranscodeSettings;
        t.FfmpegPath = FfmpegPathBox.Text.Trim();
        t.FfprobePath = FfprobePathBox.Text.Trim();
        t.MkvmergePath = MkvmergePathBox.Text.Trim();
        t.SeConvPath = SeConvPathBox.Text.Trim();
        t.TesseractPath = TesseractPathBox.Text.Trim();

        s.LoggingLevel = (LoggingLevel)LoggingLevelBox.SelectedItem;
        s.EnableFileLogging = FileLoggingBox.IsChecked == true;
        s.LogFilePath = LogFilePathBox.Text.Trim();
        s.UpdateFeedUrl = UpdateFeedUrlBox.Text.Trim();

        s.Save();
        // Setting DialogResult on the modal window closes it and returns true to ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// tab is an index into Tabs, so the numbers passed to Refuse must follow the order of the
    /// tabs.
    /// </summary>
    private void Refuse(int tab, string message)
    {
        Tabs.SelectedIndex = tab;
        ThemedMessageDialog.ShowInfo(this, message, "Settings");
    }

    /// <summary>
    /// For example, "  " becomes null and " metron " becomes "metron".
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
