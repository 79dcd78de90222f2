/*
 * Builds the right-click menu for a music track row. It adds a batch-edit entry for multi-row
 * selections and two file actions for the clicked row.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using CylaVan.ViewModels.Music;

namespace CylaVan.Services.ContextMenus;

public sealed class MusicTrackMenuBuilder : ContextMenuBuilderBase<MusicTrackRowViewModel>
{
    public static readonly string[] BatchEditableFields =
        { "Artist", "AlbumArtist", "Album", "Year", "Genre", "Label" };

    private readonly Func<IReadOnlyList<MusicTrackRowViewModel>, Task>? _batchEdit;

    public MusicTrackMenuBuilder(Func<IReadOnlyList<MusicTrackRowViewModel>, Task>? batchEdit = null)
    {
        _batchEdit = batchEdit;
    }

    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        MusicTrackRowViewModel target,
        IReadOnlyList<MusicTrackRowViewModel> selection)
    {
        // This appears only when two or more rows are selected and a batch delegate exists. For
        // example, three selected rows give "Edit Selected (3)…", and the whole selection is
        // passed on.
        if (selection.Count > 1 && _batchEdit is not null)
            yield return (MenuGroup.Identity,
                Item($"✏ Edit Selected ({selection.Count})…", async () => await _batchEdit(selection)));
        yield return (MenuGroup.FileOps,
            Item("▶ Open File", () =>
            {
                var path = target.Source.FilePath;
                // An empty path or a missing file makes the click do nothing. UseShellExecute lets
                // the shell open the file with its associated program.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }));
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.SelectFile(target.Source.FilePath, null)));
    }
}
