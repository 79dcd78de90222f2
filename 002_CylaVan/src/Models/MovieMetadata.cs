/*
 * Holds a movie's title, release year and optional edition text.
 */
namespace CylaVan.Models
{
    public class MovieMetadata
    {
        public string Title { get; set; } = "";
        public int Year { get; set; }
        public string? Edition { get; set; }
    }
}
