namespace CylaVan.Models
{
    /// <summary>
    /// The constructor fixes ContentType to Audiobook.
    /// </summary>
    public class ParsedAudiobookMedia : ParsedMediaBase
    {
        public ParsedAudiobookMedia() { ContentType = ContentType.Audiobook; }

        public string? Author { get; set; }
        public string? Narrator { get; set; }
        public string? Series { get; set; }
        /// <summary>
        /// This is a double, so a fractional place in a series such as 2.5 can be stored.
        /// </summary>
        public double? SeriesPosition { get; set; }
        public string? TrackTitle { get; set; }
        /// <summary>The part's track number and the book's track count from the tags; null when not tagged.</summary>
        public int? TrackNumber { get; set; }
        public int? TrackCount { get; set; }
        public string? Asin { get; set; }
    }
}
