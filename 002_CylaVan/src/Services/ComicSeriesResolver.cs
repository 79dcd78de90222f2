using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Services.Data;

namespace CylaVan.Services;

// Finds the Indicia volume for a comic series and stores it, so a series the
// library already matched gets its description, ordered issue list and so on
// without a rescan.
//
// The volume search behaves nothing like every other provider search, so none
// of that machinery is reused:
//   * Results come back pre-scored. Indicia returns a relevance Score on every
//     result, and the client passes it through as Confidence.
//
// Deliberately NOT IIssueMatchResolver: a resolver rewrites episodes and films,
// and the operator has no Indicia ids to correct in the Ids dialog. This runs
// silently at scan time and the result is visible in the log.
public sealed class ComicSeriesResolver
{
    // A volume is auto-accepted only when it's the SOLE candidate at or
    // above this bar; otherwise the operator picks in the confirm dialog.
    public const double AutoAcceptConfidence = 0.85;

    private readonly IndiciaClient _indicia;
    private readonly Action<string> _log;
    private readonly MediaDbContextFactory? _factory;

    public ComicSeriesResolver(IndiciaClient indicia, Action<string> log)
        : this(indicia, log, null) { }

    public ComicSeriesResolver(IndiciaClient indicia, Action<string> log, MediaDbContextFactory? factory)
    {
        _indicia = indicia;
        _log = log;
        _factory = factory;
    }

    private MediaDbContextFactory? Factory => _factory ?? App.DbFactory;

    /// <summary>
    /// Searches Indicia for a series and resolves the ambiguity ladder: a sole
    /// candidate at 0.85+ is chosen, a tie at the bar is Ambiguous (the caller
    /// shows the picker), nothing at the bar is Ambiguous with the low-confidence
    /// list, nothing at all is NoMatch. Never throws for an empty result — only
    /// for a cancelled token.
    /// </summary>
    public async Task<VolumeSearchResult> FindVolumeAsync(string seriesName, int? startYear, CancellationToken ct)
    {
        var none = new VolumeSearchResult(VolumeChoice.NoMatch, null, Array.Empty<ComicCandidate>());
        var query = (seriesName ?? "").Trim();
        if (query.Length == 0) return none;

        // The start year goes into the query text itself, so Foo with 1987 is searched as "Foo
        // (1987)". The same text appears in every log line, so a failed search can be rerun by
        // hand.
        var queryText = startYear.HasValue ? $"{query} ({startYear.Value})" : query;
        List<ComicCandidate> hits;
        try
        {
            hits = await _indicia.SearchAsync(queryText, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"[WARN] [Indicia] Series search failed for \"{queryText}\": {ex.Message}");
            return none;
        }

        if (hits.Count == 0)
        {
            _log($"[Indicia] No series found for \"{queryText}\"");
            return none;
        }

        var result = ChooseVolume(hits);
        if (result.Choice == VolumeChoice.Chosen)
            _log($"[Indicia] Series \"{queryText}\" → volume {result.Chosen!.ProviderId} \"{result.Chosen.SeriesName}\" ({result.Chosen.Confidence:0.00})");
        else
        {
            // The candidates are counted again only for the log line, so the operator can tell
            // "tie at the bar" apart from "nothing at the bar".
            var auto = result.Candidates.Count(c => (c.Confidence ?? 0) >= AutoAcceptConfidence);
            _log($"[Indicia] Series \"{queryText}\" is ambiguous: {result.Candidates.Count} candidate(s), {auto} at {AutoAcceptConfidence:0.00}+");
        }
        return result;
    }

    /// <summary>
    /// The ambiguity ladder, pure for testing: A sole candidate at or above the
    /// 0.85 bar wins; a tie at the bar loses (Ambiguous, operator picks); nothing
    /// at the bar is Ambiguous with the low-confidence list for the picker view.
    /// </summary>
    public static VolumeSearchResult ChooseVolume(IEnumerable<ComicCandidate> hits)
    {
        // Candidates go out sorted by Confidence, highest first, because the picker and the logs
        // show them in this order. A null Confidence sorts last, as if it were 0.
        var ranked = hits.OrderByDescending(c => c.Confidence ?? 0).ToList();
        if (ranked.Count == 0)
            return new VolumeSearchResult(VolumeChoice.NoMatch, null, ranked);

        var auto = ranked.Where(c => (c.Confidence ?? 0) >= AutoAcceptConfidence).ToList();
        // Two candidates at the bar are just as ambiguous as none. Scores of 0.91 and 0.87 give
        // Ambiguous, and 0.91 and 0.60 give Chosen with the 0.91 one.
        return auto.Count == 1
            ? new VolumeSearchResult(VolumeChoice.Chosen, auto[0], ranked)
            : new VolumeSearchResult(VolumeChoice.Ambiguous, null, ranked);
    }

