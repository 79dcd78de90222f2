/*
 * Builds the Audiobook Library author card menu from four caller delegates plus a direct
 * ExplorerHelper call. It yields two Identity items, two FileOps items and one Destructive item,
 * in MenuGroup's declared order. Every item passes only the clicked author to its delegate, and
 * the selection list plays no part.
 */
using CylaVan.ViewModels.Audiobooks;

namespace CylaVan.Services.ContextMenus;

/// <summary>The author card menu of the Audiobook Library tab.</summary>
public sealed class AudiobookAuthorMenuBuilder : ContextMenuBuilderBase<AudiobookAuthorCardViewModel>
{
    private readonly Action<AudiobookAuthorCardViewModel> _onEditAuthor;
    private readonly Func<AudiobookAuthorCardViewModel, Task> _onFetchFromOpenLibrary;
    private readonly Func<AudiobookAuthorCardViewModel, Task<bool>> _onDelete;
    private readonly Action<AudiobookAuthorCardViewModel> _onReorganize;

    public AudiobookAuthorMenuBuilder(
        Action<AudiobookAuthorCardViewModel> onEditAuthor,
        Func<AudiobookAuthorCardViewModel, Task> onFetchFromOpenLibrary,
        Func<AudiobookAuthorCardViewModel, Task<bool>> onDelete,
        Action<AudiobookAuthorCardViewModel> onReorganize)
    {
        _onEditAuthor = onEditAuthor;
        _onFetchFromOpenLibrary = onFetchFromOpenLibrary;
        _onDelete = onDelete;
        _onReorganize = onReorganize;
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the base class enumerates it. Each lambda
    /// captures target, so FolderPath is read when the item is clicked, not when the menu is built.
    /// </summary>
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        AudiobookAuthorCardViewModel target, IReadOnlyList<AudiobookAuthorCardViewModel> selection)
    {
        yield return (MenuGroup.Identity, Item("✏ Edit Metadata", () => _onEditAuthor(target)));
        yield return (MenuGroup.Identity, Item("🔍 Fetch from Open Library", async () => await _onFetchFromOpenLibrary(target)));
        yield return (MenuGroup.FileOps, Item("📁 Reorganize Files", () => _onReorganize(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        // The lambda awaits the delete delegate and drops its bool result. DeleteLabel turns
        // target and the base text into the shown label.
        yield return (MenuGroup.Destructive, Item(DeleteLabel(target, "🗑 Delete Author…"),
            async () => await _onDelete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
