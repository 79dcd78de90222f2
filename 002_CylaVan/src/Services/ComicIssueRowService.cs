using System.Text.RegularExpressions;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>
/// Makes sure every comic archive in a series folder has its issue row, so a sync has local rows to
/// fill. Existing rows are left as they are.
/// </summary>
public static class ComicIssueRowService
{
    private static readonly string[] Extensions = [".cbz", ".cbr", ".cb7", ".cbt"];
    /// <summary>"Saga #012" gives 12; without a "#", the last number outside brackets: "Saga v2 012 (2012)" gives 12.</summary>
    private static readonly Regex HashNumber = new(@"#\s*0*(\d+(?:\.\d+)?[a-z]?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Brackets = new(@"[\(\[][^\)\]]*[\)\]]", RegexOptions.Compiled);
    private static readonly Regex Number = new(@"(?<![\p{L}\d.])0*(\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <summary>
    /// Adds a row for each archive directly in <paramref name="folderPath"/> that has none (matched by
    /// file path, ignoring case), numbered from its file name. Returns how many rows were added.
    /// </summary>
    public static Task<int> EnsureRowsAsync(MediaDbContextFactory factory, string folderPath, string? seriesName,
        string? publisher, int? seriesId, Action<string> log, CancellationToken ct) => Task.Run(() =>
    {
        if (!Directory.Exists(folderPath)) return 0;
        var files = Directory.EnumerateFiles(folderPath)
            .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (files.Count == 0) return 0;

        using var db = factory.Create();
        var known = db.Comics.Where(c => c.FilePath != null).Select(c => c.FilePath!).ToList()
            .Select(LibraryPaths.Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = string.IsNullOrWhiteSpace(seriesName) ? Path.GetFileName(folderPath.TrimEnd('\\', '/')) : seriesName;

        int added = 0;
        foreach (var file in files.Where(f => !known.Contains(LibraryPaths.Normalize(f))))
        {
            ct.ThrowIfCancellationRequested();
            db.Comics.Add(new DbComic
            {
                SeriesName = name,
                ComicSeriesId = seriesId,
                Publisher = publisher,
                IssueNumber = IssueNumberOf(Path.GetFileNameWithoutExtension(file)),
                FolderPath = folderPath,
                FilePath = file,
                LastUpdated = DateTime.UtcNow,
            });
            added++;
        }
        if (added > 0)
        {
            db.SaveChanges();
            log($"[ComicOps] Added {added} issue row(s) for \"{name}\"");
        }
        return added;
    }, ct);

    /// <summary>The issue number a file name carries, or null.</summary>
    internal static string? IssueNumberOf(string name)
    {
        var m = HashNumber.Match(name);
        if (m.Success) return m.Groups[1].Value;
        var numbers = Number.Matches(Brackets.Replace(name, " "));
        return numbers.Count > 0 ? numbers[^1].Groups[1].Value : null;
    }
}
