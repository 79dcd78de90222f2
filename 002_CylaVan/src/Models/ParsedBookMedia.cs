/*
 * Parse result for a book: the shared fields plus author, series, position in the series and ISBN,
 * with ContentType set to Book.
 */
namespace CylaVan.Models
{
    public class ParsedBookMedia : ParsedMediaBase
    {
        public ParsedBookMedia() { ContentType = ContentType.Book; }

        public string? Author { get; set; }
        public string? Series { get; set; }
        public double? SeriesPosition { get; set; }
        public string? Isbn { get; set; }
    }
}
