/*
 * Builds Kodi-style XML trees for movies, series, seasons and episodes and writes each one through
 * Save, which prefixes the XML declaration, writes through AtomicFile and logs the path. Opt, Id
 * and Rating return null for a missing or non-positive value, and LINQ to XML skips null content,
 * so absent fields produce no element at all. WriteFromParsedAsync finds the series or movie row
 * by folder path in a new database context. When no row matches, it writes a short tree from the
 * parsed values instead. The episode and season writers take their rows from the caller.
 */
using System.Globalization;
using System.Xml.Linq;
using CylaVan.Models;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Writes Kodi-style .nfo files beside the media from the library database: "&lt;file&gt;.nfo" for a
/// movie, tvshow.nfo in a series folder, season.nfo in a season folder and "&lt;file&gt;.nfo" for an
/// episode. NfoReaderService reads them back.
/// </summary>
public class NfoWriterService
{
    private readonly Action<string> _log;

    public NfoWriterService(Action<string> log) => _log = log;

    /// <summary>
    /// After a rename: a movie's .nfo beside the file, or a series' tvshow.nfo two levels above the
    /// episode (Series/Season NN/file). Other kinds of media get none.
    /// </summary>
    public async Task WriteFromParsedAsync(ParsedMediaBase parsed, string newPath)
    {
        if (parsed.IsTv)
        {
            // Two GetDirectoryName steps climb from the file past its season folder:
            // "/TV/Show/Season 01/ep.mkv" gives "/TV/Show". A path too short to have that level
            // returns with nothing written.
            var seriesFolder = Path.GetDirectoryName(Path.GetDirectoryName(newPath));
            if (string.IsNullOrEmpty(seriesFolder)) return;
            using var db = App.DbFactory.Create();
            // The row must match FolderPath exactly as a string. Cast is loaded because SeriesNfo
            // writes one actor element per member.
            var show = await db.TvShows.Include(s => s.Cast).FirstOrDefaultAsync(s => s.FolderPath == seriesFolder);
            // Without a matching row, only the parsed title and, when present, the year are
            // written.
            var root = show != null ? SeriesNfo(show) : new XElement("tvshow", new XElement("title", parsed.Title), Opt("year", parsed.Year));
            Save(root, Path.Combine(seriesFolder, "tvshow.nfo"));
        }
        else if (parsed.ContentType == ContentType.Movie)
        {
            var folder = Path.GetDirectoryName(newPath);
            if (string.IsNullOrEmpty(folder)) return;
            using var db = App.DbFactory.Create();
            var movie = await db.Movies.Include(m => m.Cast).Include(m => m.Crew).FirstOrDefaultAsync(m => m.FolderPath == folder);
            var root = movie != null ? MovieNfo(movie) : FallbackMovieNfo(parsed);
            // The .nfo takes the media file's name, so "Alien (1979).mkv" → "Alien (1979).nfo" in
            // the same folder.
            Save(root, Path.Combine(folder, Path.GetFileNameWithoutExtension(newPath) + ".nfo"));
        }
    }

    /// <summary>"&lt;baseName&gt;.nfo" beside the episode's file, with its guest cast and crew.</summary>
    public Task WriteEpisodeNfoAsync(DbTvEpisode episode, string baseName, List<DbEpisodeCastMember>? cast, List<DbEpisodeCrewMember>? crew)
    {
        var folder = Path.GetDirectoryName(episode.FilePath);
        if (string.IsNullOrEmpty(folder)) return Task.CompletedTask;

        // With both numeric ids, the tmdb uniqueid is default="true" and the tvdb one "false".
        // With no tmdb id, the tvdb one becomes the default.
        var root = new XElement("episodedetails",
            new XElement("title", episode.Title),
            new XElement("season", episode.Season),
            new XElement("episode", episode.Episode),
            Opt("plot", episode.Description),
            Opt("aired", episode.AirDate),
            Rating(episode.Rating),
            Id("tmdb", episode.TmdbId, true),
            Id("tvdb", episode.TvdbId, episode.TmdbId == null));
        foreach (var c in crew ?? [])
        {
            // Crew jobs compare case-insensitively. Director becomes director, Writer or
            // Screenplay becomes credits, and any other job is left out.
            if (string.Equals(c.Job, "Director", StringComparison.OrdinalIgnoreCase)) root.Add(new XElement("director", c.Name));
            else if (string.Equals(c.Job, "Writer", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Job, "Screenplay", StringComparison.OrdinalIgnoreCase))
                root.Add(new XElement("credits", c.Name));
        }
        // Actors are written in billing order, and each carries that number in its order element.
        foreach (var a in (cast ?? []).OrderBy(a => a.BillingOrder))
            root.Add(Actor(a.Name, a.Character, a.BillingOrder, a.ProfileImageUrl));

        Save(root, Path.Combine(folder, baseName + ".nfo"));
        return Task.CompletedTask;
    }

    /// <summary>season.nfo in the season's folder.</summary>
    public Task WriteSeasonNfoAsync(DbTvSeason season, string seasonFolder)
    {
        // A blank season name falls back to "Specials" for season 0 and to titles like "Season 3"
        // otherwise.
        var root = new XElement("season",
            new XElement("title", string.IsNullOrWhiteSpace(season.Name) ? (season.SeasonNumber == 0 ? "Specials" : $"Season {season.SeasonNumber}") : season.Name),
            new XElement("seasonnumber", season.SeasonNumber),
            Opt("plot", season.Overview),
            Opt("premiered", season.AirDate));
        Save(root, Path.Combine(seasonFolder, "season.nfo"));
        return Task.CompletedTask;
    }

