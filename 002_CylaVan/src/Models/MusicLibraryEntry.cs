/*
 * Display data for one music library folder, with its artist details, album and track counts and
 * size. Only AlbumCount, TrackCount and SizeDisplay raise PropertyChanged, so a bound view picks
 * up later changes to those three; changes to the other settable properties are not announced.
 */
using System.ComponentModel;
using CylaVan.Services.Data;

namespace CylaVan.Models
{
    public class MusicLibraryEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public string FolderPath { get; init; } = "";
        public string FolderName { get; init; } = "";
        public int? DbArtistId { get; set; }
        public string? Bio { get; set; }
        public string? Tags { get; set; }
        /// <summary>
        /// Starts as a dash, which is shown until a size is assigned.
        /// </summary>
        private string _sizeDisplay = "—";
        public string? PhotoPath { get; set; }
        public string? LastFmUrl { get; set; }
        public string? Listeners { get; set; }
        private int _albumCount;
        public int AlbumCount { get => _albumCount; set { _albumCount = value; Notify(nameof(AlbumCount)); } }
        private int _trackCount;
        public int TrackCount { get => _trackCount; set { _trackCount = value; Notify(nameof(TrackCount)); } }
        public string SizeDisplay { get => _sizeDisplay; set { _sizeDisplay = value; Notify(nameof(SizeDisplay)); } }
        /// <summary>The bytes behind SizeDisplay, for sorting by size.</summary>
        public long SizeBytes { get; set; }
    }
}
