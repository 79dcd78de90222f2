using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;
using CylaVan.Services.Parsers;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Fetches, matches and persists music artist discographies from MusicBrainz and Discogs.
///
/// Workflow:
///   1. On manual trigger or periodic schedule → fetch discographies for all enabled artists
///   2. For each release: check existing DB rows, create new rows for unseen releases
///   3. After each artist's fetch: run title-similarity matching against the local album library
///      (MatchToLibrary) to set IsInLibrary + MatchedAlbumId on each release row
///   4. Callers read the cached rows filtered by date range, album types,
///      library status and ignored-release-group list
/// </summary>
public sealed class MusicDiscographyService : IDisposable
{
    private readonly AppSettings          _settings;
    private readonly MusicBrainzClient    _mb;
    private readonly DiscogsClient        _discogs;
    private readonly Action<string>       _log;

    private System.Timers.Timer?          _timer;
    private CancellationTokenSource       _cts = new();
    private readonly SingleRunGuard       _refreshGuard = new();   // prevents concurrent refreshes

    public MusicDiscographyService(
        AppSettings       settings,
        MusicBrainzClient mb,
        DiscogsClient     discogs,
        Action<string>    log)
    {
        _settings = settings;
        _mb       = mb;
        _discogs  = discogs;
        _log      = log;
    }

    // ─── Lifecycle ────────────────────────────────────────────────────────────

    /// <summary>Start the periodic background refresh timer.</summary>
    public void StartPeriodicRefresh(TimeSpan interval)
    {
        if (!_settings.Music.DiscographyTrackingEnabled) return;
        // Disposing the previous timer first means repeated calls leave exactly one timer firing.
        _timer?.Dispose();
        _timer = new System.Timers.Timer(interval.TotalMilliseconds) { AutoReset = true };
        // The task is discarded, so overlapping ticks and manual triggers are kept apart only by
        // the guard in RefreshAllArtistsAsync. forceAll is false, so only artists past the cutoff
        // are refreshed.
        _timer.Elapsed += (_, _) => _ = RefreshAllArtistsAsync(false, _cts.Token);
        _timer.Start();
        _log($"[MusicDiscography] Periodic refresh every {interval.TotalDays:0.#} day(s)");
    }

    /// <summary>
    /// This only stops future ticks. A refresh already in progress keeps running because _cts is
    /// not cancelled here.
    /// </summary>
    public void StopPeriodicRefresh()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Manually trigger a full refresh (bypasses interval check).</summary>
    public Task TriggerManualRefreshAsync()
        => RefreshAllArtistsAsync(forceAll: true, _cts.Token);

    // ─── Refresh logic ────────────────────────────────────────────────────────

    public async Task RefreshAllArtistsAsync(bool forceAll, CancellationToken ct)
    {
        // SingleRunGuard ensures only one refresh executes at a time.
        // Duplicate calls (manual click + timer overlap) would cause the UNIQUE
        // constraint on (ArtistId, MusicBrainzReleaseGroupId) to fire because
        // two tasks both see the same release as "unseen" before either saves it.
        if (!await _refreshGuard.TryRunAsync(() => RefreshAllArtistsCoreAsync(forceAll, ct)))
            _log("[MusicDiscography] A refresh is already running — skipping this one");
    }

