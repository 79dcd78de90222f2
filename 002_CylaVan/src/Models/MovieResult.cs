/*
 * Holds one movie's title and release year as a plain pair.
 */
namespace CylaVan.Models
{
    public class MovieResult
    {
        public string Title { get; set; } = "";
        public int Year { get; set; }
    }
}
