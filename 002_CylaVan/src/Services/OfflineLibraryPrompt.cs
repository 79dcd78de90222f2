using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CylaVan.Models;
using CylaVan.Views;

namespace CylaVan.Services;

/// <summary>
/// Checks whether any library root has become unreachable. When a root holds library entries, it asks
/// the user whether to remove those entries from the library, and confirms before removing them.
/// </summary>
internal sealed class OfflineLibraryPrompt
{
    private readonly AppSettings _settings;
    private readonly LibraryContentRemover _remover;
    private readonly Action<string> _log;
    private readonly Func<string, bool>? _folderExists;
    private readonly LibraryReachabilityCache _reach = new();
    private readonly LibraryOutageTracker _tracker = new();
    private readonly SemaphoreSlim _busy = new(1, 1);

    public OfflineLibraryPrompt(AppSettings settings, LibraryContentRemover remover,
        Action<string> log, Func<string, bool>? folderExists = null)
    {
        _settings = settings;
        _remover = remover;
        _log = log;
        _folderExists = folderExists;
    }

    /// <summary>The roots with entries in the library: empty folders are harmless, nothing to act on.</summary>
    internal static IReadOnlyList<(string Root, int Count)> WithContent(
        IEnumerable<(string Root, int Count)> roots)
        => roots.Where(r => r.Count > 0).ToList();

    /// <summary>The question, in plain language: which folders, how many entries, what No keeps.</summary>
    internal static string BuildMessage(IReadOnlyList<(string Root, int Count)> roots)
    {
        // The singular or plural lead follows the number of roots. The entry count gets its own
        // singular or plural below.
        var lead = roots.Count == 1
            ? "This library folder can't be reached:"
            : "These library folders can't be reached:";
        var list = string.Join(Environment.NewLine,
            roots.Select(r => $"    {r.Root} ({r.Count} {(r.Count == 1 ? "entry" : "entries")})"));
        return "Drive unavailable. Remove its content?"
            + Environment.NewLine + Environment.NewLine + lead + Environment.NewLine + list
            + Environment.NewLine + Environment.NewLine
            + "Yes removes its entries from the library (files are never touched). "
            + "No keeps everything, ready for when the drive reconnects.";
    }

    /// <summary>
    /// Never over another dialog: only when there is no window, or the window is the main window or
    /// the library manager.
    /// </summary>
    internal static bool CanPromptOver(Type? windowType) =>
        windowType is null
        || windowType == typeof(MainWindow)
        || windowType == typeof(Views.LibraryManagerWindow);

    /// <summary>
    /// The shared detection: refreshes reachability, then returns each new outage's root with its
    /// number of entries. The result is non-empty only when there is a removal to offer AND we may ask now.
    /// </summary>
    internal async Task<IReadOnlyList<(string Root, int Count)>> DetectAsync(bool canPrompt)
    {
        var roots = _settings.Libraries
            .Where(l => !string.IsNullOrWhiteSpace(l.Path))
            .Select(l => new LibraryFolder(l.Name ?? "", l.Path!)).ToList();

        // Reachability is refreshed even when prompting is not allowed, so the cache stays current
        // while other dialogs are open.
        await _reach.RefreshAsync(roots, _folderExists);
        if (!canPrompt)
            return Array.Empty<(string, int)>();

        // The tracker runs only when prompting is allowed. An outage seen while blocked is
        // therefore still new the next time a prompt may be shown.
        var outages = _tracker.Update(_reach.UnreachableRoots);
        if (outages.Count == 0)
            return Array.Empty<(string, int)>();

        _log($"[LibraryUI] Library folder(s) unreachable: {string.Join(", ", outages)}");
        var counted = new List<(string Root, int Count)>();
        foreach (var root in outages)
            counted.Add((root, await _remover.CountAsync(root)));
        // Roots with zero entries are dropped, so a reachable-but-empty-in-library outage produces
        // an empty result and no dialog.
        return WithContent(counted);
    }

    /// <summary>The "Check now" button. It is a manual check, so it may always prompt.</summary>
    public Task CheckAsync(Window? owner) => RunAsync(owner, canPrompt: true);

    /// <summary>
    /// The change trigger: it prompts only when every visible window allows it. The library manager
    /// is the owner when it is open. Otherwise the main window is the owner.
    /// </summary>
    public Task CheckWhenIdleAsync()
    {
        var topMost = Application.Current?.Windows.OfType<Window>().Where(w => w.IsVisible).ToList()
                      ?? new List<Window>();
        // One disallowed visible window blocks the prompt. With no application or no visible
        // windows, All over an empty list is true.
        bool canPrompt = topMost.All(w => CanPromptOver(w.GetType()));
        // Falls back to the main window, which may be null; the dialog then has no owner.
        var owner = topMost.FirstOrDefault(w => w is Views.LibraryManagerWindow)
                    ?? Application.Current?.MainWindow;
        return RunAsync(owner, canPrompt);
    }

    /// <summary>A check runs only while the prompt is armed.</summary>
    public bool Armed { get; set; }

    /// <summary>A removal happened: the catalogue and the manager's list need reloading.</summary>
    public event Action? ContentRemoved;

    private async Task RunAsync(Window? owner, bool canPrompt)
    {
        // Zero timeout: a check that arrives while another is still running returns at once
        // instead of queuing, so a second dialog can never be stacked on the first.
        if (!Armed || !await _busy.WaitAsync(0))
            return;
        try
        {
            var go = await DetectAsync(canPrompt);
            if (go.Count == 0)
                return; // nothing newly unreachable (or the drive is simply empty)

            // The default button is No, so pressing Enter by reflex keeps everything.
            if (ThemedMessageDialog.Show(owner, BuildMessage(go), "Drive unavailable",
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Example: two roots with 3 and 1 entries ask "Remove 4 entries from the library?".
            var total = go.Sum(r => r.Count);
            var answer = ThemedMessageDialog.Show(owner,
                $"Remove {total} {(total == 1 ? "entry" : "entries")} from the library?" + Environment.NewLine + Environment.NewLine
                + "Their matches and edits are deleted and can't be brought back "
                + "(your scheduled backup is the safety net). Files on the drive are never touched.",
                "Remove content", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
                return;

            // Roots are removed in order. If one removal throws, the later roots stay,
            // ContentRemoved is not raised and the error is only logged.
            foreach (var (root, _) in go)
                await _remover.RemoveAsync(root);
            ContentRemoved?.Invoke();
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, because callers start this from a button or a
            // change event and have nothing to catch them.
            _log($"[LibraryUI] Offline-drive check failed: {ex.Message}");
        }
        finally
        {
            // Reached only after the semaphore was acquired, since the early return sits before
            // the try.
            _busy.Release();
        }
    }
}
