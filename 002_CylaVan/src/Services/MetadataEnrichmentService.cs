/*
 * Copies full provider details for an already matched movie, series or episode into the local
 * database, using the TMDB or TVDB client according to a provider key string. The two Apply
 * methods check that the local row exists, fetch the provider record, write the core fields in one
 * short-lived database context, then call the IMDB-id, cast/crew and NFO-field helpers in turn,
 * each of which opens its own context. The cast/crew writers clear the existing rows for the item
 * and rebuild them, keeping at most 15 cast entries. The Apply and Save methods send errors to the
 * log delegate instead of throwing, while the episode fetchers let cancellation and database-save
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CylaVan.Services;
using CylaVan.Services.Data;
using CylaVan.Models;

namespace CylaVan.Services
{
    /// <summary>
    /// Owns metadata enrichment for a matched show or movie — the TMDB/TVDB "full
    /// details" application, NFO-only scalar fields, and TMDB/TVDB cast-crew storage.
    /// It holds its own client references and reports through a caller-supplied log
    /// delegate, with no VM/UI references at all.
    /// </summary>
    public sealed class MetadataEnrichmentService
    {
        /// <summary>
        /// Dereferenced without a null check in every TMDB path, unlike _tvdb.
        /// </summary>
        readonly TmdbClient _tmdb;
        /// <summary>
        /// Accessed through null-conditional checks in the Apply and single-episode paths, so TVDB
        /// work is skipped when it is null or not configured.
        /// </summary>
        readonly TvdbClient _tvdb;
        /// <summary>
        /// Receives every status and error line; no method here throws its own messages.
        /// </summary>
        readonly Action<string> _log;

        // Cast/crew profile photos are stored as TMDB's image CDN URL pattern.
        private const string TmdbImageBase = "https://image.tmdb.org/t/p/w185";

        /// <summary>
        /// Crew jobs worth keeping — directing/writing plus producing/composing/shooting,
        /// editing and casting. Everything else in TMDB's credits.crew is left out so the
        /// persisted crew set stays small.
        /// </summary>
        private static readonly HashSet<string> KeyCrewJobs = new(StringComparer.OrdinalIgnoreCase)
        {
            "Director", "Writer", "Screenplay", "Story",
            "Executive Producer", "Producer",
            "Original Music Composer", "Music",
            "Director of Photography", "Cinematography",
            "Editor", "Casting Director",
        };

        /// <summary>
        /// Stores the arguments as given, with no null checks.
        /// </summary>
        public MetadataEnrichmentService(TmdbClient tmdb, TvdbClient tvdb, Action<string> log)
        {
            _tmdb = tmdb;
            _tvdb = tvdb;
            _log = log;
        }

        /// <summary>
        /// Pulls full description/rating/genres for an already-matched movie from
        /// whichever backend matched it. For TMDB it also saves director/runtime, the
        /// movie's cast and crew and the NFO-only fields; for TVDB it saves the ids and
        /// skips cast/crew.
        /// </summary>
        public async Task ApplyMovieFullDetailsAsync(int movieDbId, string providerKey, int providerId)
        {
            // Every failure below, whether network or database, is logged and swallowed, so
            // callers never see an exception from this method.
            try
            {
                // A separate short context checks that the movie exists before any network call,
                // so a deleted or unknown id costs no provider request.
                using (var db = App.DbFactory.Create())
                {
                    if (!await db.Movies.AnyAsync(m => m.Id == movieDbId)) return;
                }

                // When the key is not "tvdb", control continues to the TMDB path with the same
                // providerId.
                if (providerKey == "tvdb" && _tvdb?.IsConfigured == true)
                {
                    // Only reached when the key is "tvdb" and the TVDB client is set up; the TMDB
                    // fetch further down is skipped by the return at the end of this block.
                    var full = await _tvdb.GetMovieDetailsAsync(providerId);
                    if (full == null) return;
                    using (var db = App.DbFactory.Create())
                    {
                        var entity = await db.Movies.FirstOrDefaultAsync(m => m.Id == movieDbId);
                        if (entity == null) return;
                        entity.Description = full.Overview;
                        // A score of 0 or less leaves the stored rating as it is rather than
                        // overwriting it with zero.
                        if (full.Score > 0) entity.Rating = full.Score;
                        // Genre names are joined with comma and space, so Drama and Crime become
                        // "Drama, Crime"; an empty or null list keeps the old value.
                        if (full.Genres is { Count: > 0 })
                            entity.Genre = string.Join(", ", full.Genres.Select(g => g.Name));
                        entity.TvdbId = providerId;
                        // The TMDB id is filled only when it is empty, so an id set earlier is
                        // never replaced from the TVDB record.
                        entity.TmdbId ??= full.TmdbId;
                        await db.SaveChangesAsync();
                    }
                    // Runs after the main save in its own context; cast, crew and NFO fields are
                    // not written on the TVDB path.
                    await SaveMovieImdbIdAsync(movieDbId, full.ImdbId);
                    return;
                }

                // A TVDB key with an unusable TVDB client ends here instead of sending a TVDB id
                // to TMDB.
                if (providerKey == "tvdb") return;
                var details = await _tmdb.GetMovieDetailsAsync(providerId);
                if (details == null) return;

                using (var db = App.DbFactory.Create())
                {
                    var movieEntity = await db.Movies.FirstOrDefaultAsync(m => m.Id == movieDbId);
                    if (movieEntity == null) return;
                    movieEntity.Description = details.Overview;
                    if (details.VoteAverage > 0) movieEntity.Rating = details.VoteAverage;
                    if (details.Genres is { Count: > 0 })
                        movieEntity.Genre = string.Join(", ", details.Genres.Select(g => g.Name));
                    // Assigned without a check, so a null director from the details clears any
                    // stored value.
                    movieEntity.Director = details.Director;
                    // A null runtime keeps the existing duration.
                    movieEntity.DurationMinutes = details.Runtime ?? movieEntity.DurationMinutes;
                    movieEntity.TmdbId = providerId;
                    await db.SaveChangesAsync();
                }

                // Each helper catches its own exceptions, so a failure in one of these three calls
                // does not stop the ones after it.
                await SaveMovieCastCrewAsync(movieDbId, details.Credits);
                await SaveMovieImdbIdAsync(movieDbId, details.ExternalIds?.ImdbId);
                await SaveMovieNfoRoundOutFieldsAsync(movieDbId, details);
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] ApplyMovieFullDetails failed: {ex.Message}"); }
        }

        /// <summary>
        /// Replaces this movie's DbCastMember/DbCrewMember rows with the top 15 of the
        /// cast list and the curated-jobs crew subset. Clear-and-rewrite, so a re-fetch
        /// reflects the source's current data. Photo URLs are stored as TmdbImageBase +
        /// profile_path.
        /// </summary>
        public async Task SaveMovieCastCrewAsync(int movieId, TmdbCredits? credits)
        {
            // A null credits object leaves the existing cast and crew untouched; an empty but
            // non-null one clears them.
            if (credits == null) return;
            try
            {
                using var db = App.DbFactory.Create();
                // Old rows are marked for removal in the same context as the new ones, so the
                // delete and insert are committed by the single SaveChangesAsync below.
                var oldCast = db.CastMembers.Where(c => c.MovieId == movieId).ToList();
                var oldCrew = db.CrewMembers.Where(c => c.MovieId == movieId).ToList();
                db.CastMembers.RemoveRange(oldCast);
                db.CrewMembers.RemoveRange(oldCrew);

                // Sorting by the source order before Take keeps the 15 top-billed entries;
                // BillingOrder copies that order, so gaps in the source numbers stay in the stored
                // values.
                foreach (var c in credits.Cast.OrderBy(c => c.Order).Take(15))
                {
                    db.CastMembers.Add(new DbCastMember
                    {
                        MovieId = movieId,
                        Name = c.Name ?? "",
                        Character = c.Character,
                        BillingOrder = c.Order,
                        ProfileImageUrl = string.IsNullOrEmpty(c.ProfilePath) ? null : TmdbImageBase + c.ProfilePath
                    });
                }
                // The case-insensitive KeyCrewJobs set decides which crew are kept; entries with a
                // null job are dropped before the lookup.
                foreach (var c in credits.Crew.Where(c => c.Job != null && KeyCrewJobs.Contains(c.Job)))
                {
                    db.CrewMembers.Add(new DbCrewMember
                    {
                        MovieId = movieId,
                        Name = c.Name ?? "",
                        Job = c.Job,
                        Department = c.Department,
                        ProfileImageUrl = string.IsNullOrEmpty(c.ProfilePath) ? null : TmdbImageBase + c.ProfilePath
                    });
                }
                await db.SaveChangesAsync();
                // The counts are computed again from the credits input, not from the rows that
                // were saved.
                _log($"[MetadataEnrichment] Saved {Math.Min(credits.Cast.Count, 15)} cast, {credits.Crew.Count(c => c.Job != null && KeyCrewJobs.Contains(c.Job))} crew for movie {movieId}");
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] SaveMovieCastCrew failed: {ex.Message}"); }
        }

        /// <summary>
        /// Writes the IMDB id to the movie row in a fresh context; a null, empty or whitespace id
        /// leaves the stored value untouched.
        /// </summary>
        public async Task SaveMovieImdbIdAsync(int movieId, string? imdbId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imdbId)) return;
                using var db = App.DbFactory.Create();
                var entity = await db.Movies.FirstOrDefaultAsync(m => m.Id == movieId);
                if (entity == null) return;
                entity.ImdbId = imdbId;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] Movie IMDB id save failed: {ex.Message}"); }
        }

        /// <summary>
        /// Saves the NFO-only fields — original title, tagline, MPAA, keywords, trailer,
        /// collection, release date.
        /// </summary>
        public async Task SaveMovieNfoRoundOutFieldsAsync(int movieId, TmdbMovieFullDetails details)
        {
            try
            {
                using var db = App.DbFactory.Create();
                // Looks the movie up again, so it works on its own as well as after
                // ApplyMovieFullDetailsAsync.
                var entity = await db.Movies.FirstOrDefaultAsync(m => m.Id == movieId);
                if (entity == null) return;
                // Every field here is overwritten unconditionally, so nulls in the details clear
                // the stored values.
                entity.OriginalTitle = details.OriginalTitle;
                entity.Tagline = details.Tagline;
                entity.Mpaa = details.Certification;
                // Keyword names are joined with comma and space; a missing or empty keyword list
                // sets Tags to null.
                entity.Tags = details.Keywords?.Values is { Count: > 0 } kws
                    ? string.Join(", ", kws.Select(k => k.Name))
                    : null;
                entity.TrailerUrl = details.TrailerUrl;
                entity.CollectionId = details.BelongsToCollection?.Id;
                entity.CollectionName = details.BelongsToCollection?.Name;
                entity.ReleaseDate = details.ReleaseDate;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] SaveMovieNfoRoundOutFields failed: {ex.Message}"); }
        }

        /// <summary>
        /// Pulls full description/status/season-count/genres for an already-matched
        /// series — and cast+crew — from whichever backend matched it.
        /// </summary>
        public async Task ApplySeriesFullDetailsAsync(int showDbId, string providerKey, int providerId)
        {
            try
            {
                // Same existence check as the movie path, done before any provider request.
                using (var db = App.DbFactory.Create())
                {
                    if (!await db.TvShows.AnyAsync(s => s.Id == showDbId)) return;
                }

                // TVDB branch; it writes status and season count, takes cast only, and skips the
                // NFO fields.
                if (providerKey == "tvdb" && _tvdb?.IsConfigured == true)
                {
                    var full = await _tvdb.GetSeriesDetailsAsync(providerId);
                    if (full == null) return;
                    using (var db = App.DbFactory.Create())
                    {
                        var entity = await db.TvShows.FirstOrDefaultAsync(s => s.Id == showDbId);
                        if (entity == null) return;
                        entity.Description = full.Overview;
                        if (full.Genres is { Count: > 0 })
                            entity.Genre = string.Join(", ", full.Genres.Select(g => g.Name));
                        // A missing status object clears the stored status.
                        entity.Status = full.Status?.Name;
                        var seasonCount = full.OfficialSeasonCount;
                        // A season count of 0 or less keeps the existing number of seasons.
                        if (seasonCount > 0) entity.NumberOfSeasons = seasonCount;
                        entity.TvdbId = providerId;
                        // Fills the TMDB id only when none is stored yet.
                        entity.TmdbId ??= full.TmdbId;
                        await db.SaveChangesAsync();
                    }
                    // The TVDB character list replaces only the cast rows; crew rows for the show
                    // are left as they were.
                    await SaveSeriesCastCrewFromTvdbAsync(showDbId, full.Characters);
                    await SaveSeriesImdbIdAsync(showDbId, full.ImdbId);
                    return;
                }

                // A TVDB key without a usable TVDB client stops here.
                if (providerKey == "tvdb") return;
                var details = await _tmdb.GetSeriesDetailsAsync(providerId);
                if (details == null) return;

                using (var db = App.DbFactory.Create())
                {
                    var tvEntity = await db.TvShows.FirstOrDefaultAsync(s => s.Id == showDbId);
                    if (tvEntity == null) return;
                    tvEntity.Description = details.Overview;
                    if (details.VoteAverage > 0) tvEntity.Rating = details.VoteAverage;
                    if (details.Genres is { Count: > 0 })
                        tvEntity.Genre = string.Join(", ", details.Genres.Select(g => g.Name));
                    tvEntity.Status = details.Status;
                    // As with the TVDB branch, a zero season count does not overwrite the stored
                    // value.
                    if (details.NumberOfSeasons > 0) tvEntity.NumberOfSeasons = details.NumberOfSeasons;
                    tvEntity.TmdbId = providerId;
                    // The TVDB id from TMDB's external ids is written only when the show has none
                    // yet.
                    tvEntity.TvdbId ??= details.ExternalIds?.TvdbId;
                    await db.SaveChangesAsync();
                }

                await SaveSeriesCastCrewAsync(showDbId, details.Credits);
                await SaveSeriesImdbIdAsync(showDbId, details.ExternalIds?.ImdbId);
                await SaveSeriesNfoRoundOutFieldsAsync(showDbId, details);
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] ApplySeriesFullDetails failed: {ex.Message}"); }
        }

        /// <summary>Series-page equivalent of <see cref="SaveMovieCastCrewAsync"/>.</summary>
        public async Task SaveSeriesCastCrewAsync(int showId, TmdbCredits? credits)
        {
            // Same rules as the movie version, keyed on ShowId instead of MovieId.
            if (credits == null) return;
            try
            {
                using var db = App.DbFactory.Create();
                var oldCast = db.CastMembers.Where(c => c.ShowId == showId).ToList();
                var oldCrew = db.CrewMembers.Where(c => c.ShowId == showId).ToList();
                db.CastMembers.RemoveRange(oldCast);
                db.CrewMembers.RemoveRange(oldCrew);

                // Keeps the 15 lowest order values and stores each source order as BillingOrder.
                foreach (var c in credits.Cast.OrderBy(c => c.Order).Take(15))
                {
                    db.CastMembers.Add(new DbCastMember
                    {
                        ShowId = showId,
                        Name = c.Name ?? "",
                        Character = c.Character,
                        BillingOrder = c.Order,
                        ProfileImageUrl = string.IsNullOrEmpty(c.ProfilePath) ? null : TmdbImageBase + c.ProfilePath
                    });
                }
                foreach (var c in credits.Crew.Where(c => c.Job != null && KeyCrewJobs.Contains(c.Job)))
                {
                    db.CrewMembers.Add(new DbCrewMember
                    {
                        ShowId = showId,
                        Name = c.Name ?? "",
                        Job = c.Job,
                        Department = c.Department,
                        ProfileImageUrl = string.IsNullOrEmpty(c.ProfilePath) ? null : TmdbImageBase + c.ProfilePath
                    });
                }
                await db.SaveChangesAsync();
                _log($"[MetadataEnrichment] Saved {Math.Min(credits.Cast.Count, 15)} cast, {credits.Crew.Count(c => c.Job != null && KeyCrewJobs.Contains(c.Job))} crew for show {showId}");
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] SaveSeriesCastCrew failed: {ex.Message}"); }
        }

        /// <summary>TVDB equivalent of <see cref="SaveSeriesCastCrewAsync"/>, cast only.</summary>
        public async Task SaveSeriesCastCrewFromTvdbAsync(int showId, List<TvdbCharacter>? characters)
        {
            // An empty or null list returns early, so the existing cast is kept rather than
            // cleared.
            if (characters == null || characters.Count == 0) return;
            try
            {
                using var db = App.DbFactory.Create();
                // Only cast rows are removed; crew rows for the show are left as they were.
                var old = db.CastMembers.Where(c => c.ShowId == showId).ToList();
                db.CastMembers.RemoveRange(old);

                // BillingOrder is a fresh counter, not the source Sort value; characters with Sort
                // 3, 1 and 7 get 0, 1 and 2, and the final counter is the number of rows added.
                int billing = 0;
                // Entries without a person name are removed before sorting and taking 15, so they
                // do not use up any of the 15 places.
                foreach (var c in characters
                    .Where(c => !string.IsNullOrWhiteSpace(c.PersonName))
                    .OrderBy(c => c.Sort)
                    .Take(15))
                {
                    db.CastMembers.Add(new DbCastMember
                    {
                        ShowId = showId,
                        Name = c.PersonName!,
                        Character = c.Name,
                        BillingOrder = billing++,
                        ProfileImageUrl = string.IsNullOrEmpty(c.PersonImageUrl) ? null : c.PersonImageUrl
                    });
                }
                await db.SaveChangesAsync();
                _log($"[MetadataEnrichment] Saved {billing} cast (TVDB) for show {showId}");
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] SaveSeriesCastCrew (TVDB) failed: {ex.Message}"); }
        }

        /// <summary>
        /// Series counterpart of SaveMovieImdbIdAsync; a blank id leaves the stored one untouched.
        /// </summary>
        public async Task SaveSeriesImdbIdAsync(int showId, string? imdbId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imdbId)) return;
                using var db = App.DbFactory.Create();
                var entity = await db.TvShows.FirstOrDefaultAsync(s => s.Id == showId);
                if (entity == null) return;
                entity.ImdbId = imdbId;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] Series IMDB id save failed: {ex.Message}"); }
        }

        /// <summary>Series-page equivalent of <see cref="SaveMovieNfoRoundOutFieldsAsync"/>.</summary>
        public async Task SaveSeriesNfoRoundOutFieldsAsync(int showId, TmdbSeriesFullDetails details)
        {
            try
            {
                using var db = App.DbFactory.Create();
                var entity = await db.TvShows.FirstOrDefaultAsync(s => s.Id == showId);
                if (entity == null) return;
                // Overwrites the same NFO fields as the movie version except collection and
                // release date, which are not set for series.
                entity.OriginalTitle = details.OriginalTitle;
                entity.Tagline = details.Tagline;
                entity.Mpaa = details.Certification;
                entity.Tags = details.Keywords?.Values is { Count: > 0 } kws
                    ? string.Join(", ", kws.Select(k => k.Name))
                    : null;
                entity.TrailerUrl = details.TrailerUrl;
                await db.SaveChangesAsync();
            }
            catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] SaveSeriesNfoRoundOutFields failed: {ex.Message}"); }
        }

        /// <summary>
        /// Targeted per-episode fetch for a single episode. Branches on provider key —
        /// for TVDB it resolves the episode's TVDB episode id from the season's episode
        /// list, then fetches the episode's extended record (same path as the bulk
        /// FetchEpisodeCastFromTvdbAsync). For TMDB it uses the per-episode credits endpoint.
        /// </summary>
        public async Task FetchSingleEpisodeCastCrewAsync(
            DbTvEpisode episode, string providerKey, int seriesProviderId,
            int season, string? seasonOrderType, CancellationToken ct)
        {
            // The TVDB branch must first work out the episode's TVDB id, because
            // FetchEpisodeCastFromTvdbAsync fetches only rows that already carry one.
            if (providerKey == "tvdb")
            {
                if (_tvdb?.IsConfigured != true) return;
                try
                {
                    // A null season order type falls back to "official"; this call does not
                    // receive the cancellation token.
                    var tvdbEpisodes = await _tvdb.GetSeasonWithEpisodesAsync(seriesProviderId, season, seasonOrderType ?? "official");
                    // Matches by episode number within the season; no match ends the method
                    // without any change.
                    var match = tvdbEpisodes.FirstOrDefault(e => e.Number == episode.Episode);
                    if (match == null) return;
                    // Set on the in-memory object too, so the following fetch sees TvdbId.HasValue
                    // even though it reads the value from this object, not the database.
                    episode.TvdbId = match.Id;
                    using (var db = App.DbFactory.Create())
                    {
                        var existing = await db.TvEpisodes.FirstOrDefaultAsync(e => e.Id == episode.Id, ct);
                        // If the episode row is gone, only the in-memory object carries the id.
                        if (existing != null) { existing.TvdbId = match.Id; await db.SaveChangesAsync(ct); }
                    }
                }
                catch (Exception ex)
                {
                    _log($"[ERROR][MetadataEnrichment] TVDB episode-id lookup failed for S{season:00}E{episode.Episode:00}: {ex.Message}");
                    // A failed id lookup ends the method here, so no cast fetch is attempted.
                    return;
                }
                await FetchEpisodeCastFromTvdbAsync(new List<DbTvEpisode> { episode }, ct);
            }
            else
            {
                // Any key other than "tvdb" takes the TMDB per-episode path, with seriesProviderId
                // used as the TMDB show id.
                await FetchEpisodeCastCrewAsync(seriesProviderId, season, new List<DbTvEpisode> { episode }, ct);
            }
        }

        /// <summary>
        /// Two phases: fetch every episode's extended TVDB record, then write all changes in one
        /// context and one save. Fetch errors are logged per episode, while cancellation and save
        /// errors reach the caller.
        /// </summary>
        public async Task FetchEpisodeCastFromTvdbAsync(List<DbTvEpisode> episodes, CancellationToken ct)
        {
            // Collects only the successful fetches, each paired with the caller's row object.
            var fetched = new List<(DbTvEpisode row, TvdbEpisodeExtended full)>();
            foreach (var row in episodes)
            {
                // Checked once per episode, so cancellation stops the loop before the next
                // request.
                ct.ThrowIfCancellationRequested();
                // Rows with Id 0 are skipped, with no request and no delay.
                if (row.Id == 0) continue;
                TvdbEpisodeExtended? full = null;
                // Episodes without a TVDB id still go through the delay below but are never
                // fetched.
                if (row.TvdbId.HasValue)
                {
                    try { full = await _tvdb!.GetEpisodeExtendedAsync(row.TvdbId.Value); }
                    catch (Exception ex) { _log($"[ERROR][MetadataEnrichment] TVDB episode credits fetch failed for episodeId={row.TvdbId}: {ex.Message}"); }
                }
                if (full != null) fetched.Add((row, full));
                // A 150 ms pause after each processed episode spaces out provider requests; with
                // the token it also ends the wait early by throwing when cancelled.
                await Task.Delay(150, ct);
            }

            // If nothing was fetched, no database context is opened.
            if (fetched.Count == 0) return;
            using var db = App.DbFactory.Create();
            foreach (var (source, full) in fetched)
            {
                // Each row is reloaded by Id inside this context; the caller's object is updated
                // alongside it for changes it needs to see.
                var row = await db.TvEpisodes.FirstOrDefaultAsync(e => e.Id == source.Id, ct);
                if (row == null) continue;

                // An empty image keeps the existing still path; otherwise both the database row
                // and the caller's object get the new value.
                if (!string.IsNullOrEmpty(full.Image))
                {
                    row.StillPath = full.Image;
                    source.StillPath = full.Image;
                }

                // Old cast is removed only when the record has characters, so an episode returned
                // without any keeps its stored cast.
                if (full.Characters is { Count: > 0 })
                {
                    var oldCast = await db.EpisodeCastMembers.Where(c => c.EpisodeId == row.Id).ToListAsync(ct);
                    db.EpisodeCastMembers.RemoveRange(oldCast);
                }

                int billing = 0;
                // Same filtering, ordering and 15-entry limit as the series TVDB cast, with
                // billing restarting at 0 for each episode.
                foreach (var c in (full.Characters ?? new List<TvdbCharacter>()).Where(c => !string.IsNullOrWhiteSpace(c.PersonName)).OrderBy(c => c.Sort).Take(15))
                {
                    db.EpisodeCastMembers.Add(new DbEpisodeCastMember
                    {
                        EpisodeId = row.Id,
                        Name = c.PersonName!,
                        Character = c.Name,
                        BillingOrder = billing++,
                        ProfileImageUrl = string.IsNullOrEmpty(c.PersonImageUrl) ? null : c.PersonImageUrl
                    });
                }
            }
            // One save covers every episode's changes; an exception here is not caught.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// TMDB counterpart of the TVDB bulk fetch, with the same two phases: request each episode
        /// by show id, season and episode number, then write everything in one context.
        /// </summary>
        public async Task FetchEpisodeCastCrewAsync(int tmdbShowId, int season, List<DbTvEpisode> episodes, CancellationToken ct)
        {
            var fetched = new List<(DbTvEpisode row, TmdbEpisodeDetails full)>();
            foreach (var row in episodes)
            {
                ct.ThrowIfCancellationRequested();
                if (row.Id == 0) continue;
                TmdbEpisodeDetails? full = null;
                try
                {
                    // A failed request is logged and the episode is left out, while the loop
                    // continues with the next one.
                    full = await _tmdb.GetEpisodeAsync(tmdbShowId, season, row.Episode);
                }
                catch (Exception ex)
                {
                    _log($"[ERROR][MetadataEnrichment] Episode credits fetch failed for S{season:00}E{row.Episode:00}: {ex.Message}");
                }
                if (full != null) fetched.Add((row, full));
                // Same 150 ms spacing and cancellation behaviour as the TVDB loop.
                await Task.Delay(150, ct);
            }

            if (fetched.Count == 0) return;
            using var db = App.DbFactory.Create();
            foreach (var (source, full) in fetched)
            {
                var row = await db.TvEpisodes.FirstOrDefaultAsync(e => e.Id == source.Id, ct);
                if (row == null) continue;

                // An empty still path leaves the existing one in place.
                if (!string.IsNullOrEmpty(full.StillPath))
                {
                    row.StillPath = full.StillPath;
                    source.StillPath = full.StillPath;
                }
                // Cast and crew are cleared and rebuilt only when credits are present; null
                // credits leave both untouched.
                if (full.Credits != null)
                {
                    var oldCast = await db.EpisodeCastMembers.Where(c => c.EpisodeId == row.Id).ToListAsync(ct);
                    var oldCrew = await db.EpisodeCrewMembers.Where(c => c.EpisodeId == row.Id).ToListAsync(ct);
                    db.EpisodeCastMembers.RemoveRange(oldCast);
                    db.EpisodeCrewMembers.RemoveRange(oldCrew);

                    // Uses EffectiveCast for the list, keeping the 15 lowest order values with the
                    // source order as BillingOrder.
                    foreach (var c in full.Credits.EffectiveCast.OrderBy(c => c.Order).Take(15))
                    {
                        db.EpisodeCastMembers.Add(new DbEpisodeCastMember
                        {
                            EpisodeId = row.Id,
                            Name = c.Name ?? "",
                            Character = c.Character,
                            BillingOrder = c.Order,
                            ProfileImageUrl = string.IsNullOrEmpty(c.ProfilePath) ? null : TmdbImageBase + c.ProfilePath
                        });
                    }
                    // Episode crew is narrowed to Director and Writer, case-insensitive, and only
                    // name and job are stored; department and photo are not saved.
                    foreach (var c in full.Credits.Crew.Where(c => c.Job != null && (c.Job.Equals("Director", StringComparison.OrdinalIgnoreCase) || c.Job.Equals("Writer", StringComparison.OrdinalIgnoreCase))))
                    {
                        db.EpisodeCrewMembers.Add(new DbEpisodeCrewMember
                        {
                            EpisodeId = row.Id,
                            Name = c.Name ?? "",
                            Job = c.Job
                        });
                    }
                }
            }
            // Commits all episodes at once; exceptions from this save reach the caller.
            await db.SaveChangesAsync();
        }
    }
}
