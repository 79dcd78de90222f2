/*
 * Finds the video files in a movie folder that count as separate editions, gives each an edition
 * name, and renames them together with their sidecar files. TryFindEditionFiles builds the list,
 * dropping extras, multi-part pieces and files well below the largest, and can skip files excluded
 * through MovieEditionLinks. Summaries, PlanFor and SaveEditions all start from that list. Plan
 * turns edition names into renames and holds back any file whose edition or new name clashes.
 * Apply carries out the renames, parking swap targets under a temporary suffix first, and Relink
 * moves stored edition links over to the new file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Services.Data;

namespace CylaVan.Services;

public static class MovieEditions
{
    /// <summary>
    /// Matches a name ending in a separator plus trailer or featurette, or a hyphen plus one of the
    /// listed extra kinds, with optional digits: "Movie.trailer" and "Movie-deleted2" both match.
    /// </summary>
    private static readonly Regex ExtraSuffix = new Regex(
        @"(?:[-._ ](?:trailer|featurette)|-(?:behindthescenes|deleted|interview|scene|short|other))\d*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a trailing cd, disc, disk, part or pt number, either at the start or after a
    /// separator or opening bracket, such as "Movie.cd1" or "Movie (Part 2)". Such files are pieces
    /// of one cut, so they are not offered as editions.
    /// </summary>
    private static readonly Regex MultiPartSuffix = new Regex(
        @"(?:^|[-._ \(\[])(?:cd|dis[ck]|part|pt)[ ._-]?\d+[\)\]]?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only checked against the part of a sidecar name after its video's stem. For "Movie.mkv", the
    /// suffix of "Movie.trailer.srt" is ".trailer.srt", which matches, so that sidecar is not
    /// carried along in a rename.
    /// </summary>
    private static readonly Regex ExtraSidecarMarker = new Regex(
        @"[._ -](?:sample|trailer)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Size floor relative to the largest candidate: with an 8 GB main file the floor is 4 GB, so a
    /// 3 GB file is dropped.
    /// </summary>
    internal const double MinSizeFractionOfLargest = 0.50;

    /// <summary>
    /// A name counts as an extra if it matches the shared sample pattern, ends in an extra suffix,
    /// or is just "trailer" with optional digits.
    /// </summary>
    public static bool IsExtraName(string fileNameWithoutExtension) =>
        WatchFolderCleanupService.SamplePattern.IsMatch(fileNameWithoutExtension) ||
        ExtraSuffix.IsMatch(fileNameWithoutExtension) ||
        Regex.IsMatch(fileNameWithoutExtension, @"^trailer\d*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns false only when reading the folder throws. Otherwise it returns true, even with an
    /// empty list. Excluded names are whole file names, compared without regard to case.
    /// </summary>
    public static bool TryFindEditionFiles(
        string folder, out IReadOnlyList<EditionFile> files,
        IReadOnlyCollection<string> excluded = null)
    {
        files = Array.Empty<EditionFile>();
        try
        {
            // Only top-level files are read, and extensions are lowercased before the lookup. Each
            // size is read once here.
            var videos = Directory.EnumerateFiles(folder)
                .Where(f => AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Where(f => excluded == null || !excluded.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                .Select(f => new EditionFile(f, Path.GetFileName(f), new FileInfo(f).Length))
                .ToList();

            // Sorted largest first, so candidates[0] sets the size floor and files[0] is the
            // largest edition, which SaveEditions treats as the main one.
            var candidates = videos.Where(v =>
            {
                var name = Path.GetFileNameWithoutExtension(v.FileName);
                return !IsExtraName(name) && !MultiPartSuffix.IsMatch(name);
            }).OrderByDescending(v => v.Size).ToList();

            // This fallback applies only when the folder holds exactly one video and the name
            // filters removed it.
            if (candidates.Count == 0 && videos.Count == 1)
                candidates = videos; // A lone odd-named file is still worth showing.

            if (candidates.Count == 0)
                return true;

            // Files far below the largest are extras we didn't recognise by name.
            var floor = (long)(candidates[0].Size * MinSizeFractionOfLargest);
            // The test is >=, so a file of exactly half the largest size is kept, and the largest
            // file always survives.
            files = candidates.Where(v => v.Size >= floor).ToList();
            return true;
        }
        catch
        {
            // Any failure, such as a missing folder or denied access, becomes false with an empty
            // list, so callers can tell an unreadable folder from one with no editions.
            return false;
        }
    }

    /// <summary>
    /// Exclusions are applied only when there is a database factory and a positive movie id.
    /// Otherwise every eligible file is considered.
    /// </summary>
    public static bool TryFindEditionFilesFor(MediaDbContextFactory db, int movieId, string folder,
        out IReadOnlyList<EditionFile> files) =>
        TryFindEditionFiles(folder, out files,
            db != null && movieId > 0 ? MovieEditionLinks.LoadExcluded(db, movieId) : null);

    public static IReadOnlyList<EditionSummary> Summaries(MediaDbContextFactory db, int movieId, string folder)
    {
        // Returns nothing unless at least two editions exist. For each file, a stored link wins
        // over the edition parsed from the file name.
        if (!TryFindEditionFilesFor(db, movieId, folder, out var files) || files.Count <= 1)
            return Array.Empty<EditionSummary>();

        var links = db != null && movieId > 0 ? MovieEditionLinks.Load(db, movieId) : new Dictionary<string, string>();
        return files.Select(f => new EditionSummary(
            f.FileName,
            links.TryGetValue(f.FileName, out var latched) ? latched : MediaParser.ExtractEdition(Path.GetFileNameWithoutExtension(f.FileName)),
            f.Size)).ToList();
    }

    /// <summary>
    /// Folds a read failure into an empty list and applies no exclusions.
    /// </summary>
    public static IReadOnlyList<EditionFile> FindEditionFiles(string folder) =>
        TryFindEditionFiles(folder, out var files) ? files : Array.Empty<EditionFile>();

    /// <summary>
    /// A sidecar is a non-video file whose longest matching owning video is this file. The sidecar
    /// is dropped if the part of its name after the stem carries a sample or trailer marker.
    /// </summary>
    public static IReadOnlyList<string> SidecarsFor(string folder, EditionFile file, IReadOnlyList<EditionFile> all)
    {
        try
        {
            return Directory.EnumerateFiles(folder)
                .Where(f => !AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Where(f => OwnerOf(Path.GetFileName(f), all)?.Path == file.Path)
                .Where(f => !ExtraSidecarMarker.IsMatch(Path.GetFileName(f).Substring(Path.GetFileNameWithoutExtension(file.FileName).Length)))
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The owner must match the stem plus a dot, and the longest stem wins, so "Movie.Extended.srt"
    /// goes to "Movie.Extended.mkv" rather than to "Movie.mkv".
    /// </summary>
    private static EditionFile OwnerOf(string sidecarName, IReadOnlyList<EditionFile> all) =>
        all.Where(v => sidecarName.StartsWith(Path.GetFileNameWithoutExtension(v.FileName) + ".", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => Path.GetFileNameWithoutExtension(v.FileName).Length)
            .FirstOrDefault();

    /// <summary>
    /// Edition names are chosen in three ways. A lone file (or none) uses entryEdition, or its
    /// stored link if one exists. Several files without a database use the parsed names. Several
    /// files with a database use the reconciled links.
    /// </summary>
    public static EditionPlan PlanFor(MediaDbContextFactory db, int movieId, string folder,
        string targetFolder, string entryEdition, Func<string, string> fileBaseFor)
    {
        // If the folder can't be read, the plan is empty: no renames and no files needing an
        // edition.
        if (!TryFindEditionFilesFor(db, movieId, folder, out var files))
            return new EditionPlan(Array.Empty<EditionRename>(), Array.Empty<string>());

        Func<string, string> parsed = n => MediaParser.ExtractEdition(Path.GetFileNameWithoutExtension(n));
        var trackLatches = db != null && movieId > 0;

        Func<string, string> editionFor;
        if (files.Count <= 1)
        {
            var edition = entryEdition;
            if (trackLatches)
            {
                if (files.Count == 1 && MovieEditionLinks.Load(db, movieId).TryGetValue(files[0].FileName, out var latched))
                    edition = latched;
                MovieEditionLinks.Reconcile(db, movieId, files, Directory.Exists(folder), parsed);
            }
            // Every file maps to the same edition. With zero files, Plan produces nothing.
            editionFor = _ => edition;
        }
        else if (!trackLatches)
        {
            editionFor = parsed;
        }
        else
        {
            var links = MovieEditionLinks.Reconcile(db, movieId, files, Directory.Exists(folder), parsed);
            // A file missing from the reconciled links gets null and is named as the plain cut.
            editionFor = n => links.TryGetValue(n, out var e) ? e : null;
        }

        return Plan(folder, files, editionFor, fileBaseFor, targetFolder);
    }

    /// <summary>
    /// Validates the requested editions, stores them, renames only files whose stored edition
    /// changed, then stores the links again under the new file names. A non-null message in the
    /// result means nothing was changed.
    /// </summary>
    public static EditionSaveResult SaveEditions(MediaDbContextFactory db, int movieId, string folder,
        IReadOnlyDictionary<string, string> byFile, Func<string, string> fileBaseFor,
        Action<string, string> onMoved, Action<string> log)
    {
        if (!TryFindEditionFilesFor(db, movieId, folder, out var files))
            return new EditionSaveResult("The movie's folder could not be read, so nothing was changed.", null, Array.Empty<string>());

        // Files absent from byFile, or given a blank value, end up with null, meaning the plain
        // cut.
        var edited = files.ToDictionary(
            f => f.FileName,
            f => byFile.TryGetValue(f.FileName, out var e) ? Norm(e) : null,
            StringComparer.OrdinalIgnoreCase);

        // Values are already trimmed by Norm, and grouping ignores case, so "Extended" and
        // "extended " count as the same edition.
        var dup = edited.Values.Where(e => e != null).GroupBy(e => e, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
            return new EditionSaveResult($"Two files can't both be \"{dup.Key}\". Give each file its own edition.", null, Array.Empty<string>());
        // Only one null is allowed, because two plain cuts would both get the same base name.
        if (edited.Values.Count(e => e == null) > 1)
            return new EditionSaveResult("Only one file can have no edition (the plain cut). Give the others an edition.", null, Array.Empty<string>());

        // The previous links are loaded before the first Save so that changed editions can be
        // detected against them.
        var previous = MovieEditionLinks.Load(db, movieId);
        MovieEditionLinks.Save(db, movieId, edited);
        // files[0] is the largest file. Its edition is returned as the main one and passed as
        // entryEdition, which PlanFor uses only when there is a single file.
        var main = files.Count > 0 ? edited[files[0].FileName] : null;

        // Only files that already had a link and whose normalised edition differs are renamed
        // here. A file with no earlier link is not in this set.
        var changed = edited.Where(kv => previous.TryGetValue(kv.Key, out var p) && !string.Equals(Norm(p), kv.Value, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var plan = PlanFor(db, movieId, folder, folder, main, fileBaseFor);
        // targetFolder is the same folder, so renames stay in place. The plan's list of files
        // needing an edition is passed on unchanged.
        var result = Apply(new EditionPlan(plan.Renames.Where(r => changed.Contains(Path.GetFileName(r.From))).ToList(), plan.NeedsEdition), onMoved, log);

        var updated = new Dictionary<string, string>(edited, StringComparer.OrdinalIgnoreCase);
        // After the renames, the links are keyed by the new names so that the next Load matches
        // files on disk.
        Relink(updated, result.Moved);
        MovieEditionLinks.Save(db, movieId, updated);

        return new EditionSaveResult(null, main, result.Skipped);
    }

    /// <summary>
    /// Works in two passes so that swaps come out right. With moves (A,B) and (B,A), a single pass
    /// would set B to A's edition and then read that back as B's own, losing it. Collecting first
    /// gives B the edition of A and A the edition of B. Keys are bare file names.
    /// </summary>
    private static void Relink(Dictionary<string, string> links, IEnumerable<(string From, string To)> moved)
    {
        var renames = new List<(string From, string To)>();
        foreach (var (oldPath, newPath) in moved)
        {
            var name = Path.GetFileName(oldPath);
            if (links.TryGetValue(name, out var title))
            {
                links.Remove(name);
                renames.Add((Path.GetFileName(newPath), title));
            }
        }
        foreach (var (from, to) in renames)
            links[from] = to;
    }

    public static IReadOnlyList<string> ApplyRenames(EditionPlan plan, Action<string, string> onMoved, Action<string> log)
        => Apply(plan, onMoved, log).Skipped;

    /// <summary>
    /// The stored links are rewritten only for a real movie id, at least one moved video and an
    /// existing set of links.
    /// </summary>
    public static EditionApplyResult ApplyAndRelink(MediaDbContextFactory db, int movieId, EditionPlan plan,
        Action<string, string> onMoved, Action<string> log)
    {
        var result = Apply(plan, onMoved, log);
        if (movieId > 0 && result.Moved.Count > 0)
        {
            var latched = MovieEditionLinks.Load(db, movieId);
            if (latched.Count > 0)
            {
                Relink(latched, result.Moved);
                MovieEditionLinks.Save(db, movieId, latched);
            }
        }
        return result;
    }

    /// <summary>
    /// A rename will go ahead if its target is free, if it differs only in case, or if the target
    /// is itself another rename's source, which makes it a swap.
    /// </summary>
    public static bool WillRename(EditionRename r, EditionPlan plan) =>
        !File.Exists(r.To) || LibraryFolderMover.IsCaseOnlyRename(r.From, r.To) ||
        plan.Renames.Any(o => string.Equals(o.From, r.To, StringComparison.OrdinalIgnoreCase));

    public static EditionApplyResult Apply(EditionPlan plan, Action<string, string> onMoved, Action<string> log)
    {
        var skipped = new List<string>();
        var moved = new List<(string From, string To)>();
        // The set of rename sources is used to spot targets that will be vacated by another rename
        // in the same plan.
        var sources = plan.Renames.Select(r => r.From).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Name(string l) => Path.GetFileName(l);

        void Skip(string msg)
        {
            log($"[WARN] [Reorganize] " + msg);
            skipped.Add(msg);
        }

        // Refuses to overwrite an existing target unless the rename differs only in case. onMoved
        // fires for both videos and sidecars, but only videos are recorded for relinking.
        bool Move(string from, string to, bool recordVideo)
        {
            try
            {
                if (File.Exists(to) && !LibraryFolderMover.IsCaseOnlyRename(from, to))
                {
                    Skip($"'{Name(to)}' already exists, so '{Name(from)}' was left as it is.");
                    return false;
                }
                log($"[Reorganize] Movie file: '{Name(from)}' → '{Name(to)}'");
                LibraryFolderMover.MoveFile(from, to);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Skip($"'{Name(from)}' could not be renamed ({ex.Message}) and was left as it is.");
                return false;
            }
            onMoved?.Invoke(from, to);
            if (recordVideo)
                moved.Add((from, to));
            return true;
        }

        // A rename collides when its target exists and is itself being renamed away, and the two
        // paths differ by more than case.
        bool Collides(EditionRename r) =>
            File.Exists(r.To) && sources.Contains(r.To) &&
            !string.Equals(r.From, r.To, StringComparison.OrdinalIgnoreCase) &&
            !LibraryFolderMover.IsCaseOnlyRename(r.From, r.To);

        // Park the other edition's file (and its sidecars) out of the way first.
        var deferred = new List<(EditionRename rename, string parked, List<(string RenamedSrc, string FinalFrom)> renamedSidecars)>();
        // Renames with a free target run straight away and before the deferred ones, which frees
        // the targets that the parked files need.
        var direct = new List<EditionRename>();

        foreach (var r in plan.Renames)
        {
            if (!Collides(r)) { direct.Add(r); continue; }

            // The stamp is ".swap" plus 8 hex characters of a new GUID, so "Movie.mkv" is parked
            // as something like "Movie.mkv.swap1a2b3c4d" in the same folder.
            var stamp = ".swap" + Guid.NewGuid().ToString("N")[..8];
            string parked;
            try
            {
                parked = r.From + stamp;
                LibraryFolderMover.MoveFile(r.From, parked);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Skip($"'{Name(r.From)}' could not be renamed ({ex.Message}) and was left as it is.");
                // If the video can't be parked, that rename is dropped and its sidecars stay where
                // they are.
                continue;
            }
            var renamedSidecars = new List<(string, string)>();
            foreach (var (sFrom, sTo) in r.Sidecars)
            {
                // If one sidecar fails to park, the video is still deferred. That sidecar keeps
                // its old name and is not moved later.
                try { LibraryFolderMover.MoveFile(sFrom, sFrom + stamp); renamedSidecars.Add((sFrom + stamp, sTo)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Skip($"'{Name(sFrom)}' could not be renamed ({ex.Message}) and was left as it is."); }
            }
            deferred.Add((r, parked, renamedSidecars));
        }

        // Sidecars follow only when their video moved, so a skipped video keeps its sidecars
        // beside it.
        foreach (var r in direct)
            if (Move(r.From, r.To, recordVideo: true))
                foreach (var (from, to) in r.Sidecars)
                    Move(from, to, recordVideo: false);

        foreach (var (r, parked, renamedSidecars) in deferred)
        {
            // If the final move fails, the parked video is put back under its original name, and
            // any error from that step is ignored.
            if (!Move(parked, r.To, recordVideo: false))
            {
                try { LibraryFolderMover.MoveFile(parked, r.From); }
                catch { }
                continue;
            }
            // The move is recorded with the original source path, not the parked one, so Relink
            // can find the file's old name among the links.
            moved.Add((r.From, r.To));
            foreach (var (tmpFrom, finalTo) in renamedSidecars)
                Move(tmpFrom, finalTo, recordVideo: false);
        }

        return new EditionApplyResult(skipped, moved);
    }

    /// <summary>
    /// Blank or whitespace becomes null, and anything else is trimmed with its case kept.
    /// </summary>
    internal static string Norm(string e) => string.IsNullOrWhiteSpace(e) ? null : e.Trim();

    /// <summary>
    /// This is the grouping key: "" for no edition, otherwise trimmed and lowercased, so all plain
    /// cuts share one key.
    /// </summary>
    internal static string Key(string e) => string.IsNullOrWhiteSpace(e) ? "" : e.Trim().ToLowerInvariant();

    public static EditionPlan Plan(string folder, IReadOnlyList<EditionFile> files, Func<string, string> editionFor,
        Func<string, string> fileBaseFor, string targetFolder)
    {
        var named = files.Select(f =>
        {
            var edition = editionFor(f.FileName);
            var ext = Path.GetExtension(f.FileName);
            // fileBaseFor receives the trimmed edition or null, and its result is sanitised before
            // the original extension is added back.
            var newBase = PathHelper.SanitizeFileName(fileBaseFor(string.IsNullOrWhiteSpace(edition) ? null : edition!.Trim()));
            return (File: f, Key: Key(edition), NewName: newBase + ext);
        }).ToList();

        var conflicted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files with the same edition key, including two plain cuts, are held back from renaming.
        foreach (var g in named.GroupBy(n => n.Key).Where(g => g.Count() > 1))
            foreach (var n in g) conflicted.Add(n.File.FileName);
        // Files whose new names collide, ignoring case, are held back as well, even if their
        // editions differ.
        foreach (var g in named.GroupBy(n => n.NewName, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            foreach (var n in g) conflicted.Add(n.File.FileName);

        var renames = new List<EditionRename>();
        foreach (var (f, _, newName) in named)
        {
            // Names that already match are skipped. The comparison is ordinal, so a change that
            // only alters case still produces a rename.
            if (conflicted.Contains(f.FileName) || string.Equals(f.FileName, newName, StringComparison.Ordinal))
                continue;

            var oldStem = Path.GetFileNameWithoutExtension(f.FileName);
            var newStem = Path.GetFileNameWithoutExtension(newName);
            // Sidecars move only when there are several files. Each keeps the part after the old
            // stem: "Movie.en.srt" with new stem "Movie - Extended" becomes "Movie -
            // Extended.en.srt".
            var sidecars = files.Count > 1
                ? SidecarsFor(folder, f, files)
                    .Select(s => (From: s, To: Path.Combine(targetFolder, newStem + Path.GetFileName(s).Substring(oldStem.Length))))
                    .ToList()
                : new List<(string, string)>();

            renames.Add(new EditionRename(f.Path, Path.Combine(targetFolder, newName), sidecars));
        }

        // Files held back by a conflict are returned by name so the caller can ask for a distinct
        // edition.
        return new EditionPlan(renames, files.Where(f => conflicted.Contains(f.FileName)).Select(f => f.FileName).ToList());
    }
}
