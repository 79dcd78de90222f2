namespace CylaVan.Services;

/// <summary>
/// What a series search decided: no candidate at all, one candidate chosen, or several (or only weak)
/// candidates left for the operator to pick from.
/// </summary>
public enum VolumeChoice
{
    NoMatch,
    Chosen,
    Ambiguous
}
