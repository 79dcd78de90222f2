 /*
  * Plain data holder for one artist match, with nullable text fields and an integer score.
  */
 namespace CylaVan.Services
 {
    public class MusicBrainzArtistResult
    {
        public string? MbId { get; set; }
        public string? Name { get; set; }
        public string? Disambiguation { get; set; }
        /// <summary>
        /// Not nullable, so an unset score reads as zero.
        /// </summary>
        public int Score { get; set; }
        public string? Country { get; set; }
        public string? Formed { get; set; }
        public string? Disbanded { get; set; }
    }
 }
