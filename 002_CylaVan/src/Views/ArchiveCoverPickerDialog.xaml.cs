/*
 * Lets the user pick a cover image from a .cbz or .cbr comic archive. The constructor starts the
 * thumbnail load without waiting for it. ExtractRawBytes reads the image entries into byte arrays
 * on a thread-pool thread. Back on the UI thread, each byte array is decoded by LoadBitmap and
 * wrapped in a clickable tile by BuildTile. SelectTile keeps a single highlighted tile and exposes
 * its entry name and bitmap through SelectedEntry and SelectedImage. The dialog closes with
 * DialogResult true only when an image has been selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpCompress.Archives.Rar;
using SharpCompress.Readers;

namespace CylaVan.Views;

public partial class ArchiveCoverPickerDialog : Window
{
    /// <summary>
    /// Compared against Path.GetExtension output, which includes the dot; the ignore-case comparer
    /// lets ".JPG" match as well.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".webp", ".gif", ".avif", ".tiff", ".tif", ".bmp"
    };

    /// <summary>
    /// The one highlighted tile, or null before the first selection; SelectTile resets it to the
    /// normal brushes when another tile is chosen.
    /// </summary>
    private Border? _activeTile;
    private static readonly Brush NormalBorder = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
    private static readonly Brush NormalBg     = Brushes.Transparent;
    private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD7));
    private static readonly Brush SelectedBg     = new SolidColorBrush(Color.FromArgb(0x1E, 0x00, 0x78, 0xD7));

    public BitmapSource? SelectedImage { get; private set; }
    public string? SelectedEntry { get; private set; }

    public ArchiveCoverPickerDialog(string archivePath)
    {
        InitializeComponent();
        // Loading carries on after the constructor returns, so the window can appear while
        // thumbnails are still being read.
        _ = LoadThumbnailsAsync(archivePath);
    }

    private async Task LoadThumbnailsAsync(string path)
    {
        // Archive reading and decompression run off the UI thread; the code after the await adds
        // tiles and sets hint text on the UI thread.
        var (entries, totalEntries, extensions) = await Task.Run(() => ExtractRawBytes(path));

        if (entries.Count == 0)
        {
            // A total of zero covers both an archive that failed to open and an empty one. For
            // example, three entries with .txt and .xml give "No image files found (3 total
            // entries). Found extensions: .txt, .xml".
            var hint = totalEntries == 0
                ? "Archive could not be opened or contains no entries."
                : $"No image files found ({totalEntries} total {(totalEntries == 1 ? "entry" : "entries")})." +
                  (extensions.Any() ? $" Found extensions: {string.Join(", ", extensions)}" : " Entries have no file extensions.");
            HintText.Text = hint;
            return;
        }

        int decoded = 0;
        string? firstError = null;
        // A failed decode skips only that entry; just the first error is kept for the hint.
        foreach (var (entryName, bytes) in entries)
        {
            try
            {
                var bmp = LoadBitmap(bytes);
                ThumbnailPanel.Children.Add(BuildTile(entryName, bmp));
                decoded++;
            }
            catch (Exception ex)
            {
                if (firstError == null)
                    firstError = $"{Path.GetFileName(entryName)}: {ex.GetType().Name}: {ex.Message}";
            }
        }
        HintText.Text = decoded > 0
            ? $"{decoded} image{(decoded == 1 ? "" : "s")} — click one, then Use Selected."
            : $"Found {entries.Count} image {(entries.Count == 1 ? "entry" : "entries")} but none could be decoded. Error: {firstError}";
    }

    private Border BuildTile(string entryName, BitmapSource bmp)
    {
        var image = new Image
        {
            Source    = bmp,
            Width     = 100,
            Height    = 140,
            Stretch   = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        };

        // Uses the theme's muted brush if the resource exists, otherwise gray.
        var fallbackBrush = TryFindResource("MutedForeground") as Brush ?? Brushes.Gray;
        var nameLabel = new TextBlock
        {
            Text       = Path.GetFileName(entryName),
            FontSize   = 9,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth   = 108,
            Foreground = fallbackBrush,
            Margin     = new Thickness(2, 3, 2, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };

        var stack = new StackPanel { Orientation = Orientation.Vertical };
        stack.Children.Add(image);
        stack.Children.Add(nameLabel);

        var tile = new Border
        {
            Width  = 120,
            Height = 180,
            Margin = new Thickness(5),
            Padding = new Thickness(4),
            BorderThickness = new Thickness(2),
            BorderBrush     = NormalBorder,
            Background      = NormalBg,
            Child           = stack,
            Cursor          = System.Windows.Input.Cursors.Hand,
            Tag             = (entryName, bmp)
        };

        tile.MouseLeftButtonUp += (_, _) => SelectTile(tile);
        tile.MouseLeftButtonDown += (_, e) =>
        {
            // On a double click the tile is selected and confirmed at once, skipping the Use
            // Selected button.
            if (e.ClickCount == 2)
            {
                SelectTile(tile);
                UseSelected_Click(this, new RoutedEventArgs());
            }
        };

        return tile;
    }

    private void SelectTile(Border tile)
    {
        // Deselect previous
        if (_activeTile != null)
        {
            _activeTile.BorderBrush = NormalBorder;
            _activeTile.Background  = NormalBg;
        }

        _activeTile = tile;
        tile.BorderBrush = SelectedBorder;
        tile.Background  = SelectedBg;

        var (entryName, bmp) = ((string, BitmapSource))tile.Tag!;
        SelectedEntry  = entryName;
        SelectedImage  = bmp;
        // Enabled on the first selection and never disabled again, since a selection can only move
        // between tiles.
        UseSelectedButton.IsEnabled = true;
    }

    private void UseSelected_Click(object sender, RoutedEventArgs e)
    {
        // Guards the confirm path, which a double click can also reach.
        if (SelectedImage is null) return;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Returns (entries, totalEntryCount, distinctExtensions) — extensions lets a 0-image result say what's actually inside.</summary>
    private static (List<(string Name, byte[] Bytes)> Entries, int TotalEntries, List<string> Extensions) ExtractRawBytes(string path)
    {
        // The lowercased file extension alone decides which reader is tried; any other extension
        // gets an empty result with zero entries.
        var ext     = Path.GetExtension(path).ToLowerInvariant();
        var results = new List<(string, byte[])>();
        int totalEntries = 0;
        var extensionsSeen = new List<string>();
        bool zipReadOk = false;

        // CBZ: try ZIP first, fall through to RAR on any exception
        if (ext == ".cbz")
        {
            // Marks that a ZIP read was attempted. A successful read returns early, so the RAR
            // block below runs for a .cbz only when the ZIP read threw.
            zipReadOk = true;
            try
            {
                using var zip = ZipFile.OpenRead(path);
                // Directory entries end with "/" and are left out of both the count and the
                // extension list.
                var allEntries = zip.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
                totalEntries = allEntries.Count;
                // Distinct, sorted and non-empty extensions are used only for the hint when no
                // image is found.
                extensionsSeen = allEntries
                    .Select(e => Path.GetExtension(e.Name).ToLowerInvariant())
                    .Where(x => x.Length > 0)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                // Entries are sorted by full path, ordinal and ignoring case, so "p10.jpg" sorts
                // before "p2.jpg" because '1' < '2'.
                foreach (var entry in allEntries.Where(e => ImageExtensions.Contains(Path.GetExtension(e.Name))).OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var s   = entry.Open();
                        using var ms  = new MemoryStream();
                        s.CopyTo(ms);
                        results.Add((entry.FullName, ms.ToArray()));
                    }
                    catch { }
                }
                return (results, totalEntries, extensionsSeen);
            }
            catch { /* not actually a ZIP — try RAR */ }
        }

        if (ext == ".cbr" || zipReadOk)
        {
            try
            {
                using var rar      = RarArchive.Open(path, new ReaderOptions());
                var allEntries     = rar.Entries.Where(e => !e.IsDirectory).ToList();
                totalEntries       = allEntries.Count;
                extensionsSeen     = allEntries
                    .Select(e => Path.GetExtension(e.Key ?? "").ToLowerInvariant())
                    .Where(x => x.Length > 0)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                foreach (var entry in allEntries.Where(e => ImageExtensions.Contains(Path.GetExtension(e.Key ?? ""))).OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var s  = entry.OpenEntryStream();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        results.Add((entry.Key ?? "", ms.ToArray()));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Returns empty lists and zero entries when the RAR open also fails or the extension is
        // unsupported.
        return (results, totalEntries, extensionsSeen);
    }

    private static BitmapSource LoadBitmap(byte[] bytes)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.StreamSource  = new MemoryStream(bytes);
        // OnLoad decodes the whole image at EndInit, so the stream is no longer needed afterwards.
        img.CacheOption   = BitmapCacheOption.OnLoad;
        img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        img.EndInit();
        // Freezing makes the bitmap read-only. Decode errors thrown from EndInit reach the
        // per-entry catch in LoadThumbnailsAsync.
        img.Freeze();
        return img;
    }
}
