/*
 * Plain data holder for one release group, with no logic; its dates and types stay as raw strings.
 */
using System.Collections.Generic;

namespace CylaVan.Services
{
    // ═══════════════════ RELEASE GROUP DETAILS ═══════════════════

    public class MusicBrainzReleaseGroup
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string? PrimaryType { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add items without a null check.
        /// </summary>
        public List<string> SecondaryTypes { get; set; } = new();
        public string? FirstReleaseDate { get; set; }
        public string? CoverUrl { get; set; }
    }
}
