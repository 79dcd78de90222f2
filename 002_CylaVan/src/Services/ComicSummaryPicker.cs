/*
 * Chooses a comic's summary text: the description from the named source (gcd, metron or comicvine)
 * if it holds non-whitespace text, otherwise the general description, otherwise null.
 */
using CylaVan.Models.Metadata;

namespace CylaVan.Services;

public static class ComicSummaryPicker
{
    public static string? Pick(ComicDetails d, string source)
    {
        // A null or unrecognized source gives null here, so the general description is used.
        string? srcPick = (source ?? "").Trim().ToLowerInvariant() switch
        {
            "gcd"      => d.DescriptionGcd,
            "metron"   => d.DescriptionMetron,
            "comicvine"=> d.DescriptionComicVine,
            _          => null
        };
        if (!string.IsNullOrWhiteSpace(srcPick))
            return srcPick;
        if (!string.IsNullOrWhiteSpace(d.Description))
            return d.Description!;
        return null;
    }
}
