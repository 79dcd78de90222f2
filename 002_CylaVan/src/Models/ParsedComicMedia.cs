/*
 * Parse result for a comic issue, adding publisher, issue details, credits, characters and story
 * data, and ids from several comic databases to the shared fields. The constructor marks it as a
 * Comic that is not TV.
 */
using CylaVan.Services;

namespace CylaVan.Models
{
    public class ParsedComicMedia : ParsedMediaBase
    {
        public ParsedComicMedia()
        {
            ContentType = ContentType.Comic;
            IsTv = false;
        }

        public string? Publisher { get; set; }
        /// <summary>
        /// Held as text, so issue labels that are not plain integers are kept as they are.
        /// </summary>
        public string? IssueNumber { get; set; }
        public string? IssueTitle { get; set; }
        public int? ComicVolume { get; set; }
        public int? LimitedSeriesTotal { get; set; }
        private string? _comicVariant;
        public string? ComicVariant
        {
            get => _comicVariant;
            // Every assigned value goes through ComicVariantText.Clean, so the stored variant is
            // the cleaned form and reading it back can differ from what was set.
            set => _comicVariant = ComicVariantText.Clean(value);
        }
        public string? ComicFormat { get; set; }
        public string? ScanVersion { get; set; }
        public string? Writer { get; set; }
        public string? Penciller { get; set; }
        public string? Inker { get; set; }
        public string? Colorist { get; set; }
        public string? Letterer { get; set; }
        public string? CoverArtist { get; set; }
        public string? Editor { get; set; }
        public string? Characters { get; set; }
        public string? StoryArc { get; set; }
        public string? Teams { get; set; }
        public string? Locations { get; set; }
        public int? PageCount { get; set; }
        public string? LanguageISO { get; set; }
        public string? CoverDate { get; set; }
        public int? SeriesFirstYear { get; set; }
        public int? ComicVineId { get; set; }
        public int? MetronId { get; set; }
        public int? GcdId { get; set; }
        public int? IndiciaId { get; set; }
        public string? IndiciaSeriesId { get; set; }
    }
}
