namespace CylaVan.Services.ContextMenus;

/// <summary>
/// The groups of a context menu, laid out in this order with a separator between them.
/// </summary>
public enum MenuGroup
{
    Identity,
    Art,
    FileOps,
    Export,
    BulkOps,
    LibraryState,
    Destructive
}
