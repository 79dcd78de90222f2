using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

/// <summary>
/// The x265 settings for each kind of content, and how a genre list marks animation.
/// </summary>
public static class ContentProfileHelper
{
    /// <summary>
    /// True when any genre in the list (comma, slash or pipe separated) is animation or anime,
    /// e.g. "Comedy, Animation" or "Anime".
    /// </summary>
    public static bool IsAnimation(string? genres)
        => !string.IsNullOrWhiteSpace(genres) &&
           genres.Split([',', '/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Any(g => g.StartsWith("Animat", StringComparison.OrdinalIgnoreCase) ||
                           g.Equals("Anime", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Constant-quality level and x265 tune for a kind: flat-shaded animation keeps its edges with
    /// the animation tune, TV episodes take a slightly higher CRF (smaller files) than movies.
    /// </summary>
    public static (int Crf, string? Tune) X265For(ContentProfileKind kind) => kind switch
    {
        ContentProfileKind.Animation => (20, "animation"),
        ContentProfileKind.Tv => (22, null),
        _ => (20, null),
    };
}
