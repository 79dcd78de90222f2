/*
 * Builds the right-click menu for a comic series card in the library grid. The constructor stores
 * the callbacks, and the reorganize and pin entries appear only when their optional callbacks were
 * supplied. BuildItems yields grouped items that the base Build orders and separates. The
 * selection list is never read, so every action works on the clicked card alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using CylaVan.ViewModels.Comics;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Context menu for a comic series card (library grid).
/// Hand the VM's own callbacks to the constructor and call
/// <see cref="ContextMenuBuilderBase{T}.Build"/> from the card's
/// <c>PreviewMouseRightButtonDown</c> handler (set <c>e.Handled = true</c> first).
/// </summary>
public sealed class ComicSeriesMenuBuilder : ContextMenuBuilderBase<ComicSeriesCardViewModel>
{
    private readonly Action<ComicSeriesCardViewModel> _editSeries;
    private readonly Action<ComicSeriesCardViewModel>? _reorganize;
    private readonly Func<ComicSeriesCardViewModel, Task<bool>> _delete;
    private readonly Action<ComicSeriesCardViewModel>? _togglePin;

    public ComicSeriesMenuBuilder(
        Action<ComicSeriesCardViewModel> editSeries,
        Func<ComicSeriesCardViewModel, Task<bool>> delete,
        Action<ComicSeriesCardViewModel>? reorganize = null,
        Action<ComicSeriesCardViewModel>? togglePin = null)
    {
        _editSeries = editSeries;
        _reorganize = reorganize;
        _delete = delete;
        _togglePin = togglePin;
    }

    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        ComicSeriesCardViewModel target,
        IReadOnlyList<ComicSeriesCardViewModel> selection)
    {
        yield return (MenuGroup.Identity,
            Item("✏ Edit Metadata", () => _editSeries(target)));

        // Unlike the issue menu, a missing reorganize callback removes the entry entirely instead
        // of leaving an item that does nothing.
        if (_reorganize != null)
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize Files", () => _reorganize(target)));

        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.FolderPath)));

        // The label is chosen from the card's current IsManagedManually value when the menu is
        // built, so a manually managed card offers to resume automation. Both labels call the same
        // toggle callback.
        if (_togglePin != null)
            yield return (MenuGroup.LibraryState,
                Item(target.IsManagedManually
                    ? "📌 Managed Manually — Resume Automation"
                    : "📌 Manage Manually (No Automation)",
                    () => _togglePin(target)));

        // DeleteLabel switches to the "Remove from Library (drive offline)…" wording when the base
        // IsOffline predicate returns true for this card. The click still awaits the same delete
        // callback either way.
        yield return (MenuGroup.Destructive,
            Item(DeleteLabel(target, "🗑 Delete Series…"),
                async () => await _delete(target),
                foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
