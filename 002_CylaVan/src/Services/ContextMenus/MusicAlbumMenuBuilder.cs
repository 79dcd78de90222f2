/*
 * Builds the right-click menu for a music album card by turning each action delegate passed to the
 * constructor into a labelled menu item tagged with a MenuGroup. BuildItems yields the items in a
 * fixed sequence. The reorganize and pin-toggle entries appear only when their delegates were
 * supplied. Every handler acts on the clicked target.
 */
using CylaVan.ViewModels.Music;

namespace CylaVan.Services.ContextMenus;

public sealed class MusicAlbumMenuBuilder : ContextMenuBuilderBase<MusicAlbumCardViewModel>
{
    private readonly Action<MusicAlbumCardViewModel> _editMetadata;
    private readonly Action<MusicAlbumCardViewModel> _fetchAndCompare;
    private readonly Func<MusicAlbumCardViewModel, Task> _downloadArt;
    private readonly Func<MusicAlbumCardViewModel, Task> _assignArt;
    /// <summary>
    /// Optional actions: when one of these is null, its menu item is left out entirely.
    /// </summary>
    private readonly Action<MusicAlbumCardViewModel>? _reorganize;
    private readonly Func<MusicAlbumCardViewModel, Task<bool>> _delete;
    private readonly Action<MusicAlbumCardViewModel>? _togglePin;

    public MusicAlbumMenuBuilder(
        Action<MusicAlbumCardViewModel> editMetadata,
        Action<MusicAlbumCardViewModel> fetchAndCompare,
        Func<MusicAlbumCardViewModel, Task> downloadArt,
        Func<MusicAlbumCardViewModel, Task> assignArt,
        Func<MusicAlbumCardViewModel, Task<bool>> delete,
        Action<MusicAlbumCardViewModel>? reorganize = null,
        Action<MusicAlbumCardViewModel>? togglePin = null)
    {
        _editMetadata = editMetadata;
        _fetchAndCompare = fetchAndCompare;
        _downloadArt = downloadArt;
        _assignArt = assignArt;
        _reorganize = reorganize;
        _delete = delete;
        _togglePin = togglePin;
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it. The selection list is
    /// never read, so even with several albums selected, each action applies only to target.
    /// </summary>
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        MusicAlbumCardViewModel target,
        IReadOnlyList<MusicAlbumCardViewModel> selection)
    {
        yield return (MenuGroup.Identity,
            Item("✏ Edit Metadata", () => _editMetadata(target)));
        yield return (MenuGroup.Identity,
            Item("🔍 Fetch & Compare", () => _fetchAndCompare(target)));
        yield return (MenuGroup.Art,
            Item("⬇ Download Art", async () => await _downloadArt(target)));
        yield return (MenuGroup.Art,
            Item("🖼 Assign Art…", async () => await _assignArt(target)));
        if (_reorganize is not null)
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize Files", () => _reorganize(target)));
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        // The label is chosen from IsManagedManually at build time. A menu built before a toggle
        // keeps the old wording until it is rebuilt.
        if (_togglePin is not null)
            yield return (MenuGroup.LibraryState,
                Item(target.IsManagedManually
                        ? "📌 Managed Manually — Resume Automation"
                        : "📌 Manage Manually (No Automation)",
                    () => _togglePin(target)));
        // The delete delegate's bool result is awaited and then dropped by this handler.
        // DeleteLabel receives both the target and the default text.
        yield return (MenuGroup.Destructive,
            Item(DeleteLabel(target, "🗑 Delete Album…"),
                async () => await _delete(target),
                foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
