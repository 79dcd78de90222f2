/*
 * Holds one artist record mapped to the Artists table: a required name plus optional biography,
 * photo, external identifier, band-history and style text, and discography fetch state. Listeners,
 * Formed and Disbanded are strings, so no numeric or date parsing happens here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CylaVan.Services.Data
{
    [Table("Artists")]
    public class DbArtist
    {
        [Key]
        public int Id { get; set; }
        [Required]
        public string Name { get; set; } = "";
        public string? Bio { get; set; }
        public string? Tags { get; set; } 
        public string? PhotoPath { get; set; } // Local URI cache
        public string? PhotoUrl { get; set; } // Original remote url
        public string? LastFmUrl { get; set; }
        public string? Listeners { get; set; }
        public string? MusicBrainzArtistId { get; set; }
        public string? DiscogsArtistId { get; set; }
        public string? Formed { get; set; }
        public string? Disbanded { get; set; }
        public string? Country { get; set; }
        public string? Style { get; set; }
        public DateTime? DiscographyFetchedAt { get; set; }
        public bool DiscographyEnabled { get; set; }
        /// <summary>
        /// Defaults to the UTC time of construction, so a new record is stamped without the caller
        /// setting it.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
}
