/*
 * Builds the right-click menu for a single comic issue row. Which items it shows depends on
 * whether the issue has a file on disk and how many rows are selected. The constructor only stores
 * the callbacks the caller supplies. BuildItems yields (group, item) pairs, which the base Build
 * collects by MenuGroup and separates with dividers. Each item, when clicked, just invokes one
 * stored callback with the target row, or with the whole selection for batch edit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using CylaVan.ViewModels.Comics;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Context menu for a comic issue row. Hand the VM's own callbacks to the constructor
/// and call <see cref="ContextMenuBuilderBase{T}.Build"/> from the row's
/// <c>PreviewMouseRightButtonDown</c> handler (set <c>e.Handled = true</c> first).
/// </summary>
public sealed class ComicIssueMenuBuilder : ContextMenuBuilderBase<ComicIssueRowViewModel>
{
    public static readonly string[] BatchEditableFields =
    {
        "Writer", "Penciller", "Inker", "Colorist", "Letterer", "CoverArtist", "Editor",
        "Genre", "ComicFormat", "Variant", "StoryArc",
        "Teams", "Locations", "Characters"
    };

    private readonly Action<ComicIssueRowViewModel> _editMetadata,
        _save, _openFile, _addToWantList, _searchForIssue;
    private readonly Action<ComicIssueRowViewModel>? _reorganize;
    private readonly Func<ComicIssueRowViewModel, Task> _fetchMetadata;
    private readonly Func<ComicIssueRowViewModel, Task<bool>> _delete;
    private readonly Func<IReadOnlyList<ComicIssueRowViewModel>, Task>? _batchEdit;

    public ComicIssueMenuBuilder(
        Action<ComicIssueRowViewModel> editMetadata,
        Func<ComicIssueRowViewModel, Task> fetchMetadata,
        Action<ComicIssueRowViewModel> save,
        Action<ComicIssueRowViewModel> openFile,
        Action<ComicIssueRowViewModel> addToWantList,
        Action<ComicIssueRowViewModel> searchForIssue,
        Func<ComicIssueRowViewModel, Task<bool>> delete,
        Func<IReadOnlyList<ComicIssueRowViewModel>, Task>? batchEdit = null,
        Action<ComicIssueRowViewModel>? reorganize = null)
    {
        _editMetadata = editMetadata; _fetchMetadata = fetchMetadata; _save = save;
        _reorganize = reorganize; _openFile = openFile; _addToWantList = addToWantList;
        _searchForIssue = searchForIssue; _delete = delete; _batchEdit = batchEdit;
    }

    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        ComicIssueRowViewModel target,
        IReadOnlyList<ComicIssueRowViewModel> selection)
    {
        // A null or empty FilePath marks an issue with no file. In that case the file operations
        // are hidden and the want-list and search items are shown instead.
        bool missing = string.IsNullOrEmpty(target.SourceEntry.FilePath);

        // Single-issue metadata items need an existing file and at most one selected row. With a
        // multi-row selection they give way to the batch item below.
        if (!missing && selection.Count <= 1)
        {
            yield return (MenuGroup.Identity, Item("✏ Edit Metadata", () => _editMetadata(target)));
            yield return (MenuGroup.Identity, Item("🔍 Fetch Metadata…", () => _fetchMetadata(target)));
        }
        // Batch edit needs more than one selected row and a supplied batchEdit callback. For
        // example, 3 selected rows give "✏ Edit Selected (3)…", and the callback receives the
        // whole selection rather than the target.
        if (selection.Count > 1 && _batchEdit != null)
            yield return (MenuGroup.Identity,
                Item($"✏ Edit Selected ({selection.Count})…", () => _batchEdit(selection)));

        if (!missing)
        {
            yield return (MenuGroup.FileOps, Item("💾 Save", () => _save(target)));
            // This item appears for every file-backed issue, but clicking it does nothing when no
            // reorganize callback was passed to the constructor.
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize File", () => _reorganize?.Invoke(target)));
            yield return (MenuGroup.FileOps, Item("▶ Open File", () => _openFile(target)));
        }
        // Offered even when the file is missing, because it only needs the entry's FolderPath.
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.SourceEntry.FolderPath)));

        if (missing)
        {
            yield return (MenuGroup.LibraryState,
                Item("➕ Add to Want List", () => _addToWantList(target)));
            yield return (MenuGroup.LibraryState,
                Item("🔎 Search for Issue", () => _searchForIssue(target)));
        }

        // Delete is offered in every case under a fixed label, so the base IsOffline wording is
        // not applied here. The Task<bool> from _delete goes through the Func<Task> Item overload,
        // and its bool result is not used.
        yield return (MenuGroup.Destructive,
            Item("🗑 Delete Issue…", () => _delete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }
}
