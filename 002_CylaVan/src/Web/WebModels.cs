/*
 * Immutable records describe media entries: series, seasons holding episode lists, movies and
 * artists, each carrying a path, and most a library name and an offline flag.
 */
using System.Collections.Generic;

namespace CylaVan.Web;

internal sealed record WebTvSeries(string Name, string Path, int Seasons, string Library, bool Offline);

internal sealed record WebTvEpisode(string Name, long Size);

internal sealed record WebTvSeason(string Name, string Path, IReadOnlyList<WebTvEpisode> Episodes);

internal sealed record WebMovie(string Name, string Folder, string Path, long Size, string Library, bool Offline);

/// <summary>
/// Size is a string here, while episodes and movies hold it as a long.
/// </summary>
internal sealed record WebArtist(
    string Name,
    int AlbumCount,
    int TrackCount,
    string Size,
    string Path,
    string Library,
    bool Offline,
    string PhotoPath);
