/*
 * Parse result for a TV episode, with season and episode numbers, episode title, air date, series
 * ids, match signals and video details; the constructor sets ContentType to TV and IsTv to true.
 */
namespace CylaVan.Models
{
    public class ParsedTvMedia : ParsedMediaBase
    {
        public int Season { get; set; }
        public int Episode { get; set; }
        public string EpisodeTitle { get; set; } = "";
        public DateTime? AirDate { get; set; }

        public int? TmdbSeriesId { get; set; }
        public int? TvdbSeriesId { get; set; }

        /// <summary>
        /// Further episodes held in the same file beyond Episode, with their titles and air dates
        /// in the next two lists; all three start empty and are kept as separate lists.
        /// </summary>
        public List<int> AdditionalEpisodes { get; set; } = new();
        public List<string> AdditionalEpisodeTitles { get; set; } = new();
        public List<DateTime?> AdditionalEpisodeAirDates { get; set; } = new();

        /// <summary>
        /// User's choice of which provider's episode name to use when multiple are available.
        /// </summary>
        public MetadataProvider? PreferredEpisodeProvider { get; set; }

        public string PrimaryEpisodeTitle { get; set; } = "";

        public ParsedTvMedia()
        {
            ContentType = ContentType.TV;
            IsTv = true;
        }

        public double TitleSimilarity { get; set; }
        public bool YearMatched { get; set; }
        public double TmdbPopularity { get; set; }
        public bool HadSuspiciousTags { get; set; }
        public bool HadLeftoverJunk { get; set; }
        public VideoFileInfo? VideoInfo { get; set; }
    }
}
