using System;
using System.IO;
using System.Threading.Tasks;
using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>The “file has been copied to its destination” steps, shared by the rename pipeline and
/// the reorganise/quick-rename pipeline. Each step is independently guarded and logs failures in
/// terms of which file/destination they were about.</summary>
public sealed record PostCopyResult(bool SidecarCopyFailed, string? SourceNotDeletedReason);

/// <summary>
/// Runs each post-copy step for one file that is already in the library; no step's failure throws,
/// and the rename counts as done whatever happens here.
/// </summary>
public sealed class PostCopyFinisher
{
    private readonly AppSettings _settings;
    private readonly SubtitleAndCoverRescueService _rescue;
    private readonly WatchFolderCleanupService _cleanup;
    private readonly Action<string> _log;

    public PostCopyFinisher(AppSettings settings, SubtitleAndCoverRescueService rescue,
                            WatchFolderCleanupService cleanup, Action<string> log)
    {
        _settings = settings;
        _rescue = rescue;
        _cleanup = cleanup;
        _log = log;
    }

    /// <summary>Does the four tail steps for one successfully copied/moved file:
    /// 1. subtitle/cover rescue, 2. extras-folder copy (when enabled), 3. audiobook sidecars
    /// (audio files only), 4. delete the source (best-effort). <paramref name="cleanupAfter"/>
    /// additionally cleans up the source folder — skipped when step 1, 2 or 3 failed, and also
    /// when the source couldn’t be deleted.</summary>
    public async Task<PostCopyResult> FinishAsync(string source, string dest, bool replacedExisting, bool cleanupAfter, string logTag)
    {
        var sidecarFailed = false;

        // The |= chain means one failed sidecar step marks the whole result failed, but the later
        // steps still run.
        sidecarFailed |= !await SafeStepAsync("Copying subtitles/covers", () =>
            Task.FromResult(_rescue.Rescue(source, dest, replacedExisting)));

        if (_settings.MoveExtraContentFolders)
            sidecarFailed |= !await SafeStepAsync("Copying extras folders", () => ExtrasFolderCopier.CopyAsync(source, dest, _log, logTag));

        // The extension is lower-cased before the lookup, so an upper-case extension still counts
        // as audio.
        if (AppSettings.AudioExtensions.Contains(Path.GetExtension(source).ToLowerInvariant()))
            sidecarFailed |= !await SafeStepAsync("Copying audiobook sidecars", () => RenameService.CopyAudiobookSidecarsAsync(source, dest, _log));

        string? sourceNotDeleted = null;
        // A missing source counts as deleted, so running this twice doesn't report a failure.
        if (!await SafeStepAsync("Deleting source file", () =>
        {
            if (File.Exists(source))
                File.Delete(source);
            return Task.FromResult(true);
        }))
        {
            sourceNotDeleted = "The file was copied to the library successfully, but the original could not be deleted (see the log for why — usually another program has it open). It is still in the watch folder.";
        }

        // The watch folder is tidied only when every sidecar step worked and the source is gone; a
        // failed sidecar copy leaves the folder so the sidecars aren't lost.
        if (cleanupAfter)
        {
            if (sidecarFailed)
                _log($"[ERROR] {logTag} Source folder left in place because a subtitle/extras copy failed: {Path.GetDirectoryName(source)}");
            else if (sourceNotDeleted == null)
                await SafeStepAsync("Cleaning up source folder", () => { _cleanup.CleanupSourceFolder(source); return Task.FromResult(true); });
        }

        return new PostCopyResult(SidecarCopyFailed: sidecarFailed, SourceNotDeletedReason: sourceNotDeleted);

        // Turns both a false result and an exception into false; only an exception is logged here,
        // so a step that returns false must log its own reason.
        async Task<bool> SafeStepAsync(string stepName, Func<Task<bool>> action)
        {
            try { return await action(); }
            catch (Exception ex)
            {
                _log($"[ERROR] {logTag} The file was copied to the destination, but a later step failed (the rename is still treated as done): {FileOpDiagnostics.Describe(stepName, ex, source, dest)}");
                return false;
            }
        }
    }
}
