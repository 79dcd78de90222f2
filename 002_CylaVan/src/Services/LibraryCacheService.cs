using System.Text.RegularExpressions;

namespace CylaVan.Services;

/// <summary>
/// Reads what a library folder's name says about the title inside it.
/// </summary>
public static class LibraryCacheService
{
    private static readonly Regex ProviderTag = new(@"[\{\[](?:tmdb|tvdb|imdb)(?:id)?[-=][^\}\]]*[\}\]]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrailingYear = new(@"^(?<title>.*?)[\s._]*[\(\[](?<year>(?:19|20)\d{2})[\)\]]\s*$", RegexOptions.Compiled);
    private static readonly Regex BareYear = new(@"^(?<title>.+?)[\s._]+(?<year>(?:19|20)\d{2})$", RegexOptions.Compiled);

    /// <summary>
    /// Splits a folder name such as "Heat (1995)", "Heat [1995] {tmdb-949}" or "Heat.1995" into its
    /// title and year. Without a year, the whole cleaned name is the title and the year is null.
    /// </summary>
    public static void ParseFolderName(string folderName, out string? title, out int? year)
    {
        year = null;
        title = null;
        if (string.IsNullOrWhiteSpace(folderName)) return;

        var name = ProviderTag.Replace(folderName, " ").Trim();
        if (!name.Contains(' ')) name = name.Replace('.', ' ');
        name = Regex.Replace(name.Replace('_', ' '), @"\s{2,}", " ").Trim();

        var m = TrailingYear.Match(name);
        if (!m.Success) m = BareYear.Match(name);
        if (m.Success && m.Groups["title"].Value.Trim().Length > 0)
        {
            year = int.Parse(m.Groups["year"].Value);
            name = m.Groups["title"].Value;
        }
        title = name.Trim(' ', '-', '.');
        if (title.Length == 0) title = null;
    }
}
