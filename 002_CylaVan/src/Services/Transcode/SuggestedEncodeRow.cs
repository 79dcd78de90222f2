using System.IO;

namespace CylaVan.Services.Transcode;

/// <summary>
/// One file that's a candidate for the "Standardize" pass.
/// </summary>
public sealed record SuggestedEncodeRow(
    string FilePath,
    string Kind,
    string LibraryName,
    long SizeBytes,
    string VideoCodec,
    int WidthPx,
    int HeightPx,
    int DurationSeconds,
    string AudioSummary)
{
    public string FilenameDisplay => Path.GetFileName(FilePath);
    /// <summary>
    /// A zero or negative height gives an empty string rather than "0p".
    /// </summary>
    public string ResolutionDisplay
        => HeightPx <= 0 ? "" : $"{HeightPx}p";
    /// <summary>
    /// Values of 1 GiB and up show in GB and smaller ones in MB, both with one decimal, e.g.
    /// 1610612736 bytes gives "1.5 GB" and 524288000 gives "500.0 MB".
    /// </summary>
    public string SizeDisplay
        => SizeBytes >= 1024L * 1024 * 1024
        ? $"{SizeBytes / (1024.0 * 1024 * 1024):F1} GB"
        : $"{SizeBytes / (1024.0 * 1024):F1} MB";

    /// <summary>
    /// Movie: the parent folder is the film's title.
    /// TV: grandparent folder is the show, parent folder is the
    ///     "Season NN" subfolder — combine into "Show / Season NN" so
    ///     the row is identifiable when scanning the list.
    /// </summary>
    public string TitleDisplay
    {
        get
        {
            var parentDir = Path.GetDirectoryName(FilePath) ?? "";
            // Any Kind other than exactly "TV" is treated as a movie.
            if (Kind != "TV")
                return Path.GetFileName(parentDir);

            var immediateDir = Path.GetFileName(parentDir);
            var grandparentDir = Path.GetFileName(Path.GetDirectoryName(parentDir) ?? "");
            // A TV file with no usable grandparent folder falls back to the season folder name
            // alone.
            if (string.IsNullOrEmpty(grandparentDir))
                return immediateDir;
            if (string.IsNullOrEmpty(immediateDir))
                return grandparentDir;
            return grandparentDir + " / " + immediateDir;
        }
    }
}