    private static XElement MovieNfo(DbMovie m)
    {
        // Zero or negative runtime and rating are left out, and ids follow the same default rule
        // as episodes. The collection becomes a set element with a name child. The IMDb id is a
        // string, so it is added as a uniqueid without a default attribute.
        var root = new XElement("movie",
            new XElement("title", m.Title),
            Opt("originaltitle", m.OriginalTitle),
            Opt("year", m.ReleaseYear),
            Opt("plot", m.Description),
            Opt("tagline", m.Tagline),
            m.DurationMinutes > 0 ? new XElement("runtime", m.DurationMinutes) : null,
            Opt("mpaa", m.Mpaa),
            Opt("premiered", m.ReleaseDate),
            Rating(m.Rating > 0 ? m.Rating : null),
            Opt("director", m.Director),
            Opt("edition", m.Edition),
            m.CollectionName != null ? new XElement("set", new XElement("name", m.CollectionName)) : null,
            Id("tmdb", m.TmdbId, true),
            Id("tvdb", m.TvdbId, m.TmdbId == null),
            string.IsNullOrEmpty(m.ImdbId) ? null : new XElement("uniqueid", new XAttribute("type", "imdb"), m.ImdbId));
        AddGenres(root, m.Genre);
        // Only writer and screenplay credits come from the crew list; the director element comes
        // from the Director field.
        foreach (var c in m.Crew.Where(c => string.Equals(c.Job, "Screenplay", StringComparison.OrdinalIgnoreCase) || string.Equals(c.Job, "Writer", StringComparison.OrdinalIgnoreCase)))
            root.Add(new XElement("credits", c.Name));
        foreach (var a in m.Cast.OrderBy(a => a.BillingOrder))
            root.Add(Actor(a.Name, a.Character, a.BillingOrder, a.ProfileImageUrl));
        return root;
    }

    private static XElement FallbackMovieNfo(ParsedMediaBase parsed)
    {
        // When parsed is not a ParsedMovieMedia, edition and both ids are null and their elements
        // are left out.
        var movie = parsed as ParsedMovieMedia;
        var root = new XElement("movie",
            new XElement("title", parsed.Title),
            Opt("year", parsed.Year),
            Opt("plot", parsed.Description),
            Opt("edition", movie?.Edition),
            Id("tmdb", movie?.TmdbMovieId, true),
            Id("tvdb", movie?.TvdbMovieId, movie?.TmdbMovieId == null));
        // The genres are joined with commas so AddGenres can split them back into one element
        // each.
        AddGenres(root, string.Join(",", parsed.Genres));
        return root;
    }

    private static XElement SeriesNfo(DbTvShow s)
    {
        // The series' Network is written as the studio element.
        var root = new XElement("tvshow",
            new XElement("title", s.Title),
            Opt("originaltitle", s.OriginalTitle),
            Opt("plot", s.Description),
            Opt("tagline", s.Tagline),
            Opt("premiered", s.FirstAirDate),
            Opt("status", s.Status),
            Opt("studio", s.Network),
            Opt("mpaa", s.Mpaa),
            Rating(s.Rating > 0 ? s.Rating : null),
            Id("tmdb", s.TmdbId, true),
            Id("tvdb", s.TvdbId, s.TmdbId == null),
            string.IsNullOrEmpty(s.ImdbId) ? null : new XElement("uniqueid", new XAttribute("type", "imdb"), s.ImdbId));
        AddGenres(root, s.Genre);
        foreach (var a in s.Cast.OrderBy(a => a.BillingOrder))
            root.Add(Actor(a.Name, a.Character, a.BillingOrder, a.ProfileImageUrl));
        return root;
    }

    private static void AddGenres(XElement root, string? genres)
    {
        // "Action, Adventure" yields genre elements "Action" and "Adventure". Empty pieces are
        // dropped, and a null string writes none.
        foreach (var g in (genres ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            root.Add(new XElement("genre", g));
    }

    private static XElement Actor(string name, string? role, int order, string? thumb) =>
        new("actor", new XElement("name", name), Opt("role", role), new XElement("order", order), Opt("thumb", thumb));

    /// <summary>
    /// Only positive ratings produce an element. The value is written out of a max of 10, with one
    /// decimal in the invariant culture, e.g. 8.46 → "8.5".
    /// </summary>
    private static XElement? Rating(double? value) => value is > 0
        ? new XElement("ratings", new XElement("rating", new XAttribute("name", "default"), new XAttribute("max", 10), new XAttribute("default", "true"),
            new XElement("value", value.Value.ToString("0.0", CultureInfo.InvariantCulture))))
        : null;

    private static XElement? Id(string type, int? id, bool isDefault) => id is > 0
        ? new XElement("uniqueid", new XAttribute("type", type), new XAttribute("default", isDefault ? "true" : "false"), id.Value)
        : null;

    /// <summary>
    /// Null or whitespace-only strings give null, so the element is skipped. Other values, such as
    /// an int year, become the element's content.
    /// </summary>
    private static XElement? Opt(string name, object? value) =>
        value == null || value is string s && string.IsNullOrWhiteSpace(s) ? null : new XElement(name, value);

    private void Save(XElement root, string path)
    {
        // The declaration is concatenated by hand because an XDocument's string form leaves it
        // out. The root's string form supplies the indented body.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
        AtomicFile.WriteAllText(path, doc.Declaration + Environment.NewLine + doc.Root);
        _log($"[NFO] Wrote {path}");
    }
}
