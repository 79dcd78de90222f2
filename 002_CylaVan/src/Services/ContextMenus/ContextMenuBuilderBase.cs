using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// Turns yielded (group, item) pairs into a ContextMenu with separators between groups. Subclasses
/// decide the items; Build decides the layout.
/// </summary>
public abstract class ContextMenuBuilderBase<T>
{
    /// <summary>
    /// Returns true when the model behind a target is unreachable (no online copy anywhere).
    /// When true, Delete becomes a DB-only "Remove from Library" — no "kill the files" prompt,
    /// just a plain confirmation (also covers items whose folder has already vanished).
    /// </summary>
    public Func<T, bool>? IsOffline { get; set; }

    /// <summary>The delete-entry label for a target — "offline" wording when detached.</summary>
    protected string DeleteLabel(T target, string normalLabel)
        => LibraryDeleteHelper.MenuLabel(normalLabel, IsOffline?.Invoke(target) ?? false);

    /// <param name="target">The row the user right-clicked (context menu source).</param>
    /// <param name="selection">Selected rows — callbacks that act on "selected" should close over this.</param>
    public ContextMenu Build(T target, IReadOnlyList<T> selection)
    {
        var menu = new ContextMenu();
        // Groups are laid out by numeric MenuGroup value, not yield order; within a group, items
        // keep the order they were yielded in.
        var groups = BuildItems(target, selection)
            .GroupBy(g => g.Item1)
            .OrderBy(g => (int)g.Key);

        bool first = true;
        foreach (var group in groups)
        {
            var items = group.Where(g => g.Item2 != null).ToList();
            // A group whose items were all null is skipped, so it adds no separator and never
            // causes a doubled or leading one.
            if (items.Count == 0) continue;
            if (!first) menu.Items.Add(new Separator());
            foreach (var (_, item) in items) menu.Items.Add(item!);
            first = false;
        }
        return menu;
    }

    /// <summary>Convenience overload for the common single-row case.</summary>
    public ContextMenu Build(T target) => Build(target, new[] { target });

    /// <summary>
    /// May yield a null item to leave an entry out; Build drops nulls before layout.
    /// </summary>
    protected abstract IEnumerable<(MenuGroup, MenuItem?)> BuildItems(T target, IReadOnlyList<T> selection);

    protected static MenuItem Item(string header, Action onClick,
                                   bool enabled = true, System.Windows.Media.Brush? foreground = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        if (foreground != null) item.Foreground = foreground;
        item.Click += (_, _) => onClick();
        return item;
    }

    protected static MenuItem Item(string header, Func<Task> onClick,
                                   bool enabled = true, System.Windows.Media.Brush? foreground = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        if (foreground != null) item.Foreground = foreground;
        item.Click += async (_, _) => await onClick();   // void-async: exceptions must be caught inside
        return item;
    }
}
