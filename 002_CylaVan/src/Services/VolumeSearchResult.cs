using CylaVan.Models.Metadata;

namespace CylaVan.Services;

/// <summary>
/// What one series search produced: the choice made, the chosen candidate (if any)
/// and the candidate pool.
/// </summary>
public sealed record VolumeSearchResult(VolumeChoice Choice,
                                        ComicCandidate? Chosen,
                                        IReadOnlyList<ComicCandidate> Candidates);