    private async Task RefreshAllArtistsCoreAsync(bool forceAll, CancellationToken ct)
    {
        // This is checked again here because a timer tick or manual call can arrive after tracking
        // was switched off.
        if (!_settings.Music.DiscographyTrackingEnabled) return;

        // With an interval of 7 days and a current time of 10 June, the cutoff is 3 June. Artists
        // fetched on or before that date, or never fetched, are due.
        var cutoff = DateTime.UtcNow.AddDays(-_settings.Music.DiscographyRefreshIntervalDays);

        List<int> artistIds;
        // IDs are collected and this context is disposed before the loop, so each artist refresh
        // opens its own context.
        using (var db = App.DbFactory.Create())
        {
            var query = db.Artists.Where(a => a.DiscographyEnabled
                && (a.MusicBrainzArtistId != null || a.DiscogsArtistId != null));

            if (!forceAll)
                query = query.Where(a => a.DiscographyFetchedAt == null
                    || a.DiscographyFetchedAt <= cutoff);

            artistIds = query.Select(a => a.Id).ToList();
        }

        foreach (var artistId in artistIds)
        {
            ct.ThrowIfCancellationRequested();
            await RefreshDiscographyForArtistAsync(artistId, ct);
            // The 1.2-second pause also follows the last artist. A cancel during the pause throws
            // instead of returning.
            await Task.Delay(1200, ct); // MusicBrainz rate limit courtesy
        }
    }

    public async Task RefreshDiscographyForArtistAsync(int artistId, CancellationToken ct)
    {
        // Load artist from DB
        ArtistRef? artist;
        using (var db = App.DbFactory.Create())
        {
            artist = db.Artists.Where(a => a.Id == artistId)
                               .Select(a => new ArtistRef(
                                   a.Id, a.Name,
                                   a.MusicBrainzArtistId, a.DiscogsArtistId))
                               .FirstOrDefault();
        }
        // If the artist was deleted after being listed, nothing is written and no timestamp is
        // set.
        if (artist is null) return;

        // Each artist uses one source only. A whitespace-only ID counts as absent. An artist with
        // no usable ID returns without DiscographyFetchedAt being set, so it stays due on every
        // timed run.
        List<DbMusicRelease> fetched;

        // MusicBrainz first; Discogs only when no MusicBrainz ID is known
        if (!string.IsNullOrWhiteSpace(artist.MusicBrainzArtistId))
            fetched = await FetchFromMusicBrainzAsync(artist, ct);
        else if (!string.IsNullOrWhiteSpace(artist.DiscogsArtistId))
            fetched = await FetchFromDiscogsAsync(artist, ct);
        else
            return;

        // This one context carries the adds and updates, the library matching and the refresh
        // timestamp.
        using var db2 = App.DbFactory.Create();

        foreach (var release in fetched)
        {
            // Deduplication: prefer MB Release Group ID as the unique key.
            DbMusicRelease? existing = null;

            // The release-group lookup is limited to this artist, like the Discogs fallback
            // below.
            if (!string.IsNullOrEmpty(release.MusicBrainzReleaseGroupId))
                existing = db2.MusicReleases.FirstOrDefault(r =>
                    r.MusicBrainzReleaseGroupId == release.MusicBrainzReleaseGroupId
                    && r.ArtistId == artistId);

            // Fall back to the Discogs ID for this artist
            if (existing is null && !string.IsNullOrEmpty(release.DiscogsId))
                existing = db2.MusicReleases.FirstOrDefault(r =>
                    r.DiscogsId == release.DiscogsId && r.ArtistId == artistId);

            if (existing is null)
            {
                // Not in DB yet — add it.
                db2.MusicReleases.Add(release);
            }
            else
            {
                // Update mutable fields only
                existing.Title        = release.Title;
                existing.AlbumType    = release.AlbumType;
                existing.ReleaseDate  = release.ReleaseDate;
                existing.ReleaseYear  = release.ReleaseYear;
                // A null cover from the source keeps the stored one. The other fields are
                // overwritten even when the new value is null.
                existing.CoverUrl     = release.CoverUrl ?? existing.CoverUrl;
                existing.FetchedAt    = DateTime.UtcNow;
            }
        }

        // Persist new and updated releases
        await db2.SaveChangesAsync(ct);

        // ── Library matching ─────────────────────────────────────────────────────
        // After fetching, compare each release against the local album cache
        // to set IsInLibrary + MatchedAlbumId flags
        MatchToLibrary(artistId, db2);

        // Mark refreshed
        var artistEntity = db2.Artists.FirstOrDefault(a => a.Id == artistId);
        // If the artist row has gone, the match flags are still saved, but without a timestamp.
        if (artistEntity is not null)
            artistEntity.DiscographyFetchedAt = DateTime.UtcNow;

        // Saves the library match flags together with the refresh timestamp
        await db2.SaveChangesAsync(ct);

        // The count covers every release that passed the album-type filter, both new and updated.
        _log($"[MusicDiscography] Refreshed {fetched.Count} releases for '{artist.Name}'");
    }

