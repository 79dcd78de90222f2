using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CylaVan.Views;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Shared delete flow: confirm, remove the library record, then optionally send files to the
/// Recycle Bin. The record always goes before any file.
/// </summary>
public sealed class LibraryDeleteHelper
{
    private readonly Action<string> _log;
    public LibraryDeleteHelper(Action<string> log) => _log = log;

    /// <summary>Delete-entry label by reachability: "offline" wording when the model is detached.</summary>
    public static string MenuLabel(string normalLabel, bool isOffline)
        => isOffline ? "🗑 Remove from Library (drive offline)…" : normalLabel;

    /// <summary>Confirm-dialog wording by reachability.</summary>
    public static string RemoveMessage(string title, string folderPath, bool folderMissing, bool driveOffline)
    {
        // Offline wording takes precedence over missing-folder wording when both flags are set.
        if (driveOffline)
            return $"The drive holding \"{title}\" is offline.\n\nRemove the library entry? " +
                   "Only the database record is removed; the files on the drive are not touched.";
        if (folderMissing)
            return $"The folder for \"{title}\" no longer exists on disk.\n\n" +
                   "Remove the library entry? (Files are already gone — this just cleans up the database record.)";
        return $"Remove \"{title}\" from the library database?\n\n" +
               $"The files in:\n  {folderPath}\nwill NOT be deleted — only the library record is removed.";
    }

    /// <summary>Wording for the confirmation prompt when a drive is offline.</summary>
    public static string OfflineConfirmMessage(string dialogTitle, int itemCount) =>
        $"{dialogTitle}\n\nThe drive is offline. This removes the library entry ({itemCount} {(itemCount == 1 ? "item" : "items")}) " +
        "from the database only; the files on the drive are not touched.";

    /// <summary>
    /// Confirm → remove DB records → optionally delete the files on disk.
    /// Returns true if the caller should refresh afterwards.
    /// </summary>
    /// <param name="driveOffline">
    /// When true the drive is unreachable: DB-only removal, no files can (or should) be touched,
    /// so the "also delete the files from disk" cascade is skipped — but the plain confirmation
    /// prompt still runs unless <paramref name="removeConfirmsItself"/> is set (the caller already
    /// asked, e.g. a delete-preview dialog).
    /// </param>
    /// <param name="removeConfirmsItself">
    /// When true (with <paramref name="driveOffline"/>), <paramref name="removeFromDb"/> supplies
    /// its own up-front confirmation (e.g. a live delete-preview dialog), so the generic prompt
    /// here is skipped — the user is asked exactly once.
    /// </param>
    public async Task<bool> ConfirmAndDeleteAsync(
        string dialogTitle,
        IReadOnlyList<PreviewRow> previewRows,
        Func<Task> removeFromDb,
        IReadOnlyList<string> pathsToDelete,
        Window owner,
        bool driveOffline = false,
        bool removeConfirmsItself = false)
    {
        // Offline path: pathsToDelete is ignored and no file is touched; only the database removal
        // runs.
        if (driveOffline)
        {
            // The default button is No, so pressing Enter declines. Skipped when removeFromDb asks
            // on its own, so the user is asked once.
            if (!removeConfirmsItself &&
                ThemedMessageDialog.Show(owner, OfflineConfirmMessage(dialogTitle, previewRows.Count),
                    "Remove from Library", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;
            try
            {
                await removeFromDb();
                _log($"[LibraryUI] DB records removed (drive offline): {dialogTitle}");
                return true;
            }
            catch (Exception ex)
            {
                // A failed removal returns false so the caller does not refresh over an unchanged
                // database.
                _log($"[LibraryUI] DB removal failed: {ex.Message}");
                ThemedMessageDialog.Show(owner, $"Failed to remove from database:\n{ex.Message}",
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        var dlg = new CascadingActionConfirmDialog(dialogTitle, previewRows,
            true, "Remove from Library") { Owner = owner };
        // Both a true dialog result and Confirmed are required; closing the window any other way
        // cancels with nothing removed.
        if (dlg.ShowDialog() != true || !dlg.Confirmed) return false;

        // DB removal first — even if file deletion fails later, entry is gone.
        try
        {
            await removeFromDb();
            _log($"[LibraryUI] DB records removed: {dialogTitle}");
        }
        catch (Exception ex)
        {
            _log($"[LibraryUI] DB removal failed: {ex.Message}");
            ThemedMessageDialog.Show(owner, $"Failed to remove from database:\n{ex.Message}",
                "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // Files go only when the user ticked the disk option; a null or empty path list leaves the
        // disk untouched.
        if (dlg.DeleteFilesFromDisk && pathsToDelete != null && pathsToDelete.Count > 0)
        {
            // Each path fails independently: an error shows its own warning and the loop moves on.
            // A path that no longer exists is skipped without a message.
            foreach (var p in pathsToDelete)
            {
                try
                {
                    // Recycle rather than erase: a mistaken delete is then recoverable from the Bin.
                    if (Directory.Exists(p)) { RecycleBin.Send(p); _log($"[LibraryUI] Deleted folder (to the Recycle Bin where available): {p}"); }
                    else if (File.Exists(p)) { RecycleBin.Send(p); _log($"[LibraryUI] Deleted file (to the Recycle Bin where available): {p}"); }
                }
                catch (Exception ex)
                {
                    _log($"[LibraryUI] File deletion failed ({p}): {ex.Message}");
                    ThemedMessageDialog.Show(owner,
                        $"DB record was removed, but file deletion failed:\n{p}\n\n{ex.Message}",
                        "Partial Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        // True even after file failures: the database record is already gone, so the view has to
        // refresh.
        return true;
    }
}
