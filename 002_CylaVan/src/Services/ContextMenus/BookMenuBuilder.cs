/*
 * Builds the Book Library card menu from seven caller delegates, grouped Identity, Art, FileOps,
 * LibraryState and Destructive in MenuGroup's declared order, with no Export item. For books,
 * Reorganize returns a Task, so its item awaits the delegate. Open in Explorer goes straight to
 * ExplorerHelper with the card's FolderPath.
 */
using CylaVan.ViewModels.Books;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// The book card menu of the Book Library tab. The manage-manually label shows the state when the menu
/// is built, so the menu is rebuilt on each opening.
/// </summary>
public sealed class BookMenuBuilder : ContextMenuBuilderBase<BookCardViewModel>
{
    private readonly Action<BookCardViewModel> _openFetch;
    private readonly Action<BookCardViewModel> _openEdit;
    private readonly Func<BookCardViewModel, Task> _reorganize;
    private readonly Func<BookCardViewModel, Task> _downloadArt;
    private readonly Func<BookCardViewModel, Task> _assignArt;
    private readonly Func<BookCardViewModel, Task<bool>> _delete;
    private readonly Action<BookCardViewModel> _toggleManaged;

    public BookMenuBuilder(
        Action<BookCardViewModel> openFetch,
        Action<BookCardViewModel> openEdit,
        Func<BookCardViewModel, Task> reorganize,
        Func<BookCardViewModel, Task> downloadArt,
        Func<BookCardViewModel, Task> assignArt,
        Func<BookCardViewModel, Task<bool>> delete,
        Action<BookCardViewModel> toggleManaged)
    {
        _openFetch = openFetch;
        _openEdit = openEdit;
        _reorganize = reorganize;
        _downloadArt = downloadArt;
        _assignArt = assignArt;
        _delete = delete;
        _toggleManaged = toggleManaged;
    }

    /// <summary>
    /// Enumeration is lazy: target.IsManagedManually is read when the iterator reaches the
    /// LibraryState item. FolderPath is read only when Open in Explorer is clicked, because the
    /// lambda captures target.
    /// </summary>
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        BookCardViewModel target, IReadOnlyList<BookCardViewModel> selection)
    {
        yield return (MenuGroup.Identity, Item("🔍 Open & Fetch", () => _openFetch(target)));
        yield return (MenuGroup.Identity, Item("✏ Open / Edit", () => _openEdit(target)));
        yield return (MenuGroup.Art, Item("⬇ Download Art", async () => await _downloadArt(target)));
        yield return (MenuGroup.Art, Item("🖼 Assign Art…", async () => await _assignArt(target)));
        yield return (MenuGroup.FileOps, Item("📁 Reorganize Folder…", async () => await _reorganize(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        // One delegate serves both labels. A card already managed manually shows Resume
        // Automation, and the same click flips it back.
        yield return (MenuGroup.LibraryState, Item(target.IsManagedManually
                ? "📌 Managed Manually — Resume Automation"
                : "📌 Manage Manually (No Automation)",
            () => _toggleManaged(target)));
        // The menu ignores the bool that _delete returns.
        yield return (MenuGroup.Destructive, Item(DeleteLabel(target, "🗑 Delete Book…"),
            async () => await _delete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
