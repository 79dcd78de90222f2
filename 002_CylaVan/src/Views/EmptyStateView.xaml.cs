using System;
using System.Windows;
using System.Windows.Controls;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// Shared element that occupies the library list when a search or filter leaves nothing
/// to show: glyph + message + a single recovery action.
/// </summary>
public partial class EmptyStateView : UserControl
{
    public EmptyStateView() => InitializeComponent();

    public string Glyph
    {
        get => GlyphText.Text;
        // Null becomes an empty string so the getter never hands back null to callers.
        set => GlyphText.Text = value ?? "";
    }

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value ?? "";
    }

    public string Hint
    {
        get => HintText.Text;
        set => HintText.Text = value ?? "";
    }

    /// <summary>
    /// Setting this to null or empty hides the button, which suits copy that already tells
    /// the user what to do rather than sending them somewhere.
    /// </summary>
    public string? ActionText
    {
        // Returns null if Content was ever set to something other than a string.
        get => ActionButton.Content as string;
        set
        {
            ActionButton.Content = value;
            ActionButton.Visibility = string.IsNullOrEmpty(value)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// Raised when the action button is clicked, so the owning window decides what clearing
    /// "the search" means on its own side rather than assuming every host filters this way.
    /// </summary>
    public event EventHandler? ActionClicked;

    /// <summary>
    /// Applies a resolved <see cref="EmptyState"/> to this view, so the owning window hands
    /// over one value instead of separate strings and flags that could drift apart.
    /// </summary>
    public void Apply(EmptyState state)
    {
        Title = state.Title;
        Hint = state.Hint;
        // Only the clear-search flag maps to a button, with fixed label text; any other state
        // leaves the button hidden through ActionText's null rule. Glyph is not touched here, so
        // it keeps whatever the host set earlier.
        ActionText = state.OffersClearSearch ? "Clear search" : null;
    }

    /// <summary>
    /// Raised with this view as sender and no payload; with no subscriber the click does nothing.
    /// </summary>
    private void ActionButton_Click(object sender, RoutedEventArgs e)
        => ActionClicked?.Invoke(this, EventArgs.Empty);
}
