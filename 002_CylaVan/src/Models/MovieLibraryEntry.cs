/*
 * Wraps one movie folder row from the database so a WPF view can bind to it. FromDb builds the
 * entry by filling backing fields directly, so no change events fire during setup, and it asks
 * ArtFileNames.FindVideoPoster for a poster path. After that, each settable property raises
 * PropertyChanged for itself and for any derived property that depends on it, which keeps
 * IsIdentified, StatusDisplay and LockVisibility in step with TmdbId, TvdbId and IsUpgradeLocked.
 * The folder's video size is read from disk on first display and then cached.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using CylaVan.Services.Data;

namespace CylaVan.Models
{
    public class MovieLibraryEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public int DbId { get; init; }
        public string FolderPath { get; init; } = "";
        public string FolderName { get; init; } = "";

        private string? _posterPath;
        public string? PosterPath { get => _posterPath; set { _posterPath = value; Notify(nameof(PosterPath)); } }

        private int? _tmdbId;
        /// <summary>
        /// Either id alone is enough to change IsIdentified, so both setters re-announce it along
        /// with StatusDisplay.
        /// </summary>
        public int? TmdbId { get => _tmdbId; set { _tmdbId = value; Notify(nameof(TmdbId)); Notify(nameof(IsIdentified)); Notify(nameof(StatusDisplay)); } }

        private int? _tvdbId;
        public int? TvdbId { get => _tvdbId; set { _tvdbId = value; Notify(nameof(TvdbId)); Notify(nameof(IsIdentified)); Notify(nameof(StatusDisplay)); } }

        private string? _title;
        public string? Title { get => _title; set { _title = value; Notify(nameof(Title)); } }

        private int? _year;
        public int? Year { get => _year; set { _year = value; Notify(nameof(Year)); } }

        private string? _edition;
        public string? Edition { get => _edition; set { _edition = value; Notify(nameof(Edition)); } }

        private string? _overview;
        public string? Overview { get => _overview; set { _overview = value; Notify(nameof(Overview)); } }

        private double? _rating;
        public double? Rating { get => _rating; set { _rating = value; Notify(nameof(Rating)); } }

        private int? _runtimeMin;
        public int? RuntimeMin { get => _runtimeMin; set { _runtimeMin = value; Notify(nameof(RuntimeMin)); } }

        private string? _director;
        public string? Director { get => _director; set { _director = value; Notify(nameof(Director)); } }

        private string? _genres;
        public string? Genres { get => _genres; set { _genres = value; Notify(nameof(Genres)); } }

        private int? _collectionId;
        public int? CollectionId { get => _collectionId; set { _collectionId = value; Notify(nameof(CollectionId)); } }

        private string? _collectionName;
        public string? CollectionName { get => _collectionName; set { _collectionName = value; Notify(nameof(CollectionName)); } }

        private string? _trailerUrl;
        public string? TrailerUrl { get => _trailerUrl; set { _trailerUrl = value; Notify(nameof(TrailerUrl)); } }

        private string? _videoCodec;
        public string? VideoCodec { get => _videoCodec; set { _videoCodec = value; Notify(nameof(VideoCodec)); } }

        private bool _isUpgradeLocked;
        public bool IsUpgradeLocked { get => _isUpgradeLocked; set { _isUpgradeLocked = value; Notify(nameof(IsUpgradeLocked)); Notify(nameof(LockVisibility)); } }

        private bool _isManagedManually;
        public bool IsManagedManually { get => _isManagedManually; set { _isManagedManually = value; Notify(nameof(IsManagedManually)); } }

        /// <summary>
        /// Collapsed rather than Hidden, so a row that is not locked gives up the space the lock
        /// icon would take.
        /// </summary>
        public Visibility LockVisibility => _isUpgradeLocked ? Visibility.Visible : Visibility.Collapsed;

        private long? _localSizeCache;
        /// <summary>
        /// Walks FolderPath and all its subfolders once for each extension in
        /// AppSettings.VideoExtensions and adds up the file lengths; a file whose length cannot be
        /// read adds nothing, and a missing folder gives zero. The total is worked out on first
        /// read and kept for the life of this object, so later changes on disk do not show.
        /// </summary>
        public string LocalSizeDisplay
        {
            get
            {
                if (_localSizeCache == null)
                {
                    long total = 0;
                    if (Directory.Exists(FolderPath))
                    {
                        foreach (var ext in AppSettings.VideoExtensions)
                        {
                            foreach (var f in Directory.GetFiles(FolderPath, $"*{ext}", SearchOption.AllDirectories))
                            { try { total += new FileInfo(f).Length; } catch { } }
                        }
                    }
                    _localSizeCache = total;
                }
                long bytes = _localSizeCache.Value;
                // Zero bytes, whether from a missing folder or no video files, is shown as a dash.
                if (bytes == 0) return "—";
                // Below 1 GiB the size is shown in whole megabytes, otherwise in gigabytes with
                // one decimal: 524,288,000 bytes gives "500 MB" and 1,610,612,736 bytes gives "1.5
                // GB".
                if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F0} MB";
                return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
            }
        }

        /// <summary>
        /// True when either TmdbId or TvdbId has a value.
        /// </summary>
        public bool IsIdentified => TmdbId.HasValue || TvdbId.HasValue;
        public string StatusDisplay => IsIdentified ? "Identified" : "Unidentified";

        public static MovieLibraryEntry FromDb(DbMovie m)
        {
            // A null folder path becomes empty so the poster lookup and FolderName get a string;
            // trailing slashes are trimmed before Path.GetFileName, so "D:\Movies\Film (2001)\"
            // gives "Film (2001)" rather than an empty name.
            var folder = m.FolderPath ?? "";
            var poster = Services.ArtFileNames.FindVideoPoster(folder);
            // Zero or negative year, zero rating and zero runtime become null, which marks them as
            // unknown.
            return new MovieLibraryEntry
            {
                DbId = m.Id,
                FolderPath = folder,
                FolderName = Path.GetFileName(folder.TrimEnd('\\', '/')),
                _tmdbId = m.TmdbId,
                _tvdbId = m.TvdbId,
                _title = m.Title,
                _year = m.ReleaseYear is > 0 and var y ? y : null,
                _edition = m.Edition,
                _overview = m.Description,
                _rating = m.Rating > 0 ? m.Rating : null,
                _runtimeMin = m.DurationMinutes > 0 ? m.DurationMinutes : null,
                _director = m.Director,
                _genres = m.Genre,
                _collectionId = m.CollectionId,
                _collectionName = m.CollectionName,
                _trailerUrl = m.TrailerUrl,
                _videoCodec = m.VideoCodec,
                _isUpgradeLocked = m.IsUpgradeLocked,
                _isManagedManually = m.IsManagedManually,
                _posterPath = poster,
            };
        }
    }
}
