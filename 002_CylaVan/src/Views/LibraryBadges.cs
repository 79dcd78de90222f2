using System.Windows;
using System.Windows.Controls;

namespace CylaVan.Views;

/// <summary>The small marks a library card can carry on its cover.</summary>
public enum LibraryBadgeKind
{
    Unidentified,
    UpgradeLocked,
    ManagedManually,
    Offline,
}

/// <summary>
/// Picks the badges a library card shows and draws them as a row of small pills in the top left
/// corner of its cover.
/// </summary>
public static class LibraryBadges
{
    /// <summary>
    /// The badges for a card: "Unidentified" when not identified, a lock when upgrades are locked,
    /// "Manual" when managed manually, and "Offline" when its folder's drive can't be reached.
    /// </summary>
    public static IReadOnlyList<LibraryBadgeKind> KindsFor(bool identified, bool upgradeLocked, bool managedManually, bool offline)
    {
        var kinds = new List<LibraryBadgeKind>();
        if (!identified) kinds.Add(LibraryBadgeKind.Unidentified);
        if (upgradeLocked) kinds.Add(LibraryBadgeKind.UpgradeLocked);
        if (managedManually) kinds.Add(LibraryBadgeKind.ManagedManually);
        if (offline) kinds.Add(LibraryBadgeKind.Offline);
        return kinds;
    }

    /// <summary>Adds the badges over the cover grid; adds nothing when there are none.</summary>
    public static void AddTo(Grid cover, IReadOnlyList<LibraryBadgeKind> kinds)
    {
        if (kinds.Count == 0) return;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
            IsHitTestVisible = false,
        };
        foreach (var kind in kinds)
            row.Children.Add(Pill(kind));
        Grid.SetRowSpan(row, Math.Max(1, cover.RowDefinitions.Count));
        Grid.SetColumnSpan(row, Math.Max(1, cover.ColumnDefinitions.Count));
        cover.Children.Add(row);
    }

    private static Border Pill(LibraryBadgeKind kind)
    {
        var (text, tip) = kind switch
        {
            LibraryBadgeKind.Unidentified => ("?", "Not identified"),
            LibraryBadgeKind.UpgradeLocked => ("🔒", "Upgrades locked"),
            LibraryBadgeKind.ManagedManually => ("Manual", "Managed manually"),
            _ => ("Offline", "The drive holding this folder can't be reached"),
        };
        // Warnings (unidentified, offline) use the status colours; the others the plain badge ones.
        bool warn = kind is LibraryBadgeKind.Unidentified or LibraryBadgeKind.Offline;
        var pill = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(1),
            ToolTip = tip,
        };
        pill.SetResourceReference(Border.BackgroundProperty, warn ? "StatusBadgeWarnBg" : "WatcherBadgeBackground");
        pill.SetResourceReference(Border.BorderBrushProperty, warn ? "StatusBadgeWarnFg" : "WatcherBadgeBorder");
        var tb = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold };
        tb.SetResourceReference(TextBlock.ForegroundProperty, warn ? "StatusBadgeWarnFg" : "WatcherBadgeForeground");
        pill.Child = tb;
        return pill;
    }
}
