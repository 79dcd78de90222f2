/*
 * Maps TMDB's JSON onto plain classes that a System.Text.Json reader fills. Search responses wrap
 * a Results list of hits, and the full movie and series records nest the appended sub-responses
 * (credits, external ids, keywords, ratings, videos) as nullable objects. JsonPropertyName binds
 * fields whose JSON name isn't the property's snake_case form, such as iso_3166_1. The
 * [JsonIgnore] members compute director, certification, trailer URL, keywords and cast from those
 * nested parts, and the serializer neither reads nor writes them.
 */
using System.Text.Json.Serialization;

namespace CylaVan.Models;

// TMDB v3 response shapes (snake_case JSON), as TmdbClient reads them. Only the fields the program
// uses are mapped.

public sealed class TmdbMovieSearchResult
{
    /// <summary>
    /// The empty default keeps Results non-null when a response leaves the field out.
    /// </summary>
    public List<TmdbMovieResult> Results { get; set; } = [];
}

public sealed class TmdbMovieResult
{
    public int Id { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Kept as the text TMDB sends, a date like "2010-07-16"; nothing here parses it.
    /// </summary>
    public string? ReleaseDate { get; set; }
    public string? Overview { get; set; }
    public string? PosterPath { get; set; }
    public double Popularity { get; set; }
}

public sealed class TmdbSeriesSearchResult
{
    public List<TmdbSeriesResult> Results { get; set; } = [];
}

/// <summary>One series search hit; the TV windows also use it to carry TVDB hits.</summary>
public sealed class TmdbSeriesResult
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Overview { get; set; }
    public string? PosterPath { get; set; }
    public double Popularity { get; set; }
}

public sealed class TmdbGenre
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class TmdbExternalIds
{
    public string? ImdbId { get; set; }
    /// <summary>
    /// Nullable because TMDB sends null when a title has no TVDB link.
    /// </summary>
    public int? TvdbId { get; set; }
}

/// <summary>Keywords: movies send them as "keywords", series as "results"; Values is whichever came.</summary>
public sealed class TmdbKeywords
{
    [JsonPropertyName("keywords")] public List<TmdbKeyword>? MovieKeywords { get; set; }
    [JsonPropertyName("results")] public List<TmdbKeyword>? SeriesKeywords { get; set; }
    /// <summary>
    /// The movie list wins if both came; if neither came, a new empty list is returned, so Values
    /// itself is never null.
    /// </summary>
    [JsonIgnore] public List<TmdbKeyword> Values => MovieKeywords ?? SeriesKeywords ?? [];
}

public sealed class TmdbKeyword
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class TmdbCollectionRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class TmdbCredits
{
    /// <summary>
    /// EffectiveCast below builds a new list from Cast then GuestStars on every read, so adding to
    /// its result changes neither source list.
    /// </summary>
    public List<TmdbCastMember> Cast { get; set; } = [];
    public List<TmdbCrewMember> Crew { get; set; } = [];
    /// <summary>Episode credits only: the episode's guest cast.</summary>
    public List<TmdbCastMember> GuestStars { get; set; } = [];
    /// <summary>The regular cast followed by the guest stars (episodes list most actors there).</summary>
    [JsonIgnore] public List<TmdbCastMember> EffectiveCast => [.. Cast, .. GuestStars];
}

public sealed class TmdbCastMember
{
    public string? Name { get; set; }
    public string? Character { get; set; }
    public int Order { get; set; }
    public string? ProfilePath { get; set; }
}

public sealed class TmdbCrewMember
{
    public string? Name { get; set; }
    /// <summary>
    /// Director below matches this against "Director" exactly, so a job spelled any other way is
    /// not picked.
    /// </summary>
    public string? Job { get; set; }
    public string? Department { get; set; }
    public string? ProfilePath { get; set; }
}

public sealed class TmdbVideos
{
    /// <summary>
    /// TrailerUrl below keeps entries whose Site is "YouTube", Type is "Trailer" and Key is
    /// non-empty, comparing case-sensitively, and takes the first in list order, or null.
    /// </summary>
    public List<TmdbVideo> Results { get; set; } = [];

    /// <summary>The first YouTube trailer as a watch URL, or null.</summary>
    [JsonIgnore] public string? TrailerUrl => Results
        .Where(v => v.Site == "YouTube" && v.Type == "Trailer" && !string.IsNullOrEmpty(v.Key))
        .Select(v => "https://www.youtube.com/watch?v=" + v.Key)
        .FirstOrDefault();
}

public sealed class TmdbVideo
{
    public string? Key { get; set; }
    public string? Site { get; set; }
    public string? Type { get; set; }
}

public sealed class TmdbReleaseDates
{
    public List<TmdbCountryReleases> Results { get; set; } = [];
}

public sealed class TmdbCountryReleases
{
    /// <summary>
    /// Two-letter country code; the Certification properties keep only entries equal to "US".
    /// </summary>
    [JsonPropertyName("iso_3166_1")] public string? Country { get; set; }
    public List<TmdbReleaseDate> ReleaseDates { get; set; } = [];
}

public sealed class TmdbReleaseDate
{
    /// <summary>
    /// May arrive blank; the movie Certification skips blank and whitespace values.
    /// </summary>
    public string? Certification { get; set; }
}

