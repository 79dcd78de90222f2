using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CylaVan.Views;

/// <summary>
/// Attached to a settings / edit window: remembers whether the user has typed or clicked anything
/// that changes a field, and asks "Discard your changes?" before the window closes — via the title
/// bar X, Alt+F4, a Cancel style button, or anywhere else that routes through <see cref="Window.Closing"/>.
/// An explicit cancel (the caller's <see cref="AllowClose"/>) and a window that was never edited are
/// never asked about, so Cancel and nothing-else-happened both close straight away.
/// </summary>
public sealed class UnsavedChangesGuard
{
    private readonly Window _window;
    /// <summary>
    /// Set only by the routed handlers below and cleared only by MarkClean, so edits made in code
    /// never count.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Nothing resets this, so once AllowClose is called every later close skips the question.
    /// </summary>
    private bool _explicitCancel;

    private UnsavedChangesGuard(Window window) => _window = window;

    /// <summary>
    /// The usual wiring. Tracks user-initiated changes only (keyboard focus within a field for
    /// typing, any checkbox/radio click, a combo box the user focused or opened) so populating a
    /// window from its settings in the constructor isn't a change; and routed events cover every
    /// nested field without naming them. Attach once, right after InitializeComponent, before
    /// anything loads.
    /// </summary>
    public static UnsavedChangesGuard Attach(Window window)
    {
        var guard = new UnsavedChangesGuard(window);
        window.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(guard.OnTextChanged));
        window.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(guard.OnClick));
        window.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(guard.OnSelectionChanged));
        // Calling Attach twice on one window would add a second set of handlers and ask the
        // question twice.
        window.Closing += guard.OnClosing;
        return guard;
    }

    public bool IsDirty => _dirty;

    /// <summary>
    /// Forget whatever's been edited so far, e.g. after the window has committed its work itself.
    /// </summary>
    public void MarkClean() => _dirty = false;

    /// <summary>
    /// Let a deliberate, coded decision close the window without asking, even with unsaved edits.
    /// </summary>
    public void AllowClose() => _explicitCancel = true;

    /// <summary>The decision itself: ask only when something was edited and no close was allowed.</summary>
    public static bool ShouldAsk(bool dirty, bool explicitCancel) => dirty && !explicitCancel;

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only a field that currently has the keyboard — so a structural/populating change while
        // the window is still loading (it can't have focus yet) doesn't count, and editing within
        // a field after tabbing in does.
        if (e.OriginalSource is TextBoxBase tb && !tb.IsReadOnly && tb.IsKeyboardFocusWithin) _dirty = true;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // Any checkbox/radio click is a change to what's recorded. Routed clicks don't say which
        // property they flipped, and storing that separately would just restate what the tree holds.
        if (e.OriginalSource is CheckBox or RadioButton) _dirty = true;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a choice the user made with the keyboard or the dropdown: populating a combo from
        // its setting in the window constructor selects an item too, and that must not count.
        if (e.OriginalSource is ComboBox cb && (cb.IsKeyboardFocusWithin || cb.IsDropDownOpen)) _dirty = true;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A window with no user edits, or one closed by AllowClose, closes without any prompt.
        if (!ShouldAsk(_dirty, _explicitCancel)) return;
        // Confirm returning false means Keep Editing, so cancelling Closing keeps the window open
        // with its edits.
        if (!ThemedMessageDialog.Confirm(_window,
                "You have changes that haven't been saved. Close without saving them?",
                "Unsaved Changes", "Discard Changes", "Keep Editing"))
            e.Cancel = true;
    }
}
