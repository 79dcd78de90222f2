/*
 * Scans a snapshot of comic root folders for duplicate issues off the UI thread, shows each group
 * with its files, and recycles the files the user ticks. Scan results become group and row view
 * models, and each row's Delete change drives the status line and the delete button. When a group
 * holds both a c2c and a no-ads copy and the preferred-version setting names one of them, the
 * other is pre-ticked. Deletion refuses to run while any group has every copy ticked. Afterwards
 * it removes the rows it handled and drops groups left with fewer than two files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Views
{
    /// <summary>
    /// Duplicate finder: locates copies of the same comic issue in the comics roots,
    /// pre-ticks the unwanted extra version of an issue (c2c / no-ads) according to the
    /// preferred version setting, and sends the ticked files to the Recycle Bin.
    /// </summary>
    public partial class ComicDuplicateFinderWindow : Window
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// A logging callback from the caller, which receives each per-file outcome and a final
        /// tally.
        /// </summary>
        private readonly System.Action<string> _log;
        // Roots captured at open time so the scan is unaffected by later changes to the caller's list.
        private readonly List<string> _roots;
        /// <summary>
        /// Bound to the groups list and cleared at the start of each scan.
        /// </summary>
        private readonly ObservableCollection<DupGroupVM> _groups = new();

        public ComicDuplicateFinderWindow(
            IEnumerable<string> roots, AppSettings settings, System.Action<string> log)
        {
            InitializeComponent();
            _settings = settings;
            _log = log;
            _roots = roots.ToList();
            GroupsList.ItemsSource = _groups;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) => await ScanAsync();

        private async Task ScanAsync()
        {
            ScanningText.Visibility = Visibility.Visible;
            EmptyText.Visibility = Visibility.Collapsed;
            _groups.Clear();

            // Normalised to trimmed lower case, so a setting of " C2C " matches "c2c", while a
            // null setting becomes empty and turns off pre-ticking.
            var preferred = _settings.PreferredComicVersion?.Trim().ToLowerInvariant() ?? "";
            // The service scan runs on a thread-pool thread, and the await resumes on the UI
            // thread, where the observable collections may be changed.
            var found = await Task.Run(() => new ComicDuplicateFinderService().Find(_roots));

            foreach (var g in found)
            {
                var vm = BuildGroupVM(g, preferred);
                foreach (var row in vm.Files)
                    row.PropertyChanged += Row_DeleteChanged;
                _groups.Add(vm);
            }

            ScanningText.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus();
        }

        private static DupGroupVM BuildGroupVM(ComicDuplicateFinderService.DupGroup g, string preferred)
        {
            bool hasC2c = g.Files.Any(f => f.Version == "c2c");
            bool hasNoads = g.Files.Any(f => f.Version == "noads");
            bool defaultMode = hasC2c && hasNoads; // the c2c-vs-no-ads pair: tick the configured drop version

            var rows = g.Files.Select(f => new DupRowVM(f)).ToList();
            // Any other preference, or a group lacking either version, leaves every row unticked.
            // For example, with preferred "noads" and files A (c2c) and B (noads), drop is "c2c",
            // so A is ticked and B is kept.
            if (defaultMode && (preferred == "c2c" || preferred == "noads"))
            {
                string drop = preferred == "c2c" ? "noads" : "c2c";
                foreach (var r in rows.Where(r => r.Version == drop))
                    r.Delete = true;
            }

            // The group header is the first file's name.
            return new DupGroupVM(g.Files[0].FileName, new ObservableCollection<DupRowVM>(rows));
        }

        private void Row_DeleteChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DupRowVM.Delete))
                UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Counts span all groups; for example, groups of 2 and 3 files with one tick each show
            // 5 files with 2 ticked and enable deletion.
            int marked = _groups.Sum(g => g.Files.Count(f => f.Delete));
            int total = _groups.Sum(g => g.Files.Count);
            StatusText.Text = $"{_groups.Count} duplicate group(s), {total} file(s) — {marked} ticked for deletion";
            DeleteBtn.IsEnabled = marked > 0;
        }

        private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var ticked = _groups
                .SelectMany(g => g.Files.Where(f => f.Delete).Select(f => (Group: g, File: f)))
                .ToList();
            if (ticked.Count == 0) return;

            // Never let a group lose ALL of its copies.
            var wouldEmpty = _groups.Where(g => g.Files.All(f => f.Delete)).ToList();
            // The check is all-or-nothing: one fully ticked group blocks the whole batch, and
            // nothing is deleted until a copy there is unticked.
            if (wouldEmpty.Count > 0)
            {
                ThemedMessageDialog.Show(
                    $"{wouldEmpty.Count} group(s) have every copy ticked — that would delete the issue entirely. " +
                    "Leave at least one copy unticked in each group.",
                    "Find Duplicate Versions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = ThemedMessageDialog.Show(
                $"Send {ticked.Count} file(s) to the Recycle Bin?",
                "Delete Duplicate Versions", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            int deleted = 0;
            foreach (var (group, row) in ticked)
            {
                try
                {
                    // A file already missing from disk is not sent anywhere, but it is still
                    // logged, removed from its group and counted as deleted.
                    if (File.Exists(row.FilePath))
                        RecycleBin.Send(row.FilePath); // recoverable where Windows offers a recycle bin
                    _log($"[DupFinder] Deleted (to the Recycle Bin where available): {row.FilePath}");
                    // Rows are removed only after the steps above succeed, so failed rows stay
                    // listed and still ticked for another attempt.
                    group.Files.Remove(row);
                    deleted++;
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the loop goes on with the rest.
                    _log($"[DupFinder] Failed to delete \"{row.FilePath}\": {ex.Message}");
                }
            }

            // Groups reduced to a single copy are no longer duplicates — drop them.
            foreach (var g in _groups.Where(g => g.Files.Count < 2).ToList())
                _groups.Remove(g);

            // Status is refreshed explicitly because removing rows raises no Delete change.
            EmptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus();
            // The tally compares handled rows with the ticked count, giving for example 3/4 when
            // one file failed.
            _log($"[DupFinder] Deleted {deleted}/{ticked.Count} ticked file(s).");
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        public sealed class DupGroupVM
        {
            public string Header { get; }
            public ObservableCollection<DupRowVM> Files { get; }

            public DupGroupVM(string header, ObservableCollection<DupRowVM> files)
            {
                Header = header;
                Files = files;
            }
        }

        public sealed class DupRowVM : INotifyPropertyChanged
        {
            private bool _delete;

            public string FilePath { get; }
            public string FileName { get; }
            public string Version { get; }
            /// <summary>
            /// Display text for the version: "noads" is shown as "no-ads", and any value other than
            /// the two known ones is shown as empty.
            /// </summary>
            public string VersionLabel => Version switch { "c2c" => "c2c", "noads" => "no-ads", _ => "" };
            public string SizeText { get; }

            public bool Delete
            {
                get => _delete;
                // PropertyChanged is raised only on a real change, so assigning the same value
                // again triggers no status recalculation.
                set { if (_delete != value) { _delete = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Delete))); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public DupRowVM(ComicDuplicateFinderService.DupFile f)
            {
                FilePath = f.Path;
                FileName = f.FileName;
                Version = f.Version;
                SizeText = CylaVan.Services.ByteSize.FormatOr(f.Size);
            }
        }
    }
}
