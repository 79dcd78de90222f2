namespace CylaVan.Services;

/// <summary>Result of saving an episode's editions under a main edition.</summary>
/// <param name="Error">Failure message, or null on success.</param>
/// <param name="MainEdition">The saved main edition.</param>
/// <param name="Notes">Notes about the save.</param>
public sealed record EditionSaveResult(string? Error, string? MainEdition, IReadOnlyList<string> Notes);

/// <summary>One holder of editions for an episode.</summary>
/// <param name="FileName">The file name.</param>
/// <param name="Edition">The edition text, or null.</param>
/// <param name="Size">The size in bytes.</param>
public sealed record EditionSummary(string FileName, string? Edition, long Size);

/// <summary>Result of applying an edition set to an episode's files.</summary>
/// <param name="Skipped">Entries that could not be applied.</param>
/// <param name="Moved">(From, To) moves.</param>
public sealed record EditionApplyResult(IReadOnlyList<string> Skipped, IReadOnlyList<(string From, string To)> Moved);
