/*
 * Records one rename, from an original path to a destination path, with its time and whether it
 * was later rolled back. Setting RolledBack to a different value raises change events for both it
 * and StatusText, so a bound list refreshes its status label; setting the same value raises
 * nothing.
 */
using System.ComponentModel;
using System.IO;

namespace CylaVan.Models
{
    public sealed class RenameHistoryItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTime RenamedAt { get; init; }
        public string OriginalPath { get; init; } = "";
        public string DestinationPath { get; init; } = "";

        public string OriginalName => Path.GetFileName(OriginalPath);
        public string DestinationName => Path.GetFileName(DestinationPath);

        private bool _rolledBack;
        public bool RolledBack
        {
            get => _rolledBack;
            set { if (_rolledBack != value) { _rolledBack = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RolledBack))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText))); } }
        }

        public string StatusText => _rolledBack ? "Rolled Back" : "Renamed";

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
