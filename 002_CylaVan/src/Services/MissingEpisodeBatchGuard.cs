using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// AiredCount is 0 when the show is unknown or has nothing aired yet.
/// </summary>
public sealed record SuspiciousBatch(string SeriesTitle, int MissingCount, int AiredCount);

/// <summary>
/// Cross-checks a missing-episodes result set against the aired episodes known for each show.
///
/// This guard never applies a reassignment by itself: it only flags batches for someone to confirm.
/// </summary>
public static class MissingEpisodeBatchGuard
{
    /// <summary>No single-show batch this large is normal — past it the walker is claiming more than we'd expect a real library to hold.</summary>
    public const int MaxPerShow = 20;

    /// <summary>Minimum batch size that even looks at the share test. 1-2 missing from a 24-episode show is routine.</summary>
    public const int MinForShare = 5;

    /// <summary>
    /// Minimum fraction of the show's aired episodes that must be missing before we call it suspicious —
    /// a show missing more than half its aired episodes is far more likely a mislabeled set than a library gap.
    /// </summary>
    public const double Share = 0.5;

    /// <summary>
    /// Flags every missing batch that's large enough, or that covers enough of its show, to deserve a
    /// double-check. A batch gets through only if <em>both</em> checks pass:
    /// <list type="bullet">
    ///   <item><description>it holds no more than <see cref="MaxPerShow"/> episodes, and</description></item>
    ///   <item><description>it is smaller than <see cref="MinForShare"/>, or its show has no aired episodes, or it covers no more than <see cref="Share"/> of them.</description></item>
    /// </list>
    /// Empty list means every batch looks plausible.
    /// </summary>
    public static List<SuspiciousBatch> FindSuspicious(
        IReadOnlyList<MissingEpisodeItem> missing,
        IReadOnlyList<DbTvShow> shows)
    {
        var today = DateTime.Today;
        var airedByShow = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var db in shows)
        {
            var title = db.Title ?? db.FolderPath ?? "Unknown";
            if (airedByShow.ContainsKey(title)) continue;  // first entry wins — matches series group key
            // Episodes with an unparseable or future air date, or excluded from scans, do not
            // count as aired, so a show with none of them yields 0.
            airedByShow[title] = db.Episodes.Count(e =>
                !e.ExcludeFromScans && DateTime.TryParse(e.AirDate, out var d) && d.Date <= today);
        }

        var suspicious = new List<SuspiciousBatch>();
        foreach (var g in missing.GroupBy(m => m.SeriesTitle, StringComparer.OrdinalIgnoreCase))
        {
            var count = g.Count();
            // A series with no matching show gets aired 0, which disables the share test; only the
            // size cap can flag it.
            airedByShow.TryGetValue(g.Key, out var aired);

            bool overCap = count > MaxPerShow;
            // With Share 0.5, a 10-episode show is flagged at 6 missing but not at 5, and any
            // batch under 5 is never flagged by share.
            bool overShare = count >= MinForShare && aired > 0 && count > aired * Share;

            if (overCap || overShare)
            {
                suspicious.Add(new SuspiciousBatch(g.Key, count, aired));
            }
        }
        return suspicious;
    }

    /// <summary>
    /// Removes flagged batches from <paramref name="missing"/> unless the user confirms each one. Confirmed
    /// ones stay; the rest are dropped for this run and remembered via <paramref name="declined"/> so a
    /// refresh in the same session doesn't re-prompt for the same thing.
    /// </summary>
    /// <param name="confirm">Called once per flagged batch; <see langword="false"/> drops it. If null, every flagged batch is dropped and remembered as declined.</param>
    /// <param name="declined">Caller-owned set of series titles already turned down this session.</param>
    public static List<MissingEpisodeItem> Resolve(
        IReadOnlyList<MissingEpisodeItem> missing,
        IReadOnlyList<DbTvShow> shows,
        Func<SuspiciousBatch, bool>? confirm,
        ISet<string> declined)
    {
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in FindSuspicious(missing, shows))
        {
            // Titles declined earlier in the session are blocked without calling confirm again.
            // The set's own comparer decides the match, while blocked always ignores case.
            if (declined.Contains(batch.SeriesTitle))
            {
                blocked.Add(batch.SeriesTitle);
                continue;
            }
            if (confirm is null || !confirm(batch))
            {
                blocked.Add(batch.SeriesTitle);
                // Recorded in the caller's set so a refresh in the same session drops this batch
                // without prompting.
                declined.Add(batch.SeriesTitle);
            }
        }
        // Filtering by title drops every item of a blocked series, and unflagged series pass
        // through in their original order.
        return missing.Where(m => !blocked.Contains(m.SeriesTitle)).ToList();
    }
}
