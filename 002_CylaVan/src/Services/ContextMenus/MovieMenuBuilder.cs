/*
 * Yields the context menu entries for one movie card as pairs of group tag and menu item from the
 * base builder's BuildItems hook. Each item's click handler calls one delegate from the Actions
 * record passed to the constructor, and the only exception is Open in Explorer, which goes
 * straight to ExplorerHelper. The item list depends on disk and library state: Convert to MKV
 * appears only when a remuxable video file is found, and the lock and pin labels reflect the
 * entry's current flags.
 */
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models;
using CylaVan.ViewModels.Movies;
using WpfMenuItem = System.Windows.Controls.MenuItem;
namespace CylaVan.Services.ContextMenus;
/// <summary>Grouped context menu for a single MovieCardViewModel. Caller supplies a
/// delegate-bag of actions so this builder doesn't need to know about the window's
/// plumbing.</summary>
public sealed class MovieMenuBuilder : ContextMenuBuilderBase<MovieCardViewModel>
{
    /// <summary>
    /// Every click handler calls through this record, so it must be fully populated before any menu
    /// is built.
    /// </summary>
    private readonly Actions _a;
    public MovieMenuBuilder(Actions actions) => _a = actions;
    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)>
        BuildItems(MovieCardViewModel target, IReadOnlyList<MovieCardViewModel> selection)
    {
        // The entry is read once here; its FolderPath and flags decide the Explorer target, the
        // MKV probe and the toggle labels below.
        var entry = target.SourceEntry;
        yield return (MenuGroup.Identity, Item("✏ Edit Metadata",
            () => _a.OpenEdit(target)));
        yield return (MenuGroup.Identity, Item("🔍 Fetch & Compare",
            async () => await _a.FetchAndCompare(target)));
        yield return (MenuGroup.Identity, Item("🔍 Fetch Metadata…",
            async () => await _a.FetchMetadata(target)));
        yield return (MenuGroup.Art, Item("⬇ Download Art",
            async () => await _a.DownloadArt(target)));
        yield return (MenuGroup.Art, Item("🖼 Assign Art…",
            async () => await _a.AssignArt(target)));
        yield return (MenuGroup.Art, Item("🎨 Artwork Manager",
            () => _a.OpenArtworkManager(target)));
        yield return (MenuGroup.FileOps, Item("📁 Reorganize Files",
            async () => await _a.ReorganizeFiles(target)));
        yield return (MenuGroup.FileOps, Item("▶ Open File",
            () => _a.OpenFile(target)));
        yield return (MenuGroup.FileOps, Item("📂 Open in Explorer",
            () => ExplorerHelper.OpenFolder(entry.FolderPath)));
        yield return (MenuGroup.Export, Item("📥 Import Metadata",
            () => _a.ImportMetadata(target)));
        yield return (MenuGroup.Export, Item("Export WMC Metadata",
            async () => await _a.ExportWmc(target)));
        yield return (MenuGroup.Export, Item("📤 Export NFO",
            async () => await _a.ExportNfo(target)));
        yield return (MenuGroup.BulkOps, Item("🎞 Transcode to x265",
            async () => await _a.Transcode(target)));
        yield return (MenuGroup.BulkOps, Item("🩹 Assess and Repair",
            async () => await _a.AssessAndRepair(target)));
        yield return (MenuGroup.BulkOps, Item("🔊 Normalize Audio",
            () => _a.NormalizeAudio(target)));
        yield return (MenuGroup.BulkOps, Item("🎚 Edit Tracks",
            async () => await _a.EditTracks(target)));
        yield return (MenuGroup.BulkOps, Item("💬 Attach Subtitle File",
            async () => await _a.AttachSubtitle(target)));
        // Checks the disk each time the menu is built. If the folder is missing or holds no video
        // file, val is null and the Convert to MKV item is left out.
        var val = FindFirstVideoFile(entry.FolderPath);
        if (val != null && ConvertToMkvService.IsRemuxable(val))
        {
            yield return (MenuGroup.BulkOps, Item("📦 Convert to MKV",
                async () => await _a.ConvertToMkv(target)));
        }
        // The label offers the opposite of the current state, so an entry that is already locked
        // shows "Unlock".
        yield return (MenuGroup.LibraryState, Item(
            entry.IsUpgradeLocked ? "🔓 Unlock Quality (Allow Upgrades)" : "🔒 Lock Quality (No Upgrades)",
            async () => await _a.ToggleLock(target)));
        yield return (MenuGroup.LibraryState, Item(
            entry.IsManagedManually ? "📌 Managed Manually — Resume Automation" : "📌 Manage Manually (No Automation)",
            async () => await _a.TogglePin(target)));
        // The Delete delegate returns a Task<bool>, and awaiting it inside this lambda discards
        // that result.
        yield return (MenuGroup.Destructive, Item(
            DeleteLabel(target, "🗑 Delete Movie…"),
            async () => await _a.Delete(target), true, System.Windows.Media.Brushes.OrangeRed));
    }
    /// <summary>
    /// Returns the first match for the first extension in AppSettings.VideoExtensions that has any
    /// file, searching the whole subtree. Extension order therefore beats folder depth: with
    /// extensions [".mkv", ".avi"] and files a.avi and sub\b.mkv, it returns sub\b.mkv.
    /// </summary>
    private static string? FindFirstVideoFile(string dir)
    {
        // A missing directory returns null instead of letting GetFiles throw.
        if (!Directory.Exists(dir)) return null;
        var allExtensions = AppSettings.VideoExtensions;
        foreach (var item in allExtensions)
        {
            // Each extension triggers a separate recursive scan, so large folder trees are walked
            // up to once per extension.
            var val = Directory.GetFiles(dir, "*" + item, SearchOption.AllDirectories);
            if (val.Length != 0) return val[0];
        }
        return null;
    }
    /// <summary>
    /// Func entries are awaited inside async lambdas, while Action entries run synchronously on
    /// click.
    /// </summary>
    public record Actions(
        Func<MovieCardViewModel, Task> FetchMetadata,
        Func<MovieCardViewModel, Task> FetchAndCompare,
        Action<MovieCardViewModel> ImportMetadata,
        Action<MovieCardViewModel> OpenEdit,
        Func<MovieCardViewModel, Task> ReorganizeFiles,
        Func<MovieCardViewModel, Task> DownloadArt,
        Func<MovieCardViewModel, Task> AssignArt,
        Action<MovieCardViewModel> OpenArtworkManager,
        Func<MovieCardViewModel, Task> ExportWmc,
        Func<MovieCardViewModel, Task> ExportNfo,
        Func<MovieCardViewModel, Task> Transcode,
        Func<MovieCardViewModel, Task> AssessAndRepair,
        Action<MovieCardViewModel> NormalizeAudio,
        Func<MovieCardViewModel, Task> EditTracks,
        Func<MovieCardViewModel, Task> AttachSubtitle,
        Func<MovieCardViewModel, Task> ConvertToMkv,
        Action<MovieCardViewModel> OpenFile,
        Func<MovieCardViewModel, Task> ToggleLock,
        Func<MovieCardViewModel, Task> TogglePin,
        Func<MovieCardViewModel, Task<bool>> Delete
    );
}