    // ─── MusicBrainz fetch ────────────────────────────────────────────────────

    private async Task<List<DbMusicRelease>> FetchFromMusicBrainzAsync(
        ArtistRef artist, CancellationToken ct)
    {
        // The caller has already checked that this ID is not null or whitespace.
        var groups = await _mb.GetArtistReleaseGroupsAsync(artist.MusicBrainzArtistId!, ct);
        var results = new List<DbMusicRelease>();

        foreach (var g in groups)
        {
            string normAlbumType = MapMbAlbumType(g.PrimaryType, g.SecondaryTypes);
            // Excluded types are never stored. The read methods filter again because the settings
            // may change later.
            if (!_settings.Music.IsAlbumTypeIncluded(normAlbumType)) continue;

            int? year = null;
            // The year comes from the first four characters, so "1999-03" gives 1999. Shorter or
            // non-numeric dates leave the year null.
            if (!string.IsNullOrEmpty(g.FirstReleaseDate)
                && g.FirstReleaseDate.Length >= 4
                && int.TryParse(g.FirstReleaseDate[..4], out int yr))
                year = yr;

            results.Add(new DbMusicRelease
            {
                ArtistId                = artist.Id,
                ArtistName              = artist.Name,
                Title                   = g.Title,
                AlbumType               = normAlbumType,
                MusicBrainzReleaseGroupId = g.Id,
                ReleaseDate             = g.FirstReleaseDate,
                ReleaseYear             = year,
                CoverUrl                = g.CoverUrl,
                Source                  = "MusicBrainz",
                FetchedAt               = DateTime.UtcNow,
            });
        }

        return results;
    }

    // ─── Discogs fetch ────────────────────────────────────────────────────────

    private async Task<List<DbMusicRelease>> FetchFromDiscogsAsync(
        ArtistRef artist, CancellationToken ct)
    {
        var entries = await _discogs.GetArtistReleasesAsync(artist.DiscogsArtistId!, ct);
        var results = new List<DbMusicRelease>();

        foreach (var e in entries)
        {
            string albumType = MapDiscogsAlbumType(e.Format);
            if (!_settings.Music.IsAlbumTypeIncluded(albumType)) continue;

            results.Add(new DbMusicRelease
            {
                ArtistId   = artist.Id,
                ArtistName = artist.Name,
                Title      = e.Title ?? "",
                AlbumType  = albumType,
                DiscogsId  = e.Id.ToString(),
                ReleaseYear = e.Year,
                ReleaseDate = e.Year?.ToString(),
                Source     = "Discogs",
                FetchedAt  = DateTime.UtcNow,
            });
        }
        return results;
    }

    // ─── Library matching ─────────────────────────────────────────────────────

    private void MatchToLibrary(int artistId, MediaDbContext db)
    {
        // Materialise both lists before the loop.
        var artistReleases = db.MusicReleases
            .Where(r => r.ArtistId == artistId)
            .ToList();

        var artistAlbums = db.Albums
            .Where(a => a.ArtistId == artistId)
            .ToList();

        // This reads rows from the database, so releases added in this refresh appear only because
        // they were saved before the call. The flags change tracked entities and are written by
        // the caller's second save.
        foreach (var release in artistReleases)
        {
            // 1. Exact MBZ ID match (most reliable)
            var match = artistAlbums.FirstOrDefault(a =>
                !string.IsNullOrEmpty(a.MusicBrainzReleaseGroupId) &&
                a.MusicBrainzReleaseGroupId == release.MusicBrainzReleaseGroupId);

            // 2. Title similarity + year proximity
            match ??= artistAlbums.FirstOrDefault(a =>
                ParserUtilities.IsCacheTitleMatch(a.Title, release.Title, 0.85) &&
                (release.ReleaseYear == null || a.ReleaseYear == null ||
                 Math.Abs(a.ReleaseYear.Value - release.ReleaseYear.Value) <= 1));

            // Flags are recomputed for every release, so one whose album left the library reverts
            // to not owned.
            release.IsInLibrary    = match is not null;
            release.MatchedAlbumId = match?.Id;
        }
    }

