using System.ComponentModel;
using CylaVan.Services.Data;

namespace CylaVan.Models;

/// <summary>
/// Folder-based library row for a TV series: a folder under a TV library, with what the database
/// knows about it. The setters raise change notifications, so bound views refresh when a value
/// changes.
/// </summary>
public class TvLibraryEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string FolderPath { get; init; } = "";
    public string FolderName { get; init; } = "";

    private string? _posterPath;
    public string? PosterPath { get => _posterPath; set { _posterPath = value; Notify(nameof(PosterPath)); } }

    private int? _tmdbId;
    /// <summary>IsIdentified is derived from either id, so both ids raise it on change.</summary>
    public int? TmdbId { get => _tmdbId; set { _tmdbId = value; Notify(nameof(TmdbId)); Notify(nameof(IsIdentified)); } }

    private int? _tvdbId;
    public int? TvdbId { get => _tvdbId; set { _tvdbId = value; Notify(nameof(TvdbId)); Notify(nameof(IsIdentified)); } }

    private string? _title;
    public string? Title { get => _title; set { _title = value; Notify(nameof(Title)); } }

    private int? _year;
    public int? Year { get => _year; set { _year = value; Notify(nameof(Year)); } }

    private string? _overview;
    public string? Overview { get => _overview; set { _overview = value; Notify(nameof(Overview)); } }

    private string? _status;
    public string? Status { get => _status; set { _status = value; Notify(nameof(Status)); } }

    private double? _rating;
    public double? Rating { get => _rating; set { _rating = value; Notify(nameof(Rating)); } }

    private string? _genres;
    public string? Genres { get => _genres; set { _genres = value; Notify(nameof(Genres)); } }

    private bool _isUpgradeLocked;
    public bool IsUpgradeLocked { get => _isUpgradeLocked; set { _isUpgradeLocked = value; Notify(nameof(IsUpgradeLocked)); } }

    private bool _isManagedManually;
    public bool IsManagedManually { get => _isManagedManually; set { _isManagedManually = value; Notify(nameof(IsManagedManually)); } }

    public bool IsIdentified => TmdbId.HasValue || TvdbId.HasValue;

    private long? _localSizeCache;
    /// <summary>
    /// Total size of the video files under the folder, computed on the first read and then kept.
    /// "—" when the folder is missing or holds no video files.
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
                    foreach (var f in Directory.EnumerateFiles(FolderPath, "*", SearchOption.AllDirectories))
                    {
                        if (!AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
                        try { total += new FileInfo(f).Length; } catch (IOException) { }
                    }
                }
                _localSizeCache = total;
            }
            return Services.ByteSize.FormatOrDash(_localSizeCache.Value);
        }
    }

    /// <summary>
    /// Builds an entry from a stored row and looks up the poster on disk. The year is the first
    /// four digits of FirstAirDate; a zero rating counts as unknown.
    /// </summary>
    public static TvLibraryEntry FromDb(DbTvShow s)
    {
        var folder = s.FolderPath ?? "";
        return new TvLibraryEntry
        {
            FolderPath = folder,
            FolderName = Path.GetFileName(folder.TrimEnd('\\', '/')),
            _tmdbId = s.TmdbId,
            _tvdbId = s.TvdbId,
            _title = string.IsNullOrWhiteSpace(s.Title) ? null : s.Title,
            _year = YearOf(s.FirstAirDate),
            _overview = s.Description,
            _status = s.Status,
            _rating = s.Rating > 0 ? s.Rating : null,
            _genres = s.Genre,
            _isUpgradeLocked = s.IsUpgradeLocked,
            _isManagedManually = s.IsManagedManually,
            _posterPath = Services.ArtFileNames.FindVideoPoster(folder),
        };
    }

    /// <summary>"2008-01-20" or "2008" gives 2008; anything else null.</summary>
    public static int? YearOf(string? date) =>
        date is { Length: >= 4 } && int.TryParse(date[..4], out var y) && y > 0 ? y : null;
}

/// <summary>The three drill-down levels of the TV library view.</summary>
public enum TvLevel
{
    Series,
    Seasons,
    Episodes
}

/// <summary>Which way the TV library view slides when the level changes.</summary>
public enum TvNavDirection
{
    Forward,
    Back
}
