/*
 * Turns eight caller-supplied delegates into the audiobook card menu, one or two items per group
 * from Identity through Destructive, in MenuGroup's declared order. Open in Explorer calls
 * ExplorerHelper directly with the card's FolderPath. Each item hands only the clicked card to its
 * delegate; the selection list is not consulted. Delegates that return a Task are wrapped in async
 * lambdas that await them, while the Action ones run synchronously on click.
 */
using CylaVan.ViewModels.Audiobooks;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// The audiobook card menu of the Audiobook Library tab. The manage-manually label shows the state when
/// the menu is built, so the menu is rebuilt on each opening.
/// </summary>
public sealed class AudiobookBookMenuBuilder : ContextMenuBuilderBase<AudiobookCardViewModel>
{
    private readonly Action<AudiobookCardViewModel> _onOpenFetch;
    private readonly Action<AudiobookCardViewModel> _onOpenEdit;
    private readonly Func<AudiobookCardViewModel, Task> _onDownloadArt;
    private readonly Func<AudiobookCardViewModel, Task> _onAssignArt;
    private readonly Action<AudiobookCardViewModel> _onExportAudiobookshelf;
    private readonly Func<AudiobookCardViewModel, Task<bool>> _onDelete;
    private readonly Action<AudiobookCardViewModel> _onReorganize;
    private readonly Action<AudiobookCardViewModel> _onToggleManaged;

    public AudiobookBookMenuBuilder(
        Action<AudiobookCardViewModel> onOpenFetch,
        Action<AudiobookCardViewModel> onOpenEdit,
        Func<AudiobookCardViewModel, Task> onDownloadArt,
        Func<AudiobookCardViewModel, Task> onAssignArt,
        Action<AudiobookCardViewModel> onExportAudiobookshelf,
        Func<AudiobookCardViewModel, Task<bool>> onDelete,
        Action<AudiobookCardViewModel> onReorganize,
        Action<AudiobookCardViewModel> onToggleManaged)
    {
        _onOpenFetch = onOpenFetch;
        _onOpenEdit = onOpenEdit;
        _onDownloadArt = onDownloadArt;
        _onAssignArt = onAssignArt;
        _onExportAudiobookshelf = onExportAudiobookshelf;
        _onDelete = onDelete;
        _onReorganize = onReorganize;
        _onToggleManaged = onToggleManaged;
    }

    /// <summary>
    /// Because this is an iterator, IsManagedManually is read only when enumeration reaches the
    /// LibraryState item. A menu enumerated once keeps that label even after the toggle flips the
    /// flag.
    /// </summary>
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        AudiobookCardViewModel target, IReadOnlyList<AudiobookCardViewModel> selection)
    {
        yield return (MenuGroup.Identity, Item("🔍 Open & Fetch", () => _onOpenFetch(target)));
        yield return (MenuGroup.Identity, Item("✏ Open / Edit", () => _onOpenEdit(target)));
        yield return (MenuGroup.Art, Item("⬇ Download Art", async () => await _onDownloadArt(target)));
        yield return (MenuGroup.Art, Item("🖼 Assign Art…", async () => await _onAssignArt(target)));
        yield return (MenuGroup.FileOps, Item("📁 Reorganize Files", () => _onReorganize(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        yield return (MenuGroup.Export, Item("📤 Export Audiobookshelf metadata.json", () => _onExportAudiobookshelf(target)));
        // Both label variants call the same _onToggleManaged; the text only says which way the
        // toggle will go. For example, a card with IsManagedManually true shows Resume Automation.
        yield return (MenuGroup.LibraryState, Item(target.IsManagedManually
                ? "📌 Managed Manually — Resume Automation"
                : "📌 Manage Manually (No Automation)",
            () => _onToggleManaged(target)));
        // The delegate returns Task<bool>, but the lambda discards the result. OrangeRed sets the
        // item apart from the rest of the menu.
        yield return (MenuGroup.Destructive, Item(DeleteLabel(target, "🗑 Delete Audiobook…"),
            async () => await _onDelete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
