/*
 * Renames media files in batches. Files from a file or folder picker become rows, and each row is
 * parsed and enriched one at a time, then given a destination and a status. Only rows whose status
 * is "Ready" are renamed, so the status string is the gate between parsing, Fix Match and Rename.
 * Renames run one after another under a single cancellation token and report copy progress to the
 * bar. The history list, which allows roll back, is refreshed at the end. A separate test box runs
 * one name through the parser tester and prints its steps, result and destination.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Services;
using Microsoft.Win32;

namespace CylaVan.Views;

/// <summary>
/// The renamer tab: files or a folder are parsed (MediaParser) into rows showing kind, title,
/// confidence and library destination; Fix Match corrects music, book and audiobook rows; Rename
/// moves or copies them into the library (RenameService). The parser test and the rename history
/// sit below.
/// </summary>
public partial class RenamerControl : UserControl
{
    private readonly MediaParser _parser;
    private readonly RenameService _renamer;
    private readonly ParserTester _tester;
    private readonly MetadataService _metadata;
    private readonly RenameHistoryService _history;
    /// <summary>
    /// Log sink; parse failures are written to it with an [ERROR][Renamer] prefix.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Bound to the grid; each row raises its own change notices, so status and destination updates
    /// show without rebinding.
    /// </summary>
    private readonly ObservableCollection<RenamerRow> _rows = [];
    /// <summary>
    /// Replaced at the start of each rename run. Cancel sets it, and the loop checks it before each
    /// file and passes its token to RenameAsync.
    /// </summary>
    private CancellationTokenSource? _cts;

    public RenamerControl(AppSettings settings, MediaParser parser, RenameService renamer, ParserTester tester,
                          MetadataService metadata, RenameHistoryService history, Action<string> log)
    {
        InitializeComponent();
        _parser = parser;
        _renamer = renamer;
        _tester = tester;
        _metadata = metadata;
        _history = history;
        _log = log;
        ItemsGrid.ItemsSource = _rows;
        // Set each time the tab shows, so a change made in the settings is seen.
        IsVisibleChanged += (_, _) => ModeText.Text = settings.RenamerCopyFiles ? "Files are copied (originals kept)" : "Files are moved";
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "Files to rename" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // Picked files get a null root, so their source folder is never tidied after a rename.
        await AddAndParseAsync(dlg.FileNames.Select(f => (f, (string?)null)));
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Folder to rename from" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var root = dlg.FolderName;
        // Walks the folder recursively and keeps only files of a recognised type whose name
        // without extension does not match the sample pattern. The files are sorted
        // case-insensitively so the rows come in a stable order.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => MediaParser.DetectContentType(f) != ContentType.Unknown
                        && !WatchFolderCleanupService.SamplePattern.IsMatch(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        StatusText.Text = $"{files.Count} media file(s) in {root}";
        // Each file carries the chosen folder as its root, which Rename_Click uses to decide on
        // cleanup.
        await AddAndParseAsync(files.Select(f => (f, (string?)root)));
    }

    /// <summary>Rows are added at once and parsed one after the other, so the providers are not flooded.</summary>
    private async Task AddAndParseAsync(IEnumerable<(string Path, string? Root)> files)
    {
        var added = new List<RenamerRow>();
        foreach (var (path, root) in files)
        {
            // Paths already in the list are skipped, compared case-insensitively, so adding the
            // same folder twice adds nothing new.
            if (_rows.Any(r => string.Equals(r.SourcePath, path, StringComparison.OrdinalIgnoreCase))) continue;
            var row = new RenamerRow(path, root) { Status = "Waiting" };
            _rows.Add(row);
            added.Add(row);
        }
        // Parsing starts only after every new row is listed. An exception marks only its own row,
        // and the loop moves on to the next.
        foreach (var row in added)
        {
            row.Status = "Parsing…";
            try
            {
                row.SetParsed(await _parser.ParseAndEnrichAsync(row.SourcePath));
                row.Destination = _renamer.BuildDestination(row.Parsed!);
                // An empty destination gives "No destination", which keeps the row out of Rename
                // because only "Ready" rows are taken.
                row.Status = string.IsNullOrEmpty(row.Destination) ? "No destination" : "Ready";
            }
            catch (Exception ex)
            {
                row.Status = "Parse failed: " + ex.Message;
                _log($"[ERROR][Renamer] Parse failed for {row.SourcePath}: {ex.Message}");
            }
        }
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Enabled only when exactly one row is selected and its parsed kind is music, book or
        // audiobook; an unparsed row has a null Parsed and does not match.
        FixMatchButton.IsEnabled = ItemsGrid.SelectedItems.Count == 1
            && ItemsGrid.SelectedItem is RenamerRow { Parsed.ContentType: ContentType.Music or ContentType.Book or ContentType.Audiobook };
    }

    /// <summary>
    /// A music match names the album (its title, artist and year go to the album fields); a book or
    /// audiobook match names the book.
    /// </summary>
    private void FixMatch_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not RenamerRow { Parsed: { } parsed } row) return;
        var music = parsed as ParsedMusicMedia;
        // The search creator is the artist for music and the author for a book or audiobook,
        // otherwise empty. The search title is the album for music and the parsed title otherwise.
        var creator = music?.Artist ?? (parsed as ParsedBookMedia)?.Author ?? (parsed as ParsedAudiobookMedia)?.Author ?? "";
        var dlg = new NonVideoFixMatchDialog(parsed.ContentType, _metadata, music?.Album ?? parsed.Title, creator) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.SelectedResult is not { } r) return;

        // A blank creator in the match leaves the existing artist or author as it is.
        var newCreator = string.IsNullOrWhiteSpace(r.Creator) ? null : r.Creator;
        switch (parsed)
        {
            case ParsedMusicMedia m:
                m.Album = r.Title;
                m.Artist = newCreator ?? m.Artist;
                m.AlbumArtist = newCreator ?? m.AlbumArtist;
                break;
            case ParsedBookMedia b:
                b.Title = r.Title;
                b.Author = newCreator ?? b.Author;
                break;
            case ParsedAudiobookMedia a:
                a.Title = r.Title;
                a.Author = newCreator ?? a.Author;
                // A blank narrator in the match likewise keeps the parsed narrator.
                a.Narrator = string.IsNullOrWhiteSpace(r.Narrator) ? a.Narrator : r.Narrator;
                break;
        }
        // A match without a year keeps the parsed year, and a manual match is marked 100 percent
        // confident.
        parsed.Year = r.Year ?? parsed.Year;
        parsed.Confidence = 100;
        parsed.DebugInfo = $"Fix Match: {r.ProviderKey} {r.ProviderId}";
        // SetParsed is called with the same object because it raises the change notices for Type,
        // Title and Confidence, without which the grid would not refresh them.
        row.SetParsed(parsed);
        row.Destination = _renamer.BuildDestination(parsed);
        row.Status = string.IsNullOrEmpty(row.Destination) ? "No destination" : "Ready";
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        // Works on the selected rows if there are any, else on all rows, and in both cases only on
        // those marked "Ready". Rows still parsing or without a destination are left out.
        var rows = (ItemsGrid.SelectedItems.Count > 0 ? ItemsGrid.SelectedItems.Cast<RenamerRow>() : _rows)
            .Where(r => r.Status == "Ready")
            .ToList();
        if (rows.Count == 0) { StatusText.Text = "Nothing ready to rename"; return; }

        _cts = new CancellationTokenSource();
        RenameButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        // Progress captures the UI context here, so reports from the rename update the bar on the
        // UI thread.
        var progress = new Progress<double>(v => CopyProgress.Value = v);
        int done = 0, failed = 0;
        try
        {
            foreach (var row in rows)
            {
                if (_cts.IsCancellationRequested) break;
                row.Status = "Renaming…";
                // Shows the position of the current file; for example, after 2 done and 1 failed
                // out of 5 it reads (4/5).
                StatusText.Text = $"({done + failed + 1}/{rows.Count}) {row.FileName}";
                // The source folder is tidied only for files in a subfolder of the chosen folder,
                // never the chosen folder itself.
                var folder = Path.GetDirectoryName(row.SourcePath);
                // For example, with root C:\Media, the file C:\Media\Show\a.mkv has folder
                // C:\Media\Show and gets cleanup, while C:\Media\a.mkv does not. Trailing
                // separators are trimmed so that C:\Media\ still equals C:\Media.
                bool cleanup = row.Root != null && folder != null
                               && !string.Equals(folder.TrimEnd('\\', '/'), row.Root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                var outcome = await _renamer.RenameAsync(row.Parsed!, row.SourcePath, row.Destination, MkvConflictPrompt.AskRename, cleanup, progress, _cts.Token);
                row.Status = outcome.Message;
                // A successful rename can report a final path other than the planned one, and the
                // row then shows the real path.
                if (outcome.Success) { done++; row.Destination = outcome.FinalPath ?? row.Destination; }
                else failed++;
            }
        }
        finally
        {
            // The buttons, status text and bar are reset even if a rename throws, and the history
            // is refreshed so new entries show.
            RenameButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            StatusText.Text = $"{done} renamed, {failed} not";
            CopyProgress.Value = 0;
            RefreshHistory();
        }
    }

    /// <summary>
    /// Before the first run _cts is null and this does nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Clearing during a run does not stop it, because the loop works on its own copied list.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e) => _rows.Clear();

    private void TestNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key is not processed any further.
        e.Handled = true;
        Test_Click(sender, e);
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var name = TestNameBox.Text.Trim();
        if (name.Length == 0) return;
        // The debug steps appear at once with a trailing ellipsis while the async parse runs; the
        // full text replaces them at the end.
        var lines = new List<string>(_tester.GetDebugSteps(name)) { "", "Parse and look-up:" };
        TestOutput.Text = string.Join(Environment.NewLine, lines) + Environment.NewLine + "…";
        try
        {
            var parsed = await _tester.ParseAndEnrichAsync(name);
            lines.Add($"Type: {parsed.ContentType}   Title: {parsed.Title}   Year: {parsed.Year?.ToString() ?? "-"}   Confidence: {parsed.Confidence}");
            if (parsed is ParsedTvMedia tv)
                lines.Add($"Episode: {MediaParser.FormatEpisodeCode(tv.Season, tv.Episode, tv.AdditionalEpisodes)} \"{tv.EpisodeTitle}\"  TMDB={tv.TmdbSeriesId?.ToString() ?? "-"} TVDB={tv.TvdbSeriesId?.ToString() ?? "-"}");
            lines.Add("Debug: " + parsed.DebugInfo);
            // TV and movie destinations come from the tester, and other kinds come from the rename
            // service.
            var dest = parsed.ContentType switch
            {
                ContentType.TV => _tester.BuildTvDestination(parsed),
                ContentType.Movie => _tester.BuildMovieDestination(parsed),
                _ => _renamer.BuildDestination(parsed)
            };
            lines.Add("Destination: " + (string.IsNullOrEmpty(dest) ? "(none)" : dest));
        }
        catch (Exception ex)
        {
            lines.Add("Failed: " + ex.Message);
        }
        // Reached after both success and failure, so the ellipsis placeholder is always replaced.
        TestOutput.Text = string.Join(Environment.NewLine, lines);
    }

    private void History_Expanded(object sender, RoutedEventArgs e) => RefreshHistory();

    private void RefreshHistory() => HistoryList.ItemsSource = _history.Items;

    private void RollBack_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not RenameHistoryItem item) return;
        // RollBack returns false when it cannot undo the rename; the list is refreshed in either
        // case.
        if (!_history.RollBack(item))
            ThemedMessageDialog.ShowInfo(Window.GetWindow(this), "This rename could not be rolled back; the log says why.", "Roll Back");
        RefreshHistory();
    }

    /// <summary>One file in the renamer list.</summary>
    private sealed class RenamerRow(string sourcePath, string? root) : INotifyPropertyChanged
    {
        public string SourcePath { get; } = sourcePath;
        /// <summary>The folder the file was added with, or null when it was added on its own.</summary>
        public string? Root { get; } = root;
        public string FileName => Path.GetFileName(SourcePath);
        public ParsedMediaBase? Parsed { get; private set; }
        public string Type => Parsed?.ContentType.ToString() ?? "";
        public string Title => Parsed?.Title ?? "";
        /// <summary>
        /// Empty until the row is parsed; a confidence of 85 shows as "85%".
        /// </summary>
        public string Confidence => Parsed == null ? "" : $"{Parsed.Confidence}%";

        private string _destination = "";
        public string Destination { get => _destination; set { _destination = value; Changed(); } }

        private string _status = "";
        public string Status { get => _status; set { _status = value; Changed(); } }

        public void SetParsed(ParsedMediaBase parsed)
        {
            Parsed = parsed;
            Changed(nameof(Type));
            Changed(nameof(Title));
            Changed(nameof(Confidence));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName makes a setter's call report its own property name.
        /// </summary>
        private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
