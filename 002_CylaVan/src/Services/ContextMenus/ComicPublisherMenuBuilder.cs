/*
 * Yields a publisher's menu: set and clear image under Art, Reorganize and Open in Explorer under
 * FileOps, then Delete under Destructive. Reorganize appears only when a delegate is supplied.
 * Each item acts on the clicked publisher alone; selection is ignored.
 */
using System.Windows.Controls;
using CylaVan.ViewModels.Comics;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Context menu for a comic publisher card or row: its image (set, clear), reorganize, open in
/// Explorer and delete. Clear Image is enabled only when the folder has an image, found through
/// onPublisherFindArt when the menu is built.
/// </summary>
public sealed class ComicPublisherMenuBuilder : ContextMenuBuilderBase<ComicPublisherCardViewModel>
{
    private readonly Action<ComicPublisherCardViewModel> _assignArt;
    private readonly Action<ComicPublisherCardViewModel> _clearArt;
    private readonly Func<string, string?> _findArt;
    private readonly Func<ComicPublisherCardViewModel, Task<bool>> _delete;
    /// <summary>
    /// Null when the constructor's optional onReorganizePublisher is left at its default.
    /// </summary>
    private readonly Action<ComicPublisherCardViewModel>? _reorganize;

    public ComicPublisherMenuBuilder(
        Action<ComicPublisherCardViewModel> onPublisherAssignArt,
        Action<ComicPublisherCardViewModel> onPublisherClearArt,
        Func<string, string?> onPublisherFindArt,
        Func<ComicPublisherCardViewModel, Task<bool>> onDeletePublisher,
        Action<ComicPublisherCardViewModel>? onReorganizePublisher = null)
    {
        _assignArt = onPublisherAssignArt;
        _clearArt = onPublisherClearArt;
        _findArt = onPublisherFindArt;
        _delete = onDeletePublisher;
        _reorganize = onReorganizePublisher;
    }

    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        ComicPublisherCardViewModel target,
        IReadOnlyList<ComicPublisherCardViewModel> selection)
    {
        yield return (MenuGroup.Art,
            Item("🖼 Set / Replace Publisher Image…", () => _assignArt(target)));
        // _findArt runs each time the iterator reaches this item, and any non-null path enables
        // Clear. The clear action itself does not check again.
        yield return (MenuGroup.Art,
            Item("✕ Clear Publisher Image", () => _clearArt(target), enabled: _findArt(target.FolderPath) != null));

        // With no reorganize delegate the item is left out rather than disabled, so FileOps shows
        // only Open in Explorer.
        if (_reorganize != null)
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize Files", () => _reorganize(target)));
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));

        // The bool from _delete is discarded. DeleteLabel builds the text from target and the base
        // label.
        yield return (MenuGroup.Destructive,
            Item(DeleteLabel(target, "🗑 Delete Publisher…"),
                async () => await _delete(target),
                foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
