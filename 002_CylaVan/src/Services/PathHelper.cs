/*
 * Static helpers that turn text into usable file names, find unused file or folder paths by
 * appending a counter, mask key-like query values in URIs before logging, and open media through
 * the shell. OpenMediaFileFromFolder filters a folder by extension and passes the files to
 * OpenMediaFile. OpenMediaFile and OpenMediaFilesWithPlaylistOption both drop paths that do not
 * exist and open a lone file directly. When several remain, OpenMediaFile goes straight to the
 * code-built ShowFilePicker window, while OpenMediaFilesWithPlaylistOption first asks whether to
 * play everything as a temporary .m3u playlist. The only shared state is the compiled regex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CylaVan.Views;
using System.Windows;

namespace CylaVan.Services;

public static class PathHelper
{
    /// <summary>
    /// Invalid characters become spaces rather than being removed, so words stay apart; runs of
    /// dots and whitespace are then collapsed. Example: "AC/DC..Live  " becomes "AC DC..Live  ",
    /// then "AC DC.Live  ", then "AC DC.Live".
    /// </summary>
    public static string SanitizeFileName(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        // Joins both character sets and drops duplicates so each character is replaced only once.
        var invalidChars = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).Distinct().ToArray();
        string cleaned = input;
        foreach (var ch in invalidChars)
            cleaned = cleaned.Replace(ch, ' ');

        cleaned = Regex.Replace(cleaned, @"\.{2,}", ".");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        // Trailing dots and spaces are stripped; input made only of invalid characters or dots
        // ends up as an empty string.
        cleaned = cleaned.TrimEnd('.', ' ');

        return cleaned;
    }

    /// <summary>
    /// Returns a file path that does not exist, appending (1), (2), etc. until one is free.
    /// </summary>
    public static string GetNextAvailableFilePath(string desiredPath)
    {
        // A blank path is returned unchanged rather than as an empty string.
        if (string.IsNullOrWhiteSpace(desiredPath)) return desiredPath;
        // A folder with the same name also counts as taken, so the result never collides with a
        // file or a directory.
        if (!File.Exists(desiredPath) && !Directory.Exists(desiredPath)) return desiredPath;

        // GetDirectoryName gives null for a root path, and the empty fallback makes Combine return
        // just the new name.
        string dir = Path.GetDirectoryName(desiredPath) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(desiredPath);
        string ext = Path.GetExtension(desiredPath);

        int counter = 1;
        string candidate;
        do
        {
            // The counter goes before the extension: if "song.mp3" and "song (1).mp3" exist, the
            // result is "song (2).mp3". The loop runs at least once because the desired path is
            // already known to exist.
            candidate = Path.Combine(dir, $"{name} ({counter}){ext}");
            counter++;
        }
        while (File.Exists(candidate) || Directory.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Returns a directory path that does not exist, appending (1), (2), etc. until one is free.
    /// </summary>
    public static string GetNextAvailableDirectoryPath(string desiredPath)
    {
        if (string.IsNullOrWhiteSpace(desiredPath)) return desiredPath;
        if (!Directory.Exists(desiredPath) && !File.Exists(desiredPath)) return desiredPath;

        string dir = Path.GetDirectoryName(desiredPath) ?? string.Empty;
        // GetFileName keeps the whole last segment, dots included, so "Album v1.0" becomes "Album
        // v1.0 (1)" instead of being split at the dot.
        string name = Path.GetFileName(desiredPath);

        int counter = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(dir, $"{name} ({counter})");
            counter++;
        }
        while (Directory.Exists(candidate) || File.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Group 1 keeps the parameter name and group 2 takes the value up to the next ampersand,
    /// matched case-insensitively. Because the pattern is not anchored, the bare "key" alternative
    /// also matches the end of longer names such as "monkey=".
    /// </summary>
    private static readonly Regex ApiKeyPattern = new(
        @"(api_?key|apikey|client_key|token|key)=([^&]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string SanitizeLogUri(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return "";
        // "?api_key=abc&q=1" becomes "?api_key=***&q=1".
        return ApiKeyPattern.Replace(uri, "$1=***");
    }

    public static void OpenMediaFile(IEnumerable<string> filePaths, Window owner)
    {
        // Paths that no longer exist are dropped silently; if none remain, nothing happens.
        var existing = filePaths.Where(File.Exists).ToList();
        if (existing.Count == 0) return;

        string? target;
        if (existing.Count == 1)
        {
            target = existing[0];
        }
        else
        {
            target = ShowFilePicker(existing, owner);
            if (target == null) return;
        }

        // Shell execution lets the operating system open the media file with its associated
        // application.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    public static void OpenMediaFileFromFolder(string folderPath, IEnumerable<string> extensions, Window owner)
    {
        if (!Directory.Exists(folderPath)) return;
        // Extensions are compared without regard to case and must include the leading dot, because
        // GetExtension returns values such as ".mp3".
        var extSet = extensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = Directory.EnumerateFiles(folderPath)
            .Where(f => extSet.Contains(Path.GetExtension(f)))
            .OrderBy(f => f)
            .ToList();

        OpenMediaFile(files, owner);
    }

    /// <summary>
    /// Shows a combined dialog with "Yes" (a playlist option), "No" (open a single file picker),
    /// or a direct single-item launch when only one file exists.
    /// </summary>
    public static void OpenMediaFilesWithPlaylistOption(IEnumerable<string> filePaths, string albumTitle, Window owner)
    {
        var existing = filePaths.Where(File.Exists).ToList();
        if (existing.Count == 0) return;

        // A single file skips the playlist question entirely.
        if (existing.Count == 1)
        {
            Process.Start(new ProcessStartInfo(existing[0]) { UseShellExecute = true });
            return;
        }

        var result = ThemedMessageDialog.Show(
            owner,
            $"Play all {existing.Count} tracks as a playlist?\n\n" +
            $"Yes = play all in order\nNo = choose a single file",
            albumTitle,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Cancel) return;

        if (result == MessageBoxResult.Yes)
        {
            // The playlist goes in the temp folder under the cleaned album title, so opening the
            // same album again overwrites the earlier file.
            string playlist = Path.Combine(Path.GetTempPath(), SanitizeFileName(albumTitle) + ".m3u");
            // Writes one absolute path per line in the filtered input order, which becomes the
            // playback order.
            File.WriteAllLines(playlist, existing);
            Process.Start(new ProcessStartInfo(playlist) { UseShellExecute = true });
            return;
        }

        // "No" — show a picker so the user can choose a specific file
        var chosen = ShowFilePicker(existing, owner);
        if (chosen != null)
            Process.Start(new ProcessStartInfo(chosen) { UseShellExecute = true });
    }

    /// <summary>
    /// Builds the picker window in code and returns the full path of the selected item, or null if
    /// the dialog is not accepted.
    /// </summary>
    private static string? ShowFilePicker(List<string> files, Window owner)
    {
        var dlg = new Window
        {
            Title = "Choose File to Open",
            Width = 500,
            Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize
        };
        // A resource reference rather than a fixed brush lets the background follow the theme's
        // WindowBackground resource.
        dlg.SetResourceReference(Window.BackgroundProperty, "WindowBackground");

        var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(16) };
        var label = new System.Windows.Controls.TextBlock
        {
            Text = "Multiple files found — choose which to open:",
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        System.Windows.Controls.DockPanel.SetDock(label, System.Windows.Controls.Dock.Top);
        panel.Children.Add(label);

        var list = new System.Windows.Controls.ListBox { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var f in files)
        {
            list.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = Path.GetFileName(f),
                Tag = f,
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = System.Windows.Input.Cursors.Hand
            });
        }
        // Preselecting the first item lets Enter, via the default Open button, accept at once.
        list.SelectedIndex = 0;
        // On a modal window, setting DialogResult closes it and makes ShowDialog return true.
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) dlg.DialogResult = true; };

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);

        var openBtn = new System.Windows.Controls.Button
        {
            Content = "Open",
            Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        openBtn.Click += (_, _) => { if (list.SelectedItem != null) dlg.DialogResult = true; };

        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Padding = new Thickness(16, 5, 16, 5),
            IsCancel = true
        };

        buttons.Children.Add(openBtn);
        buttons.Children.Add(cancelBtn);

        // The list is added last because DockPanel fills its remaining space with the last child,
        // placing the list between the label and the buttons.
        panel.Children.Add(buttons);
        panel.Children.Add(list);
        dlg.Content = panel;

        var result = dlg.ShowDialog();
        if (result != true || list.SelectedItem is not System.Windows.Controls.ListBoxItem selected)
            return null;

        // Tag holds the full path, while Content shows only the file name.
        return selected.Tag as string;
    }
}
