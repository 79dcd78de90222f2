namespace CylaVan.Services;

/// <summary>
/// What to do when a file is about to land on a different file of the same name.
/// </summary>
public enum MkvConflictChoice
{
    Replace,
    KeepBoth,
    Skip
}
