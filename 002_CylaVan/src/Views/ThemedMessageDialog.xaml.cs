using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CylaVan.Views;

/// <summary>
/// The program's message box: a small window in the theme's colours with the same buttons,
/// icons and results as <see cref="MessageBox"/>, plus a two-button confirm with own labels.
/// </summary>
public partial class ThemedMessageDialog : Window
{
    private MessageBoxResult _result;

    private ThemedMessageDialog(Window? owner, string message, string title, MessageBoxImage image)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        SetIcon(image);
        // Without an owner the dialog goes on the active window; a window that was never shown
        // cannot own another, so it is skipped.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// Shows the message with the given buttons and returns the one clicked. Enter clicks the
    /// button of <paramref name="defaultResult"/> (the first button when None). Closing the window
    /// gives Cancel, or No for Yes/No, or OK for OK alone.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message, string title = "",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dlg = new ThemedMessageDialog(owner, message, title, image);
        var results = button switch
        {
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK },
        };
        var closeResult = results.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : results.Contains(MessageBoxResult.No) ? MessageBoxResult.No
            : MessageBoxResult.OK;
        if (!results.Contains(defaultResult)) defaultResult = results[0];
        foreach (var r in results)
            dlg.AddButton(r.ToString(), r, isDefault: r == defaultResult, isCancel: r == closeResult);
        dlg._result = closeResult;
        dlg.ShowDialog();
        return dlg._result;
    }

    /// <summary>Shows the message with no owner given.</summary>
    public static MessageBoxResult Show(string message, string title = "",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, message, title, button, image, defaultResult);

    /// <summary>Shows an information message with an OK button.</summary>
    public static void ShowInfo(Window? owner, string message, string title)
        => Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Asks a question with two buttons labelled by the caller. True only when the confirm button
    /// is clicked; the cancel button is the default, so Enter and closing the window both decline.
    /// </summary>
    public static bool Confirm(Window? owner, string message, string title, string confirmText, string cancelText)
    {
        var dlg = new ThemedMessageDialog(owner, message, title, MessageBoxImage.Question);
        dlg.AddButton(confirmText, MessageBoxResult.Yes, isDefault: false, isCancel: false);
        dlg.AddButton(cancelText, MessageBoxResult.No, isDefault: true, isCancel: true);
        dlg._result = MessageBoxResult.No;
        dlg.ShowDialog();
        return dlg._result == MessageBoxResult.Yes;
    }

    private void AddButton(string text, MessageBoxResult result, bool isDefault, bool isCancel)
    {
        var b = new Button
        {
            Content = text,
            MinWidth = 80,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(ButtonPanel.Children.Count == 0 ? 0 : 8, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel,
        };
        b.Click += (_, _) =>
        {
            _result = result;
            Close();
        };
        ButtonPanel.Children.Add(b);
        if (isDefault) Loaded += (_, _) => b.Focus();
    }

    private void SetIcon(MessageBoxImage image)
    {
        // Hand (Error/Stop), Exclamation (Warning) and Asterisk (Information) share values.
        (string glyph, Brush? brush) = image switch
        {
            MessageBoxImage.Error => ("✖", Brushes.Firebrick),
            MessageBoxImage.Warning => ("⚠", Brushes.DarkOrange),
            MessageBoxImage.Information => ("ℹ", null),
            MessageBoxImage.Question => ("?", null),
            _ => ("", null),
        };
        if (glyph.Length == 0) return;
        IconText.Text = glyph;
        if (brush is null) IconText.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        else IconText.Foreground = brush;
        IconText.Visibility = Visibility.Visible;
    }
}
