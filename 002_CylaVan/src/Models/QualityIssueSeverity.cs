namespace CylaVan.Models;

/// <summary>
/// How a file's quality issues can be dealt with: not at all needed, by an automatic repair, or only by hand.
/// </summary>
public enum QualityIssueSeverity
{
    None,
    Repairable,
    ManualOnly
}
