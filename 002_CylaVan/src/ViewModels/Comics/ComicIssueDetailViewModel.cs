/*
 * Presents one ComicLibraryEntry to a detail dialog as ready-to-bind strings and Visibility
 * values. Each value is computed on read from the entry, which is set once in the constructor.
 * Missing values show a dash or placeholder text, blank credits collapse their rows, and long
 * descriptions and file paths are shortened. The only mutable state is the description expand flag
 * and the cover image. Their setters raise PropertyChanged for themselves and for every property
 * derived from them, so bindings refresh without the caller sending any notification.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using CylaVan.Models;

namespace CylaVan.ViewModels.Comics
{
    /// <summary>
    /// Detail dialog ViewModel. Wraps a ComicLibraryEntry (the unified model)
    /// plus local UI state like description expand/collapse and cover image.
    /// </summary>
    public class ComicIssueDetailViewModel : INotifyPropertyChanged
    {
        public ComicLibraryEntry Entry { get; }

        public ComicIssueDetailViewModel(ComicLibraryEntry entry)
        {
            // Stored as given; every display property reads through it, so none of them raise
            // change notifications of their own.
            Entry = entry;
        }

        // ── Display properties ────────────────────────────────────────
        public string IssueNumberDisplay =>
            !string.IsNullOrWhiteSpace(Entry.IssueNumber) ? $"#{Entry.IssueNumber}" : "#—";
        public string SeriesName => Entry.SeriesName;
        public string IssueTitle => Entry.IssueTitle ?? "";
        public string CoverDateDisplay => Entry.CoverMonthYear ?? "—";
        public string ComicFormat => Entry.ComicFormat;
        public string? Variant => Entry.Variant;
        public Visibility VariantVisibility =>
            !string.IsNullOrWhiteSpace(Entry.Variant) ? Visibility.Visible : Visibility.Collapsed;

        // ── Description (expand/collapse) ─────────────────────────────
        private const int DescriptionTruncateLength = 300;
        private bool _isDescriptionExpanded;

        public string DescriptionDisplay
        {
            get
            {
                var d = Entry.Description ?? "";
                if (string.IsNullOrWhiteSpace(d)) return "No Synopsis";
                // Full text is returned when expanded or when it already fits; a 450-character
                // synopsis shows its first 300 characters plus an ellipsis until expanded.
                if (_isDescriptionExpanded || d.Length <= DescriptionTruncateLength) return d;
                return d[..DescriptionTruncateLength] + "…";
            }
        }

        /// <summary>
        /// Uses the same length test as DescriptionDisplay, so the toggle is offered only when text
        /// would actually be cut; a null description counts as length 0.
        /// </summary>
        public bool CanExpandDescription =>
            (Entry.Description?.Length ?? 0) > DescriptionTruncateLength;

        public string ExpandCollapseLabel =>
            _isDescriptionExpanded ? "Show less" : "Show more";

        public bool IsDescriptionExpanded
        {
            get => _isDescriptionExpanded;
            set
            {
                // DescriptionDisplay and ExpandCollapseLabel are computed from this flag and have
                // no setters, so they are notified here; notifications go out even when the value
                // is unchanged.
                _isDescriptionExpanded = value;
                Notify(nameof(IsDescriptionExpanded));
                Notify(nameof(DescriptionDisplay));
                Notify(nameof(ExpandCollapseLabel));
            }
        }

        // ── Credit properties with collapse visibility ────────────────
        // Blank credits become null, which collapses the matching row
        public string? Writer => NullIfEmpty(Entry.Writer);
        public string? Penciller => NullIfEmpty(Entry.Penciller);
        public string? Inker => NullIfEmpty(Entry.Inker);
        public string? Colorist => NullIfEmpty(Entry.Colorist);
        public string? Letterer => NullIfEmpty(Entry.Letterer);
        public string? CoverArtist => NullIfEmpty(Entry.CoverArtist);
        public string? Editor => NullIfEmpty(Entry.Editor);

        /// <summary>
        /// Whitespace-only strings count as blank, so a credit of spaces hides its row.
        /// </summary>
        private static string? NullIfEmpty(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s;

        public Visibility WriterVisibility => RowVis(Writer);
        public Visibility PencillerVisibility => RowVis(Penciller);
        public Visibility InkerVisibility => RowVis(Inker);
        public Visibility ColoristVisibility => RowVis(Colorist);
        public Visibility LettererVisibility => RowVis(Letterer);
        public Visibility CoverArtistVisibility => RowVis(CoverArtist);
        public Visibility EditorVisibility => RowVis(Editor);
        /// <summary>
        /// Visible only for non-null, so it relies on being fed the NullIfEmpty-filtered property
        /// rather than the raw entry field.
        /// </summary>
        private static Visibility RowVis(string? s) =>
            s != null ? Visibility.Visible : Visibility.Collapsed;

        // ── File info ─────────────────────────────────────────────────
        public string FilePathDisplay
        {
            get
            {
                var p = Entry.FilePath ?? "—";
                // Keeps the tail, where the file name sits: an 80-character path becomes an
                // ellipsis plus its last 57 characters, 58 in all; a missing path shows the dash
                // unchanged.
                return p.Length > 60 ? "…" + p[^57..] : p;
            }
        }
        public string SizeDisplay => Entry.SizeDisplay;
        public string PageCountDisplay => Entry.PageCount?.ToString() ?? "—";
        public string ComicVineIdDisplay => Entry.ComicVineId?.ToString() ?? "—";
        public string MetronIdDisplay => Entry.MetronId?.ToString() ?? "—";

        /// <summary>Confidence: 100 if matched via Metron or ComicVine ID, else 60 with a title and 20 without.</summary>
        public double ConfidenceValue =>
            (Entry.MetronId.HasValue || Entry.ComicVineId.HasValue)
                ? 100
                : (string.IsNullOrEmpty(Entry.IssueTitle) ? 20 : 60);

        // ── Cover image ───────────────────────────────────────────────
        private BitmapImage? _coverImage;
        public BitmapImage? CoverImage
        {
            get => _coverImage;
            // HasCover is derived from the same field, so it is notified alongside CoverImage.
            set { _coverImage = value; Notify(nameof(CoverImage)); Notify(nameof(HasCover)); }
        }
        public bool HasCover => _coverImage is not null;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
