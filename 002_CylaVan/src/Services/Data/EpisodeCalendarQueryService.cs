/*
 * Reads a table of episode air dates and rebuilds that table from TV episode records, opening a
 * new database context from the factory on every call. Each query filters by a date window and
 * sorts by air date, then show title. A single-day query sorts by show title only. On any
 * exception a query logs the message and returns an empty list, so callers see an error the same
 * way as no matches. The rebuild deletes every existing row and adds new ones, and all of these
 * changes are saved together by one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services.Data;

public class EpisodeCalendarQueryService
{
    private readonly MediaDbContextFactory _dbFactory;
    private readonly Action<string> _log;

    public EpisodeCalendarQueryService(MediaDbContextFactory dbFactory, Action<string> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    public async Task<List<EpisodeAirDate>> GetUpcomingEpisodesAsync(int daysBack = 7, int daysForward = 7)
    {
        // Both bounds fall at midnight and the query below includes them. With the defaults, the
        // window runs from midnight seven days ago to midnight seven days ahead. An entry on that
        // last day with a later time of day falls outside it.
        var startDate = DateTime.Today.AddDays(-daysBack);
        var endDate = DateTime.Today.AddDays(daysForward);

        try
        {
            using var db = _dbFactory.Create();

            var results = await db.EpisodeAirDates
                .Where(e => e.AirDate >= startDate && e.AirDate <= endDate)
                .OrderBy(e => e.AirDate)
                .ThenBy(e => e.ShowTitle)
                .ToListAsync();

            _log($"[EpisodeCalendar] Found {results.Count} episodes in ±{daysBack}/{daysForward} day window.");
            return results;
        }
        catch (Exception ex)
        {
            _log("[EpisodeCalendar] ERROR: " + ex.Message);
            return new List<EpisodeAirDate>();
        }
    }

    public async Task<List<EpisodeAirDate>> GetEpisodesInRangeAsync(DateTime start, DateTime end)
    {
        var s = start.Date;
        // The end moves to the following midnight and is compared with "<", so the whole end day
        // counts whatever its time of day. Passing the same day as start and end returns that one
        // day.
        var e = end.Date.AddDays(1);
        try
        {
            using var db = _dbFactory.Create();
            return await db.EpisodeAirDates
                .Where(x => x.AirDate >= s && x.AirDate < e)
                .OrderBy(x => x.AirDate)
                .ThenBy(x => x.ShowTitle)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _log($"[EpisodeCalendar] ERROR querying range {start:yyyy-MM-dd}–{end:yyyy-MM-dd}: {ex.Message}");
            return new List<EpisodeAirDate>();
        }
    }

    public async Task<List<EpisodeAirDate>> GetEpisodesForDateAsync(DateTime date)
    {
        var dayStart = date.Date;
        // This is a half-open range covering the whole calendar day of the date passed in.
        var dayEnd = dayStart.AddDays(1);

        try
        {
            using var db = _dbFactory.Create();
            return await db.EpisodeAirDates
                .Where(e => e.AirDate >= dayStart && e.AirDate < dayEnd)
                .OrderBy(e => e.ShowTitle)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _log($"[EpisodeCalendar] ERROR querying {date:yyyy-MM-dd}: {ex.Message}");
            return new List<EpisodeAirDate>();
        }
    }

    public async Task RebuildCalendarIndexAsync()
    {
        try
        {
            using var db = _dbFactory.Create();
            _log("[EpisodeCalendar] Rebuilding air date index...");

            // These deletions are only tracked at this point. If an exception occurs before the
            // save, the existing rows stay in the table.
            db.EpisodeAirDates.RemoveRange(db.EpisodeAirDates);

            var episodes = await db.TvEpisodes
                .Include(e => e.Show)
                .Where(e => e.AirDate != null)
                .ToListAsync();

            foreach (var episode in episodes)
            {
                // An air date string that fails to parse is skipped without a log entry, so that
                // episode gets no row.
                if (DateTime.TryParse(episode.AirDate, out var air))
                {
                    db.EpisodeAirDates.Add(new EpisodeAirDate
                    {
                        EpisodeId = episode.Id,
                        ShowId = episode.ShowId,
                        ShowTitle = episode.Show?.Title,
                        Season = episode.Season,
                        Episode = episode.Episode,
                        AirDate = air,
                        EpisodeTitle = episode.Title
                    });
                }
            }

            await db.SaveChangesAsync();
            _log($"[EpisodeCalendar] Index rebuilt with {episodes.Count} entries.");
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller cannot tell whether the rebuild
            // succeeded.
            _log("[EpisodeCalendar] ERROR rebuilding index: " + ex.Message);
        }
    }
}
