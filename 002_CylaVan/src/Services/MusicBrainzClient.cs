/*
 * Looks up artists, release groups and cover art by querying the MusicBrainz web service and the
 * Cover Art Archive, and turns their JSON replies into model objects. Artist search returns scored
 * candidates. When a name is ambiguous, ResolveArtistCandidateAsync fetches each top candidate's
 * release-group titles and compares them with local album titles using Jaro-Winkler similarity.
 * Album-art search finds releases and then checks the Cover Art Archive for each one, with at most
 * three requests in flight. Artist discography fetching pages through release groups first and
 * then fetches each group's cover one at a time with delays. Most methods log failures and return
 * empty or null results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using CylaVan.Interfaces;

namespace CylaVan.Services;

public sealed class MusicBrainzClient : ICanProvideAlbumArt, IDisposable
{
    /// <summary>
    /// One client carries every request this instance makes and is released only in Dispose, so it
    /// must not be disposed elsewhere while calls are pending.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Receives every request URL, status and error message. It is invoked without a null check, so
    /// callers must supply a delegate.
    /// </summary>
    private readonly Action<string> _log;
    // Base addresses from the settings (AppSettings.MusicBrainzBaseUrl / CoverArtArchiveBaseUrl);
    // without settings the program's (App.Settings), read in its own method so that a caller
    // passing settings never touches App.
    private readonly AppSettings _settings;
    private string Mb => _settings.MusicBrainzBaseUrl.TrimEnd('/');
    private string Caa => _settings.CoverArtArchiveBaseUrl.TrimEnd('/');
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static AppSettings ProgramSettings() => App.Settings;

    /// <summary>
    /// When settings are omitted, the program-wide settings are captured once here.
    /// </summary>
    public MusicBrainzClient(Action<string> log, AppSettings? settings = null)
    {
        _log = log;
        _settings = settings ?? ProgramSettings();
        // The 30-second timeout applies to each request individually; when it expires, the request
        // throws, and each method's catch block turns that into a logged empty or null result.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // MusicBrainz expects clients to identify themselves, and this header is sent on every
        // request to both services.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0 (renamer@mail.example)");
    }

    /// <summary>
    /// Returns at most eight artists in the service's ranking order. A failure at any point yields
    /// an empty or partly filled list instead of an exception.
    /// </summary>
    public async Task<List<MusicBrainzArtistResult>> SearchArtistCandidatesAsync(string name)
    {
        var results = new List<MusicBrainzArtistResult>();
        try
        {
            // Escaping keeps spaces, quotes or ampersands in the name from breaking the query
            // string.
            var encoded = Uri.EscapeDataString(name);
            var url = $"{Mb}/artist/?query={encoded}&fmt=json&limit=8";
            _log($"[MusicBrainz] Artist search: {url}");

            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                _log($"[MusicBrainz] Artist search status: {response.StatusCode}");
                // Non-success statuses such as rate limiting return the empty list rather than
                // throwing.
                return results;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("artists", out var artists))
                return results;

            foreach (var artist in artists.EnumerateArray())
            {
                // A missing or non-integer score becomes 0, which sorts the candidate last during
                // resolution.
                var candidate = new MusicBrainzArtistResult
                {
                    MbId = artist.TryGetProperty("id", out var id) ? id.GetString() : null,
                    Name = artist.TryGetProperty("name", out var aName) ? aName.GetString() : null,
                    Disambiguation = artist.TryGetProperty("disambiguation", out var dis) ? dis.GetString() : null,
                    Score = artist.TryGetProperty("score", out var score) && score.TryGetInt32(out int s) ? s : 0,
                    Country = artist.TryGetProperty("country", out var country) ? country.GetString() : null
                };

                if (artist.TryGetProperty("life-span", out var lifeSpan))
                {
                    // Formed stays null when "begin" is absent or JSON null.
                    candidate.Formed = lifeSpan.TryGetProperty("begin", out var begin)
                        && begin.ValueKind != JsonValueKind.Null ? begin.GetString() : null;
                    // Disbanded is set only when "ended" is true and an "end" value is present.
                    // For example, ended true with no end date leaves it null.
                    candidate.Disbanded = lifeSpan.TryGetProperty("ended", out var ended)
                        && ended.ValueKind == JsonValueKind.True
                        && lifeSpan.TryGetProperty("end", out var end)
                        && end.ValueKind != JsonValueKind.Null ? end.GetString() : null;
                }

                // Candidates without an id are dropped because every follow-up lookup needs the
                // MBID.
                if (!string.IsNullOrEmpty(candidate.MbId))
                    results.Add(candidate);
            }

            _log($"[MusicBrainz] Artist search returned {results.Count} candidate(s) for \"{name}\"");
        }
        catch (Exception ex)
        {
            // Parsing errors part-way through leave earlier candidates in the returned list.
            _log($"[MusicBrainz] Artist search error: {ex.Message}");
        }
        return results;
    }

    /// <summary>
    /// Returns the titles of all album and EP release groups for a given artist MBID.
    /// </summary>
    public async Task<List<string>> GetArtistReleaseGroupTitlesAsync(string artistMbid, CancellationToken ct = default)
    {
        var titles = new List<string>();
        try
        {
            // Only one page of up to 100 album and EP groups is read, so larger discographies are
            // truncated for matching purposes.
            var url = $"{Mb}/release-group?artist={artistMbid}&type=album|ep&limit=100&fmt=json";
            _log($"[MusicBrainz] Artist release-groups: {url}");

            var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                _log($"[MusicBrainz] Artist release-groups status: {response.StatusCode}");
                return titles;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("release-groups", out var groups))
                return titles;

            foreach (var group in groups.EnumerateArray())
            {
                var title = group.TryGetProperty("title", out var t) ? t.GetString() : null;
                // Blank titles are skipped so they cannot produce matches.
                if (!string.IsNullOrWhiteSpace(title))
                    titles.Add(title);
            }
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled token yields an empty or partial list
            // instead of an exception.
            _log($"[MusicBrainz] Artist release-groups error: {ex.Message}");
        }
        return titles;
    }

    /// <summary>
    /// Given multiple artist candidates (same name, different MBIDs), scores each by how many
    /// of its release groups match the album titles already on disk.
    /// Returns the best-matching candidate, or null if none overlap.
    /// </summary>
    public async Task<MusicBrainzArtistResult?> ResolveArtistCandidateAsync(
        List<MusicBrainzArtistResult> candidates,
        List<string> localAlbumTitles,
        CancellationToken ct = default)
    {
        // A single candidate is returned without checking titles. With several candidates but no
        // local titles there is nothing to compare, so the result is null.
        if (candidates.Count == 0) return null;
        if (candidates.Count == 1) return candidates[0];
        if (localAlbumTitles.Count == 0) return null;

        // Both sides are lowercased because the similarity function compares characters exactly.
        var localLower = localAlbumTitles.Select(t => t.ToLowerInvariant()).ToList();
        MusicBrainzArtistResult? best = null;
        int bestMatches = 0;

        // Only fetch release groups for the top 5 candidates to limit API calls
        foreach (var candidate in candidates.OrderByDescending(c => c.Score).Take(5))
        {
            // Candidates without an MBID cannot be looked up and are skipped.
            if (string.IsNullOrEmpty(candidate.MbId)) continue;

            // Each candidate costs one request, made sequentially with no delay between them.
            var mbTitles = await GetArtistReleaseGroupTitlesAsync(candidate.MbId, ct);
            // A candidate whose lookup failed or returned no titles can never become the best
            // match.
            if (mbTitles.Count == 0) continue;

            var mbLower = mbTitles.Select(t => t.ToLowerInvariant()).ToList();
            // Counts local titles that have at least one close match, so each local title adds at
            // most 1. For example, three local titles with two close counterparts score 2.
            int matches = localLower.Count(local =>
                mbLower.Any(mb => JaroWinklerSimilarity(local, mb) >= 0.90));

            _log($"[MusicBrainz] Candidate \"{candidate.Name}\" ({candidate.MbId}): {matches}/{localAlbumTitles.Count} local album(s) matched");

            // Strict comparison keeps the earlier, higher-scored candidate when two candidates
            // tie.
            if (matches > bestMatches)
            {
                bestMatches = matches;
                best = candidate;
            }
        }

        // A best candidate exists only when at least one title matched, so zero overlap always
        // returns null.
        return bestMatches > 0 ? best : null;
    }

    private static double JaroWinklerSimilarity(string s1, string s2)
    {
        // Identical strings, including two empty ones, score 1.0 before any length checks.
        if (s1 == s2) return 1.0;
        if (s1.Length == 0 || s2.Length == 0) return 0.0;

        // Characters count as matching only within this distance. For two 6-character strings the
        // window is 6/2-1 = 2; for 1-character strings it clamps to 0.
        int matchWindow = Math.Max(0, Math.Max(s1.Length, s2.Length) / 2 - 1);
        var s1Matches = new bool[s1.Length];
        var s2Matches = new bool[s2.Length];
        int matches = 0, transpositions = 0;

        for (int i = 0; i < s1.Length; i++)
        {
            int win = Math.Max(0, i - matchWindow);
            int end = Math.Min(i + matchWindow + 1, s2.Length);
            for (int j = win; j < end; j++)
            {
                // Each character of s2 can pair with only one s1 character; the first unused equal
                // character in the window is taken.
                if (s2Matches[j] || s1[i] != s2[j]) continue;
                s1Matches[i] = true;
                s2Matches[j] = true;
                matches++;
                break;
            }
        }

        // Returning early here avoids dividing by a zero match count below.
        if (matches == 0) return 0.0;

        // Walks the matched characters of both strings in order. Each position where they differ
        // counts as half a transposition in the formula.
        int k = 0;
        for (int i = 0; i < s1.Length; i++)
        {
            if (!s1Matches[i]) continue;
            while (!s2Matches[k]) k++;
            if (s1[i] != s2[k]) transpositions++;
            k++;
        }

        // For "martha" and "marhta": there are 6 matches and 2 transpositions, so jaro = (1 + 1 +
        // 5/6)/3 ≈ 0.944.
        double jaro = (matches / (double)s1.Length + matches / (double)s2.Length +
                       (matches - transpositions / 2.0) / matches) / 3.0;

        // Winkler bonus for common prefix (up to 4 chars)
        int prefix = 0;
        // Only the first four characters can add to the prefix, capping the bonus at 0.4 of the
        // remaining gap.
        for (int i = 0; i < Math.Min(4, Math.Min(s1.Length, s2.Length)); i++)
        {
            if (s1[i] == s2[i]) prefix++;
            else break;
        }

        // Continuing the example, the shared prefix "mar" gives 0.944 + 3 × 0.1 × 0.056 ≈ 0.961,
        // which passes the 0.90 threshold used above.
        return jaro + prefix * 0.1 * (1.0 - jaro);
    }

    /// <summary>
    /// Any HTTP failure or parse error returns null rather than partial details.
    /// </summary>
    public async Task<MusicAlbumDetails?> GetReleaseGroupDetailsAsync(string mbid)
    {
        try
        {
            var url = $"{Mb}/release-group/{mbid}?inc=genres+artist-credits&fmt=json";
            _log($"[MusicBrainz] Release group details: {url}");

            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                _log($"[MusicBrainz] Release group details status: {response.StatusCode}");
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            var details = new MusicAlbumDetails { Title = root.TryGetProperty("title", out var t) ? t.GetString() : null };

            // Only the first credited artist's name is kept.
            if (root.TryGetProperty("artist-credit", out var ac) && ac.GetArrayLength() > 0)
                details.Artist = ac[0].TryGetProperty("name", out var aName) ? aName.GetString() : null;

            // "1997-05-21" yields 1997. NumberStyles.None rejects signs and spaces, so an
            // unparseable prefix leaves Year unassigned.
            if (root.TryGetProperty("first-release-date", out var rd) &&
                rd.GetString() is { Length: >= 4 } rds &&
                int.TryParse(rds.AsSpan(0, 4), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var year))
                details.Year = year;

            // Genres without a name, or with an empty name, are dropped.
            if (root.TryGetProperty("genres", out var genres))
                details.Genres = genres.EnumerateArray()
                    .Select(g => g.TryGetProperty("name", out var gn) ? gn.GetString() : null)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();

            return details;
        }
        catch (Exception ex)
        {
            _log($"[MusicBrainz] Release group details error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns only releases that have front cover art, in the order the search returned them.
    /// </summary>
    public async Task<List<ArtCandidate>> SearchAlbumArtAsync(string album, string? artist)
    {
        var candidates = new List<ArtCandidate>();
        try
        {
            // 1. Search MusicBrainz with lucene query
            var escapedAlbum = Uri.EscapeDataString(string.IsNullOrWhiteSpace(artist)
                ? $"release:\"{album}\""
                : $"release:\"{album}\" AND artist:\"{artist}\"");

            // At most 15 releases are checked, which limits the follow-up Cover Art Archive
            // requests to 15.
            var searchUrl = $"{Mb}/release/?query={escapedAlbum}&fmt=json&limit=15";
            _log($"[MusicBrainz] Search: {searchUrl}");

            var searchResponse = await _http.GetAsync(searchUrl);
            if (!searchResponse.IsSuccessStatusCode)
            {
                _log($"[MusicBrainz] Status: {searchResponse.StatusCode}");
                return candidates;
            }

            var json = await searchResponse.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("releases", out var releases))
                return candidates;

            // Collect release info first
            var releaseInfos = new List<(string mbid, string name, string? country, int score)>();

            foreach (var release in releases.EnumerateArray())
            {
                // Releases without an id are skipped, since cover art is looked up by that id.
                if (!release.TryGetProperty("id", out var idEl)) continue;
                var mbid = idEl.GetString();
                if (string.IsNullOrEmpty(mbid)) continue;

                var title = release.TryGetProperty("title", out var tEl) ? tEl.GetString() : null;
                var artistName = "";
                if (release.TryGetProperty("artist-credit", out var ac) && ac.GetArrayLength() > 0)
                {
                    if (ac[0].TryGetProperty("name", out var an))
                        artistName = an.GetString() ?? "";
                }
                var country = release.TryGetProperty("country", out var cEl) ? cEl.GetString() : null;
                var date = release.TryGetProperty("date", out var dEl) ? dEl.GetString() : null;
                // The year is the first four characters of the date, taken as-is without
                // validation.
                var year = !string.IsNullOrEmpty(date) && date.Length >= 4 ? date[..4] : null;

                int score = 0;
                if (release.TryGetProperty("score", out var sEl) && sEl.TryGetInt32(out var s))
                    score = s;

                // Build a friendly name: "Artist — Album (Year) [Country]"
                var name = $"{artistName} — {title}";
                // Missing parts are simply omitted: no date and no country gives "Artist — Album",
                // and a missing artist credit leaves the name starting with " — ".
                if (!string.IsNullOrEmpty(year)) name += $" ({year})";
                if (!string.IsNullOrEmpty(country)) name += $" [{country}]";

                releaseInfos.Add((mbid, name, country, score));
            }

            _log($"[MusicBrainz] Found {releaseInfos.Count} releases, checking CoverArtArchive…");

            // 2. Check CoverArtArchive for each release (in parallel, max 3)
            var semaphore = new SemaphoreSlim(3);
            // Every lambda waits on the shared semaphore before its request, so no more than three
            // Cover Art Archive lookups run at once.
            var tasks = releaseInfos.Select(async ri =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Each release costs one request to the Cover Art Archive.
                    var (thumbnailUrl, fullUrl) = await GetCoverArtUrlsAsync(ri.mbid);
                    if (thumbnailUrl != null)
                    {
                        // A release is kept only when a thumbnail URL exists, which happens
                        // whenever the lookup found a front image with a usable URL.
                        return new ArtCandidate(fullUrl, thumbnailUrl, ri.name, ri.country, 0, ri.score);
                    }
                }
                catch { /* no art for this release — skip */ }
                finally { semaphore.Release(); }
                // Null marks a release without art; these entries are filtered out below.
                return null;
            });

            // Task.WhenAll returns results in the order of releaseInfos, so candidates keep the
            // search ranking.
            var results = await Task.WhenAll(tasks);
            candidates.AddRange(results.Where(r => r != null)!);

            _log($"[MusicBrainz] {candidates.Count} releases have cover art");
        }
        catch (Exception ex)
        {
            // Candidates are added only after all lookups finish, so an earlier failure returns an
            // empty list.
            _log($"[MusicBrainz] Search error: {ex.Message}");
        }

        return candidates;
    }

    /// <summary>
    /// Checks if a MusicBrainz release has front cover art in CoverArtArchive.
    /// Returns (thumbnailUrl, fullResUrl) or nulls if no front cover.
    /// </summary>
    private async Task<(string? thumbnailUrl, string? fullUrl)> GetCoverArtUrlsAsync(string mbid)
    {
        try
        {
            // Releases with no art typically answer with a non-success status, which yields the
            // pair of nulls.
            var response = await _http.GetAsync($"{Caa}/release/{mbid}");
            if (!response.IsSuccessStatusCode)
                return (null, null);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("images", out var images))
                return (null, null);

            foreach (var img in images.EnumerateArray())
            {
                // Only the first image flagged as front is used. A "front" value that is not a
                // boolean throws and ends in the pair of nulls.
                if (img.TryGetProperty("front", out var front) && front.GetBoolean())
                {
                    var fullUrl = img.TryGetProperty("image", out var imgUrl) ? imgUrl.GetString() : null;

                    string? thumbnailUrl = null;
                    if (img.TryGetProperty("thumbnails", out var thumbs))
                    {
                        // The 250px thumbnail is preferred over "small" here, the reverse of the
                        // order used for release groups.
                        if (thumbs.TryGetProperty("250", out var t250))
                            thumbnailUrl = t250.GetString();
                        else if (thumbs.TryGetProperty("small", out var tSmall))
                            thumbnailUrl = tSmall.GetString();
                    }

                    // Fall back to full URL as thumbnail if no thumbnail available
                    thumbnailUrl ??= fullUrl;

                    return (thumbnailUrl, fullUrl);
                }
            }
        }
        catch { }

        // Reached when no front image exists or any step failed.
        return (null, null);
    }

    // ICanProvideAlbumArt
    public Task<List<ArtCandidate>> GetAlbumArtCandidatesAsync(
        string albumTitle, string? artist, CancellationToken ct = default)
        => SearchAlbumArtAsync(albumTitle, artist);

    /// <summary>
    /// Fetches all release groups for an artist from MusicBrainz and their cover art.
    /// Fetch order: all release group metadata first (paged),
    /// then cover art per group.
    /// </summary>
    public async Task<List<MusicBrainzReleaseGroup>> GetArtistReleaseGroupsAsync(
        string mbid, CancellationToken ct = default)
    {
        // Unlike the other lookups, this method lets cancellation propagate as an exception.
        var results = new List<MusicBrainzReleaseGroup>();
        int offset = 0;
        const int pageSize = 100;

        while (true)
        {
            // Checked before each page, so cancellation takes effect between pages as well as
            // during a request.
            ct.ThrowIfCancellationRequested();

            // Escaping guards the query string against unexpected characters in the id.
            var url = $"{Mb}/release-group?artist={Uri.EscapeDataString(mbid)}&fmt=json&limit={pageSize}&offset={offset}";
            _log($"[MusicBrainz] Release groups page offset={offset}: {url}");

            try
            {
                var response = await _http.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _log($"[MusicBrainz] Release groups status: {response.StatusCode}");
                    // A failed page ends paging, but groups already collected are kept and still
                    // get their covers.
                    break;
                }

                var json = await response.Content.ReadAsStringAsync(ct);

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("release-groups", out var rgList))
                    break;

                int pageCount = 0;
                foreach (var rg in rgList.EnumerateArray())
                {
                    // Entries are counted before filtering, so skipped entries still count toward
                    // a full page.
                    pageCount++;
                    var id = rg.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var title = rg.TryGetProperty("title", out var tEl) ? tEl.GetString() : null;
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(title)) continue;

                    var primaryType = rg.TryGetProperty("primary-type", out var ptEl) ? ptEl.GetString() : null;
                    var secondaryTypes = new List<string>();
                    if (rg.TryGetProperty("secondary-types", out var stArr) &&
                        stArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var st in stArr.EnumerateArray())
                        {
                            var stVal = st.GetString();
                            if (stVal != null) secondaryTypes.Add(stVal);
                        }
                    }
                    var firstReleaseDate = rg.TryGetProperty("first-release-date", out var frdEl)
                        ? frdEl.GetString() : null;

                    results.Add(new MusicBrainzReleaseGroup
                    {
                        Id = id,
                        Title = title,
                        PrimaryType = primaryType,
                        SecondaryTypes = secondaryTypes,
                        FirstReleaseDate = firstReleaseDate
                    });
                }

                // 230 groups arrive as pages of 100, 100 and 30, and the short third page stops
                // the loop. Exactly 200 groups needs a third, empty request before stopping.
                if (pageCount < pageSize) break;
                offset += pageSize;
                // Keeps page requests just over one second apart, in line with MusicBrainz's rate
                // limit.
                await Task.Delay(1100, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other error ends paging and keeps what was collected.
                _log($"[MusicBrainz] Release groups error: {ex.Message}");
                break;
            }
        }

        _log($"[MusicBrainz] Fetched {results.Count} release groups for artist {mbid}");

        // Fetch cover art per release group (sequential — respect rate limits)
        foreach (var rg in results)
        {
            ct.ThrowIfCancellationRequested();
            // Issues one request per group plus a 300 ms pause, so 50 groups take at least 15
            // seconds. CoverUrl stays null when no thumbnail is found.
            rg.CoverUrl = await GetReleaseGroupCoverUrlAsync(rg.Id, ct);
            await Task.Delay(300, ct);
        }

        return results;
    }

    private async Task<string?> GetReleaseGroupCoverUrlAsync(string mbrgid, CancellationToken ct)
    {
        try
        {
            var response = await _http.GetAsync(
                $"{Caa}/release-group/{mbrgid}", ct);
            // Groups without art usually answer with a non-success status and get a null cover.
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("images", out var images)) return null;

            // Prefer the small thumbnail, then the 250px one
            foreach (var img in images.EnumerateArray())
            {
                // Unlike the release lookup, this ignores the "front" flag: the first image with a
                // usable thumbnail wins.
                if (img.TryGetProperty("thumbnails", out var thumbs))
                {
                    if (thumbs.TryGetProperty("small", out var small))
                    {
                        var s = small.GetString();
                        if (s != null) return s;
                    }
                    if (thumbs.TryGetProperty("250", out var t250))
                    {
                        var s = t250.GetString();
                        if (s != null) return s;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        // Reached when no image has a thumbnail or a non-cancellation error occurred.
        return null;
    }

    /// <summary>
    /// Releases the shared client; the instance cannot make requests afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
