/*
 * Holds the music tracking switches, the refresh and look-ahead day counts, which release kinds
 * are included, and the release-group ids to skip.
 */
namespace CylaVan.Models
{
    public class MusicSettings
    {
        public bool DiscographyTrackingEnabled { get; set; } = true;
        public bool UpcomingMusicEnabled { get; set; } = true;
        public bool MissingAlbumScanEnabled { get; set; } = true;
        public int DiscographyRefreshIntervalDays { get; set; } = 7;
        public int UpcomingLookaheadDays { get; set; } = 180;
        public bool IncludeAlbums { get; set; } = true;
        public bool IncludeEPs { get; set; } = false;
        public bool IncludeSingles { get; set; } = false;
        public bool IncludeLive { get; set; } = false;
        public bool IncludeCompilations { get; set; } = false;
        public HashSet<string> IgnoredReleaseGroupIds { get; set; } = new();

        /// <summary>
        /// Matching is case-sensitive, and any string not listed, including "Album", "ep" or an
        /// unknown kind such as "Remix", falls back to IncludeAlbums.
        /// </summary>
        public bool IsAlbumTypeIncluded(string albumType) => albumType switch
        {
            "EP" => IncludeEPs,
            "Single" => IncludeSingles,
            "Live" => IncludeLive,
            "Compilation" => IncludeCompilations,
            _ => IncludeAlbums
        };
    }
}