    // ─── Querying ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Return the cached upcoming release list for the configured date window,
    /// album type filter and ignored-ID exclusion.
    /// </summary>
    public Task<List<DbMusicRelease>> GetUpcomingReleasesAsync(DateTime from, DateTime to)
    {
        return Task.Run(() =>
        {
            using var db = App.DbFactory.Create();
            // Rows with a null ReleaseYear drop out here. The upper date bound is applied only in
            // memory.
            return db.MusicReleases
                // Load coarse year filter. String-based date bounds (.CompareTo) cannot
                // be translated by EF Core for SQLite — only year (int) comparisons work.
                .Where(r => !r.IsInLibrary
                    && r.ReleaseYear >= from.Year)          // long date window → release_year column
                .ToList()
                // Fine-filter by exact date in memory now that SQLite has returned the rows
                .Where(r => !string.IsNullOrEmpty(r.ReleaseDate)
                    && TryParseReleaseDate(r.ReleaseDate, out var d)
                    && d >= from && d <= to)
                .Where(r => _settings.Music.IsAlbumTypeIncluded(r.AlbumType))
                .Where(r => string.IsNullOrEmpty(r.MusicBrainzReleaseGroupId)
                    || !_settings.Music.IgnoredReleaseGroupIds.Contains(r.MusicBrainzReleaseGroupId))
                .OrderBy(r => r.ReleaseDate)
                .ToList();
        });
    }

    /// <summary>Return all non-library releases for a given artist sorted newest-first.</summary>
    public Task<List<DbMusicRelease>> GetMissingAlbumsForArtistAsync(int artistId)
    {
        return Task.Run(() =>
        {
            using var db = App.DbFactory.Create();
            // The artist and ownership filters run in SQL. The settings-based filters run in
            // memory after AsEnumerable.
            return db.MusicReleases
                .Where(r => r.ArtistId == artistId && !r.IsInLibrary)
                .AsEnumerable()
                .Where(r => _settings.Music.IsAlbumTypeIncluded(r.AlbumType))
                .Where(r => string.IsNullOrEmpty(r.MusicBrainzReleaseGroupId)
                    || !_settings.Music.IgnoredReleaseGroupIds.Contains(r.MusicBrainzReleaseGroupId))
                .OrderByDescending(r => r.ReleaseYear ?? 0)
                .ToList();
        });
    }

    /// <summary>
    /// Return releases whose ReleaseDate falls in [start, end] (inclusive).
    /// </summary>
    public Task<List<DbMusicRelease>> GetAlbumReleasesInRangeAsync(DateTime start, DateTime end)
    {
        return Task.Run(() =>
        {
            using var db = App.DbFactory.Create();
            return db.MusicReleases
                // Same two-step pattern as GetUpcomingReleasesAsync:
                // coarse year filter in DB, exact date filter in memory
                .Where(r => r.ReleaseYear >= start.Year && r.ReleaseYear <= end.Year)
                .ToList()
                .Where(r => !string.IsNullOrEmpty(r.ReleaseDate)
                    && TryParseReleaseDate(r.ReleaseDate, out var d)
                    && d >= start && d <= end)
                .OrderBy(r => r.ReleaseDate)
                .ToList();
        });
    }

    // ─── Helpers ──────────────────────────────────────────────────────────────

