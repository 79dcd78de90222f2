/*
 * Plain data holders for TV library views: per-season counts and labels, per-episode rows, and
 * proposed episode metadata tagged with a source.
 */
namespace CylaVan.Services;

public class TvSeasonInfo
{
    public int Season { get; set; }
    public int EpisodeCount { get; set; }
    public int OwnedCount { get; set; }
    public string SeasonFolderPath { get; set; } = "";
    public string? PosterPath { get; set; }
    /// <summary>
    /// Season 0 is shown as Specials; other seasons are zero-padded to two digits, so 3 becomes
    /// Season 03 and 12 stays Season 12.
    /// </summary>
    public string SeasonLabel => Season == 0 ? "Specials" : $"Season {Season:00}";
    /// <summary>
    /// With 2 of 10 episodes owned, this reads "2 / 10 owned".
    /// </summary>
    public string ProgressLabel => $"{OwnedCount} / {EpisodeCount} owned";
}

public class TvEpisodeRow
{
    public int DbId { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public string Title { get; set; } = "";
    public string? AirDate { get; set; }
    public string? Overview { get; set; }
    public double? Rating { get; set; }
    public string? FilePath { get; set; }
    public bool Missing { get; set; }
    public string EpisodeCode => MediaParser.FormatEpisodeCode(Season, Episode);
}

public class EpisodeProposal
{
    public string Title { get; set; }
    public string? AirDate { get; set; }
    public string? Overview { get; set; }
    public double? Rating { get; set; }
    public string Source { get; set; } = "";
}
