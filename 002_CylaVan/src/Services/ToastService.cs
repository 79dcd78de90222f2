using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CylaVan.Services;

/// <summary>
/// Short notices that appear at the bottom right of the host window and go away by themselves
/// (or on a click), without taking focus or waiting for an answer. Safe to call from any thread.
/// </summary>
public class ToastService
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(5);
    private const double ToastWidth = 320;
    private const double EdgeMargin = 16;
    private const double Gap = 8;

    private readonly Window _host;
    // Toasts on screen, oldest first; a new one goes above the others.
    private readonly List<Window> _open = new();

    public ToastService(Window host) => _host = host;

    /// <summary>Shows a notice with a bold title over the message.</summary>
    public void Show(string title, string message)
    {
        if (_host.Dispatcher.CheckAccess()) ShowOnUi(title, message);
        else _host.Dispatcher.InvokeAsync(() => ShowOnUi(title, message));
    }

    private void ShowOnUi(string title, string message)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var body = new TextBlock { Text = message, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");
        panel.Children.Add(body);

        var border = new Border
        {
            Child = panel,
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");

        var toast = new Window
        {
            Content = border,
            Width = ToastWidth,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
        };
        if (_host.IsLoaded) toast.Owner = _host;

        var timer = new DispatcherTimer { Interval = ShowFor };
        timer.Tick += (_, _) => toast.Close();
        toast.MouseLeftButtonUp += (_, _) => toast.Close();
        toast.Loaded += (_, _) => Place(toast);
        toast.Closed += (_, _) =>
        {
            timer.Stop();
            _open.Remove(toast);
        };

        _open.Add(toast);
        toast.Show();
        timer.Start();
    }

    private void Place(Window toast)
    {
        // The host's own rectangle when it is shown normally; the work area when it is maximised,
        // minimised or hidden (its Left/Top then hold the restore position).
        Rect area = _host.IsVisible && _host.WindowState == WindowState.Normal
            ? new Rect(_host.Left, _host.Top, _host.ActualWidth, _host.ActualHeight)
            : SystemParameters.WorkArea;
        double bottom = area.Bottom - EdgeMargin;
        foreach (var other in _open)
        {
            if (other == toast) break;
            bottom -= other.ActualHeight + Gap;
        }
        toast.Left = area.Right - ToastWidth - EdgeMargin;
        toast.Top = bottom - toast.ActualHeight;
    }
}
