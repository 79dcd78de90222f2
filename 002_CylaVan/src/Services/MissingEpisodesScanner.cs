/*
 * Finds TV episodes that have already aired but have no matching video file in the show's folder
 * tree. ScanAsync runs on a thread-pool task and handles one show at a time. For each show it
 * builds a set of (season, episode) pairs from the video file names using GetLocalEpisodes, then
 * checks each catalogued episode against that set. It returns the missing episodes sorted by
 * series, season and episode.
 */
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

public sealed class MissingEpisodesScanner
{
    /// <summary>
    /// Matches a season tag followed by one or more episode tags, so "Show.S02E05E06.mkv" captures
    /// season "02" and the episode run "E05E06".
    /// </summary>
    private static readonly Regex SeasonBlock = new(@"S(\d{1,2})((?:E\d{1,3})+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EpisodeInBlock = new(@"E(\d{1,3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the "3x07" style. The lookarounds stop a run of digits from being split, so a
    /// resolution such as 1920x1080 does not match.
    /// </summary>
    private static readonly Regex AltEpisodeBlock = new(@"(?<![.\d])(\d{1,2})x(\d{1,3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public Task<List<MissingEpisodeItem>> ScanAsync(
        IReadOnlyList<DbTvShow> shows,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The token cancels the task before it starts and is also checked once per show.
        return Task.Run(() =>
        {
            List<MissingEpisodeItem> results = [];
            DateTime today = DateTime.Today;

            for (int i = 0; i < shows.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                DbTvShow show = shows[i];
                string display = show.Title ?? show.FolderPath ?? "Unknown";
                // Shows with no episodes are skipped before any progress is reported.
                if (show.Episodes.Count == 0) continue;

                progress?.Report($"({i + 1}/{shows.Count}) {display}");

                // Progress has already been reported, so a show whose folder is missing still
                // counts as visited.
                if (string.IsNullOrEmpty(show.FolderPath) || !Directory.Exists(show.FolderPath)) continue;

                HashSet<(int Season, int Episode)> localEpisodes = GetLocalEpisodes(show.FolderPath);

                foreach (IGrouping<int, DbTvEpisode> seasonGroup in show.Episodes.GroupBy(e => e.Season))
                {
                    foreach (DbTvEpisode item in seasonGroup)
                    {
                        if (item.ExcludeFromScans)
                            continue;

                        if (string.IsNullOrWhiteSpace(item.AirDate))
                            continue;

                        // TryParse uses the current culture, and dates that fail to parse are
                        // treated as not aired.
                        if (!DateTime.TryParse(item.AirDate, out DateTime airDate))
                            continue;

                        // Only the date part is compared, so an episode airing today counts as
                        // aired.
                        if (airDate.Date > today)
                            continue;

                        if (localEpisodes.Contains((item.Season, item.Episode)))
                            continue;

                        results.Add(new MissingEpisodeItem
                        {
                            SeriesTitle = display,
                            Season = item.Season,
                            Episode = item.Episode,
                            EpisodeTitle = item.Title,
                            AirDate = item.AirDate
                        });
                    }
                }
            }

            return results.OrderBy(m => m.SeriesTitle).ThenBy(m => m.Season).ThenBy(m => m.Episode).ToList();
        }, ct);
    }

    public static bool HasLocalEpisode(string seriesFolder, int season, int episode)
    {
        // Each call enumerates and parses the whole folder again.
        return GetLocalEpisodes(seriesFolder).Contains((season, episode));
    }

    private static HashSet<(int Season, int Episode)> GetLocalEpisodes(string seriesFolder)
    {
        HashSet<(int, int)> local = [];
        if (!Directory.Exists(seriesFolder)) return local;

        foreach (string file in Directory.EnumerateFiles(seriesFolder, "*", SearchOption.AllDirectories))
        {
            // Extensions are lowercased before the lookup, so ".MKV" and ".mkv" compare the same.
            if (!AppSettings.VideoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;

            string name = Path.GetFileName(file);
            // Only the first season block in a name is used. The "x" form is tried only when no
            // season block is found.
            Match block = SeasonBlock.Match(name);
            if (block.Success)
            {
                if (!int.TryParse(block.Groups[1].Value, out int seasonNum)) continue;
                foreach (Match em in EpisodeInBlock.Matches(block.Groups[2].Value))
                {
                    if (int.TryParse(em.Groups[1].Value, out int episodeNum))
                        local.Add((seasonNum, episodeNum));
                }
                continue;
            }

            Match alt = AltEpisodeBlock.Match(name);
            if (alt.Success && int.TryParse(alt.Groups[1].Value, out int s) && int.TryParse(alt.Groups[2].Value, out int e))
                local.Add((s, e));
        }

        return local;
    }
}
