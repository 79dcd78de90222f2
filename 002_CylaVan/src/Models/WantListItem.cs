using System.ComponentModel;

namespace CylaVan.Models;

/// <summary>
/// One want-list entry as the windows show it; stored as a WantListItems row. MediaType is
/// "Movie", "TV", "Music", "Book", "Audiobook" or "Comic".
/// </summary>
public sealed class WantListItem : INotifyPropertyChanged
{
    private string _mediaType = "";
    private bool _isAcquired;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string MediaType
    {
        get => _mediaType;
        set { _mediaType = value; Notify(nameof(MediaType)); Notify(nameof(SearchQuery)); }
    }
    public int? TmdbId { get; set; }
    public int? TvdbId { get; set; }
    public int? ReleaseYear { get; set; }
    public string PosterUrl { get; set; } = "";
    public string Overview { get; set; } = "";
    public bool IsAcquired
    {
        get => _isAcquired;
        set { _isAcquired = value; Notify(nameof(IsAcquired)); }
    }
    public string? ArtistName { get; set; }
    public string? Author { get; set; }
    public string? Isbn { get; set; }
    public string? Asin { get; set; }
    public string? SeriesName { get; set; }
    public double? SeriesPosition { get; set; }
    public string? IssueNumber { get; set; }
    public string CustomSearchTerms { get; set; } = "";
    public string? ExistingFilePath { get; set; }

    /// <summary>
    /// The text a download search uses: the custom terms when set, else built from the type —
    /// "Artist Album", "Series #12", "Title Author", or "Title Year".
    /// </summary>
    public string SearchQuery
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomSearchTerms)) return CustomSearchTerms;
            var parts = MediaType switch
            {
                "Music" => new[] { ArtistName, Title },
                "Comic" => new[] { Title, string.IsNullOrEmpty(IssueNumber) ? null : "#" + IssueNumber },
                "Book" or "Audiobook" => new[] { Title, Author },
                _ => new[] { Title, ReleaseYear?.ToString() },
            };
            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
