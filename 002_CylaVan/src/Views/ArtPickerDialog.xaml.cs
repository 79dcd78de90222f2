using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CylaVan.Models;

namespace CylaVan.Views;

/// <summary>
/// Shows art candidates as a grid of thumbnails with their source underneath, and returns the
/// one the user picks. A double-click picks at once.
/// </summary>
public partial class ArtPickerDialog : Window
{
    private readonly double _animationMs;
    private Border? _selectedTile;

    /// <summary>The chosen candidate; meaningful when ShowDialog returned true.</summary>
    public ArtCandidate? SelectedCandidate { get; private set; }

    /// <param name="title">Window title, e.g. "Book Cover".</param>
    /// <param name="candidates">The art on offer; thumbnails come from ThumbUrl, else Url.</param>
    /// <param name="tileWidth">Width of one thumbnail; tiles are 1.5 times as high.</param>
    /// <param name="animationMs">Fade-in time of each thumbnail once it has loaded.</param>
    public ArtPickerDialog(string title, IReadOnlyList<ArtCandidate> candidates, double tileWidth = 130, double animationMs = 200)
    {
        InitializeComponent();
        Title = title;
        _animationMs = animationMs;
        CountText.Text = candidates.Count == 1 ? "1 image found" : $"{candidates.Count} images found";
        foreach (var c in candidates)
            TilePanel.Children.Add(MakeTile(c, tileWidth));
    }

    private Border MakeTile(ArtCandidate candidate, double tileWidth)
    {
        var imageHost = new Grid { Width = tileWidth, Height = tileWidth * 1.5 };
        var placeholder = new Border();
        placeholder.SetResourceReference(Border.BackgroundProperty, "CoverPlaceholderBg");
        imageHost.Children.Add(placeholder);
        var img = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Opacity = 0 };
        imageHost.Children.Add(img);
        LoadThumb(img, candidate.ThumbUrl ?? candidate.Url, tileWidth);

        var caption = new TextBlock
        {
            Text = Caption(candidate),
            FontSize = 11,
            Width = tileWidth,
            Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = candidate.Url,
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedForeground");

        var stack = new StackPanel();
        stack.Children.Add(imageHost);
        stack.Children.Add(caption);
        var tile = new Border
        {
            Child = stack,
            Padding = new Thickness(4),
            Margin = new Thickness(4),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        tile.BorderBrush = System.Windows.Media.Brushes.Transparent;
        tile.MouseLeftButtonDown += (_, e) =>
        {
            Select(tile, candidate);
            if (e.ClickCount == 2) DialogResult = true;
        };
        return tile;
    }

    private static string Caption(ArtCandidate c)
    {
        var parts = new List<string> { c.Source };
        if (!string.IsNullOrEmpty(c.Language)) parts.Add(c.Language);
        if (c.Votes > 0) parts.Add(c.Votes == 1 ? "1 vote" : $"{c.Votes} votes");
        return string.Join(" · ", parts);
    }

    private void LoadThumb(Image img, string url, double tileWidth)
    {
        // Web images load in the background and fade in when done; local files load at once.
        // A thumbnail that fails to load leaves the placeholder.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(url, UriKind.RelativeOrAbsolute);
            bmp.DecodePixelWidth = (int)tileWidth;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            img.Source = bmp;
            if (bmp.IsDownloading) bmp.DownloadCompleted += (_, _) => FadeIn(img);
            else FadeIn(img);
        }
        catch (Exception)
        {
            img.Source = null;
        }
    }

    private void FadeIn(Image img)
        => img.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(_animationMs)));

    private void Select(Border tile, ArtCandidate candidate)
    {
        if (_selectedTile != null) _selectedTile.BorderBrush = System.Windows.Media.Brushes.Transparent;
        tile.SetResourceReference(Border.BorderBrushProperty, "WindowAccentLineBrush");
        _selectedTile = tile;
        SelectedCandidate = candidate;
        OkButton.IsEnabled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = SelectedCandidate != null;
}
