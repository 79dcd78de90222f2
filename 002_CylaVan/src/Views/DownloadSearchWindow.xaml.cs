/*
 * Implements a search dialog that queries download providers and shows torrent and NZB results in
 * two grids. Batches reported by DownloadSearchService are converted to view models and appended
 * to unfiltered master lists. After every batch and every sort change, those lists are filtered
 * and sorted again into the observable collections the grids display. Row actions either send
 * magnets to a torrent client or pass NZB links through a chain of handlers. A want list can start
 * a search with its saved query and content type, and it saves edits through WantListService.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CylaVan.Models;
using CylaVan.Plugins;
using CylaVan.Services;
using CylaVan.Services.Torrent;
using CylaVan.Services.Usenet;

namespace CylaVan.Views;

public partial class DownloadSearchWindow : Window
{
    /// <summary>
    /// Optional services may be null. Features that depend on them (usenet queuing, the want list,
    /// toasts) then fall back or do nothing.
    /// </summary>
    private readonly DownloadSearchService _downloadSearch;
    private readonly UsenetSearchService? _usenet;
    private readonly WantListService? _wantList;
    private readonly AppSettings _appSettings;
    private readonly string? _prefillQuery;
    private readonly bool _autoSearch;
    private readonly ToastService? _toast;
    /// <summary>
    /// Belongs to the current search only. It is cancelled and replaced each time a new search
    /// starts.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The grids are bound to these collections once in the constructor. Later code clears and
    /// refills them in place, so the binding stays valid.
    /// </summary>
    private readonly ObservableCollection<DownloadResultViewModel> _torrentResults = [];
    private readonly ObservableCollection<DownloadResultViewModel> _nzbResults = [];
    /// <summary>
    /// Hold every converted result of the current search, unfiltered and in arrival order. Sorting
    /// or filtering rebuilds the visible collections from these lists, so a sort change never has
    /// to query the providers again.
    /// </summary>
    private readonly List<DownloadResultViewModel> _allTorrentVms = [];
    private readonly List<DownloadResultViewModel> _allNzbVms = [];

    public DownloadSearchWindow(
        DownloadSearchService downloadSearch,
        AppSettings settings,
        UsenetSearchService? usenet = null,
        string? prefillQuery = null,
        bool autoSearch = false,
        WantListService? wantList = null,
        ToastService? toast = null)
    {
        _downloadSearch = downloadSearch;
        _usenet = usenet;
        _wantList = wantList;
        _appSettings = settings;
        _prefillQuery = prefillQuery;
        _autoSearch = autoSearch;
        _toast = toast;

        InitializeComponent();

        // ItemsSource is assigned after InitializeComponent because the named controls do not
        // exist before it runs.
        TorrentGrid.ItemsSource = _torrentResults;
        NzbGrid.ItemsSource = _nzbResults;
        WantListItems.ItemsSource = _wantList?.Items;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateFlareSolverrWarning();

        // A prefilled query always fills the box. It starts a search only when autoSearch was also
        // requested, and a blank or whitespace query does neither.
        if (!string.IsNullOrWhiteSpace(_prefillQuery))
        {
            QueryBox.Text = _prefillQuery;
            if (_autoSearch)
                _ = RunSearchAsync(_prefillQuery);
        }
    }

    private void UpdateFlareSolverrWarning()
    {
        var providers = _downloadSearch.GetProviders();
        // The two trailing spaces act as the visual separator between provider names in the items
        // control.
        ProvidersControl.ItemsSource = providers.Select(p => p.DisplayName + "  ").ToList();
        var needsFlare = providers.Any(p => p.RequiresFlareSolverr);
        var hasUrl = !string.IsNullOrWhiteSpace(_appSettings.DownloaderSettings.FlareSolverrUrl);
        // The warning appears only when at least one provider needs FlareSolverr and no
        // FlareSolverr URL is configured.
        FlareSolverrWarning.Visibility = needsFlare && !hasUrl ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FlareSolverrWarning_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow(_appSettings) { Owner = this };
        // Settings are saved only when the dialog returns true. The warning is refreshed either
        // way, so a cancelled dialog leaves it unchanged.
        if (win.ShowDialog() == true)
            _appSettings.Save();
        UpdateFlareSolverrWarning();
    }

    // ── Search ──────────────────────────────────────────────────────────

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        var query = QueryBox.Text.Trim();
        if (!string.IsNullOrEmpty(query))
            _ = RunSearchAsync(query);
    }

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            _ = RunSearchAsync(QueryBox.Text.Trim());
    }

    /// <summary>
    /// Returns null when nothing is selected, when the Tag is not a string, or when the Tag is an
    /// empty string; otherwise it returns the Tag text.
    /// </summary>
    private string? SelectedContentType =>
        (ContentTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } s
            ? s
            : null;

    private async Task RunSearchAsync(string query)
    {
        // Cancelling the previous token lets an earlier search stop once a new one begins. The
        // fresh source belongs to this run alone.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        SearchButton.IsEnabled = false;
        TorrentFooterText.Text = "Searching…";
        NzbFooterText.Text = "Searching…";

        // All four lists are cleared so that results from the previous query cannot mix with the
        // new batches.
        _torrentResults.Clear();
        _nzbResults.Clear();
        _allTorrentVms.Clear();
        _allNzbVms.Clear();

        // Progress<T> captures the UI synchronization context when it is created here, so
        // ProcessBatch runs on the UI thread and can touch the collections and controls directly.
        var progress = new Progress<List<DownloadResult>>(ProcessBatch);
        string? error = null;

        try
        {
            // Cancellation is swallowed silently and leaves error null. The finally block
            // therefore still writes the normal result-count footers.
            await _downloadSearch.SearchAsync(query, _cts.Token, SelectedContentType, progress);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            error = ex.Message;
            TorrentFooterText.Text = $"Error: {ex.Message}";
            NzbFooterText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            SearchButton.IsEnabled = true;
            // When an error message is already in the footers, the count summary is skipped so
            // that message stays visible.
            if (error is null)
            {
                UpdateTorrentFooter(_torrentResults.ToList(), []);
                UpdateNzbFooter(_nzbResults.ToList(), []);
            }
        }
    }

    private void ProcessBatch(List<DownloadResult> raw)
    {
        // Conversion uses the content type selected at the moment each batch arrives.
        var (torrentNew, nzbNew) = _downloadSearch.ConvertBatch(raw, _appSettings.DownloaderSettings, SelectedContentType);
        _allTorrentVms.AddRange(torrentNew);
        _allNzbVms.AddRange(nzbNew);

        // The whole accumulated list is sorted again on every batch, not just the new rows, so the
        // grid order stays correct as results stream in.
        ApplyTorrentSortAndFilter(_allTorrentVms);
        ApplyNzbSortAndFilter(_allNzbVms);

        var tc = _torrentResults.Count;
        var nc = _nzbResults.Count;
        // The count shows only when it is above zero. For example, 1 result gives "1 result
        // (searching…)" and 3 gives "3 results (searching…)"; with 0 the "Searching…" text stays.
        if (tc > 0) TorrentFooterText.Text = $"{tc} result{(tc == 1 ? "" : "s")} (searching…)";
        if (nc > 0) NzbFooterText.Text = $"{nc} result{(nc == 1 ? "" : "s")} (searching…)";
    }

    // ── Sort / filter ───────────────────────────────────────────────────

    private void SortCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        ApplyTorrentSortAndFilter(_allTorrentVms);
        ApplyNzbSortAndFilter(_allNzbVms);
    }

    /// <summary>
    /// With no selection the mode is "Seeders". The NZB sort has no Seeders case, so there it falls
    /// to its default branch, which sorts by age.
    /// </summary>
    private string SortMode => (SortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Seeders";

    private void ApplyTorrentSortAndFilter(List<DownloadResultViewModel> source)
    {
        var settings = _downloadSearch.Settings;
        var scorer = new DownloaderQualityScorer(settings);

        // Runs over the full accumulated list before the Strict filter and the sort read
        // IsPreferred.
        scorer.ApplyPreferenceFilter(source, _downloadSearch.TorrentLog.AsAction());

        // Strict mode: keep only preferred results with a Green or Amber badge
        IEnumerable<DownloadResultViewModel> filtered = source;
        if (settings.Strictness == DownloaderStrictness.Strict)
            filtered = filtered.Where(r => r.IsPreferred && r.MatchBadge is "Green" or "Amber");

        // Loose mode skips the preferred-first grouping. Normal and Strict modes sort preferred
        // rows ahead of the rest and then apply the chosen key within each group.
        var preferredFirst = settings.Strictness != DownloaderStrictness.Loose;
        IOrderedEnumerable<DownloadResultViewModel> ordered;

        switch (SortMode)
        {
            case "Size":
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => ParseSize(r.Size))
                    : filtered.OrderByDescending(r => ParseSize(r.Size));
                break;
            case "Age":
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => r.Result.Uploaded ?? DateTime.MinValue)
                    : filtered.OrderByDescending(r => r.Result.Uploaded ?? DateTime.MinValue);
                break;
            case "Quality Match":
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => r.QualityScore).ThenByDescending(r => r.Result.Seeders ?? 0)
                    : filtered.OrderByDescending(r => r.QualityScore).ThenByDescending(r => r.Result.Seeders ?? 0);
                break;
            default:
                // A result with no seeder count sorts as -1, which places it below rows that
                // report 0 seeders.
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => r.Result.Seeders ?? -1)
                    : filtered.OrderByDescending(r => r.Result.Seeders ?? -1);
                break;
        }

        filtered = ordered;

        _torrentResults.Clear();
        foreach (var vm in filtered)
            _torrentResults.Add(vm);
    }

    private void ApplyNzbSortAndFilter(List<DownloadResultViewModel> source)
    {
        var settings = _downloadSearch.Settings;
        var scorer = new DownloaderQualityScorer(settings);

        scorer.ApplyPreferenceFilter(source, _downloadSearch.TorrentLog.AsAction());

        IEnumerable<DownloadResultViewModel> filtered = source;
        if (settings.Strictness == DownloaderStrictness.Strict)
            filtered = filtered.Where(r => r.IsPreferred && r.MatchBadge is "Green" or "Amber");

        var preferredFirst = settings.Strictness != DownloaderStrictness.Loose;
        IOrderedEnumerable<DownloadResultViewModel> ordered;

        switch (SortMode)
        {
            case "Size":
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => ParseSize(r.Size))
                    : filtered.OrderByDescending(r => ParseSize(r.Size));
                break;
            case "Quality Match":
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => r.QualityScore)
                    : filtered.OrderByDescending(r => r.QualityScore);
                break;
            default:
                // The default NZB ordering is newest upload first. Results with no upload date are
                // treated as DateTime.MinValue and sink to the end.
                ordered = preferredFirst
                    ? filtered.OrderByDescending(r => r.IsPreferred).ThenByDescending(r => r.Result.Uploaded ?? DateTime.MinValue)
                    : filtered.OrderByDescending(r => r.Result.Uploaded ?? DateTime.MinValue);
                break;
        }

        filtered = ordered;

        _nzbResults.Clear();
        foreach (var vm in filtered)
            _nzbResults.Add(vm);
    }

    // ── Footers ────────────────────────────────────────────────────────

    private void UpdateTorrentFooter(List<DownloadResultViewModel> results, List<string> errors)
    {
        var total = results.Count;
        // Counts the rows that are not preferred. In Strict mode those rows were already removed
        // from the visible list, so this count is 0 there.
        var filtered = results.Count(r => !r.IsPreferred);
        var bySource = results.GroupBy(r => r.Source)
            .Select(g => $"{g.Count()} from {g.Key}").ToList();

        if (total == 0)
        {
            TorrentFooterText.Text = "No torrent results.";
            return;
        }

        // Example: three rows from source A, two from source B and one row not preferred give "5
        // results: 3 from A, 2 from B — 1 filtered by preference (dimmed)".
        var summary = $"{total} results: {string.Join(", ", bySource)}";
        if (filtered > 0)
            summary += $" — {filtered} filtered by preference (dimmed)";
        TorrentFooterText.Text = summary;
    }

    private void UpdateNzbFooter(List<DownloadResultViewModel> results, List<string> errors)
    {
        var footer = new List<string>();

        var total = results.Count;
        var filtered = results.Count(r => !r.IsPreferred);
        if (total > 0)
        {
            var bySource = results.GroupBy(r => r.Source)
                .Select(g => $"{g.Count()} from {g.Key}");
            var summary = $"{total} results: {string.Join(", ", bySource)}";
            if (filtered > 0)
                summary += $" — {filtered} filtered by preference (dimmed)";
            footer.Add(summary);
        }
        else
            footer.Add("No NZB results.");

        // Each error string is appended after the summary, and all parts are joined with " | ".
        footer.AddRange(errors);
        NzbFooterText.Text = string.Join(" | ", footer);
    }

    // ── Actions ─────────────────────────────────────────────────────────

    private async void SendToClient_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the row's view model. A button without one does
        // nothing.
        if (sender is Button { Tag: DownloadResultViewModel vm })
            await SendTorrentAsync(vm);
    }

    private void CopyMagnet_ButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DownloadResultViewModel vm })
            Clipboard.SetText(vm.MagnetUri);
    }

    private async void TorrentAction_ContextClick(object sender, RoutedEventArgs e)
    {
        if (TorrentGrid.SelectedItem is DownloadResultViewModel vm)
            await SendTorrentAsync(vm);
    }

    private void CopyTorrentLink_ContextClick(object sender, RoutedEventArgs e)
    {
        if (TorrentGrid.SelectedItem is DownloadResultViewModel vm)
            Clipboard.SetText(vm.MagnetUri);
    }

    private async Task SendTorrentAsync(DownloadResultViewModel vm)
    {
        try
        {
            // A failure either while getting a client or while adding the magnet is reported
            // through Notify. No exception escapes to the async void handlers that await this
            // method.
            var client = await _downloadSearch.GetClientWithFallbackAsync();
            await client.AddMagnetAsync(vm.MagnetUri);
        }
        catch (Exception ex)
        {
            Notify("Send to client", $"Could not send to torrent client: {ex.Message}");
        }
    }

    private void OpenNzb_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DownloadResultViewModel vm })
            _ = OpenNzbActionAsync(vm);
    }

    private void CopyNzbUrl_Click(object sender, RoutedEventArgs e)
    {
        // NZB rows keep their download URL in MagnetUri, so the same property is copied here.
        if (sender is Button { Tag: DownloadResultViewModel vm })
            Clipboard.SetText(vm.MagnetUri);
    }

    private void NzbAction_ContextClick(object sender, RoutedEventArgs e)
    {
        if (NzbGrid.SelectedItem is DownloadResultViewModel vm)
            _ = OpenNzbActionAsync(vm);
    }

    private void CopyNzbLink_ContextClick(object sender, RoutedEventArgs e)
    {
        if (NzbGrid.SelectedItem is DownloadResultViewModel vm)
            Clipboard.SetText(vm.MagnetUri);
    }

    private async Task OpenNzbActionAsync(DownloadResultViewModel vm)
    {
        var log = _downloadSearch.TorrentLog.AsAction();
        // NZB handling tries three routes in order: queue the URL through the usenet client API,
        // save the file locally and open it, or hand the URL to the system shell.
        var cfg = _appSettings.UsenetSettings.Client;

        // Prefer: submit URL directly to the configured usenet client
        if (_usenet is not null && !string.IsNullOrWhiteSpace(cfg.Host)
            && cfg.ClientType != UsenetClientType.Other
            && vm.MagnetUri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var nzbName = BuildNzbFilename(vm);
            try
            {
                var (ok, err) = await _usenet.QueueNzbAsync(vm.MagnetUri, nzbName);
                if (ok)
                {
                    log($"[NZB] Queued via API: {nzbName}");
                    return;
                }
                Notify("Queue NZB", $"Failed to queue NZB: {err}");
            }
            catch (Exception ex)
            {
                Notify("Queue NZB", $"Error queuing NZB: {ex.Message}");
            }
            return;
        }

        // Fallback 1: save locally if path configured and URL-based
        var savePath = _appSettings.UsenetSettings.NzbSavePath;
        // Saving needs a configured save path and the same "http" prefix check. Any failure here
        // (creating the folder, downloading or writing) logs, notifies, and then continues to the
        // shell route below.
        if (_usenet is not null && !string.IsNullOrWhiteSpace(savePath)
            && vm.MagnetUri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(savePath);
                var filename = BuildNzbFilename(vm);
                var nzbPath = Path.Combine(savePath, filename);
                var bytes = await _usenet.DownloadNzbAsync(vm.MagnetUri);
                await File.WriteAllBytesAsync(nzbPath, bytes);
                // The size in the log uses integer division. For example, 5,000 bytes is logged as
                // 4 KB.
                log($"[NZB] Saved: {nzbPath} ({bytes.Length / 1024} KB)");
                // UseShellExecute opens the saved file with the program associated with .nzb
                // files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(nzbPath) { UseShellExecute = true });
                return;
            }
            catch (Exception ex)
            {
                log($"[NZB] Save failed ({ex.Message}) — falling back to opening URL directly");
                Notify("Open NZB", $"Could not save NZB file: {ex.Message} — opening URL with system handler instead.");
            }
        }

        // This is the only route that parses the link as an absolute URI and checks that its
        // scheme is exactly http or https. Anything else is reported, not opened.
        if (!Uri.TryCreate(vm.MagnetUri, UriKind.Absolute, out var nzbUri)
            || (nzbUri.Scheme != Uri.UriSchemeHttp && nzbUri.Scheme != Uri.UriSchemeHttps))
        {
            Notify("Open NZB", "Could not open NZB link: it is not an http or https address.");
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(nzbUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Notify("Open NZB", $"Could not open NZB link: {ex.Message}");
        }
    }

    /// <summary>Theme-styled replacement for MessageBox.Show on this dialog.</summary>
    private void Notify(string title, string message)
    {
        // A toast is used when a ToastService was supplied; otherwise a modal warning dialog owned
        // by this window is shown.
        if (_toast is not null)
        {
            _toast.Show(title, message);
            return;
        }
        ThemedMessageDialog.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string BuildNzbFilename(DownloadResultViewModel vm)
    {
        // Title, resolution and release group are joined with underscores, and empty parts are
        // skipped. Example: "Show: Part 1", "1080p", "GRP" becomes "Show_ Part 1_1080p_GRP.nzb",
        // because ':' is an invalid file name character on Windows.
        var parts = new List<string> { SanitizeFilename(vm.Title) };
        if (!string.IsNullOrEmpty(vm.Resolution)) parts.Add(vm.Resolution);
        if (!string.IsNullOrEmpty(vm.Result.ReleaseGroup)) parts.Add(vm.Result.ReleaseGroup);
        var joined = string.Join("_", parts.Where(p => !string.IsNullOrEmpty(p)));
        // Truncate to keep filenames reasonable
        if (joined.Length > 120) joined = joined[..120];
        return joined + ".nzb";
    }

    private static string SanitizeFilename(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character reported invalid by the platform is replaced with '_', so the result
        // keeps the original length.
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    // ── Want List ────────────────────────────────────────────────────

    private void WantListSearch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: WantListItem item })
            return;

        // The content type is set before the search starts because RunSearchAsync reads
        // SelectedContentType.
        SetContentTypeCombo(item.MediaType);
        var query = item.SearchQuery;
        QueryBox.Text = query;
        TorrentTab.IsSelected = true;
        _ = RunSearchAsync(query);
    }

    private void SetContentTypeCombo(string? mediaType)
    {
        foreach (var item in ContentTypeCombo.Items.OfType<ComboBoxItem>())
        {
            // Tags are compared as text, ignoring case. A null mediaType matches the first item
            // whose Tag is null.
            if (string.Equals(item.Tag?.ToString(), mediaType, StringComparison.OrdinalIgnoreCase))
            {
                ContentTypeCombo.SelectedItem = item;
                return;
            }
        }
        ContentTypeCombo.SelectedIndex = 0; // All
    }

    private void WantListMediaType_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A selection change that only removes an item, with nothing added, is ignored, so only a
        // real new choice is saved.
        if (e.AddedItems.Count == 0 || sender is not ComboBox { Tag: WantListItem item })
            return;

        _wantList?.Save(item);
    }

    private void WantListRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: WantListItem item })
            return;

        _wantList?.Remove(item);
    }

    private void WantListAcquired_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: WantListItem item })
            return;

        // Passes the item's current IsAcquired value as the new acquired state.
        _wantList?.MarkAcquired(item, item.IsAcquired);
    }

    private void WantListClearCompleted_Click(object sender, RoutedEventArgs e)
    {
        _wantList?.ClearCompleted();
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    /// <summary>Parses size strings like "3.21 GB", "700 MB", "1.5 GB" → MB.</summary>
    private static double ParseSize(string size)
    {
        if (string.IsNullOrEmpty(size)) return 0;
        // Only the first number in the string is read, with an optional unit directly after it. A
        // missing unit is treated as megabytes.
        var m = System.Text.RegularExpressions.Regex.Match(size, @"([\d.]+)\s*(GB|MB|KB)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        var val = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var unit = m.Groups[2].Value.ToUpperInvariant();
        // Examples: "3.21 GB" gives 3.21 × 1024 = 3287.04, "700 MB" gives 700, and "512 KB" gives
        // 0.5.
        return unit switch
        {
            "GB" => val * 1024,
            "KB" => val / 1024,
            _ => val, // MB or unknown
        };
    }
}
