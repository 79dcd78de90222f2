/*
 * Parse result for a movie, adding provider ids, edition, match-quality signals and video file
 * details; the constructor marks it as a Movie that is not TV.
 */
namespace CylaVan.Models
{
    public class ParsedMovieMedia : ParsedMediaBase
    {
        public ParsedMovieMedia()
        {
            ContentType = ContentType.Movie;
            IsTv = false;
        }

        public int? TmdbMovieId { get; set; }
        public int? TvdbMovieId { get; set; }
        public string? Edition { get; set; }
        public double TitleSimilarity { get; set; }
        public bool YearMatched { get; set; }
        public double TmdbPopularity { get; set; }
        public bool HadSuspiciousTags { get; set; }
        public bool HadLeftoverJunk { get; set; }
        public VideoFileInfo? VideoInfo { get; set; }
    }
}
