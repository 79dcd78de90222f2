using System.Windows;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// Themed prompt for the name conflict of an MKV conversion or a rename. The dialog is marshalled onto the
/// WPF dispatcher so it can be called from a background thread. Falls back to
/// Skip when the app is not running.
/// </summary>
public static class MkvConflictPrompt
{
    public static MkvConflictChoice Ask(string existingFileName) =>
        Ask(existingFileName, "Convert to MKV", "the converted file", "do not convert");

    /// <summary>The same question for a rename onto a different file of the same name.</summary>
    public static MkvConflictChoice AskRename(string existingFileName) =>
        Ask(existingFileName, "Rename", "the renamed file", "skip this file");

    private static MkvConflictChoice Ask(string existingFileName, string title, string newFile, string skip)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // No Application means no UI to ask, so the file is skipped rather than overwriting
        // or renaming silently.
        if (dispatcher is null) return MkvConflictChoice.Skip;
        // Invoke blocks the calling worker until the user answers, so the work cannot
        // proceed before a choice exists. Called on the UI thread it runs inline.
        return dispatcher.Invoke(() =>
        {
            var result = ThemedMessageDialog.Show(
                System.Windows.Application.Current.MainWindow,
                $"A different file named \"{existingFileName}\" is already in this folder.\n\n" +
                $"Yes: replace it with {newFile}\n" +
                $"No: keep both ({newFile} gets a new name)\n" +
                $"Cancel: {skip}",
                title,
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);
            // Any result other than Yes or No, including closing the dialog, maps to Skip.
            return result switch
            {
                MessageBoxResult.Yes => MkvConflictChoice.Replace,
                MessageBoxResult.No => MkvConflictChoice.KeepBoth,
                _ => MkvConflictChoice.Skip,
            };
        });
    }
}
