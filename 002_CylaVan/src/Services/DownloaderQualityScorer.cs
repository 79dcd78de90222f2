using System.Text.RegularExpressions;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// Scores download results against the download preferences (resolution, source, keywords) and marks
/// the ones a preference rules out. It reads only the release name, seeders and settings.
/// </summary>
public sealed class DownloaderQualityScorer
{
    /// <summary>From worst to best; the distance between two entries is how far a resolution is off.</summary>
    private static readonly string[] ResolutionOrder = ["SD", "720p", "1080p", "2160p"];

    private static readonly Regex EpisodeMarker = new(@"\bS\d{1,2}(E\d{1,3})?\b|\b\d{1,2}x\d{2}\b|\bSeason\s*\d+", RegexOptions.IgnoreCase);
    private static readonly Regex Extension = new(@"\.(mkv|mp4|avi|nzb|torrent)$", RegexOptions.IgnoreCase);
    private static readonly Regex TrailingTag = new(@"\s*\[[^\]]*\]$");
    private static readonly Regex TrailingGroup = new(@"-(?<g>[A-Za-z0-9]+)$");
    private static readonly Regex LeadingGroup = new(@"^\[(?<g>[^\]]+)\]");

    private readonly DownloaderSettings _settings;

    public DownloaderQualityScorer(DownloaderSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Sets the row's QualityScore and MatchBadge. The preferred resolution gives 50 (25 when one step
    /// off; for Music a lossless format gives 50 and 320 kbps 25), the source up to 20, each preferred
    /// keyword 10. A name that does not fit the content type loses points: a season or episode marker
    /// in a Movie search, none in a TV search. Green from 50, Amber from 25, else Red.
    /// </summary>
    public void Score(DownloadResultViewModel vm, string? contentType)
    {
        var title = vm.Title;
        int score = 0;

        if (string.Equals(contentType, "Music", StringComparison.OrdinalIgnoreCase))
        {
            if (HasTerm(title, "FLAC") || HasTerm(title, "ALAC") || HasTerm(title, "Lossless")) score += 50;
            else if (HasTerm(title, "320") || HasTerm(title, "320kbps")) score += 25;
        }
        else
        {
            int have = Array.IndexOf(ResolutionOrder, vm.Resolution);
            int want = Array.IndexOf(ResolutionOrder, _settings.PreferredResolution);
            if (have >= 0 && want >= 0)
            {
                int off = Math.Abs(have - want);
                if (off == 0) score += 50;
                else if (off == 1) score += 25;
            }
        }

        if (HasTerm(title, "REMUX")) score += 20;
        else if (HasTerm(title, "BluRay") || HasTerm(title, "BDRip")) score += 15;
        else if (HasTerm(title, "WEB-DL") || HasTerm(title, "WEBRip") || HasTerm(title, "WEB")) score += 10;
        else if (HasTerm(title, "HDTV")) score += 5;

        score += 10 * _settings.PreferredKeywords.Count(k => !string.IsNullOrWhiteSpace(k) && HasTerm(title, k));

        bool hasEpisodeMarker = EpisodeMarker.IsMatch(title);
        if (string.Equals(contentType, "Movie", StringComparison.OrdinalIgnoreCase) && hasEpisodeMarker) score -= 50;
        if (string.Equals(contentType, "TV", StringComparison.OrdinalIgnoreCase) && !hasEpisodeMarker) score -= 25;

        vm.QualityScore = score;
        vm.MatchBadge = score >= 50 ? "Green" : score >= 25 ? "Amber" : "Red";
    }

    /// <summary>
    /// Marks each result preferred unless its name holds an excluded keyword or, for a torrent, it has
    /// fewer seeders than the minimum. A result newly ruled out is logged once with the reason.
    /// </summary>
    public void ApplyPreferenceFilter(List<DownloadResultViewModel> results, Action<string> log)
    {
        foreach (var vm in results)
        {
            string? reason = null;
            var excluded = _settings.ExcludedKeywords.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) && HasTerm(vm.Title, k));
            if (excluded != null)
                reason = $"excluded term \"{excluded}\"";
            else if (vm.Result.Seeders is int seeders && seeders < _settings.MinSeeders)
                reason = $"{seeders} seeder{(seeders == 1 ? "" : "s")}, below {_settings.MinSeeders}";

            bool preferred = reason == null;
            if (!preferred && vm.IsPreferred)
                log($"[Downloader] Dimmed {vm.Title}: {reason}");
            vm.IsPreferred = preferred;
        }
    }

    /// <summary>"2160p", "1080p", "720p" or "SD" from a release name, or "" when it does not say.</summary>
    public static string ParseResolution(string title)
    {
        if (HasTerm(title, "2160p") || HasTerm(title, "4K") || HasTerm(title, "UHD")) return "2160p";
        if (HasTerm(title, "1080p") || HasTerm(title, "1080i")) return "1080p";
        if (HasTerm(title, "720p")) return "720p";
        if (HasTerm(title, "480p") || HasTerm(title, "576p") || HasTerm(title, "DVDRip") || HasTerm(title, "SDTV")) return "SD";
        return "";
    }

    /// <summary>
    /// The scene group after the last dash ("...x264-GROUP"), or a leading "[Group]" tag; null when
    /// there is none.
    /// </summary>
    public static string? ParseReleaseGroup(string title)
    {
        var name = TrailingTag.Replace(Extension.Replace(title.Trim(), ""), "");
        var m = TrailingGroup.Match(name);
        // "WEB-DL" at the end is a source tag, not a group.
        if (m.Success && !m.Groups["g"].Value.Equals("DL", StringComparison.OrdinalIgnoreCase))
            return m.Groups["g"].Value;
        m = LeadingGroup.Match(title.Trim());
        return m.Success ? m.Groups["g"].Value.Trim() : null;
    }

    /// <summary>
    /// True when the term stands on its own in the name, between separators (dots, dashes, spaces,
    /// brackets) or at the ends, ignoring case: "TS" matches "Movie.TS.x264" but not "Tsunami".
    /// </summary>
    private static bool HasTerm(string title, string term) =>
        Regex.IsMatch(title, $@"(?<![A-Za-z0-9]){Regex.Escape(term.Trim())}(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
}
