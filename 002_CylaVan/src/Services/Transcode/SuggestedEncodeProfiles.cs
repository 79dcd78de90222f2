/*
 * Picks a content profile for a suggested-encode row by checking genre first, then library name,
 * then kind.
 */
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

public static class SuggestedEncodeProfiles
{
    public static ContentProfileKind KindFor(SuggestedEncodeRow row, Func<string, string> genreOf)
    {
        if (ContentProfileHelper.IsAnimation(genreOf(row.FilePath)))
            return ContentProfileKind.Animation;
        if (row.LibraryName.Contains("Animat", StringComparison.OrdinalIgnoreCase))
            return ContentProfileKind.Animation;
        // Comparison is case-sensitive, so any Kind except exactly "TV", such as "tv", falls to
        // Movie.
        return row.Kind == "TV" ? ContentProfileKind.Tv : ContentProfileKind.Movie;
    }
}
