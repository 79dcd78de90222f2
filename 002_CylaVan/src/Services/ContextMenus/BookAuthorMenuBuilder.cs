/*
 * Builds the Book Library author card menu from three caller delegates. Edit Metadata and Fetch
 * from Open Library go under Identity, Open in Explorer goes under FileOps through ExplorerHelper,
 * and Delete goes under Destructive. Every item acts on the clicked author only.
 */
using CylaVan.ViewModels.Books;

namespace CylaVan.Services.ContextMenus;

/// <summary>The author card menu of the Book Library tab.</summary>
public sealed class BookAuthorMenuBuilder : ContextMenuBuilderBase<BookAuthorCardViewModel>
{
    private readonly Action<BookAuthorCardViewModel> _editMetadata;
    private readonly Func<BookAuthorCardViewModel, Task> _fetchFromOpenLibrary;
    private readonly Func<BookAuthorCardViewModel, Task<bool>> _delete;

    public BookAuthorMenuBuilder(
        Action<BookAuthorCardViewModel> editMetadata,
        Func<BookAuthorCardViewModel, Task> fetchFromOpenLibrary,
        Func<BookAuthorCardViewModel, Task<bool>> delete)
    {
        _editMetadata = editMetadata;
        _fetchFromOpenLibrary = fetchFromOpenLibrary;
        _delete = delete;
    }

    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        BookAuthorCardViewModel target, IReadOnlyList<BookAuthorCardViewModel> selection)
    {
        yield return (MenuGroup.Identity, Item("✏ Edit Metadata", () => _editMetadata(target)));
        yield return (MenuGroup.Identity, Item("🔍 Fetch from Open Library", async () => await _fetchFromOpenLibrary(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        // The delete lambda awaits the delegate and drops its bool. DeleteLabel derives the shown
        // text from target and the base label, and OrangeRed marks the item apart.
        yield return (MenuGroup.Destructive, Item(DeleteLabel(target, "🗑 Delete Author…"),
            async () => await _delete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
