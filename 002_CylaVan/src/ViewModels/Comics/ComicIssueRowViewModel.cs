/*
 * Holds one row for an issue list. The text fields and status are fixed at creation, and a label
 * is derived from the status. The thumbnail can be assigned later, with change notification.
 * IsLoadingThumbnail starts true and is updated separately from Thumbnail.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;
using CylaVan.Models;

namespace CylaVan.ViewModels.Comics
{
    /// <summary>
    /// A single issue row in the Issues list panel.
    /// </summary>
    public class ComicIssueRowViewModel : INotifyPropertyChanged
    {
        public string IssueNumber     { get; init; }
        public string IssueTitle      { get; init; }
        public string CoverDateDisplay { get; init; }
        public IssueStatus Status        { get; init; }

        /// <summary>
        /// Any status outside the four listed maps to empty text.
        /// </summary>
        public string StatusText => Status switch
        {
            IssueStatus.Complete     => "✅ Complete",
            IssueStatus.NeedsReview  => "⚠ Needs review",
            IssueStatus.NotInDb      => "❓ Not in DB",
            IssueStatus.Missing      => "❌ Missing",
            _                        => ""
        };

        /// <summary>
        /// Defaults to a new empty entry, so the reference is non-null when an initializer omits
        /// it.
        /// </summary>
        internal ComicLibraryEntry SourceEntry { get; init; } = new();

        private BitmapImage? _thumbnail;
        public BitmapImage? Thumbnail
        {
            get => _thumbnail;
            // HasThumbnail reads the same field, so it is notified too.
            set { _thumbnail = value; Notify(nameof(Thumbnail)); Notify(nameof(HasThumbnail)); }
        }
        public bool HasThumbnail => _thumbnail is not null;

        private bool _isLoadingThumbnail = true;
        public bool IsLoadingThumbnail
        {
            get => _isLoadingThumbnail;
            set { _isLoadingThumbnail = value; Notify(nameof(IsLoadingThumbnail)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
