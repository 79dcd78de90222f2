using System.Text.RegularExpressions;

namespace CylaVan.Services;

/// <summary>
/// Finds copies of the same comic issue under the comics roots: archives in one series folder whose names
/// agree once the release tags are left out, such as a c2c (cover to cover) and a no-ads scan of one issue.
/// </summary>
public sealed class ComicDuplicateFinderService
{
    private static readonly string[] Extensions = [".cbz", ".cbr", ".cb7", ".cbt"];

    private static readonly Regex C2c = new(@"\bc2c\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NoAds = new(@"\bno[ ._-]?ads\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>A bracketed tag that is not a four-digit year: "(Scanner)", "[c2c]", "(digital)".</summary>
    private static readonly Regex Tag = new(@"[\(\[](?!\s*\d{4}\s*[\)\]])[^\)\]]*[\)\]]", RegexOptions.Compiled);
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);
    private static readonly Regex LeadingZeros = new(@"(?<![\p{L}\p{N}])0+(?=\d)", RegexOptions.Compiled);

    public sealed class DupFile
    {
        public string Path { get; init; } = "";
        public string FileName { get; init; } = "";
        /// <summary>"c2c", "noads" or "" when the name carries neither tag.</summary>
        public string Version { get; init; } = "";
        public long Size { get; init; }
    }

    public sealed class DupGroup
    {
        public IList<DupFile> Files { get; init; } = new List<DupFile>();
    }

    /// <summary>Groups of two or more archives holding the same issue, each group sorted by file name.</summary>
    public IEnumerable<DupGroup> Find(IEnumerable<string> roots)
    {
        var files = roots.Where(Directory.Exists)
            .SelectMany(r => Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories))
            .Where(f => Extensions.Contains(System.IO.Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return files
            .Select(f => new FileInfo(f))
            .GroupBy(f => (Folder: f.DirectoryName ?? "", Key: IssueKey(f.Name)))
            .Where(g => g.Key.Key.Length > 0 && g.Count() > 1)
            .OrderBy(g => g.Key.Key, StringComparer.Ordinal).ThenBy(g => g.Key.Folder, StringComparer.Ordinal)
            .Select(g => new DupGroup
            {
                Files = g.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new DupFile { Path = f.FullName, FileName = f.Name, Version = VersionOf(f.Name), Size = f.Length })
                    .ToList(),
            })
            .ToList();
    }

    /// <summary>"c2c" or "noads" when the file name says so, else "".</summary>
    internal static string VersionOf(string fileName) =>
        C2c.IsMatch(fileName) ? "c2c" : NoAds.IsMatch(fileName) ? "noads" : "";

    /// <summary>
    /// The name with its extension, version words and non-year tags removed, lower-cased, runs of
    /// punctuation made one space and leading zeros dropped: "Saga 001 (2012) (c2c) (Scanner).cbz"
    /// and "Saga #1 (2012) [noads].cbr" both give "saga 1 2012" (the "#" is dropped too).
    /// </summary>
    internal static string IssueKey(string fileName)
    {
        var s = System.IO.Path.GetFileNameWithoutExtension(fileName);
        s = Tag.Replace(s, " ");
        s = C2c.Replace(s, " ");
        s = NoAds.Replace(s, " ");
        s = NonWord.Replace(s, " ");
        s = LeadingZeros.Replace(s, "");
        return string.Join(' ', s.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
