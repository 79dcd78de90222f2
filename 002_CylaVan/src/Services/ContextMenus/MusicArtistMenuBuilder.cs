/*
 * Builds the right-click menu for a music artist card. It works the same way as the album builder,
 * with a smaller set of actions: edit, fetch, optional reorganize, open folder and delete. Each
 * item calls a delegate supplied at construction with the clicked target.
 */
using CylaVan.ViewModels.Music;

namespace CylaVan.Services.ContextMenus;

public sealed class MusicArtistMenuBuilder : ContextMenuBuilderBase<MusicArtistCardViewModel>
{
    private readonly Action<MusicArtistCardViewModel> _editMetadata;
    private readonly Func<MusicArtistCardViewModel, Task> _fetchMetadata;
    /// <summary>
    /// When this is null, no "Reorganize Files" entry is produced.
    /// </summary>
    private readonly Action<MusicArtistCardViewModel>? _reorganize;
    private readonly Func<MusicArtistCardViewModel, Task<bool>> _delete;

    public MusicArtistMenuBuilder(
        Action<MusicArtistCardViewModel> editMetadata,
        Func<MusicArtistCardViewModel, Task> fetchMetadata,
        Func<MusicArtistCardViewModel, Task<bool>> delete,
        Action<MusicArtistCardViewModel>? reorganize = null)
    {
        _editMetadata = editMetadata;
        _fetchMetadata = fetchMetadata;
        _reorganize = reorganize;
        _delete = delete;
    }

    /// <summary>
    /// The selection list goes unused, so every action applies to the right-clicked artist only.
    /// Items are produced lazily as the caller enumerates.
    /// </summary>
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        MusicArtistCardViewModel target,
        IReadOnlyList<MusicArtistCardViewModel> selection)
    {
        yield return (MenuGroup.Identity,
            Item("✏ Edit Metadata", () => _editMetadata(target)));
        // Unlike the album builder's synchronous fetch action, this one is awaited inside an async
        // handler.
        yield return (MenuGroup.Identity,
            Item("🔍 Fetch Metadata", async () => await _fetchMetadata(target)));
        if (_reorganize is not null)
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize Files", () => _reorganize(target)));
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));
        // The bool returned by the delete delegate is not used here, and the label text passes
        // through DeleteLabel together with the target.
        yield return (MenuGroup.Destructive,
            Item(DeleteLabel(target, "🗑 Delete Artist…"),
                async () => await _delete(target),
                foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