    /// <summary>
    /// True when the typed providerIds in the series row contradict what Indicia
    /// knows about the volume. Logged, not raised: the caller decides what to do
    /// with a genuine mismatch.
    /// </summary>
    public async Task<bool> ConflictsWithUserIdsAsync(string volumeId, string? metronSeriesId, string? comicVineSeriesId, CancellationToken ct)
    {
        ComicSeriesDetails? details;
        try
        {
            details = await _indicia.GetVolumeAsync((volumeId ?? "").Trim(), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"[WARN] [Indicia] Volume {volumeId} could not be checked: {ex.Message}");
            return false;
        }
        if (details == null) return false;

        if (Conflicts(metronSeriesId, details.MetronSeriesId))
        {
            _log($"[WARN] [Indicia] Volume {volumeId} is Metron series {ValidId(details.MetronSeriesId)}, but the series is set to " +
                 $"Metron {metronSeriesId!.Trim()} — not using it");
            return true;
        }
        if (Conflicts(comicVineSeriesId, details.ComicVineSeriesId))
        {
            _log($"[WARN] [Indicia] Volume {volumeId} is ComicVine volume {ValidId(details.ComicVineSeriesId)}, but the series is set to " +
                 $"ComicVine {comicVineSeriesId!.Trim()} — not using it");
            return true;
        }
        return false;
    }

    internal static bool Conflicts(string? mine, string? theirs)
    {
        var t = ValidId(theirs);
        // A conflict is reported only when both sides hold an id and they differ. If Indicia has
        // no positive integer id, or the series has a blank one, that is never a conflict. " 42"
        // and "42" are the same id.
        return t != null && !string.IsNullOrWhiteSpace(mine) && mine.Trim() != t;
    }

