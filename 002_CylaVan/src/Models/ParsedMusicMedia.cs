/*
 * Parse result for one music track, adding artist, album, track and disc numbers and their totals;
 * ContentType is set to Music.
 */
namespace CylaVan.Models
{
    public class ParsedMusicMedia : ParsedMediaBase
    {
        public ParsedMusicMedia() { ContentType = ContentType.Music; }

        public string? Artist { get; set; }
        public string? AlbumArtist { get; set; }
        public string? Album { get; set; }
        public int? TrackNumber { get; set; }
        public string? TrackTitle { get; set; }
        public int? DiscNumber { get; set; }
        public int? TotalTracks { get; set; }
        public int? TotalDiscs { get; set; }
    }
}
