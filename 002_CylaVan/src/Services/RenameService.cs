using CylaVan.Models;

namespace CylaVan.Services;

/// <summary>The end of one rename: whether the file is in the library now, where, and why not.</summary>
public sealed record RenameOutcome(bool Success, string? FinalPath, string Message);

/// <summary>
/// The renamer's file step: builds a parsed file's library path, moves or copies it there (as
/// AppSettings.RenamerCopyFiles says), runs the post-copy steps, records the rename in the history
/// and hands the result to the library update.
/// </summary>
public sealed class RenameService
{
    private static readonly string[] AudiobookFolderFiles = ["metadata.json", "metadata.opf", "desc.txt", "reader.txt", "cover.jpg", "cover.png", "folder.jpg"];

    private readonly AppSettings _settings;
    private readonly PathBuilderService _paths;
    private readonly FileCopyService _copier;
    private readonly PostCopyFinisher _finisher;
    private readonly SubtitleAndCoverRescueService _rescue;
    private readonly RenameHistoryService _history;
    private readonly Func<ParsedMediaBase, string, Task>? _updateLibrary;
    private readonly Action<string> _log;

    /// <param name="updateLibrary">Runs after each successful rename with the parse and the new
    /// path (LibraryCacheUpdateService.UpdateAfterRenameAsync).</param>
    public RenameService(AppSettings settings, PathBuilderService paths, FileCopyService copier, PostCopyFinisher finisher,
                         SubtitleAndCoverRescueService rescue, RenameHistoryService history,
                         Func<ParsedMediaBase, string, Task>? updateLibrary, Action<string> log)
    {
        _settings = settings;
        _paths = paths;
        _copier = copier;
        _finisher = finisher;
        _rescue = rescue;
        _history = history;
        _updateLibrary = updateLibrary;
        _log = log;
    }

    /// <summary>The library path for a parse, by its kind; "" when none can be built.</summary>
    public string BuildDestination(ParsedMediaBase parsed) => parsed.ContentType switch
    {
        ContentType.TV => _paths.BuildTvPath(parsed),
        ContentType.Movie => _paths.BuildMoviePath(parsed),
        ContentType.Comic or ContentType.Manga => _paths.BuildComicPath(parsed),
        ContentType.Music or ContentType.Book or ContentType.Audiobook => _paths.BuildGenericPath(parsed, parsed.ContentType.ToString()),
        _ => ""
    };

    /// <summary>
    /// Puts <paramref name="source"/> at <paramref name="dest"/>. A different file already there is
    /// put to <paramref name="onConflict"/>: replace it, keep both (the new file gets a free name) or
    /// skip. A move within one drive is a rename; otherwise the file is copied, and a move then
    /// deletes the original. <paramref name="cleanupAfter"/> also removes the emptied source folder.
    /// </summary>
    public async Task<RenameOutcome> RenameAsync(ParsedMediaBase parsed, string source, string dest,
        Func<string, MkvConflictChoice> onConflict, bool cleanupAfter, IProgress<double>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(dest)) return new(false, null, "No destination (no library for this kind, or no title)");
        if (!File.Exists(source)) return new(false, null, "The file is gone");

        bool replaced = false;
        bool samePath = string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase);
        if (samePath && string.Equals(source, dest, StringComparison.Ordinal))
            return new(true, dest, "Already in place");
        if (!samePath && File.Exists(dest))
        {
            switch (onConflict(Path.GetFileName(dest)))
            {
                case MkvConflictChoice.Skip: return new(false, null, $"Skipped: {Path.GetFileName(dest)} is already there");
                case MkvConflictChoice.KeepBoth: dest = PathHelper.GetNextAvailableFilePath(dest); break;
                default: replaced = true; break;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // A name that differs only in case is the same file: it is renamed in place, with no copy and
        // no post-copy steps (which would delete it as the "source").
        bool copyOnly = _settings.RenamerCopyFiles && !samePath;
        try
        {
            if (samePath || !copyOnly && SameVolume(source, dest))
                File.Move(source, dest, overwrite: replaced);
            else
                await _copier.CopyWithProgressAsync(source, dest, progress, ct);
        }
        catch (Exception ex)
        {
            var why = FileOpDiagnostics.Describe(copyOnly ? "Copying" : "Moving", ex, source, dest);
            _log($"[ERROR][Rename] {why}");
            return new(false, null, why);
        }

        string message;
        if (samePath)
        {
            message = "Renamed";
        }
        else if (copyOnly)
        {
            message = _rescue.Rescue(source, dest, replaced) ? "Copied" : "Copied; a subtitle or cover copy failed (see the log)";
        }
        else
        {
            var tail = await _finisher.FinishAsync(source, dest, replaced, cleanupAfter, "[Rename]");
            message = tail.SourceNotDeletedReason ?? (tail.SidecarCopyFailed ? "Moved; a sidecar copy failed (see the log)" : "Moved");
        }
        _log($"[Rename] {source} → {dest}");
        _history.Add(source, dest);

        if (_updateLibrary != null)
            await _updateLibrary(parsed, dest);
        return new(true, dest, message);
    }

    private static bool SameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An audiobook's companions: a .cue named like the file, and the book folder's metadata.json,
    /// metadata.opf, desc.txt, reader.txt and cover, copied beside the new file unless already there.
    /// </summary>
    public static Task<bool> CopyAudiobookSidecarsAsync(string source, string dest, Action<string> log)
    {
        var srcFolder = Path.GetDirectoryName(source);
        var destFolder = Path.GetDirectoryName(dest);
        if (string.IsNullOrEmpty(srcFolder) || string.IsNullOrEmpty(destFolder) || !Directory.Exists(srcFolder)) return Task.FromResult(true);

        var copies = new List<(string From, string To)>();
        var cue = Path.ChangeExtension(source, ".cue");
        if (File.Exists(cue)) copies.Add((cue, Path.ChangeExtension(dest, ".cue")));
        foreach (var name in AudiobookFolderFiles)
        {
            var f = Path.Combine(srcFolder, name);
            if (File.Exists(f)) copies.Add((f, Path.Combine(destFolder, name)));
        }
        foreach (var (from, to) in copies)
        {
            if (File.Exists(to)) continue;
            File.Copy(from, to);
            log($"[Rename] Audiobook sidecar {Path.GetFileName(from)} → {to}");
        }
        return Task.FromResult(true);
    }
}