    /// <summary>
    /// Stores a known-good volume on the series: the Indicia id, the series
    /// description / publisher / start year, and the volume's issue list.
    /// Empty fields are filled; set fields are replaced only with overwrite,
    /// and Metron/ComicVine ids already on the series are never replaced.
    /// Never throws except for a cancelled token, so a failed lookup never
    /// fails the series' operation.
    /// </summary>
    public async Task<ComicSeriesDetails?> ApplyVolumeAsync(ComicLibraryEntry series, string volumeId, bool overwrite, CancellationToken ct)
    {
        volumeId = (volumeId ?? "").Trim();
        if (volumeId.Length == 0) return null;

        try
        {
            // The fetched record is copied so the Description fill below never changes an object
            // the client may hold. A blank description becomes null, so the issue #1 fallback can
            // see it.
            var details = await _indicia.GetVolumeAsync(volumeId, ct) is { } fetched
                          ? Copy(fetched)
                          : FromSearchCandidate(volumeId);
            var issues = await _indicia.GetVolumeIssuesAsync(volumeId, ct);
            // A missing volume record is not an error on its own. An issue list alone is still
            // stored, and details are then built as a bare Indicia record below.
            if (details == null && issues == null)
            {
                // Unknown volume id, or Indicia is unavailable.
                _log($"[WARN] [Indicia] Volume {volumeId}: no series record or issue list (unknown volume, or Indicia unavailable)");
                return null;
            }
            // ProviderKey must match the "indicia" key used in FromSearchCandidate.
            details ??= new ComicSeriesDetails { ProviderKey = "indicia", ProviderId = volumeId };

            var wantsDescription = !series.IsManagedManually && (overwrite || string.IsNullOrWhiteSpace(series.Description));
            // The extra issue request is made only when the description would actually be stored.
            // It is skipped for a pinned series, and for a series that has a description when
            // overwrite is off.
            if (details.Description == null && wantsDescription)
            {
                // Issue #1's description when the series has none.
                var first = await _indicia.GetIssueAsync(volumeId, "1", ct);
                if (!string.IsNullOrWhiteSpace(first?.Description))
                {
                    details.Description = first.Description;
                    _log($"[Indicia] Volume {volumeId}: no series description, using issue #1's");
                }
            }

            // The in-memory pin is checked before the database, and PersistSeries checks the row's
            // own pin too. If either is pinned, neither the row nor the entry is changed.
            if (series.IsManagedManually)
            {
                _log($"[ComicOps] \"{series.SeriesName}\" is pinned (Manage Manually) — Indicia series data not stored");
                return details;
            }
            // NoRow still goes on to update the entry, so the data lives in memory for the rest of
            // the session.
            if (PersistSeries(series, details, issues, volumeId, overwrite) == PersistOutcome.Pinned)
                return details;
            ApplyToEntry(series, details, volumeId, overwrite);

            _log($"[Indicia] Series \"{series.SeriesName}\" ← volume {volumeId} (publisher {details.Publisher ?? "?"}, " +
                 $"start {details.StartYear?.ToString() ?? "?"}, {issues?.Issues.Count.ToString() ?? "no"} listed issue(s))");
            return details;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"[WARN] [Indicia] Applying volume {volumeId} to \"{series.SeriesName}\" failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The minimum a search-resolved volume gives a series row: its Indicia
    /// id and the identity fields the search result carries anyway.
    /// </summary>
    private ComicSeriesDetails? FromSearchCandidate(string volumeId)
    {
        var info = _indicia.SeriesLevelDetails(volumeId);
        if (info == null) return null;
        _log($"[Indicia] Volume {volumeId}: no volume route on this Worker — using the search result's series fields");
        return new ComicSeriesDetails
        {
            ProviderKey = "indicia",
            ProviderId = volumeId,
            SeriesName = info.SeriesName,
            Publisher = info.Publisher,
            StartYear = info.StartYear,
        };
    }

    private static ComicSeriesDetails Copy(ComicSeriesDetails d) => new()
    {
        ProviderKey = d.ProviderKey,
        ProviderId = d.ProviderId,
        SeriesName = d.SeriesName,
        Publisher = d.Publisher,
        StartYear = d.StartYear,
        EndYear = d.EndYear,
        Volume = d.Volume,
        IssueCount = d.IssueCount,
        Description = string.IsNullOrWhiteSpace(d.Description) ? null : d.Description,
        MetronSeriesId = d.MetronSeriesId,
        ComicVineSeriesId = d.ComicVineSeriesId,
        GcdSeriesId = d.GcdSeriesId,
    };

    /// <summary>
    /// Only a positive integer counts as an id, and it comes back in canonical form, so "007"
    /// becomes "7". Zero, negative or non-numeric text gives null.
    /// </summary>
    private static string? ValidId(string? id) =>
        int.TryParse(id?.Trim(), out var n) && n > 0 ? n.ToString() : null;

    private static void ApplyToEntry(ComicLibraryEntry e, ComicSeriesDetails d, string volumeId, bool overwrite)
    {
        // This mirrors the row rules in PersistSeries, so the entry and its saved row stay in
        // step. Change both together.
        if (overwrite || string.IsNullOrWhiteSpace(e.IndiciaSeriesId)) e.IndiciaSeriesId = volumeId;
        if (d.Description != null && (overwrite || string.IsNullOrWhiteSpace(e.Description))) e.Description = d.Description;
        if (d.Publisher != null && (overwrite || string.IsNullOrWhiteSpace(e.Publisher))) e.Publisher = d.Publisher;
        if (d.StartYear.HasValue && (overwrite || !e.SeriesStartYear.HasValue)) e.SeriesStartYear = d.StartYear;
        // Provider ids are only ever filled, never replaced.
        if (string.IsNullOrWhiteSpace(e.MetronSeriesId))
        {
            var metron = ValidId(d.MetronSeriesId);
            if (metron != null) e.MetronSeriesId = metron;
        }
        if (string.IsNullOrWhiteSpace(e.ComicVineSeriesId))
        {
            var cv = ValidId(d.ComicVineSeriesId);
            if (cv != null) e.ComicVineSeriesId = cv;
        }
    }

    /// <summary>
    /// Writes the series-level fields through to the library DB immediately, so
    /// a file scanned later reads the volume from the row instead of refetching.
    /// Empty fields are filled, set ones replaced only with overwrite; a pinned
    /// series is not written at all. A series with no library row yet is logged
    /// and left alone.
    /// </summary>
    private PersistOutcome PersistSeries(ComicLibraryEntry series, ComicSeriesDetails d, ComicIssueList? issues, string volumeId, bool overwrite)
    {
        // With no factory at all, this is treated like a missing row, so the entry is still
        // updated in memory.
        if (Factory is not { } factory) return PersistOutcome.NoRow;
        using var db = factory.Create();
        var row = FindSeriesRow(db, series);
        if (row == null)
        {
            _log($"[ComicOps] \"{series.SeriesName}\" has no library row yet — Indicia series data kept in memory only");
            return PersistOutcome.NoRow;
        }
        if (row.IsManagedManually)
        {
            _log($"[ComicOps] \"{row.SeriesName}\" is pinned (Manage Manually) — Indicia series data not stored");
            return PersistOutcome.Pinned;
        }

        if (overwrite || string.IsNullOrWhiteSpace(row.IndiciaSeriesId)) row.IndiciaSeriesId = volumeId;
        if (d.Description != null && (overwrite || string.IsNullOrWhiteSpace(row.Description))) row.Description = d.Description;
        if (d.Publisher != null && (overwrite || string.IsNullOrWhiteSpace(row.Publisher))) row.Publisher = d.Publisher;
        if (d.StartYear.HasValue && (overwrite || !row.StartYear.HasValue)) row.StartYear = d.StartYear;

        // Keep what's there, but say so — a manual Metron pick replacing an
        // Indicia one is the common, correct case and not an error to flag loudly.
        var metron = ValidId(d.MetronSeriesId);
        if (metron != null && string.IsNullOrWhiteSpace(row.MetronSeriesId))
            row.MetronSeriesId = metron;
        else if (metron != null && row.MetronSeriesId!.Trim() != metron)
            _log($"[WARN] [ComicOps] \"{row.SeriesName}\": Metron series id {row.MetronSeriesId} kept (Indicia says {metron})");
        var cv = ValidId(d.ComicVineSeriesId);
        if (cv != null && string.IsNullOrWhiteSpace(row.ComicVineSeriesId))
            row.ComicVineSeriesId = cv;
        else if (cv != null && row.ComicVineSeriesId!.Trim() != cv)
            _log($"[WARN] [ComicOps] \"{row.SeriesName}\": ComicVine series id {row.ComicVineSeriesId} kept (Indicia says {cv})");

        // The timestamp is set even when no field changed, because the fetch itself counts as an
        // update.
        row.LastUpdated = DateTime.UtcNow;

        // Replace the volume's issue rows wholesale: Indicia's list is
        // authoritative and order-significant, and a re-gather must reflect
        // the current list.
        if (issues != null)
        {
            // Delete and add go through one SaveChanges, so a failure leaves the old list in place
            // instead of an empty one. The new rows are added in Indicia's order.
            db.IndiciaIssues.RemoveRange(db.IndiciaIssues.Where(i => i.VolumeId == volumeId).ToList());
            db.IndiciaIssues.AddRange(issues.Issues.Select(i => new DbIndiciaIssue
            {
                VolumeId = volumeId,
                IssueNumber = i.IssueNumber,
                IssueTitle = i.IssueTitle,
                CoverDate = i.CoverDate,
                CoverYear = i.CoverYear,
                Variant = i.Variant,
                IndiciaId = i.IndiciaId,
                GcdId = i.GcdId,
                MetronId = i.MetronId,
                ComicVineId = i.ComicVineId,
            }));
            // A truncated list is still stored. Issues beyond the cap will miss FindInCachedList
            // and fall back to a direct request.
            if (issues.Truncated)
                _log($"[Indicia] Volume {volumeId}: issue list capped by the server at {issues.Issues.Count}");
        }

        db.SaveChanges();
        return PersistOutcome.Saved;
    }

    private enum PersistOutcome { Saved, NoRow, Pinned }

    /// <summary>
    /// Finds the library row of a series: by its series id when the entry has
    /// one, else by folder.
    /// </summary>
    public static DbComicSeries? FindSeriesRow(MediaDbContext db, ComicLibraryEntry e) =>
        e.ComicSeriesId is { } id
            ? db.ComicSeries.FirstOrDefault(s => s.Id == id)
            // SQLite string equality is case-sensitive — and a row can carry a
            // different-case (or different-separator) copy of the same folder,
            // so folders are compared normalised and case-insensitively.
            : NormaliseFolder(e.FolderPath) is var folder && folder.Length > 0
                ? db.ComicSeries.Where(s => s.FolderPath != null)
                    .Select(s => new { s.Id, s.FolderPath })
                    .AsEnumerable()
                    .FirstOrDefault(s => string.Equals(NormaliseFolder(s.FolderPath), folder, StringComparison.OrdinalIgnoreCase))
                    is { } match
                    ? db.ComicSeries.FirstOrDefault(s => s.Id == match.Id)
                    : null
                : null;

    /// <summary>
    /// Copies a saved series row over an entry's persisted fields, so the
    /// detail panel and the inspector show what was actually saved.
    /// </summary>
    public static bool RefreshFromSavedRow(MediaDbContextFactory factory, ComicLibraryEntry series)
    {
        using var db = factory.Create();
        if (FindSeriesRow(db, series) is not { } row) return false;
        series.ApplySavedSeriesFields(row);
        return true;
    }

    /// <summary>
    /// Only surrounding space and trailing slashes are removed. "C:\Comics\X\" and "c:/comics/x"
    /// still differ, because inner separators are kept.
    /// </summary>
    private static string NormaliseFolder(string? path) => (path ?? "").Trim().TrimEnd('\\', '/');

    /// <summary>
    /// Fills issue-level fields on a live entry from Indicia's record of that
    /// issue. The number is looked up in the cached issue list of the volume
    /// first; the entry's own number is tried when that finds nothing.
    /// </summary>
    public async Task<bool> FillIssueAsync(ComicLibraryEntry entry, string volumeId, CancellationToken ct)
    {
        volumeId = (volumeId ?? "").Trim();
        var number = (entry.IssueNumber ?? "").Trim();
        // The number must still be non-empty after Normalise, so "#" or blank text never reaches
        // the client.
        if (volumeId.Length == 0 || ComicSeriesIssueList.Normalise(number).Length == 0) return false;

        try
        {
            var listed = FindInCachedList(volumeId, number);
            ComicDetails? detail = null;
            // The listed issue's own spelling of the number is tried first, so "1" can match a
            // stored "001".
            if (listed != null)
                detail = await _indicia.GetIssueAsync(volumeId, listed.IssueNumber, ct);
            // The entry's raw number is tried only when the list had no match, or its spelling
            // differs, which avoids asking twice for the same number.
            if (detail == null && (listed == null || listed.IssueNumber != number))
                detail = await _indicia.GetIssueAsync(volumeId, number, ct);

            if (detail == null)
            {
                _log($"[Indicia] Volume {volumeId}: no issue #{number} found");
                return false;
            }
            // overwrite is true here because the caller asked for this issue on purpose, unlike
            // the fill-only series path.
            ComicLibraryOperations.ApplyComicDetails(entry, detail, overwrite: true);
            _log($"[Indicia] Filled \"{entry.SeriesName}\" #{entry.IssueNumber} from volume {volumeId}" +
                 (listed != null ? " (matched in the issue list)" : ""));
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"[WARN] [Indicia] Filling issue #{number} of volume {volumeId} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The cached Indicia issue list of a volume, for a matching number, read
    /// back from the library DB rather than requested again.
    /// </summary>
    private SeriesIssue? FindInCachedList(string volumeId, string number)
    {
        if (Factory is not { } factory) return null;
        // A cache read failure is logged and treated as a miss, so FillIssueAsync still tries the
        // direct request.
        try
        {
            using var db = factory.Create();
            var list = ComicSeriesIssueList.Load(db, volumeId, null, null);
            return ComicSeriesIssueList.Find(list, number);
        }
        catch (Exception ex)
        {
            _log($"[WARN] [ComicOps] Could not read the cached Indicia issue list for volume {volumeId}: {ex.Message}");
            return null;
        }
    }
}
