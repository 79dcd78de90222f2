/*
 * Maps the seventeen delegates of Actions onto a series card menu, one item per delegate, tagged
 * Identity, Art, FileOps, Export, BulkOps, LibraryState and Destructive in that declared order.
 * The fetch, quality-lock and manual-management labels are picked from the series' SourceEntry
 * while the iterator runs, so they show those flags as they stood at build time. Open in Explorer
 * is the one item that calls ExplorerHelper instead of a supplied delegate.
 */
using System.Windows.Controls;
using System.Windows.Media;
using CylaVan.ViewModels.Tv;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Grouped context menu for a series card or row. The caller supplies the actions, so this
/// builder needs no window plumbing. Every item acts on the right-clicked series only.
/// </summary>
public sealed class TvSeriesMenuBuilder : ContextMenuBuilderBase<TvSeriesCardViewModel>
{
    /// <summary>
    /// Held whole; each item lambda reads its delegate from here when clicked.
    /// </summary>
    private readonly Actions _a;

    public TvSeriesMenuBuilder(Actions actions) => _a = actions;

    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        TvSeriesCardViewModel target, IReadOnlyList<TvSeriesCardViewModel> selection)
    {
        // Read once when enumeration starts. The Explorer lambda captures this entry rather than
        // target, so the folder comes from the SourceEntry seen at build time.
        var entry = target.SourceEntry;
        // Only the label depends on IsIdentified; identified or not, the click runs the same
        // FetchMetadata.
        yield return (MenuGroup.Identity, Item(entry.IsIdentified ? "🔄 Re-fetch Metadata…" : "🔍 Fetch Metadata…",
            async () => await _a.FetchMetadata(target)));
        yield return (MenuGroup.Identity, Item("✏ Edit Metadata", () => _a.EditMetadata(target)));
        yield return (MenuGroup.Art, Item("⬇ Download Art", async () => await _a.DownloadArt(target)));
        yield return (MenuGroup.Art, Item("🖼 Assign Art…", () => _a.AssignArt(target)));
        yield return (MenuGroup.FileOps, Item("📁 Reorganize Files", async () => await _a.Reorganize(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(entry.FolderPath)));
        // Import sits in the Export group, alongside the three export items and Flush.
        yield return (MenuGroup.Export, Item("📥 Import Metadata (tvshow.nfo)…", async () => await _a.ImportMetadata(target)));
        yield return (MenuGroup.Export, Item("Export WMC Metadata", async () => await _a.ExportWmc(target)));
        yield return (MenuGroup.Export, Item("📤 Export NFO", async () => await _a.ExportNfo(target)));
        yield return (MenuGroup.Export, Item("Export .plexmatch", async () => await _a.ExportPlexMatch(target)));
        yield return (MenuGroup.Export, Item("Flush Metadata", async () => await _a.FlushMetadata(target)));
        // Transcode, Normalize and Download Season Pack take plain Actions and run synchronously
        // on click, while Download Missing is awaited.
        yield return (MenuGroup.BulkOps, Item("🎞 Transcode Series to x265", () => _a.TranscodeSeries(target)));
        yield return (MenuGroup.BulkOps, Item("🔊 Normalize All Audio (Series)", () => _a.NormalizeAudio(target)));
        yield return (MenuGroup.BulkOps, Item("⬇ Download Missing Episodes", async () => await _a.DownloadMissing(target)));
        yield return (MenuGroup.BulkOps, Item("📦 Download Season Pack…", () => _a.DownloadPack(target)));
        // The labels show the state at build time; the actions flip it.
        yield return (MenuGroup.LibraryState, Item(
            entry.IsUpgradeLocked ? "🔓 Unlock Quality (Allow Upgrades)" : "🔒 Lock Quality (No Upgrades)",
            async () => await _a.ToggleLock(target)));
        // The two flags are read independently, so each combination produces its own pair of
        // labels.
        yield return (MenuGroup.LibraryState, Item(
            entry.IsManagedManually ? "📌 Managed Manually — Resume Automation" : "📌 Manage Manually (No Automation)",
            async () => await _a.ToggleManage(target)));
        // The bool result of Remove is discarded. True and OrangeRed are passed to Item
        // positionally.
        yield return (MenuGroup.Destructive, Item(DeleteLabel(target, "🗑 Remove Series…"),
            async () => await _a.Remove(target), true, Brushes.OrangeRed));
    }

    /// <summary>
    /// Delegates are supplied by the caller; Task-returning ones are awaited inside async lambdas.
    /// </summary>
    public record Actions(
        Func<TvSeriesCardViewModel, Task> FetchMetadata,
        Action<TvSeriesCardViewModel> EditMetadata,
        Func<TvSeriesCardViewModel, Task> Reorganize,
        Func<TvSeriesCardViewModel, Task> DownloadArt,
        Action<TvSeriesCardViewModel> AssignArt,
        Func<TvSeriesCardViewModel, Task> ExportWmc,
        Func<TvSeriesCardViewModel, Task> ExportNfo,
        Func<TvSeriesCardViewModel, Task> ExportPlexMatch,
        Action<TvSeriesCardViewModel> NormalizeAudio,
        Action<TvSeriesCardViewModel> TranscodeSeries,
        Func<TvSeriesCardViewModel, Task> DownloadMissing,
        Action<TvSeriesCardViewModel> DownloadPack,
        Func<TvSeriesCardViewModel, Task> FlushMetadata,
        Func<TvSeriesCardViewModel, Task> ToggleLock,
        Func<TvSeriesCardViewModel, Task> ToggleManage,
        Func<TvSeriesCardViewModel, Task> ImportMetadata,
        Func<TvSeriesCardViewModel, Task<bool>> Remove);
}
