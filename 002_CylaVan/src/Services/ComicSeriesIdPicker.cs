using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>
/// State bundle for the three ID boxes. Replaced as a whole via <c>with</c>
/// after each pick. Provider key (metron | comicvine | indicia) names the
/// field that changed.
/// </summary>
public readonly record struct SeriesIdBoxes(string Metron, string ComicVine, string Indicia);

/// <summary>
/// State bundle for the series text boxes.
/// </summary>
public readonly record struct SeriesTextBoxes(
    string Name, string Publisher, string Year, string Description);

/// <summary>
/// Helpers for the per-source series ID pick flow.
/// </summary>
public static class ComicSeriesIdPicker
{
    /// <summary>
    /// Provider key → <see cref="SeriesIdField"/>, case-insensitive. Returns
    /// <see cref="SeriesIdField.None"/> for unknown keys so callers can no-op
    /// without an exception.
    /// </summary>
    public static SeriesIdField MapProviderToField(string providerKey)
    {
        // Trim lets keys with stray whitespace still match. The null-conditional turns a null key
        // into a null string, which matches nothing and returns None.
        var key = providerKey?.Trim();
        if (string.Equals(key, "metron", StringComparison.OrdinalIgnoreCase))
            return SeriesIdField.Metron;
        if (string.Equals(key, "comicvine", StringComparison.OrdinalIgnoreCase))
            return SeriesIdField.ComicVine;
        if (string.Equals(key, "indicia", StringComparison.OrdinalIgnoreCase))
            return SeriesIdField.Indicia;
        return SeriesIdField.None;
    }

    /// <summary>
    /// Apply a single-provider pick. Other fields stay unchanged. Unknown
    /// provider keys return <paramref name="current"/> as-is.
    /// </summary>
    public static SeriesIdBoxes ApplyPick(SeriesIdBoxes current, string providerKey, string providerId)
    {
        // Only the field named by the key is replaced, through a with-copy. The other two keep
        // their current values, and an unknown key returns the input unchanged.
        switch (MapProviderToField(providerKey))
        {
            case SeriesIdField.Metron:
                return current with { Metron = providerId };
            case SeriesIdField.ComicVine:
                return current with { ComicVine = providerId };
            case SeriesIdField.Indicia:
                return current with { Indicia = providerId };
            default:
                return current;
        }
    }

    /// <summary>
    /// Pinned→keep the original ID, unpinned→overwrite with the picked one.
    /// </summary>
    public static string IndiciaBoxForPick(bool pinned, string original, string pickedId)
        => pinned ? original : pickedId;

    /// <summary>
    /// Map a <see cref="ComicLibraryEntry"/> into the series text boxes. Year
    /// prefers <see cref="ComicLibraryEntry.SeriesStartYear"/> and falls back to
    /// <see cref="ComicLibraryEntry.CoverYear"/> only when the series start year
    /// is missing.
    /// </summary>
    public static SeriesTextBoxes TextBoxesFromEntry(ComicLibraryEntry e)
    {
        // The cover year is used only when SeriesStartYear is null; a value present in
        // SeriesStartYear is never overridden. If both are null, Year becomes an empty string.
        var year = e.SeriesStartYear ?? e.CoverYear;
        // Every null text column is turned into an empty string, so the boxes always hold non-null
        // text.
        return new SeriesTextBoxes(
            Name: e.SeriesName ?? "",
            Publisher: e.Publisher ?? "",
            Year: year?.ToString() ?? "",
            Description: e.Description ?? "");
    }

    /// <summary>
    /// Map a <see cref="ComicLibraryEntry"/> into the three ID boxes, read
    /// straight off the entity columns.
    /// </summary>
    public static SeriesIdBoxes BoxesFromEntry(ComicLibraryEntry e)
        => new(
            Metron: e.MetronSeriesId,
            ComicVine: e.ComicVineSeriesId,
            Indicia: e.IndiciaSeriesId);
}
