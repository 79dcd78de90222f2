/*
 * Builds the right-click menu for a TV season card as a lazily produced sequence of menu items,
 * each tagged with a menu group. Every click handler passes the season card to a delegate taken
 * from the Actions record given at construction. Entries backed by a nullable delegate appear only
 * when that delegate was supplied; the other entries are yielded every time.
 */
using System.Windows.Controls;
using System.Windows.Media;
using CylaVan.ViewModels.Tv;

namespace CylaVan.Services.ContextMenus;

public sealed class TvSeasonMenuBuilder : ContextMenuBuilderBase<TvSeasonCardViewModel>
{
    private readonly Actions _a;

    public TvSeasonMenuBuilder(Actions actions) => _a = actions;

    /// <summary>
    /// As an iterator, this body runs only when the sequence is enumerated. Each lambda captures
    /// target, so a click acts on that one card only.
    /// </summary>
    protected override IEnumerable<(MenuGroup, MenuItem?)> BuildItems(
        TvSeasonCardViewModel target, IReadOnlyList<TvSeasonCardViewModel> selection)
    {
        if (_a.DownloadArt != null)
            yield return (MenuGroup.Art,
                Item("⬇ Download Season Art", async () => await _a.DownloadArt(target)));

        if (_a.AssignArt != null)
            yield return (MenuGroup.Art,
                Item("🖼 Assign Season Art…", () => _a.AssignArt(target)));

        if (_a.ReorganizeFiles != null)
            yield return (MenuGroup.FileOps,
                Item("📁 Reorganize Files", async () => await _a.ReorganizeFiles(target)));

        // This entry depends on no delegate and only needs the target's SeasonFolderPath.
        yield return (MenuGroup.FileOps,
            Item("📂 Open in Explorer", () => ExplorerHelper.OpenFolder(target.SeasonFolderPath)));

        if (_a.ExportNfo != null)
            yield return (MenuGroup.Export,
                Item("📤 Export NFO (Season)", async () => await _a.ExportNfo(target)));

        yield return (MenuGroup.BulkOps,
            Item("🎞 Transcode Season to x265", () => _a.TranscodeSeason(target)));

        yield return (MenuGroup.BulkOps,
            Item("🔊 Normalize Season Audio", () => _a.NormalizeSeasonAudio(target)));

        yield return (MenuGroup.BulkOps,
            Item("⬇ Download Missing (Season)", async () => await _a.DownloadMissingSeason(target)));

        yield return (MenuGroup.BulkOps,
            Item("📦 Download Season Pack…", () => _a.DownloadSeasonPack(target)));

        yield return (MenuGroup.BulkOps,
            Item("✏ Rename Season", () => _a.RenameSeason(target)));

        // The exclude and include entries are both yielded whatever the season's current state;
        // the bool passed to SetSeasonExcluded picks the direction.
        yield return (MenuGroup.LibraryState,
            Item("🚫 Exclude Season from Scans", () => _a.SetSeasonExcluded(target, true)));

        yield return (MenuGroup.LibraryState,
            Item("✅ Include Season in Scans", () => _a.SetSeasonExcluded(target, false)));

        // Delete comes last in its own group, and its OrangeRed foreground sets it apart from the
        // other entries.
        if (_a.DeleteSeason != null)
            yield return (MenuGroup.Destructive,
                Item("🗑 Delete Season…", async () => await _a.DeleteSeason(target), foreground: Brushes.OrangeRed));
    }

    /// <summary>
    /// Nullable delegates mark optional entries that BuildItems skips when they are null; the
    /// non-nullable delegates back entries shown on every menu.
    /// </summary>
    public record Actions(
        Func<TvSeasonCardViewModel, Task>? DownloadArt,
        Action<TvSeasonCardViewModel>? AssignArt,
        Func<TvSeasonCardViewModel, Task>? ReorganizeFiles,
        Func<TvSeasonCardViewModel, Task>? ExportNfo,
        Action<TvSeasonCardViewModel> NormalizeSeasonAudio,
        Action<TvSeasonCardViewModel> TranscodeSeason,
        Func<TvSeasonCardViewModel, Task> DownloadMissingSeason,
        Action<TvSeasonCardViewModel> DownloadSeasonPack,
        Action<TvSeasonCardViewModel> RenameSeason,
        Action<TvSeasonCardViewModel, bool> SetSeasonExcluded,
        Func<TvSeasonCardViewModel, Task<bool>>? DeleteSeason);
}
