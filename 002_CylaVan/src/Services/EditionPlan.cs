namespace CylaVan.Services;

/// <summary>A file on disk with its size, for edition detection.</summary>
public sealed record EditionFile(string Path, string FileName, long Size);

/// <summary>
///     One edition file's rename for export: the source path, the destination file, and the
///     sidecar files renamed along with it.
/// </summary>
public sealed record EditionRename(
    string From,
    string To,
    IReadOnlyList<(string From, string To)> Sidecars);

/// <summary>
///     The result of planning edition detection: the renames to apply and the files that still
///     need an edition.
/// </summary>
public sealed record EditionPlan(IReadOnlyList<EditionRename> Renames, IReadOnlyList<string> NeedsEdition);
