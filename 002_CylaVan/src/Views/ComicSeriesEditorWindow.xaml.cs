/*
 * Edits one comic series entry: the boxes are filled from the entry, and Save writes them to the
 * ComicSeries database row and back onto the entry. Save then runs a provider sync if the IDs
 * changed, and renames the series folder to the naming convention's folder name, moving stored
 * comic paths with it. A provider search fills one ID box from the chosen result, except an
 * Indicia pick, which persists the form, applies the volume through the resolver and persists
 * again. The _loaded*Id fields are the baseline that Save compares against, and each sync or
 * Indicia apply moves that baseline. The cover actions write cover.jpg into the series folder and
 * record its path; Changed and FolderWasRenamed tell the opener what happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;
using CylaVan.Services.NamingConventions;
using System.Threading;
using System.Threading.Tasks;
namespace CylaVan.Views
{
    public partial class ComicSeriesEditorWindow : Window
    {
        private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".cbz", ".cbr", ".cb7", ".cbt" };

        /// <summary>
        /// Attached in the constructor and marked clean only after Save has persisted the form; it
        /// is nullable, so calls on it go through ?.
        /// </summary>
        private UnsavedChangesGuard? _guard;
        /// <summary>
        /// Set by PersistFields and SaveCoverToSeriesRow and never cleared. It stays true after any
        /// write, even if a later step of the same action failed.
        /// </summary>
        public bool Changed { get; private set; }
        /// <summary>
        /// Set only after Directory.Move has succeeded. From then on the entry's FolderPath is the
        /// new path, even if updating the database rows afterwards failed.
        /// </summary>
        public bool FolderWasRenamed { get; private set; }

        /// <summary>
        /// The entry that PopulateFields reads and that PersistFields, the folder rename and the
        /// cover actions update in place. Its ComicSeriesId selects the database row, and its
        /// FolderPath selects the row when there is no ID.
        /// </summary>
        private readonly ComicLibraryEntry  _series;
        private readonly Action<string>     _log;
        /// <summary>
        /// When null, the Lookup button is disabled, Save skips the sync and Re-fetch does nothing;
        /// SyncAndFillAsync depends on its callers having checked this.
        /// </summary>
        private readonly MetadataService?   _metaService;
        /// <summary>
        /// Passed unchanged to SearchComicAsync on every lookup.
        /// </summary>
        private readonly string?            _preferredProviderKey;

        /// <summary>
        /// Replaced by each search; the list box shows wrappers built from these candidates, not
        /// the candidates themselves.
        /// </summary>
        private List<ComicCandidate> _lookupResults = [];

        // Provider IDs exactly as they were on disk when the editor opened. Save compares
        // them against the textboxes to decide whether it must trigger a sync-and-fill.
        private string? _loadedMetronId;
        private string? _loadedCvId;
        private string? _loadedIndiciaId;

        // Re-entrancy guard for the (long-running) Indicia series apply.
        private bool _applyBusy;

        public ComicSeriesEditorWindow(ComicLibraryEntry series,
                                        Action<string> log,
                                        MetadataService? metaService = null,
                                        string? preferredProviderKey = null)
        {
            // Must run before any named control is used; PopulateFields and the LookupButton line
            // below depend on the controls existing.
            InitializeComponent();
            _guard = UnsavedChangesGuard.Attach(this);
            _series = series;
            _log = log;
            _metaService = metaService;
            _preferredProviderKey = preferredProviderKey;
            // Lookup needs the metadata service, so without one the button stays off for the
            // window's lifetime, apart from the reset in ApplyIndiciaVolumeAsync, which keeps the
            // same rule.
            LookupButton.IsEnabled = metaService is not null;

            PopulateFields();
        }

        /// <summary>
        /// A null value becomes an empty box and numbers are shown with ToString, so ReadFields
        /// turns an untouched empty box back into null.
        /// </summary>
        private void PopulateFields()
        {
            SeriesNameBox.Text = _series.SeriesName ?? "";
            PublisherBox.Text  = _series.Publisher  ?? "";
            YearBox.Text       = _series.CoverYear?.ToString() ?? "";
            VolumeBox.Text     = _series.Volume?.ToString()    ?? "";
            GenreBox.Text      = _series.Genre       ?? "";
            ComicVineSeriesIdBox.Text = _series.ComicVineSeriesId ?? "";
            MetronSeriesIdBox.Text    = _series.MetronSeriesId    ?? "";
            IndiciaSeriesIdBox.Text   = _series.IndiciaSeriesId   ?? "";
            DescriptionBox.Text       = _series.Description       ?? "";

            // What was on disk when the editor opened — what Save compares against.
            _loadedMetronId  = _series.MetronSeriesId;
            _loadedCvId      = _series.ComicVineSeriesId;
            _loadedIndiciaId = _series.IndiciaSeriesId;
        }

        // -----------------------------------------------------------------------
        // Local helpers
        // -----------------------------------------------------------------------
        private static string? NullIfEmpty(string s)
            => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // -----------------------------------------------------------------------
        // Save
        // -----------------------------------------------------------------------

        // Everything the Save button writes, gathered as plain values.
        internal record EditorFields(
            string  Name,
            string? Publisher,
            string? Genre,
            string? Description,
            string? CvId,
            string? MetronId,
            string? IndiciaId,
            int?    Year,
            int?    Volume);

        /// <summary>
        /// Null or whitespace-only input becomes null and anything else is trimmed, the same rule
        /// as NullIfEmpty; for example "  Acme " gives "Acme" and "   " gives null.
        /// </summary>
        internal static string? TrimEntryValue(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Same rule as TrimEntryValue, used on raw text box contents so that a blank box is stored
        /// as null rather than as an empty string.
        /// </summary>
        internal static string? TrimBoxValue(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Builds the field set from an entry instead of the boxes. Name is never null: a missing
        /// SeriesName becomes "", so callers test it with IsNullOrWhiteSpace.
        /// </summary>
        internal static EditorFields FieldsFromEntry(ComicLibraryEntry e)
            => new EditorFields(
                (e.SeriesName ?? "").Trim(),
                TrimEntryValue(e.Publisher),
                TrimEntryValue(e.Genre),
                TrimEntryValue(e.Description),
                TrimEntryValue(e.ComicVineSeriesId),
                TrimEntryValue(e.MetronSeriesId),
                TrimEntryValue(e.IndiciaSeriesId),
                e.CoverYear,
                e.Volume);

        /// <summary>
        /// Copies every field, null ones included, so clearing a box clears its column. The year
        /// goes to StartYear, and LastUpdated is stamped in UTC on each write. CoverLocal is not
        /// touched here.
        /// </summary>
        internal static void WriteFieldsToRow(DbComicSeries seriesRow, EditorFields f)
        {
            seriesRow.SeriesName        = f.Name;
            seriesRow.Publisher         = f.Publisher;
            seriesRow.StartYear         = f.Year;
            seriesRow.Volume            = f.Volume;
            seriesRow.Genre             = f.Genre;
            seriesRow.Description       = f.Description;
            seriesRow.ComicVineSeriesId = f.CvId;
            seriesRow.MetronSeriesId    = f.MetronId;
            seriesRow.IndiciaSeriesId   = f.IndiciaId;
            seriesRow.LastUpdated       = DateTime.UtcNow;
        }

        private EditorFields ReadFields()
        {
            // Empty or non-numeric text gives null. For example " 1990 " gives 1990, while "" or
            // "19x0" gives null, and PersistFields then writes that null over the stored value.
            int? year   = int.TryParse(YearBox.Text.Trim(), out var y) ? y : null;
            int? volume = int.TryParse(VolumeBox.Text.Trim(), out var v) ? v : null;
            // The name is trimmed but may be empty; Save, the Indicia apply and Re-fetch each
            // reject an empty name before persisting.
            return new EditorFields(
                SeriesNameBox.Text.Trim(),
                TrimBoxValue(PublisherBox.Text),
                TrimBoxValue(GenreBox.Text),
                TrimBoxValue(DescriptionBox.Text),
                NullIfEmpty(ComicVineSeriesIdBox.Text),
                NullIfEmpty(MetronSeriesIdBox.Text),
                NullIfEmpty(IndiciaSeriesIdBox.Text),
                year,
                volume);
        }

        /// <summary>
        /// Writes the field set to the database row first and then onto the in-memory entry, so the
        /// entry changes only after SaveChanges has succeeded.
        /// </summary>
        private void PersistFields(EditorFields f)
        {
            using (var db = App.DbFactory.Create())
            {
                // When the entry has no database ID, the row is matched on folder path ignoring
                // case; for example, an entry folder "D:\Comics\Hero" matches a stored
                // "d:\comics\hero".
                var row = _series.ComicSeriesId.HasValue
                    ? db.ComicSeries.Find(_series.ComicSeriesId.Value)
                    : db.ComicSeries.FirstOrDefault(s => s.FolderPath != null &&
                                                         s.FolderPath.ToLower() == _series.FolderPath.ToLower());
                // With no matching row, a new row is created holding only the folder path, and
                // WriteFieldsToRow fills in the rest.
                if (row is null)
                {
                    row = new DbComicSeries { FolderPath = _series.FolderPath };
                    db.ComicSeries.Add(row);
                }
                WriteFieldsToRow(row, f);
                db.SaveChanges();
                // After SaveChanges, a newly added row carries its generated key. Storing it lets
                // later saves, cover saves and the rename cascade find the row by ID instead of by
                // path.
                _series.ComicSeriesId = row.Id;
            }

            // Mirrors the saved values onto the entry. Both CoverYear and SeriesStartYear receive
            // the year box value.
            _series.SeriesName        = f.Name;
            _series.Publisher         = f.Publisher;
            _series.CoverYear         = f.Year;
            _series.Volume            = f.Volume;
            _series.Genre             = f.Genre;
            _series.Description       = f.Description;
            _series.ComicVineSeriesId = f.CvId;
            _series.MetronSeriesId    = f.MetronId;
            _series.IndiciaSeriesId   = f.IndiciaId;
            _series.SeriesStartYear   = f.Year;
            Changed = true;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var f = ReadFields();
            // Checked before any button is disabled, so a rejected save leaves the window exactly
            // as it was.
            if (string.IsNullOrWhiteSpace(f.Name))
            {
                StatusText.Text = "Series name cannot be empty.";
                return;
            }

            // Both buttons stay off while the async work runs, so a second click cannot start an
            // overlapping save or re-fetch; the finally block turns them back on.
            SaveButton.IsEnabled    = false;
            RefetchButton.IsEnabled = false;
            StatusText.Text         = "Saving…";

            try
            {
                // Persisting comes first, so the sync and the rename below both work from the
                // entry as just saved.
                PersistFields(f);
                _guard?.MarkClean();
                _log($"[Library] Series saved: \"{f.Name}\"");
                StatusText.Text = "Saved.";

                // Sync only when there is a provider ID and it differs from what was loaded.
                var idsChanged = _metaService is not null
                                 && (f.MetronId is not null || f.CvId is not null || f.IndiciaId is not null)
                                 && (f.MetronId != _loadedMetronId
                                     || f.CvId != _loadedCvId
                                     || f.IndiciaId != _loadedIndiciaId);
                // For example, a stored Metron ID of null with "456" typed triggers a sync; an
                // unchanged "123" does not. Clearing every ID box gives three nulls, so no sync
                // runs even though the IDs differ from the baseline.
                if (idsChanged)
                {
                    StatusText.Text = "Saved. Fetching issue list from provider(s)…";
                    // SyncAndFillAsync persists the form again and moves the ID baseline, so
                    // saving again with the same IDs will not sync a second time.
                    var result = await SyncAndFillAsync();
                    StatusText.Text = $"Saved. {result.Summary}";
                }

                // Runs after every successful persist, whether or not a sync ran. Anything it
                // throws before its own try block is caught by the catch below.
                await RenameSeriesFolderToConventionAsync();
            }
            catch (Exception ex)
            {
                _log($"[ERROR] [Library] Series save failed: {ex.Message}");
                StatusText.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SaveButton.IsEnabled    = true;
                RefetchButton.IsEnabled = true;
            }
        }

        private async Task RenameSeriesFolderToConventionAsync()
        {
            var current = _series.FolderPath;
            // Nothing is renamed when the entry has no folder or the folder is no longer on disk.
            if (string.IsNullOrEmpty(current) || !Directory.Exists(current)) return;
            if (string.IsNullOrWhiteSpace(_series.SeriesName)) return;

            // Reuse NamingConventionService: the comics naming format's series folder name,
            // with the series' own publisher/name/year/volume/genre/writer filled in —
            // the same folder it would get if the series were regrouped from scratch.
            var namingService = new NamingConventionService(App.Settings, _log);
            // One year string serves Year, CoverDate and SeriesFirstYear, because the entry holds
            // a single cover year.
            var date = _series.CoverYear?.ToString() ?? "";
            // Issue-level keys get fixed placeholder values, because only the series folder
            // segment of the result is used. VolumePadded pads to two digits, so volume 3 gives
            // "03", and a missing volume gives "".
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Publisher"]       = _series.Publisher ?? "",
                ["Series"]          = _series.SeriesName,
                ["Volume"]          = _series.Volume?.ToString() ?? "",
                ["VolumePadded"]    = _series.Volume?.ToString("00") ?? "",
                ["Year"]            = date,
                ["CoverDate"]       = date,
                ["SeriesFirstYear"] = date,
                ["Genre"]           = _series.Genre ?? "",
                ["Writer"]          = _series.Writer ?? "",
                ["StoryArc"]        = "",
                ["Edition"]         = "",
                ["Issue"]           = "1",
                ["IssuePadded"]     = "001",
                ["IssueTitle"]      = "",
                ["Variant"]         = "",
                ["Version"]         = "",
                ["Format"]          = ""
            };
            var structure = namingService.BuildSubfolderStructure("Comics", values);

            // The result is split on '/' and its second-to-last segment is treated as the series
            // folder name; for example "Acme/Hero (1990)/Hero 001" gives "Hero (1990)". A result
            // with no '/' is skipped.
            var parts = structure.Split('/');
            if (parts.Length < 2) return;
            // The segment is sanitised for use as a file name; if nothing usable remains, the
            // folder is left alone.
            var seriesFolderName = PathHelper.SanitizeFileName(parts[^2]);
            if (string.IsNullOrWhiteSpace(seriesFolderName)) return;

            // The trailing separator is trimmed first, so "D:\Comics\Old\" gives the parent
            // "D:\Comics" and the name "Old" rather than an empty name.
            var parentDir = Path.GetDirectoryName(current.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(parentDir)) return;

            var currentName = Path.GetFileName(current.TrimEnd('\\', '/'));
            // A name that differs only in case counts as already correct, so no move takes place.
            if (string.Equals(currentName, seriesFolderName, StringComparison.OrdinalIgnoreCase)) return;

            var newPath = Path.Combine(parentDir, seriesFolderName);
            if (Directory.Exists(newPath))
            {
                // Never merge or overwrite on a guess — leave the folder as it is
                // and let the user resolve the clash.
                _log($"[Library] Series folder rename skipped — target already exists: {newPath}");
                StatusText.Text += $"  (folder rename skipped — \"{seriesFolderName}\" already exists)";
                return;
            }

            try
            {
                // The folder is moved first; the entry path and FolderWasRenamed change only once
                // the move has succeeded.
                Directory.Move(current, newPath);
                _series.FolderPath = newPath;
                // Surfaced to the caller through FolderWasRenamed.
                FolderWasRenamed = true;
                _log($"[Library] Series folder renamed: '{currentName}' → '{seriesFolderName}'");

                // Cascade to the DB rows under this folder.
                using var db = App.DbFactory.Create();
                // The series row gets the new path only when the entry has a database ID and that
                // row still exists.
                if (_series.ComicSeriesId is { } seriesDbId &&
                    db.ComicSeries.Find(seriesDbId) is { } seriesRow)
                {
                    seriesRow.FolderPath = newPath;
                }
                // The trailing separator keeps a sibling folder such as "D:\Comics\OldX" from
                // matching a prefix built from "D:\Comics\Old".
                var prefix = current.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                var childComics = db.Comics
                                    .Where(c => c.FolderPath == current
                                             || (c.FolderPath != null && c.FolderPath.StartsWith(prefix))
                                             || (c.FilePath != null && c.FilePath.StartsWith(prefix)))
                                    .ToList();
                foreach (var c in childComics)
                {
                    // For example, moving "D:\Comics\Old" to "D:\Comics\New" turns a FilePath of
                    // "D:\Comics\Old\Sub\a.cbz" into "D:\Comics\New\Sub\a.cbz". A FolderPath equal
                    // to the old folder becomes the new folder.
                    if (c.FolderPath == current)
                        c.FolderPath = newPath;
                    else if (c.FolderPath != null && c.FolderPath.StartsWith(prefix))
                        c.FolderPath = Path.Combine(newPath, c.FolderPath[prefix.Length..]);
                    if (c.FilePath != null && c.FilePath.StartsWith(prefix))
                        c.FilePath = Path.Combine(newPath, c.FilePath[prefix.Length..]);
                    c.LastUpdated = DateTime.UtcNow;
                }
                // All path changes are saved in one call. If it throws, the folder has already
                // moved, and the failure is only logged and appended to the status.
                await db.SaveChangesAsync();
                // Appended, so the message follows the "Saved." or sync summary that Save_Click
                // already set.
                StatusText.Text += $"  Folder renamed to \"{seriesFolderName}\".";
            }
            catch (Exception ex)
            {
                _log($"[Library] Series folder rename failed: {ex.Message}");
                StatusText.Text += $"  (folder rename failed: {ex.Message})";
            }
        }

        // -----------------------------------------------------------------------
        // Metron / CV lookup
        // -----------------------------------------------------------------------
        private async void LookupButton_Click(object sender, RoutedEventArgs e)
            => await RunLookupAsync();

        /// <summary>
        /// Searches on the trimmed series name box, not the saved name, so the user can look up a
        /// name they have not saved yet.
        /// </summary>
        private async Task RunLookupAsync()
        {
            if (_metaService is null) return;
            var query = SeriesNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query)) return;

            LookupButton.IsEnabled      = false;
            LookupStatus.Text           = "Searching…";
            // Old results are hidden and Apply is disabled until a row of the new results is
            // selected.
            LookupResultsBox.Visibility = Visibility.Collapsed;
            ApplyIdButton.IsEnabled     = false;

            try
            {
                _lookupResults = await _metaService.SearchComicAsync(query, _preferredProviderKey);
                if (_lookupResults.Count == 0)
                {
                    LookupStatus.Text = "No results found.";
                    return;
                }
                // The plural depends on the count: one hit reads "1 result" and three read "3
                // results".
                LookupStatus.Text = $"{_lookupResults.Count} result{(_lookupResults.Count == 1 ? "" : "s")} — double-click or select + Apply";
                // Each row is an anonymous object holding the candidate and its display text;
                // ApplySelectedIdAsync reads Candidate back through reflection.
                LookupResultsBox.ItemsSource = _lookupResults
                    .Select(c => new { Candidate = c, Display = BuildCandidateDisplay(c) })
                    .ToList();
                LookupResultsBox.Visibility = Visibility.Visible;
                ApplyIdButton.Visibility    = Visibility.Visible;
            }
            catch (Exception ex)
            {
                _log($"[SeriesEditor] Lookup error: {ex.Message}");
                LookupStatus.Text = $"Error: {ex.Message}";
            }
            finally
            {
                LookupButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// For example, provider "metron", name "Hero", start year 1990, publisher "Acme" and 12
        /// issues give "[METRON]  Hero (1990) — Acme  ·  12 issues". Missing parts are simply left
        /// out.
        /// </summary>
        private static string BuildCandidateDisplay(ComicCandidate c)
        {
            var sb = new StringBuilder();
            sb.Append($"[{c.ProviderKey.ToUpperInvariant()}]  ");
            sb.Append(c.SeriesName ?? "(no title)");
            if (c.StartYear.HasValue) sb.Append($" ({c.StartYear})");
            if (!string.IsNullOrWhiteSpace(c.Publisher)) sb.Append($" — {c.Publisher}");
            if (c.IssueCount.HasValue) sb.Append($"  ·  {c.IssueCount} issues");
            return sb.ToString();
        }

        /// <summary>
        /// Apply is enabled only while a row is selected.
        /// </summary>
        private void LookupResultsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => ApplyIdButton.IsEnabled = LookupResultsBox.SelectedItem is not null;

        /// <summary>
        /// Double-clicking a row takes the same path as the Apply button.
        /// </summary>
        private async void LookupResultsBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => await ApplySelectedIdAsync();

        private async void ApplyIdButton_Click(object sender, RoutedEventArgs e)
            => await ApplySelectedIdAsync();

        /// <summary>
        /// Shows the form's three ID boxes from a <see cref="SeriesIdBoxes"/> value.
        /// </summary>
        private void ShowIds(SeriesIdBoxes ids)
        {
            MetronSeriesIdBox.Text    = ids.Metron    ?? "";
            ComicVineSeriesIdBox.Text = ids.ComicVine ?? "";
            IndiciaSeriesIdBox.Text   = ids.Indicia   ?? "";
        }

        private async Task ApplySelectedIdAsync()
        {
            // While an Indicia apply is running, any further pick is ignored.
            if (_applyBusy)
                return;

            // Dispatch on the clicked provider's own IDs only — the other boxes stay as they
            // are, so a CV pick can't clobber a Metron or Indicia ID already on the entry,
            // and an Indicia pick can't clobber either of those.
            if (LookupResultsBox.SelectedItem is not { } selected) return;
            // The rows are anonymous types created in RunLookupAsync, so Candidate can only be
            // reached through reflection; a row without it ends the pick.
            var candidateProp = selected.GetType().GetProperty("Candidate");
            if (candidateProp?.GetValue(selected) is not ComicCandidate candidate) return;

            // The current boxes are taken as they stand, with blanks as null, so that ApplyPick
            // can change only the picked provider's ID.
            var current = new SeriesIdBoxes(
                NullIfEmpty(MetronSeriesIdBox.Text),
                NullIfEmpty(ComicVineSeriesIdBox.Text),
                NullIfEmpty(IndiciaSeriesIdBox.Text));

            // The Metron and ComicVine branches make the same ApplyPick call and differ only in
            // the status text. These picks change the boxes only; nothing is stored until Save.
            switch (ComicSeriesIdPicker.MapProviderToField(candidate.ProviderKey))
            {
                case SeriesIdField.Metron:
                    ShowIds(ComicSeriesIdPicker.ApplyPick(current, candidate.ProviderKey, candidate.ProviderId));
                    LookupStatus.Text = $"Metron series ID set: {candidate.ProviderId}";
                    break;

                case SeriesIdField.ComicVine:
                    ShowIds(ComicSeriesIdPicker.ApplyPick(current, candidate.ProviderKey, candidate.ProviderId));
                    LookupStatus.Text = $"CV series ID set: {candidate.ProviderId}";
                    break;

                case SeriesIdField.Indicia:
                    // Picking an Indicia volume fetches and saves the series right away,
                    // which can take a while, hence its own busy-guarded path.
                    await ApplyIndiciaVolumeAsync(candidate.ProviderId);
                    break;

                default:
                    // A provider key the picker cannot map leaves all three boxes untouched.
                    LookupStatus.Text = $"Unknown provider \"{candidate.ProviderKey}\" — no ID set.";
                    break;
            }
        }

        /// <summary>
        /// The Indicia series apply: persists the form, applies the volume through the
        /// series resolver, then shows and persists what came back.
        /// </summary>
        private async Task ApplyIndiciaVolumeAsync(string volumeId)
        {
            // The flag is tested here as well as in the caller and is set before the first await,
            // so a second click cannot start another apply.
            if (_applyBusy) return;
            _applyBusy = true;

            // Everything the apply writes is off-limits while it runs; the finally block
            // puts it all back, whether the apply worked or not.
            ApplyIdButton.IsEnabled   = false;
            SaveButton.IsEnabled      = false;
            RefetchButton.IsEnabled   = false;
            LookupButton.IsEnabled    = false;

            try
            {
                // The resolver must be a ComicSeriesResolver. A missing service, a missing
                // resolver or another type ends the apply here, and the finally block still
                // restores the buttons.
                if (_metaService?.ComicResolver is not ComicSeriesResolver indicia)
                {
                    LookupStatus.Text = "Indicia is not available, so the Indicia series was not applied.";
                    return;
                }

                // A user-pinned series (IsManagedManually) must not have its provider ID
                // rewritten — restore the ID box rather than persisting the pick.
                if (_series.IsManagedManually)
                {
                    // The box is reset from IndiciaBoxForPick, using the pinned flag, the stored
                    // ID and the picked ID, so nothing about the pick is persisted.
                    IndiciaSeriesIdBox.Text = ComicSeriesIdPicker.IndiciaBoxForPick(
                        true, _series.IndiciaSeriesId, volumeId) ?? "";
                    LookupStatus.Text = "This series is pinned (Manage Manually), so the Indicia series was not applied.";
                    return;
                }

                // Validate the name and commit the form the same way Save does.
                var f = ReadFields();
                if (string.IsNullOrWhiteSpace(f.Name))
                {
                    LookupStatus.Text = "Series name cannot be empty.";
                    return;
                }
                LookupStatus.Text = "Fetching the Indicia series…";
                // Persisting first commits the user's edits and gives a new series its database ID
                // before the resolver changes the entry.
                PersistFields(f);   // commits this form's edits

                // apply the Indicia series to the entry
                var details = await indicia.ApplyVolumeAsync(_series, volumeId, true, CancellationToken.None);

                // A null result leaves the form edits persisted by the first PersistFields call,
                // but nothing from the resolver.
                if (details is null)
                {
                    LookupStatus.Text = $"Indicia series {volumeId}: nothing came back (unknown series, or Indicia is unavailable).";
                    return;
                }

                // Mirror what the resolver set on the entry into the boxes.
                ShowIds(ComicSeriesIdPicker.BoxesFromEntry(_series));
                // ...and its name/publisher/year/description too.
                var resolved = ComicSeriesIdPicker.TextBoxesFromEntry(_series);
                // Only name, publisher, year and description are copied back; the volume and genre
                // boxes keep what the user had.
                SeriesNameBox.Text  = resolved.Name;
                PublisherBox.Text   = resolved.Publisher;
                YearBox.Text        = resolved.Year;
                DescriptionBox.Text = resolved.Description;

                // This second persist stores what the resolver set on the entry; because it reads
                // the boxes, the boxes had to be updated first.
                PersistFields(ReadFields());   // re-persists now that the boxes show what the apply set

                // The Indicia ID just persisted above becomes the new baseline.
                _loadedIndiciaId = _series.IndiciaSeriesId;

                // The status reports the issue count when the resolver returned one, and whether
                // the entry now has a description.
                var hasDescription = !string.IsNullOrWhiteSpace(_series.Description);
                LookupStatus.Text = $"Indicia series set: {(details.SeriesName ?? _series.SeriesName)}" +
                                    (details.IssueCount.HasValue ? $" · {details.IssueCount} issues" : "") +
                                    (hasDescription ? " · description stored" : " · no description available");
            }
            catch (Exception ex)
            {
                _log($"[SeriesEditor] Indicia apply failed: {ex.Message}");
                LookupStatus.Text = $"Indicia apply failed: {ex.Message}";
            }
            finally
            {
                // Each control is restored on every exit path: Lookup only when a service exists,
                // and Apply only while a row is selected.
                _applyBusy = false;
                SaveButton.IsEnabled    = true;
                RefetchButton.IsEnabled = true;
                LookupButton.IsEnabled  = _metaService is not null;
                ApplyIdButton.IsEnabled = LookupResultsBox.SelectedItem is not null;
            }
        }

        // -----------------------------------------------------------------------
        // Re-fetch
        // -----------------------------------------------------------------------

        private async void RefetchIssues_Click(object sender, RoutedEventArgs e)
        {
            // Without a metadata service there is nothing to fetch from, so the click does
            // nothing.
            if (_metaService is null) return;

            // Snapshot everything the user can type before the sync runs.
            var f = ReadFields();

            // The ID check comes before the name check, so a form missing both reports the missing
            // IDs.
            if (f.MetronId is null && f.CvId is null && f.IndiciaId is null)
            {
                StatusText.Text = "Set a Metron, ComicVine or Indicia series ID first.";
                return;
            }
            if (string.IsNullOrWhiteSpace(f.Name))
            {
                StatusText.Text = "Series name cannot be empty.";
                return;
            }

            RefetchButton.IsEnabled = false;
            SaveButton.IsEnabled    = false;
            StatusText.Text         = "Re-fetching issue list from provider(s)…";

            try
            {
                // The form is persisted before the sync, so the sync sees IDs that were typed but
                // not yet saved.
                PersistFields(f);

                var result = await SyncAndFillAsync();
                StatusText.Text = result.Summary;
            }
            catch (Exception ex)
            {
                _log($"[ERROR] [Library] Re-fetch failed: {ex.Message}");
                StatusText.Text = $"Re-fetch failed: {ex.Message}";
            }
            finally
            {
                RefetchButton.IsEnabled = true;
                SaveButton.IsEnabled    = true;
            }
        }

        /// <summary>
        /// Runs <see cref="ComicSeriesSyncService"/> for this series, fills any boxes the
        /// user left empty from the result, and persists the form again.
        /// </summary>
        private async Task<ComicSeriesSyncService.SyncResult> SyncAndFillAsync()
        {
            // The null-forgiving operator relies on Save and Re-fetch having checked _metaService
            // before calling.
            var sync = new ComicSeriesSyncService(_metaService!, _log);
            var result = await sync.SyncAsync(_series, true, true, CancellationToken.None, true);

            // Report whatever the provider found into the boxes the user left empty, so the
            // result shows without closing and reopening the dialog.
            if (!string.IsNullOrWhiteSpace(result.Publisher) &&
                string.IsNullOrWhiteSpace(PublisherBox.Text))
                PublisherBox.Text = result.Publisher;
            // Only empty boxes are filled: a blank publisher box with a result of "Acme" becomes
            // "Acme", while a box already reading "Other" stays as it is.
            if (result.StartYear is not null &&
                string.IsNullOrWhiteSpace(YearBox.Text))
                YearBox.Text = result.StartYear.ToString();
            if (!string.IsNullOrWhiteSpace(result.Genres) &&
                string.IsNullOrWhiteSpace(GenreBox.Text))
                GenreBox.Text = result.Genres;
            if (!string.IsNullOrWhiteSpace(result.SeriesDescription) &&
                string.IsNullOrWhiteSpace(DescriptionBox.Text))
                DescriptionBox.Text = result.SeriesDescription;

            // The provider may also have filled in — or corrected — the provider IDs.
            ShowIds(ComicSeriesIdPicker.BoxesFromEntry(_series));

            // Persist the filled form and move the baseline to what's on disk now.
            PersistFields(ReadFields());
            // All three IDs become the new baseline, so a Save straight afterwards does not sync
            // again for the same IDs.
            _loadedMetronId  = _series.MetronSeriesId;
            _loadedCvId      = _series.ComicVineSeriesId;
            _loadedIndiciaId = _series.IndiciaSeriesId;

            return result;
        }

        // -----------------------------------------------------------------------
        // Cover art
        // -----------------------------------------------------------------------

        private async void DownloadCover_Click(object sender, RoutedEventArgs e)
        {
            // A cover is written into the series folder, so an entry without a folder cannot take
            // one.
            if (string.IsNullOrEmpty(_series.FolderPath)) return;
            StatusText.Text = "Loading cover candidates…";

            // Candidates come from the cover URLs of the series' stored issue list.
            var candidates = new List<ArtCandidate>();
            try
            {
                using var db = App.DbFactory.Create();
                // IDs are read from the boxes, saved or not. A non-numeric ID gives null, and that
                // provider's issues are not used.
                int? metronId = int.TryParse(NullIfEmpty(MetronSeriesIdBox.Text), out var m1) ? m1 : null;
                int? cvId = int.TryParse(NullIfEmpty(ComicVineSeriesIdBox.Text), out var m2) ? m2 : null;
                // Issue numbers are compared as ordinal strings, so "10" sorts before "2".
                var issues = ComicSeriesIssueList.Load(db, null, metronId, cvId)
                    .Where(i => !i.IsVariant)
                    .OrderBy(i => i.IssueNumber, StringComparer.Ordinal)
                    .ToList();
                // At most 20 per provider; ComicVine URLs already offered are skipped.
                foreach (var iss in issues.Where(i => i.MetronCoverUrl is not null).Take(20))
                    candidates.Add(new ArtCandidate(iss.MetronCoverUrl!, iss.MetronCoverUrl!,
                        "Metron", $"#{iss.IssueNumber}", 0, 0));
                // A ComicVine URL identical to one already offered is skipped, so the picker never
                // shows the same image twice.
                foreach (var iss in issues.Where(i => i.ComicVineCoverUrl is not null).Take(20))
                {
                    if (candidates.Any(c => c.Url == iss.ComicVineCoverUrl)) continue;
                    candidates.Add(new ArtCandidate(iss.ComicVineCoverUrl!, iss.ComicVineCoverUrl!,
                        "ComicVine", $"#{iss.IssueNumber}", 0, 0));
                }
            }
            catch (Exception ex)
            {
                _log($"[Library] Cover candidate loading failed: {ex.Message}");
            }

            // This is also reached when loading the candidates threw, since the catch above only
            // logs the error.
            if (candidates.Count == 0)
            {
                StatusText.Text = "No cover candidates found. Fetch issues first.";
                return;
            }

            var picker = new ArtPickerDialog("Series Cover", candidates)
            {
                Owner = this
            };
            // Cancelling, or closing the picker without a choice, clears the status and writes
            // nothing.
            if (picker.ShowDialog() != true || picker.SelectedCandidate is null)
            {
                StatusText.Text = "";
                return;
            }

            StatusText.Text = "Downloading cover…";
            try
            {
                // Any existing cover.jpg in the series folder is overwritten by the download.
                var dest = Path.Combine(_series.FolderPath!, "cover.jpg");
                await ArtCacheService.DownloadToFileAsync(picker.SelectedCandidate.Url, dest);
                SaveCoverToSeriesRow(dest);
                StatusText.Text = "Cover saved.";
            }
            catch (Exception ex)
            {
                _log($"[Library] Cover download failed: {ex.Message}");
                StatusText.Text = $"Cover download failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Offers covers taken from the folder's own comic files, then that issue's pages, then
        /// encodes the chosen page as cover.jpg.
        /// </summary>
        private async void AssignCover_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_series.FolderPath) || !Directory.Exists(_series.FolderPath))
                return;

            StatusText.Text = "Extracting issue covers…";
            var covers = new ComicCoverService(_log, App.Settings);

            var candidates = new List<ArtCandidate>();
            // Each candidate's cover path → the archive it was taken from, for the page picker.
            var archives = new Dictionary<string, string>();
            try
            {
                // Phase 1: snapshot the file list with a short-lived DB context.
                List<(int DbId, string? IssueNum, string? FilePath)> comicFiles;
                // The database context is disposed before any extraction starts, so no context is
                // held across the awaits below.
                using (var db = App.DbFactory.Create())
                {
                    // FolderPath must equal the series folder exactly, so only comics stored
                    // directly in that folder are offered, ordered by their stored issue number.
                    comicFiles = db.Comics
                        .Where(c => c.FolderPath == _series.FolderPath && c.FilePath != null)
                        .OrderBy(c => c.IssueNumber)
                        .Select(c => new ValueTuple<int, string?, string?>(c.Id, c.IssueNumber, c.FilePath))
                        .ToList();
                }

                // Phase 2: extract each cover sequentially — filesystem only, no DB context.
                foreach (var (dbId, issueNum, filePath) in comicFiles)
                {
                    // Files that have disappeared from disk since the snapshot are skipped.
                    if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) continue;
                    // Each issue is awaited in turn; a file for which no cover path comes back, or
                    // whose cover file is missing, is left out.
                    var coverPath = await covers.EnsureIssueCoverAsync(filePath, dbId);
                    if (!string.IsNullOrEmpty(coverPath) && File.Exists(coverPath))
                    {
                        // The file URI is carried alongside the plain path. The chosen candidate's
                        // Url (the path) finds its archive for the page picker below.
                        var uri = new Uri(coverPath).AbsoluteUri;
                        // An issue without a number is labelled "#?".
                        var label = $"#{issueNum ?? "?"}";
                        candidates.Add(new ArtCandidate(coverPath, uri, "Library", label, 0, 0));
                        // If two files give the same cover path, the later file wins in this map.
                        archives[coverPath] = filePath;
                    }
                }
            }
            catch (Exception ex)
            {
                _log($"[Library] Issue cover extraction failed: {ex.Message}");
            }

            // This is also reached when extraction threw, since the catch above only logs, so the
            // user still gets a file dialog.
            if (candidates.Count == 0)
            {
                StatusText.Text = "No issue covers found — opening file browser…";
                BrowseAndAssignCover();
                return;
            }

            StatusText.Text = "";
            var picker = new ArtPickerDialog("Series Cover", candidates)
            {
                Owner = this
            };
            if (picker.ShowDialog() != true || picker.SelectedCandidate is null)
            {
                StatusText.Text = "";
                return;
            }

            // Then the chosen issue's pages, so any page of it (not only the first) can be the cover.
            var pagePicker = new ArchiveCoverPickerDialog(archives[picker.SelectedCandidate.Url]) { Owner = this };
            // Both dialogs must end with a choice; backing out of either one writes nothing.
            if (pagePicker.ShowDialog() != true || pagePicker.SelectedImage is null)
            {
                StatusText.Text = "";
                return;
            }

            try
            {
                var dest = Path.Combine(_series.FolderPath!, "cover.jpg");
                // A read-only cover.jpg would make the overwriting write throw, so the attribute is
                // cleared first.
                if (File.Exists(dest))
                {
                    var attr = new FileInfo(dest);
                    if (attr.IsReadOnly) attr.IsReadOnly = false;
                }
                // The chosen page is re-encoded as JPEG at quality 90, and File.Create truncates
                // any existing cover.jpg.
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(pagePicker.SelectedImage));
                using (var output = File.Create(dest)) encoder.Save(output);
                // Recording the path marks the window as changed and updates the database row if
                // the series has one.
                SaveCoverToSeriesRow(dest);
                StatusText.Text = "Cover assigned.";
            }
            catch (Exception ex)
            {
                _log($"[Library] Cover assign failed: {ex.Message}");
                StatusText.Text = $"Cover assign failed: {ex.Message}";
            }
        }

        private void BrowseCover_Click(object sender, RoutedEventArgs e) => BrowseAndAssignCover();

        /// <summary>
        /// Used both by the Browse button and as the fallback when no issue covers could be
        /// extracted.
        /// </summary>
        private void BrowseAndAssignCover()
        {
            if (string.IsNullOrEmpty(_series.FolderPath)) return;
            var dlg = new OpenFileDialog
            {
                Title  = "Select cover image",
                Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*"
            };
            // Cancelling the file dialog leaves the existing cover untouched.
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                var dest = Path.Combine(_series.FolderPath!, "cover.jpg");
                if (File.Exists(dest))
                {
                    var attr = new FileInfo(dest);
                    if (attr.IsReadOnly) attr.IsReadOnly = false;
                }
                // The chosen file is copied over cover.jpg; the read-only attribute is cleared
                // above for the same reason as in AssignCover_Click.
                File.Copy(dlg.FileName, dest, overwrite: true);
                SaveCoverToSeriesRow(dest);
                StatusText.Text = "Cover assigned.";
            }
            catch (Exception ex)
            {
                _log($"[Library] Cover assign failed: {ex.Message}");
                StatusText.Text = $"Cover assign failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Records the cover on the entry and marks the window as changed even when the database
        /// write below fails or is skipped.
        /// </summary>
        private void SaveCoverToSeriesRow(string coverPath)
        {
            _series.CoverLocal = coverPath;
            Changed = true;
            // Write cover path to DB immediately so it survives even if the editor isn't Saved.
            try
            {
                using var db = App.DbFactory.Create();
                // Without a database ID no row is written, and because WriteFieldsToRow does not
                // carry CoverLocal, a later Save will not write it either.
                var row = _series.ComicSeriesId.HasValue
                    ? db.ComicSeries.Find(_series.ComicSeriesId.Value) : null;
                if (row is not null)
                {
                    row.CoverLocal = coverPath;
                    db.SaveChanges();
                }
            }
            catch (Exception ex) { AppLog.Error("Couldn't save the series cover to the database", ex); }
        }

        /// <summary>
        /// Closing does not save; the opener reads Changed and FolderWasRenamed afterwards.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
