/*
 * Presents a single movie library entry for the detail screen. It passes most values straight
 * through and puts placeholder text in place of missing year, overview or codec. FilePathDisplay
 * is computed on every read by searching the file system under the movie folder.
 */
using System.IO;
using CylaVan.Models;

namespace CylaVan.ViewModels.Movies;

/// <summary>
/// View model for the movie detail screen.
/// </summary>
public class MovieDetailViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public MovieLibraryEntry Source { get; init; } = new();

    public string   Title         => Source.Title ?? Source.FolderName;
    public int?     Year          => Source.Year;
    public int?     TmdbId        => Source.TmdbId;
    public string?  Director      => Source.Director;
    public string?  Genres        => Source.Genres;
    public string?  Overview      => Source.Overview;
    public double?  Rating        => Source.Rating;
    public string   FolderPath    => Source.FolderPath;
    public bool     IsUpgradeLocked => Source.IsUpgradeLocked;

    public string YearDisplay        => Year.HasValue ? Year.ToString()! : "—";
    /// <summary>
    /// Whitespace-only overviews count as missing and get the placeholder sentence.
    /// </summary>
    public string OverviewDisplay    => string.IsNullOrWhiteSpace(Overview) ? "No description available." : Overview;
    public string SizeDisplay        => Source.LocalSizeDisplay;
    public string CodecDisplay       => string.IsNullOrWhiteSpace(Source.VideoCodec) ? "—" : Source.VideoCodec;

    /// <summary>Path to the first video file found in the movie folder, or the folder itself.</summary>
    public string FilePathDisplay
    {
        get
        {
            // A missing folder returns the folder path unchanged, with no search. The outer loop
            // runs over extensions, so extension order takes priority over file location. A file
            // with an earlier-listed extension deep in a subfolder wins over a later-listed
            // extension at the top level.
            if (!Directory.Exists(FolderPath)) return FolderPath;
            // Pick the first video file found, checking extensions in order
            foreach (var ext in AppSettings.VideoExtensions)
            {
                // The whole tree is walked once per extension until a match is found. This repeats
                // on every read of the property.
                var files = Directory.GetFiles(FolderPath, "*" + ext, SearchOption.AllDirectories);
                if (files.Length > 0) return files[0];
            }
            return FolderPath;
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}
