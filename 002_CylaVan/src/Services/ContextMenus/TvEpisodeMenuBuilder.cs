/*
 * Builds the context menu entries for a TV episode row as (group, item) pairs, which the base
 * builder consumes. Each entry's handler calls a delegate from the injected Actions record, so the
 * hosting panel supplies the behaviour. The selection size decides which entries appear:
 * single-item editing entries show for zero or one selected row, and the batch entry only for
 * more. The file path is checked once per build, and that result gates the file-dependent entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using CylaVan.ViewModels.Tv;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Context menu builder for TV episode tree rows.
/// </summary>
public sealed class TvEpisodeMenuBuilder : ContextMenuBuilderBase<TvEpisodeRowViewModel>
{
    /// <summary>
    /// Every handler except batch edit acts on the clicked row through these delegates.
    /// </summary>
    private readonly Actions _a;
    /// <summary>
    /// Called only when "Open in Explorer" is clicked, so the folder is read at click time rather
    /// than when the menu is built.
    /// </summary>
    private readonly Func<string> _getSeriesFolder;

    /// <summary>
    /// Fields that support batch editing via the "Edit Selected…" dialog.
    /// </summary>
    public static readonly string[] BatchEditableFields = ["Rating"];

    public TvEpisodeMenuBuilder(Actions actions, Func<string> getSeriesFolder)
    {
        _a = actions;
        _getSeriesFolder = getSeriesFolder;
    }

    /// <summary>
    /// This is an iterator, so entries are produced as the caller enumerates. A selection count of
    /// 0 is treated the same as a single selection.
    /// </summary>
    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        TvEpisodeRowViewModel target, IReadOnlyList<TvEpisodeRowViewModel> selection)
    {
        // ── Identity (single-select only) ────────────────────────────────────
        if (selection.Count <= 1)
        {
            yield return (MenuGroup.Identity,    Item("✏ Edit Metadata",                   () => _a.EditEpisode(target)));
            yield return (MenuGroup.Identity,    Item("🔍 Fetch & Compare",                () => _a.FetchAndCompare(target)));
            yield return (MenuGroup.Identity,    Item("🔍 Fetch Metadata…",                () => _a.FetchMetadata(target)));
        }

        // ── Bulk identity ops (multi-select only) ────────────────────────────
        if (selection.Count > 1 && _a.BatchEdit != null)
            yield return (MenuGroup.Identity,    Item($"✏ Edit Selected ({selection.Count})…", () => _a.BatchEdit(selection)));

        // ── File ops ─────────────────────────────────────────────────────────
        if (_a.ReorganizeFiles != null)
            yield return (MenuGroup.FileOps, Item("📁 Reorganize Files", () => _a.ReorganizeFiles(target)));

        // The path is captured once, so the Explorer handler uses the path as it was when the menu
        // was built.
        string fp_ = target.Source.FilePath;
        // An empty or null path short-circuits without a disk check. A path whose file has been
        // removed also yields false.
        bool hasFile_ = !string.IsNullOrEmpty(fp_) && File.Exists(fp_);

        // The existence result is passed as Item's third argument for each file-dependent entry.
        yield return (MenuGroup.FileOps, Item("▶ Open File", () => _a.OpenFile(target), hasFile_));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.SelectFile(fp_, _getSeriesFolder())));

        // ── Bulk ops ─────────────────────────────────────────────────────────
        yield return (MenuGroup.BulkOps, Item("🎞 Transcode to x265",  () => _a.TranscodeEpisode(target), hasFile_));
        yield return (MenuGroup.BulkOps, Item("🩹 Assess and Repair",  () => _a.AssessAndRepair(target),  hasFile_));
        yield return (MenuGroup.BulkOps, Item("🔊 Normalize Audio",   () => _a.NormalizeAudio(target),   hasFile_));

        // Track editing is offered only for a single row, like the metadata entries.
        if (selection.Count <= 1)
            yield return (MenuGroup.BulkOps, Item("🎚 Edit Tracks",         () => _a.EditTracks(target),      hasFile_));

        // This entry is added only for an existing file that ConvertToMkvService reports as
        // remuxable. Its flag is therefore the constant true.
        if (hasFile_ && ConvertToMkvService.IsRemuxable(fp_))
            yield return (MenuGroup.BulkOps, Item("📦 Convert to MKV",     () => _a.ConvertToMkv(target),    true));

        // ── Library state ────────────────────────────────────────────────────
        yield return (MenuGroup.LibraryState, Item("🚫 Exclude Episode from Scans", () => _a.SetExcluded(target, true),  true));
        // Both the exclude and include entries are always added. They differ only in the boolean
        // passed to SetExcluded.
        yield return (MenuGroup.LibraryState, Item("✅ Include Episode in Scans",   () => _a.SetExcluded(target, false), true));

        // ── Destructive ──────────────────────────────────────────────────────
        yield return (MenuGroup.Destructive, Item("🗑 Delete Episode…", () => _a.Delete(target), foreground: System.Windows.Media.Brushes.OrangeRed));
    }

    /// <summary>Per-panel action delegates.</summary>
    public record Actions(
        Action<TvEpisodeRowViewModel>          EditEpisode,
        Func<TvEpisodeRowViewModel, Task>      FetchAndCompare,
        Func<TvEpisodeRowViewModel, Task>      FetchMetadata,
        Func<TvEpisodeRowViewModel, Task>      ReorganizeFiles,
        Action<TvEpisodeRowViewModel>          OpenFile,
        Action<TvEpisodeRowViewModel>          NormalizeAudio,
        Func<TvEpisodeRowViewModel, Task>      TranscodeEpisode,
        Func<TvEpisodeRowViewModel, Task>      AssessAndRepair,
        Func<TvEpisodeRowViewModel, Task>      EditTracks,
        Func<TvEpisodeRowViewModel, Task>      ConvertToMkv,
        Action<TvEpisodeRowViewModel, bool>    SetExcluded,
        Func<TvEpisodeRowViewModel, Task<bool>> Delete,
        /// <summary>Async: opens the batch editor for the given multi-selection. Optional — null hides the item.</summary>
        Func<IReadOnlyList<TvEpisodeRowViewModel>, Task>? BatchEdit = null);
}
