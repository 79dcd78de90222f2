using System.Text.Json.Serialization;

namespace CylaVan.Models;

// TheTVDB v4 response shapes (camelCase JSON, each wrapped in {"data": ...}), as TvdbClient reads
// them. Only the fields the program uses are mapped.

/// <summary>One hit of GET /search?type=series.</summary>
public sealed class TvdbTvMatch
{
    /// <summary>The series id as text, e.g. "81189".</summary>
    [JsonPropertyName("tvdb_id")] public string? TvdbId { get; set; }
    public string? Name { get; set; }
    [JsonPropertyName("first_air_time")] public string? FirstAirTime { get; set; }
    public string? Overview { get; set; }
    public string? Year { get; set; }

    [JsonIgnore] public int? NumericId => int.TryParse(TvdbId, out var id) ? id : null;
}

/// <summary>GET /series/{id}/extended.</summary>
public sealed class TvdbTvDetails
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? FirstAired { get; set; }
    public string? Overview { get; set; }
    public double Score { get; set; }
    public int? AverageRuntime { get; set; }
    public TvdbStatus? Status { get; set; }
    public List<TvdbGenre> Genres { get; set; } = [];
    public List<TvdbCharacter> Characters { get; set; } = [];
    public List<TvdbSeason> Seasons { get; set; } = [];
    public List<TvdbRemoteId> RemoteIds { get; set; } = [];

    /// <summary>Seasons numbered 1 and up in the "official" (aired) order.</summary>
    [JsonIgnore] public int OfficialSeasonCount => Seasons.Count(s => s.Number > 0 && s.Type?.Type == "official");
    [JsonIgnore] public int? TmdbId => TvdbRemoteId.TmdbIdIn(RemoteIds);
    [JsonIgnore] public string? ImdbId => TvdbRemoteId.ImdbIdIn(RemoteIds);
}

/// <summary>GET /movies/{id}/extended.</summary>
public sealed class TvdbMovieDetails
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Year { get; set; }
    public string? Overview { get; set; }
    public double Score { get; set; }
    public List<TvdbGenre> Genres { get; set; } = [];
    public List<TvdbRemoteId> RemoteIds { get; set; } = [];

    [JsonIgnore] public int? TmdbId => TvdbRemoteId.TmdbIdIn(RemoteIds);
    [JsonIgnore] public string? ImdbId => TvdbRemoteId.ImdbIdIn(RemoteIds);
}

/// <summary>One hit of GET /search?type=movie.</summary>
public sealed class TvdbMovieMatch
{
    [JsonPropertyName("tvdb_id")] public string? TvdbId { get; set; }
    public string? Name { get; set; }
    public string? Year { get; set; }
    public string? Overview { get; set; }
}

public sealed class TvdbGenre
{
    public string? Name { get; set; }
}

public sealed class TvdbStatus
{
    public string? Name { get; set; }
}

public sealed class TvdbSeason
{
    public int Id { get; set; }
    public int Number { get; set; }
    public TvdbSeasonType? Type { get; set; }
}

public sealed class TvdbSeasonType
{
    /// <summary>"official", "dvd", "absolute", ...</summary>
    public string? Type { get; set; }
}

/// <summary>An id of the same title at another site, e.g. sourceName "IMDB" or "TheMovieDB.com".</summary>
public sealed class TvdbRemoteId
{
    public string? Id { get; set; }
    public string? SourceName { get; set; }

    internal static int? TmdbIdIn(List<TvdbRemoteId> ids) =>
        ids.Where(r => r.SourceName == "TheMovieDB.com")
           .Select(r => int.TryParse(r.Id, out var n) ? n : (int?)null)
           .FirstOrDefault(n => n.HasValue);

    internal static string? ImdbIdIn(List<TvdbRemoteId> ids) =>
        ids.FirstOrDefault(r => r.SourceName == "IMDB" && !string.IsNullOrEmpty(r.Id))?.Id;
}

/// <summary>A cast entry: the role (Name), the actor (PersonName) and the billing sort.</summary>
public sealed class TvdbCharacter
{
    public string? Name { get; set; }
    public string? PersonName { get; set; }
    public int Sort { get; set; }
    [JsonPropertyName("personImgURL")] public string? PersonImageUrl { get; set; }
}

/// <summary>One episode of GET /series/{id}/episodes/{season-type}.</summary>
public sealed class TvdbEpisode
{
    public int Id { get; set; }
    public int SeasonNumber { get; set; }
    public int Number { get; set; }
    public string? Name { get; set; }
    public string? Overview { get; set; }
    public string? Aired { get; set; }
    public string? Image { get; set; }
}

/// <summary>GET /episodes/{id}/extended: the still and the episode's cast.</summary>
public sealed class TvdbEpisodeExtended
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Aired { get; set; }
    public string? Image { get; set; }
    public List<TvdbCharacter> Characters { get; set; } = [];
}
