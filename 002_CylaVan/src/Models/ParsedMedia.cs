/*
 * A single parse result that carries the fields of every kind at once: episode numbers and air
 * date, movie and series ids from two providers, match-quality signals, music track fields, and
 * book or audiobook fields. Unlike the per-kind subclasses it has no constructor, so ContentType
 * and IsTv keep their default values until a caller sets them.
 */
using CylaVan.Services;

namespace CylaVan.Models
{
    public class ParsedMedia : ParsedMediaBase
    {
        public int Season { get; set; }
        public int Episode { get; set; }
        public string EpisodeTitle { get; set; } = "";
        public DateTime? AirDate { get; set; }

        public int? TmdbSeriesId { get; set; }
        public int? TmdbMovieId { get; set; }
        public int? TvdbSeriesId { get; set; }
        public int? TvdbMovieId { get; set; }

        public double TitleSimilarity { get; set; }
        public bool YearMatched { get; set; }
        public double TmdbPopularity { get; set; }
        public bool HadSuspiciousTags { get; set; }
        public bool HadLeftoverJunk { get; set; }
        public string? Edition { get; set; }
        public VideoFileInfo? VideoInfo { get; set; }

        public string? Artist { get; set; }
        public string? AlbumArtist { get; set; }
        public string? Album { get; set; }
        public int? TrackNumber { get; set; }
        public string? TrackTitle { get; set; }

        public string? Author { get; set; }
        public string? Narrator { get; set; }
        public string? Series { get; set; }
        public double? SeriesPosition { get; set; }
        public string? Isbn { get; set; }
        public string? Asin { get; set; }
    }
}
