using System.Text.RegularExpressions;
namespace CylaVan.Services;

/// <summary>
/// Notes-field tags for comic books: website IDs are kept
/// as machine-parseable markers after the variant text.
/// </summary>
internal static class ComicIdTags
{
    /// <summary>
    /// Tag matching tolerates any case and extra whitespace inside the brackets, so hand-edited
    /// notes still parse. Only the first match of each tag is read.
    /// </summary>
    private static readonly Regex IndiciaTag = new(@"\[\s*Indicia\s+ID\s+(\d+)\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex GcdTag = new(@"\[\s*GCD\s+Issue\s+ID\s+(\d+)\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Builds the notes value: the variant given, then the tags.</summary>
    public static string Compose(string variant, int? indiciaId, int? gcdId)
    {
        // Parsing the variant first strips any tags already in it, so re-composing never
        // duplicates them.
        string cleanVariant = Parse(variant).Variant;
        string tags = (indiciaId.HasValue ? $"[Indicia ID {indiciaId}]" : "")
                    + (indiciaId.HasValue && gcdId.HasValue ? " " : "")
                    + (gcdId.HasValue ? $"[GCD Issue ID {gcdId}]" : "");
        // Null rather than empty when there is neither variant nor tag.
        if (string.IsNullOrEmpty(cleanVariant)) return string.IsNullOrEmpty(tags) ? null : tags;
        return string.IsNullOrEmpty(tags) ? cleanVariant : $"{cleanVariant} {tags}";
    }

    /// <summary>Pulls the variant text and any tag IDs out of a notes value.</summary>
    public static (string Variant, int? IndiciaId, int? GcdId) Parse(string notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return (null, null, null);
        // With no match the group value is empty and TryParse fails, giving null; digits beyond
        // int range also give null.
        int? indicia = int.TryParse(IndiciaTag.Match(notes).Groups[1].Value, out int i) ? i : null;
        int? gcd = int.TryParse(GcdTag.Match(notes).Groups[1].Value, out int g) ? g : null;
        string rest = GcdTag.Replace(IndiciaTag.Replace(notes, ""), "");
        // Removing tags from mid-text leaves doubled spaces, which are collapsed here.
        rest = Regex.Replace(rest, @"\s{2,}", " ").Trim();
        return (ComicVariantText.Clean(rest), indicia, gcd);
    }
}
