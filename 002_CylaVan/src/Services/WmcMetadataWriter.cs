/*
 * Writes Media Center metadata after a rename by finding the library row whose FolderPath equals
 * the target folder. Each element is filled from that row, falling back to the parsed file's
 * title, year, description, TMDB id and genres when no row matches. Opt and Genres drop empty
 * values, so missing data leaves an element out instead of writing it empty. Save writes the
 * result through AtomicFile.
 */
using System.Globalization;
using System.Xml.Linq;
using CylaVan.Models;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services;

/// <summary>
/// Writes the Media Center (Media Browser) metadata files beside the media from the library
/// database: movie.xml in a movie's folder, series.xml in a series folder. NfoReaderService reads
/// them back.
/// </summary>
public class WmcMetadataWriter
{
    private readonly Action<string> _log;

    public WmcMetadataWriter(Action<string> log) => _log = log;

    /// <summary>
    /// After a rename: series.xml two levels above an episode (Series/Season NN/file), or movie.xml
    /// beside a movie. Other kinds of media get none.
    /// </summary>
    public async Task WriteFromParsedAsync(ParsedMediaBase parsed, string newPath)
    {
        using var db = App.DbFactory.Create();
        if (parsed.IsTv)
        {
            // The first GetDirectoryName strips the file name and the second strips the season
            // folder, so "D:\TV\Show\Season 01\e.mkv" gives "D:\TV\Show".
            var seriesFolder = Path.GetDirectoryName(Path.GetDirectoryName(newPath));
            if (string.IsNullOrEmpty(seriesFolder)) return;
            // The stored FolderPath must equal this computed string; with no match, s is null and
            // only parsed values fill in.
            var s = await db.TvShows.FirstOrDefaultAsync(x => x.FolderPath == seriesFolder);
            // A null or zero Rating fails the lifted "> 0" test, so no Rating element is written;
            // 7.84 becomes "7.8" with a dot in every culture.
            var root = new XElement("Series",
                Opt("id", s?.TvdbId),
                new XElement("SeriesName", s?.Title ?? parsed.Title),
                Opt("Overview", s?.Description),
                Opt("FirstAired", s?.FirstAirDate),
                Opt("Network", s?.Network),
                Opt("ContentRating", s?.Mpaa),
                Opt("Status", s?.Status),
                Opt("Rating", s?.Rating > 0 ? s.Rating.ToString("0.0", CultureInfo.InvariantCulture) : null),
                Opt("IMDbId", s?.ImdbId),
                Opt("TMDbId", s?.TmdbId ?? (parsed as ParsedTvMedia)?.TmdbSeriesId),
                Genres(s?.Genre ?? string.Join(",", parsed.Genres)));
            Save(root, Path.Combine(seriesFolder, "series.xml"));
        }
        else if (parsed.ContentType == ContentType.Movie)
        {
            var folder = Path.GetDirectoryName(newPath);
            if (string.IsNullOrEmpty(folder)) return;
            // As with series, a movie with no matching row still gets a movie.xml built from the
            // parsed title and year.
            var m = await db.Movies.FirstOrDefaultAsync(x => x.FolderPath == folder);
            var root = new XElement("Title",
                new XElement("LocalTitle", m?.Title ?? parsed.Title),
                Opt("OriginalTitle", m?.OriginalTitle),
                Opt("ProductionYear", m?.ReleaseYear ?? parsed.Year),
                Opt("Overview", m?.Description ?? parsed.Description),
                Opt("RunningTime", m?.DurationMinutes > 0 ? m.DurationMinutes : null),
                Opt("IMDBrating", m?.Rating > 0 ? m.Rating.ToString("0.0", CultureInfo.InvariantCulture) : null),
                Opt("MPAARating", m?.Mpaa),
                Opt("IMDbId", m?.ImdbId),
                Opt("TMDbId", m?.TmdbId ?? (parsed as ParsedMovieMedia)?.TmdbMovieId),
                Genres(m?.Genre ?? string.Join(",", parsed.Genres)),
                string.IsNullOrWhiteSpace(m?.Director) ? null
                    : new XElement("Persons", new XElement("Person", new XElement("Name", m.Director), new XElement("Type", "Director"))));
            Save(root, Path.Combine(folder, "movie.xml"));
        }
    }

    private static XElement? Genres(string? genres)
    {
        // "Drama, Comedy,,Crime" yields three Genre elements; an empty or comma-only string yields
        // none, and the Genres element is omitted.
        var list = (genres ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return list.Length == 0 ? null : new XElement("Genres", list.Select(g => new XElement("Genre", g)));
    }

    /// <summary>
    /// Only null and blank strings are dropped; a numeric 0 would still be written.
    /// </summary>
    private static XElement? Opt(string name, object? value) =>
        value == null || value is string s && string.IsNullOrWhiteSpace(s) ? null : new XElement(name, value);

    private void Save(XElement root, string path)
    {
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
        // The declaration is written by hand because XDocument.ToString leaves it out.
        AtomicFile.WriteAllText(path, doc.Declaration + Environment.NewLine + doc.Root);
        _log($"[WMC] Wrote {path}");
    }
}
