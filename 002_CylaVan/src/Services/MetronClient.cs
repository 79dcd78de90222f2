using CylaVan.Models;
using CylaVan.Models.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVan.Services
{
    /// <summary>
    /// Comic metadata client backed by the Metron JSON API (metron.cloud/api/).
    /// Authentication uses HTTP Basic with the account username + password.
    /// Outbound requests can share a ComicApiRateLimiter instance
    /// to respect Metron's burst and daily request limits.
    ///
    /// Rate-limit header handling:
    ///   • 429 response → wait Retry-After (or 30 s when absent), then retry (up to 3 tries)
    ///   • X-RateLimit-Burst-Remaining &lt;= 3      → proactive logging warning
    ///   • X-RateLimit-Sustained-Remaining &lt;= 50 → proactive logging warning
    ///   • connection failures / timeouts        → logged, not retried
    /// </summary>
    public sealed class MetronClient : IDisposable
    {
        /// <summary>
        /// AllowReadingFromString lets numeric fields such as id or year_began accept values sent
        /// as JSON strings, e.g. "1989".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };

        // Matches a trailing " (YYYY)" in a series name, e.g. "Sandman (1989)" -> strip " (1989)"
        private static readonly Regex _trailingYearRegex = new("\\s*\\(\\d{4}\\)\\s*$", RegexOptions.Compiled);

        private readonly AppSettings _settings;
        private readonly Action<string> _log;
        private readonly HttpClient _http;
        private readonly ComicApiRateLimiter? _rateLimiter;

        /// <summary>
        /// Whitespace-only values count as missing. Every public method checks this first and
        /// returns an empty result without sending any request.
        /// </summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(_settings.MetronUsername) &&
            !string.IsNullOrWhiteSpace(_settings.MetronPassword);

        public MetronClient(
            AppSettings settings,
            Action<string> log,
            ComicApiRateLimiter? rateLimiter = null)
        {
            _settings = settings;
            _log = log;
            _rateLimiter = rateLimiter;

            // PooledConnectionLifetime recycles pooled connections after five minutes.
            // ConnectTimeout covers only connection setup, while Timeout applies to each Send, so
            // every retry attempt gets its own 20 s.
            _http = new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(8), // fail fast on unreachable host
            })
            {
                BaseAddress = new Uri(settings.MetronBaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(20) // per-attempt cap — never hang on Search
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("CylaVan/1.0");
        }

        /// <summary>
        /// Builds an outbound Metron API request with HTTP Basic authentication.
        /// </summary>
        internal static HttpRequestMessage BuildRequest(string relativeUrl, string username, string password)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
            // ASCII encoding turns any non-ASCII character in the username or password into '?'.
            // Example: "a:b" encodes as "YTpi".
            var token = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
            return request;
        }

        // -----------------------------------------------------------------------
        // Series search
        // -----------------------------------------------------------------------

        /// <summary>
        /// Search Metron for comic series matching the given free-text query,
        /// following the API pager for up to 5 pages.
        /// </summary>
        public async Task<List<ComicCandidate>> SearchSeriesAsync(
            string query,
            CancellationToken ct = default)
        {
            if (!IsConfigured)
            {
                _log("[Metron] Skipped — username or password is empty. Set credentials in Settings → Metadata.");
                return [];
            }

            // Strip any trailing " (YYYY)" that came from the filename year.
            var cleanQuery = _trailingYearRegex.Replace(query, "").Trim();

            // UrlEncode turns spaces into '+', e.g. "Sandman Mystery" becomes "Sandman+Mystery". A
            // query that was only " (1989)" arrives here empty and is still sent.
            var q = System.Web.HttpUtility.UrlEncode(cleanQuery);
            try
            {
                _log($"[Metron] Series search: \"{cleanQuery}\"");
                var results = new List<ComicCandidate>();

                int page = 1;
                const int maxPages = 5;
                // Results are capped at five pages. Whatever was gathered before a failed or empty
                // page is returned, but an exception on any page discards everything and returns
                // an empty list.
                while (page <= maxPages)
                {
                    var url = $"series/?name={q}&page={page}";
                    var json = await GetApiJsonAsync(url, ct);
                    if (json == null) break;

                    var pager = JsonSerializer.Deserialize<MetronPagedResponse<MetronSeriesBrief>>(json, JsonOpts);
                    if (pager?.Results == null || pager.Results.Count == 0) break;

                    foreach (var s in pager.Results)
                    {
                        results.Add(new ComicCandidate
                        {
                            ProviderKey = "metron",
                            ProviderId = s.Id.ToString(),
                            SeriesName = s.ResolvedName,
                            StartYear = s.YearBegan,
                            IssueCount = s.IssueCount
                        });
                    }

                    // If the response carried a "next" URL there may be another page.
                    // When "next" is absent we have the full result set.
                    if (pager.Next == null) break;
                    // The next link is used only as a flag. The request URL is rebuilt from this
                    // page counter, never taken from the link.
                    page++;
                }

                _log($"[Metron] {results.Count} series found for \"{cleanQuery}\"");
                return results;
            }
            catch (Exception ex)
            {
                _log("[Metron] SearchSeries error: " + ex.Message);
                return [];
            }
        }

        // -----------------------------------------------------------------------
        // Per-issue metadata
        // -----------------------------------------------------------------------

        /// <summary>
        /// Fetch metadata for a specific issue in a known Metron series.
        /// Looks up the issue number via the Metron issue list, then fetches the full detail.
        /// </summary>
        public async Task<ComicDetails?> GetIssueAsync(
            string seriesId,
            string issueNumber,
            CancellationToken ct = default)
        {
            if (!IsConfigured)
            {
                _log("[Metron] Skipped GetIssue — credentials not configured.");
                return null;
            }

            // A full issue lookup costs three requests (series, issue list, issue detail), and
            // each one passes through the rate limiter.
            try
            {
                // Step 1: series detail (publisher, genres, volume, cover image)
                var seriesDetail = await FetchSeriesDetailAsync(seriesId, ct);
                // Null means the series request failed or its body did not deserialise. The caller
                // then gets no partial data.
                if (seriesDetail == null) return null;

                var genres = ExtractGenres(seriesDetail);

                // If no issue number was given the caller wants series-level info only.
                if (string.IsNullOrWhiteSpace(issueNumber))
                {
                    // In this series-level result, CoverYear is the year the series began, not an
                    // issue's cover year.
                    return new ComicDetails
                    {
                        MetronId = seriesDetail.Id,
                        SeriesName = seriesDetail.ResolvedName,
                        Publisher = seriesDetail.Publisher?.Name,
                        CoverYear = seriesDetail.YearBegan,
                        CoverUrl = seriesDetail.Image,
                        Genres = genres,
                    };
                }

                // Step 2+3: look up issue by number, then fetch full detail.
                var issueFull = await FetchIssueByNumberAsync(seriesId, issueNumber, ct);
                // Null here covers both a failed request and no matching number. Either way the
                // series-level result below is returned.
                if (issueFull != null)
                    return BuildComicDetails(issueFull, seriesDetail, genres);

                // Issue not found — return series + publisher data only
                return new ComicDetails
                {
                    MetronId = seriesDetail.Id,
                    SeriesName = seriesDetail.ResolvedName,
                    Publisher = seriesDetail.Publisher?.Name,
                    CoverYear = seriesDetail.YearBegan,
                    CoverUrl = seriesDetail.Image,
                    Genres = genres,
                };
            }
            catch (Exception ex)
            {
                _log("[Metron] GetIssue error: " + ex.Message);
                return null;
            }
        }

        // -----------------------------------------------------------------------
        // Bulk fetch
        // -----------------------------------------------------------------------

        /// <summary>
        /// Fetch all issues in a Metron series and return a MetronBulkResult.
        /// </summary>
        public async Task<MetronBulkResult?> BulkFetchSeriesAsync(int seriesId, CancellationToken ct = default)
        {
            if (!IsConfigured)
            {
                _log("[Metron] Skipped BulkFetch — credentials not configured.");
                return null;
            }

            try
            {
                var seriesDetail = await FetchSeriesDetailAsync(seriesId.ToString(), ct);
                if (seriesDetail == null) return null;

                var genres = ExtractGenres(seriesDetail);

                // Page through the Metron issue list — get all numbers quickly
                var issueStubs = new List<MetronIssueBrief>();
                int page = 1;
                while (true)
                {
                    // This loop has no page cap. Paging stops only on a missing next link, an
                    // empty page or a failed request. A failed page leaves a shorter list, which
                    // is still returned.
                    var url = $"issue/?series_id={seriesId}&page={page}";
                    var json = await GetApiJsonAsync(url, ct);
                    if (json == null) break;

                    var pager = JsonSerializer.Deserialize<MetronPagedResponse<MetronIssueBrief>>(json, JsonOpts);
                    if (pager?.Results == null || pager.Results.Count == 0) break;

                    issueStubs.AddRange(pager.Results);
                    if (pager.Next == null) break;
                    page++;
                }

                _log($"[Metron] Bulk list complete: {issueStubs.Count} issues for series {seriesId} (\"{seriesDetail.ResolvedName}\")");

                // Return stub data only; full per-issue metadata (credits, characters, variants)
                // is available via GetIssueDetailByIdAsync.
                var issues = issueStubs.Select(stub =>
                {
                    int? coverYear = null;
                    // Only the year of the cover date is kept, parsed with the current culture. An
                    // unparseable date leaves the year null, while CoverDate keeps the raw string.
                    if (!string.IsNullOrEmpty(stub.CoverDate) && DateTime.TryParse(stub.CoverDate, out var cd))
                        coverYear = cd.Year;

                    return new ComicDetails
                    {
                        MetronId = stub.Id,
                        SeriesName = seriesDetail.ResolvedName,
                        Publisher = seriesDetail.Publisher?.Name,
                        IssueNumber = stub.Number,
                        IssueTitle = stub.StoryTitles?.Count > 0 ? string.Join("; ", stub.StoryTitles) : null,
                        CoverDate = stub.CoverDate,
                        CoverYear = coverYear,
                        CoverUrl = stub.Image,
                        Genres = genres,
                        Volume = seriesDetail.Volume,
                    };
                }).ToList();

                return new MetronBulkResult
                {
                    MetronSeriesId = seriesDetail.Id,
                    SeriesName = seriesDetail.ResolvedName ?? "",
                    Publisher = seriesDetail.Publisher?.Name,
                    Description = seriesDetail.Desc,
                    Genres = genres,
                    YearBegan = seriesDetail.YearBegan,
                    Volume = seriesDetail.Volume,
                    IssueCount = issueStubs.Count,
                    Issues = issues,
                };
            }
            catch (Exception ex)
            {
                _log("[Metron] BulkFetchSeries error: " + ex.Message);
                return null;
            }
        }

        // -----------------------------------------------------------------------
        // Full issue detail (credits, characters, reprints)
        // -----------------------------------------------------------------------

        /// <summary>
        /// Fetch full issue detail including credits, characters, reprints, and variants.
        /// </summary>
        public async Task<ComicDetails?> GetIssueDetailByIdAsync(
            int metronIssueId,
            int metronSeriesId,
            CancellationToken ct = default)
        {
            if (!IsConfigured)
            {
                _log("[Metron] Skipped GetIssueDetail — credentials not configured.");
                return null;
            }

            try
            {
                var issueJson = await GetApiJsonAsync($"issue/{metronIssueId}/", ct);
                if (issueJson == null) return null;

                var iss = JsonSerializer.Deserialize<MetronIssueFull>(issueJson, JsonOpts);
                if (iss == null) return null;

                // The issue is fetched before the series. If the series request then fails, the
                // issue data is discarded and null is returned.
                var seriesDetail = await FetchSeriesDetailAsync(metronSeriesId.ToString(), ct);
                if (seriesDetail == null) return null;

                var genres = ExtractGenres(seriesDetail);

                return BuildComicDetails(iss, seriesDetail, genres);
            }
            catch (Exception ex)
            {
                _log("[Metron] GetIssueDetailById error: " + ex.Message);
                return null;
            }
        }

        // -----------------------------------------------------------------------
        // CV ID cross-reference search
        // -----------------------------------------------------------------------

        /// <summary>
        /// Find Metron series that have the given ComicVine volume ID registered as their
        /// CV cross-reference, using the cv_id filter.
        /// Returns an empty list when no series matches.
        /// </summary>
        public async Task<List<ComicCandidate>> SearchSeriesByCvIdAsync(int cvId, CancellationToken ct = default)
        {
            if (!IsConfigured) return [];

            // Only the first page of matches is read. An empty list means either no match or a
            // failed request.
            var url = $"series/?cv_id={cvId}";
            try
            {
                _log($"[Metron] Series search by CV ID: {cvId}");
                var json = await GetApiJsonAsync(url, ct);
                if (json == null) return [];

                var pager = JsonSerializer.Deserialize<MetronPagedResponse<MetronSeriesBrief>>(json, JsonOpts);
                var results = new List<ComicCandidate>();
                if (pager?.Results == null) return results;

                foreach (var s in pager.Results)
                {
                    results.Add(new ComicCandidate
                    {
                        ProviderKey = "metron",
                        ProviderId = s.Id.ToString(),
                        SeriesName = s.ResolvedName,
                        StartYear = s.YearBegan,
                        IssueCount = s.IssueCount
                    });
                }

                _log($"[Metron] {results.Count} series found for CV ID {cvId}");
                return results;
            }
            catch (Exception ex)
            {
                _log("[Metron] SearchSeriesByCvId error: " + ex.Message);
                return [];
            }
        }

        // -----------------------------------------------------------------------
        // Internal helpers
        // -----------------------------------------------------------------------

        /// <summary>
        /// Send an authenticated GET request to the Metron API, honouring the shared rate limiter,
        /// and inspecting response headers for rate-limit information.
        ///
        /// Retry strategy:
        ///   • 429 + Retry-After header → sleep the server-specified time, then retry (up to 3 total attempts)
        ///   • 429 but no Retry-After   → sleep 30 s, then retry
        ///   • other non-2xx            → log and return null (not retryable)
        ///   • timeout / connection failure → log and return null (not retryable)
        ///   • X-RateLimit-Burst-Remaining &lt;= 3      → log proactive warning (burst window nearly exhausted)
        ///   • X-RateLimit-Sustained-Remaining &lt;= 50 → log proactive warning (daily quota almost gone)
        /// </summary>
        private async Task<string?> GetApiJsonAsync(string relativeUrl, CancellationToken ct, bool useRateLimiter = true)
        {
            // The limiter is awaited once per call, before the loop, so retries after a 429 wait
            // only on the server's delay and take no further limiter slot.
            if (useRateLimiter && _rateLimiter != null)
                await _rateLimiter.WaitForMetronAsync(ct);

            const int maxAttempts = 3;

            // At most three sends per call. A 429 on the last attempt still sleeps before the loop
            // ends, so three 429s without Retry-After cost 90 s of waiting before null is
            // returned.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Run the HTTP call synchronously on a dedicated thread.
                var current = attempt;
                MetronHttpResult res;
                try
                {
                    // WaitAsync(ct) stops the wait as soon as the caller's token is cancelled,
                    // even while the synchronous send is still blocked on its thread. That
                    // cancellation is not caught here. It reaches the public method's catch, which
                    // logs it and returns an empty result.
                    res = await DedicatedThreadHttp.RunAsync(() => SendSync(relativeUrl, ct), "MetronHttp").WaitAsync(ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // An internal timer fired (NOT the caller's ct) — the host is unreachable
                    // or our IP is blocked. Don't loop; return so bulk operations stop promptly.
                    _log($"[Metron] Request timed out (host unreachable or IP blocked?) for {relativeUrl} — not retrying");
                    // HttpClient.Timeout surfaces as an OperationCanceledException while the
                    // caller's token stays uncancelled, and the filter routes only that case here.
                    // Returning null also ends the paging loops, since they stop on a null body.
                    return null;
                }
                catch (HttpRequestException ex)
                {
                    _log($"[Metron] Connection failed for {relativeUrl}: {ex.Message} — not retrying");
                    return null;
                }

                // --- Inspect rate-limit headers and proactively warn ---
                LogRateLimitHeaders(res.BurstRemaining, res.SustainedRemaining);

                // --- Success ---
                if (res.Status is >= 200 and < 300)
                {
                    // current is the zero-based attempt index, so a value above zero means this
                    // success came after at least one 429.
                    if (current > 0)
                        _log($"[Metron] Retry {current} succeeded for {relativeUrl}");
                    return res.Body;
                }

                // Only 429 is retried. Every other non-2xx status falls through to the single
                // log-and-return-null path below.
                if (res.Status == 429)
                {
                    // Honour Retry-After when present; fall back to 30 seconds.
                    var delay = res.RetryAfter ?? TimeSpan.FromSeconds(30);

                    _log($"[Metron] *** RATE LIMITED (429) *** Metron API limit hit — " +
                         $"waiting {delay.TotalSeconds:0}s before retry (attempt {attempt + 1}/{maxAttempts}). " +
                         $"Burst remaining: {res.BurstRemaining ?? "?"}, Sustained remaining: {res.SustainedRemaining ?? "?"}");

                    // Task.Delay honours ct, so cancelling during the wait throws out to the
                    // public method instead of retrying.
                    await Task.Delay(delay, ct);
                    continue;
                }

                // Non-retryable HTTP error — log a snippet of the body and give up.
                var snip = res.Body?.Length > 200 ? res.Body[..200] : res.Body;
                // Bodies longer than 200 characters are cut to their first 200 for the log line. A
                // null body logs as empty.
                _log($"[Metron] HTTP {res.Status} for {relativeUrl}: {snip}");
                return null;
            }

            _log($"[Metron] All retries exhausted for {relativeUrl}");
            return null;
        }

        /// <summary>
        /// Performs the actual HTTP send + body read.
        /// </summary>
        private MetronHttpResult SendSync(string relativeUrl, CancellationToken ct)
        {
            // Credentials are read from settings at every send rather than captured in the
            // constructor, so each attempt uses whatever values are current at that moment.
            var req = BuildRequest(relativeUrl, _settings.MetronUsername, _settings.MetronPassword);
            try
            {
                // ResponseHeadersRead returns once the headers arrive. The body is then read in
                // full, before the response is disposed, so the returned string outlives the
                // response.
                var resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
                try
                {
                    string? body;
                    using (var stream = resp.Content.ReadAsStream(ct))
                    using (var reader = new System.IO.StreamReader(stream))
                        body = reader.ReadToEnd();

                    // Only the delta-seconds form of Retry-After is read. An HTTP-date Retry-After
                    // gives null here, and the 429 branch then falls back to 30 s.
                    return new MetronHttpResult(
                        Status: (int)resp.StatusCode,
                        Body: body,
                        RetryAfter: resp.Headers.RetryAfter?.Delta,
                        BurstRemaining: Hdr(resp, "X-RateLimit-Burst-Remaining"),
                        SustainedRemaining: Hdr(resp, "X-RateLimit-Sustained-Remaining"));
                }
                finally
                {
                    resp.Dispose();
                }
            }
            finally
            {
                // The request is disposed even when Send throws, for example on a timeout or a
                // connection failure.
                req.Dispose();
            }

            // Local function — returns the first value of the named response header, or null.
            static string? Hdr(HttpResponseMessage response, string name)
            {
                // A missing header leaves the value null, which the logging and the 429 message
                // show as "?".
                if (response.Headers.TryGetValues(name, out var vals))
                    return vals.FirstOrDefault();
                return null;
            }
        }

        /// <summary>
        /// Emit a diagnostic log line with the rate-limit headers, plus a warning when they
        /// indicate we are close to exhaustion.
        /// </summary>
        private void LogRateLimitHeaders(string? burstRemaining, string? sustainedRemaining)
        {
            // Nothing informative — skip logging when both headers are absent.
            if (burstRemaining == null && sustainedRemaining == null) return;

            _log($"[Metron] RateLimit burst-remaining={burstRemaining ?? "?"} " +
                 $"sustained-remaining={sustainedRemaining ?? "?"}");

            // Non-numeric header values are still logged above but raise no warning. Warnings
            // start at 3 burst or 50 sustained requests left.
            if (int.TryParse(burstRemaining, out var burst) && burst <= 3)
                _log($"[Metron] *** WARNING *** Burst window nearly exhausted ({burst} requests left) — risk of 429 or IP ban");

            if (int.TryParse(sustainedRemaining, out var sustained) && sustained <= 50)
                _log($"[Metron] *** WARNING *** Daily quota nearly exhausted ({sustained} requests left of 5000)");
        }

        /// <summary>Fetch full series detail by Metron series ID.</summary>
        private async Task<MetronSeriesFull?> FetchSeriesDetailAsync(string seriesId, CancellationToken ct)
        {
            var json = await GetApiJsonAsync($"series/{seriesId}/", ct);
            if (json == null) return null;

            return JsonSerializer.Deserialize<MetronSeriesFull>(json, JsonOpts);
        }

        /// <summary>Look up a single issue by series ID + issue number, returning full detail.</summary>
        private async Task<MetronIssueFull?> FetchIssueByNumberAsync(
            string seriesId,
            string issueNumber,
            CancellationToken ct)
        {
            var nEncoded = System.Web.HttpUtility.UrlEncode(issueNumber);
            var listJson = await GetApiJsonAsync($"issue/?series_id={seriesId}&number={nEncoded}", ct);
            if (listJson == null) return null;

            var listResult = JsonSerializer.Deserialize<MetronPagedResponse<MetronIssueBrief>>(listJson, JsonOpts);
            // When the number matches several issues, the first one listed is taken.
            var issueStub = listResult?.Results?.Count > 0 ? listResult.Results[0] : null;
            if (issueStub == null) return null;

            var detailJson = await GetApiJsonAsync($"issue/{issueStub.Id}/", ct);
            if (detailJson == null) return null;

            return JsonSerializer.Deserialize<MetronIssueFull>(detailJson, JsonOpts);
        }

        /// <summary>Extract a flat genre name list from a Metron series detail.</summary>
        private static List<string> ExtractGenres(MetronSeriesFull series)
        {
            // Null or empty genre names are dropped. A series with no genres yields an empty list,
            // never null.
            return series.Genres?.Select(g => g.Name ?? "")
                                 .Where(n => n.Length > 0)
                                 .ToList() ?? [];
        }

        /// <summary>Build a ComicDetails from a full Metron issue DTO.</summary>
        private static ComicDetails BuildComicDetails(
            MetronIssueFull iss,
            MetronSeriesFull series,
            List<string> genres)
        {
            int? coverYear = null;
            if (!string.IsNullOrEmpty(iss.CoverDate) && DateTime.TryParse(iss.CoverDate, out var cd))
                coverYear = cd.Year;

            // Build variant label from Metron variants
            string? variantLabel = null;
            // A variant name takes precedence over a reprint, and only the first entry of either
            // list is used.
            if (iss.Variants?.Count > 0)
                variantLabel = iss.Variants[0].Name;
            else if (iss.Reprints?.Count > 0)
                variantLabel = "Reprint of #" + iss.Reprints[0].Issue;

            // Build credit map: role-name → comma-joined creator list
            var creditMap = BuildCreditMap(iss.Credits);

            // Only the seven role names below are read from the credit map, so any other role is
            // dropped. The "cover" role fills CoverArtist.
            return new ComicDetails
            {
                MetronId = iss.Id,
                ComicVineId = iss.CvId,
                SeriesName = series.ResolvedName,
                Publisher = series.Publisher?.Name,
                IssueNumber = iss.Number,
                IssueTitle = iss.StoryTitles?.Count > 0
                                 ? string.Join("; ", iss.StoryTitles)
                                 : null,
                Volume = series.Volume,
                CoverYear = coverYear,
                CoverDate = iss.CoverDate,
                Description = iss.Desc,
                CoverUrl = iss.Image,
                Genres = genres,
                Variant = ComicVariantText.Clean(variantLabel),
                PageCount = iss.Page,
                Writer = creditMap.TryGetValue("writer", out var w) ? w : null,
                Penciller = creditMap.TryGetValue("penciller", out var p) ? p : null,
                Inker = creditMap.TryGetValue("inker", out var ink) ? ink : null,
                Colorist = creditMap.TryGetValue("colorist", out var col) ? col : null,
                Letterer = creditMap.TryGetValue("letterer", out var lett) ? lett : null,
                CoverArtist = creditMap.TryGetValue("cover", out var cov) ? cov : null,
                Editor = creditMap.TryGetValue("editor", out var ed) ? ed : null,
                Characters = JoinNames(iss.Characters?.Select(c => c.Name).ToList()),
                StoryArc = JoinNames(iss.Arcs?.Select(a => a.Name).ToList()),
                Teams = JoinNames(iss.Teams?.Select(t => t.Name).ToList()),
            };
        }

        /// <summary>
        /// Build a map of role-name → comma-separated creator names by grouping Metron's
        /// credit array (each creator entry maps to one or more role entries).
        /// </summary>
        private static Dictionary<string, string> BuildCreditMap(List<MetronCredit>? credits)
        {
            // Keys are lower-cased and also compared case-insensitively, so "Writer" and "WRITER"
            // land in one entry. Creators are appended in credit-array order: two writers A then B
            // give "A, B". A creator listed twice for the same role appears twice.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (credits == null) return map;

            foreach (var credit in credits)
            {
                var name = credit.CreatorName;
                // A credit without a readable creator name is skipped for all of its roles.
                if (name == null) continue;

                foreach (var role in credit.Role ?? [])
                {
                    if (string.IsNullOrWhiteSpace(role.Name)) continue;
                    var key = role.Name.ToLowerInvariant();
                    if (map.TryGetValue(key, out var existing))
                        map[key] = existing + ", " + name;
                    else
                        map[key] = name;
                }
            }
            return map;
        }

        private static string? JoinNames(List<string>? names)
        {
            // Returns null, not an empty string, when no non-blank name remains.
            if (names == null || names.Count == 0) return null;
            var filtered = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            return filtered.Count > 0 ? string.Join(", ", filtered) : null;
        }

        //
        // The result of one outbound Metron HTTP attempt: status, body and rate-limit headers.
        private readonly record struct MetronHttpResult(
            int Status,
            string? Body,
            TimeSpan? RetryAfter,
            string? BurstRemaining,
            string? SustainedRemaining);

        /// <summary>
        /// Disposing the HttpClient also disposes the handler it created. The rate limiter passed
        /// in is not disposed here, since it can be shared with other clients.
        /// </summary>
        public void Dispose() => _http.Dispose();

        // -------------------------------------------------------------------
        // Metron JSON response DTOs (private to this class)
        // -------------------------------------------------------------------

        private sealed class MetronPagedResponse<T>
        {
            [System.Text.Json.Serialization.JsonPropertyName("results")]
            public List<T>? Results { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("count")]
            public int Count { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("next")]
            public string? Next { get; set; }
        }

        /// <summary>Series list entry as returned by Metron's /api/series/ endpoint.</summary>
        private sealed class MetronSeriesBrief
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            // The series name may carry a trailing "(YYYY)" suffix
            // (e.g. "Sandman (1989)"), which ResolvedName strips.
            [System.Text.Json.Serialization.JsonPropertyName("series")]
            public string? Series { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("year_began")]
            public int? YearBegan { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("issue_count")]
            public int? IssueCount { get; set; }

            /// <summary>
            /// The series name with any trailing "(YYYY)" suffix removed
            /// (e.g. "Sandman (1989)" → "Sandman").
            /// </summary>
            public string? ResolvedName
            {
                get
                {
                    if (Series == null) return null;
                    // This is the same rule as the series detail: the year must end the string,
                    // and "(1989)" alone stays as it is.
                    var m = Regex.Match(Series, @"^(.+?)\s*\(\d{4}\)$");
                    return m.Success ? m.Groups[1].Value.Trim() : Series;
                }
            }
        }

        /// <summary>Full series detail (used by GetIssueAsync and BulkFetchSeriesAsync).</summary>
        private sealed class MetronSeriesFull
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string? Name { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("display_name")]
            public string? DisplayName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("year_began")]
            public int? YearBegan { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("issue_count")]
            public int? IssueCount { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("volume")]
            public int? Volume { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("publisher")]
            public MetronPublisher? Publisher { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("image")]
            public string? Image { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("genres")]
            public List<MetronNamedItem>? Genres { get; set; }

            // "desc" is the description field in Metron's series detail response.
            [System.Text.Json.Serialization.JsonPropertyName("desc")]
            public string? Desc { get; set; }

            /// <summary>
            /// Prefers the "name" field; falls back to "display_name" with any trailing
            /// " (YYYY)" suffix stripped.
            /// </summary>
            public string? ResolvedName
            {
                get
                {
                    // Name wins whenever it is not null, even if it is empty or carries a year.
                    // Only DisplayName has the year stripped.
                    return Name ?? StripTrailingYear(DisplayName);
                }
            }

            private static string? StripTrailingYear(string? s)
            {
                if (s == null) return null;
                // The pattern needs at least one character before the year and nothing after it.
                // "Sandman (1989)" gives "Sandman", while "(1989)" alone is returned unchanged.
                var m = Regex.Match(s, @"^(.+?)\s*\(\d{4}\)$");
                return m.Success ? m.Groups[1].Value.Trim() : s;
            }
        }

        /// <summary>Issue entry as returned by Metron's /api/issue/ list endpoint.</summary>
        private sealed class MetronIssueBrief
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("number")]
            public string? Number { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("cover_date")]
            public string? CoverDate { get; set; }

            // "image" on the list endpoint is the cover URL string.
            [System.Text.Json.Serialization.JsonPropertyName("image")]
            public string? Image { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("story_titles")]
            public List<string>? StoryTitles { get; set; }
        }

        /// <summary>Full issue detail returned by Metron's /api/issue/{id}/ endpoint.</summary>
        private sealed class MetronIssueFull
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("number")]
            public string? Number { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("cover_date")]
            public string? CoverDate { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("store_date")]
            public string? StoreDate { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("page")]
            public int? Page { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("desc")]
            public string? Desc { get; set; }

            // "image" on the detail endpoint is also the cover URL string.
            [System.Text.Json.Serialization.JsonPropertyName("image")]
            public string? Image { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("story_titles")]
            public List<string>? StoryTitles { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("credits")]
            public List<MetronCredit>? Credits { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("characters")]
            public List<MetronNamedItem>? Characters { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("teams")]
            public List<MetronNamedItem>? Teams { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("arcs")]
            public List<MetronNamedItem>? Arcs { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("variants")]
            public List<MetronVariant>? Variants { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("reprints")]
            public List<MetronReprint>? Reprints { get; set; }

            // Cross-reference: the ComicVine issue ID linked to this Metron issue.
            [System.Text.Json.Serialization.JsonPropertyName("cv_id")]
            public int? CvId { get; set; }
        }

        private sealed class MetronCredit
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            // "creator" may arrive in more than one form:
            //   • an object {"id": N, "name": "X"}
            //   • a plain JSON string "X"
            //   • anything else (e.g. a numeric id)
            // Use JsonElement so no deserialiser error is thrown regardless of which form arrives.
            [System.Text.Json.Serialization.JsonPropertyName("creator")]
            public System.Text.Json.JsonElement? Creator { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("role")]
            public List<MetronNamedItem>? Role { get; set; }

            /// <summary>
            /// Extracts the creator name regardless of how the creator was serialised.
            /// Object:  creator.GetProperty("name").GetString()
            /// String:  creator.GetString()
            /// Other:   null (e.g. numeric id — no name to display)
            /// </summary>
            public string? CreatorName
            {
                get
                {
                    // An absent creator leaves Creator null, so ValueKind is null and the discard
                    // arm returns null. An object whose "name" is JSON null yields null. A "name"
                    // of any other non-string kind makes GetString throw, and the public methods'
                    // catch turns that into a failed lookup.
                    return Creator?.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.Object =>
                            Creator.Value.TryGetProperty("name", out var n) ? n.GetString() : null,
                        System.Text.Json.JsonValueKind.String => Creator.Value.GetString(),
                        _ => null,
                    };
                }
            }
        }

        private sealed class MetronVariant
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string? Name { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("sku")]
            public string? Sku { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("image")]
            public string? Image { get; set; }
        }

        private sealed class MetronReprint
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("issue")]
            public string? Issue { get; set; }
        }

        private sealed class MetronPublisher
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string? Name { get; set; }
        }

        private sealed class MetronNamedItem
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string? Name { get; set; }
        }
    }
}
