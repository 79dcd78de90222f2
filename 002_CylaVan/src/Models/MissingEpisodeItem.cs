/*
 * Describes one missing episode; Code pads season and episode to two digits (season 1, episode 5
 * gives S01E05), and GroupKey groups entries by SeriesTitle.
 */
namespace CylaVan.Models
{
    public sealed class MissingEpisodeItem
    {
        public string SeriesTitle { get; init; } = "";
        public int Season { get; init; }
        public int Episode { get; init; }
        public string EpisodeTitle { get; init; } = "";
        public string AirDate { get; init; } = "";
        public string Code => $"S{Season:00}E{Episode:00}";
        public string GroupKey => SeriesTitle;
    }
}
