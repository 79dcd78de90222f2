namespace CylaVan.Models
{
    /// <summary>
    /// Plex integration is off by default.
    /// </summary>
    public class PlexSettings
    {
        public bool Enabled { get; set; } = false;

        /// <summary>
        /// Whether to write .plexmatch files during auto-rename operations.
        /// </summary>
        public bool WritePlexMatchDuringAutoRename { get; set; } = false;
    }
}