public sealed class TmdbContentRatings
{
    public List<TmdbContentRating> Results { get; set; } = [];
}

public sealed class TmdbContentRating
{
    [JsonPropertyName("iso_3166_1")] public string? Country { get; set; }
    public string? Rating { get; set; }
}

/// <summary>GET /movie/{id} with credits, external ids, keywords, release dates and videos appended.</summary>
public sealed class TmdbMovieFullDetails
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? OriginalTitle { get; set; }
    public string? Overview { get; set; }
    public string? Tagline { get; set; }
    public string? ReleaseDate { get; set; }
    /// <summary>
    /// Minutes; nullable since TMDB may send null.
    /// </summary>
    public int? Runtime { get; set; }
    public double VoteAverage { get; set; }
    public List<TmdbGenre> Genres { get; set; } = [];
    public TmdbCollectionRef? BelongsToCollection { get; set; }
    public TmdbCredits? Credits { get; set; }
    public TmdbExternalIds? ExternalIds { get; set; }
    public TmdbKeywords? Keywords { get; set; }
    /// <summary>
    /// Certification below walks every US entry's release dates in order and returns the first
    /// non-blank one, so dates certified "" then "PG-13" yield "PG-13"; with no ReleaseDates, no US
    /// entry or only blank values it is null.
    /// </summary>
    public TmdbReleaseDates? ReleaseDates { get; set; }
    public TmdbVideos? Videos { get; set; }

    /// <summary>
    /// Takes the first crew member whose Job is "Director": crew [Producer A, Director B, Director
    /// C] gives B; null when Credits is missing or none matches.
    /// </summary>
    [JsonIgnore] public string? Director => Credits?.Crew.FirstOrDefault(c => c.Job == "Director")?.Name;
    /// <summary>The US certification (MPAA rating), or null.</summary>
    [JsonIgnore] public string? Certification => ReleaseDates?.Results
        .Where(r => r.Country == "US")
        .SelectMany(r => r.ReleaseDates)
        .Select(d => d.Certification)
        .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
    /// <summary>
    /// Null when Videos was not appended.
    /// </summary>
    [JsonIgnore] public string? TrailerUrl => Videos?.TrailerUrl;
}

/// <summary>GET /tv/{id} with credits, external ids, keywords, content ratings and videos appended.</summary>
public sealed class TmdbSeriesFullDetails
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// The attribute is needed because the property name differs from the JSON field
    /// "original_name".
    /// </summary>
    [JsonPropertyName("original_name")] public string? OriginalTitle { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Overview { get; set; }
    public string? Tagline { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Non-nullable, so it stays 0 when the response omits it.
    /// </summary>
    public int NumberOfSeasons { get; set; }
    public double VoteAverage { get; set; }
    public List<TmdbGenre> Genres { get; set; } = [];
    public TmdbCredits? Credits { get; set; }
    public TmdbExternalIds? ExternalIds { get; set; }
    public TmdbKeywords? Keywords { get; set; }
    /// <summary>
    /// Certification below returns the Rating of the first US entry with a non-blank rating, one
    /// level shallower than the movie form.
    /// </summary>
    public TmdbContentRatings? ContentRatings { get; set; }
    public TmdbVideos? Videos { get; set; }

    /// <summary>The US TV rating, or null.</summary>
    [JsonIgnore] public string? Certification => ContentRatings?.Results
        .FirstOrDefault(r => r.Country == "US" && !string.IsNullOrWhiteSpace(r.Rating))?.Rating;
    [JsonIgnore] public string? TrailerUrl => Videos?.TrailerUrl;
}

/// <summary>GET /tv/{id}/season/{n}: the season and its episodes.</summary>
public sealed class TmdbSeasonDetails
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Overview { get; set; }
    public string? AirDate { get; set; }
    public int SeasonNumber { get; set; }
    public List<TmdbEpisodeDetails> Episodes { get; set; } = [];
}

/// <summary>One episode: from a season listing, or GET /tv/{id}/season/{s}/episode/{e} with credits.</summary>
public sealed class TmdbEpisodeDetails
{
    public int Id { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string? Name { get; set; }
    public string? Overview { get; set; }
    public string? AirDate { get; set; }
    public double VoteAverage { get; set; }
    public string? StillPath { get; set; }
    /// <summary>
    /// Filled by the single-episode request; an episode read from a season listing has no "credits"
    /// field, so this stays null there.
    /// </summary>
    public TmdbCredits? Credits { get; set; }
}

/// <summary>GET .../images: every poster, backdrop and logo, any language.</summary>
public sealed class TmdbImagesResult
{
    public List<TmdbImageItem> Posters { get; set; } = [];
    public List<TmdbImageItem> Backdrops { get; set; } = [];
    public List<TmdbImageItem> Logos { get; set; } = [];
}

public sealed class TmdbImageItem
{
    public string? FilePath { get; set; }
    /// <summary>
    /// ISO 639-1 language of the image; null when it has none.
    /// </summary>
    [JsonPropertyName("iso_639_1")] public string? Iso6391 { get; set; }
    public double VoteAverage { get; set; }
}