    private static string MapMbAlbumType(string? primary, List<string> secondary)
    {
        // Secondary types take priority, and Live is checked before Compilation. A primary "Album"
        // with secondary "Live" gives "Live".
        if (secondary.Contains("Live",        StringComparer.OrdinalIgnoreCase)) return "Live";
        if (secondary.Contains("Compilation", StringComparer.OrdinalIgnoreCase)) return "Compilation";
        // Any primary type other than EP or Single, including null, maps to "Album".
        return primary?.ToUpperInvariant() switch
        {
            "EP"     => "EP",
            "SINGLE" => "Single",
            _        => "Album",
        };
    }

    private static string MapDiscogsAlbumType(string? format)
    {
        if (string.IsNullOrEmpty(format)) return "Album";
        // EP is tested before Single, so a format containing both maps to "EP".
        if (format.Contains("EP",     StringComparison.OrdinalIgnoreCase)) return "EP";
        if (format.Contains("Single", StringComparison.OrdinalIgnoreCase)) return "Single";
        return "Album";
    }

    private static bool TryParseReleaseDate(string raw, out DateTime dt)
    {
        // Try full YYYY-MM-DD first
        if (DateTime.TryParse(raw, out dt)) return true;
        // Try YYYY-MM (pad day to 1)
        if (raw.Length == 7 && DateTime.TryParse(raw + "-01", out dt)) return true;
        // Try YYYY (pad to Jan 1)
        if (raw.Length == 4 && DateTime.TryParse(raw + "-01-01", out dt)) return true;
        // Padding only applies to lengths 7 and 4: "2024-05" becomes "2024-05-01" and "2024"
        // becomes "2024-01-01".
        dt = default;
        return false;
    }

    private static double JaroWinkler(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;
        s1 = s1.ToLowerInvariant(); s2 = s2.ToLowerInvariant();
        if (s1 == s2) return 1.0;

        // For lengths 6 and 8 the window is 8/2-1 = 3. For two one-character strings it would be
        // -1, which is clamped to 0.
        int window = Math.Max(s1.Length, s2.Length) / 2 - 1;
        if (window < 0) window = 0;

        var m1 = new bool[s1.Length]; var m2 = new bool[s2.Length];
        int matches = 0, transpositions = 0;

        for (int i = 0; i < s1.Length; i++)
        {
            int lo = Math.Max(0, i - window), hi = Math.Min(i + window + 1, s2.Length);
            for (int j = lo; j < hi; j++)
            {
                if (m2[j] || s1[i] != s2[j]) continue;
                m1[i] = m2[j] = true; matches++; break;
            }
        }
        if (matches == 0) return 0;

        // k walks the matched positions of s2 in order. Both arrays hold the same number of
        // matches, so k stays in range.
        int k = 0;
        for (int i = 0; i < s1.Length; i++)
        {
            if (!m1[i]) continue;
            while (!m2[k]) k++;
            if (s1[i] != s2[k]) transpositions++;
            k++;
        }

        double jaro = ((double)matches/s1.Length + (double)matches/s2.Length +
                       (matches - transpositions/2.0) / matches) / 3.0;

        int prefix = 0;
        for (int i = 0; i < Math.Min(4, Math.Min(s1.Length, s2.Length)); i++)
            if (s1[i] == s2[i]) prefix++; else break;

        // The shared prefix counts at most 4 characters at 0.1 each. A Jaro score of 0.9 with a
        // 4-character prefix gives 0.9 + 0.4 × 0.1 = 0.94.
        return jaro + prefix * 0.1 * (1.0 - jaro);
    }

    public void Dispose()
    {
        // Cancelling first lets a running refresh see the cancellation before the source is
        // disposed.
        _cts.Cancel();
        _timer?.Dispose();
        _cts.Dispose();
    }

    // ── Internal ref type ─────────────────────────────────────────────────────

    private sealed record ArtistRef(
        int       Id,
        string    Name,
        string?   MusicBrainzArtistId,
        string?   DiscogsArtistId);
}
