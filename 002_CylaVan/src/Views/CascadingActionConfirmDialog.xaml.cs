/*
 * Builds a modal confirmation window from a caller-supplied title, a list of preview rows and a
 * confirm label, and reports the outcome through two read-only properties after it closes. The
 * constructor fills the preview list with one item per row: the name, plus a smaller wrapped
 * detail line when one is present. For destructive actions a delete panel is shown. Toggling its
 * checkbox swaps the confirm label and shows a warning. Confirming copies the checkbox state, sets
 * Confirmed and closes the window with a true dialog result.
 */
using System.Collections.Generic;
using System.Windows;
using CylaVan.Services;

namespace CylaVan.Views
{
    /// <summary>
    /// Generic, mode-independent confirmation dialog for 1..N media items with optional
    /// "also delete the files from disk" support for destructive actions.
    /// </summary>
    public partial class CascadingActionConfirmDialog : Window
    {
        /// <summary>
        /// Set only in Confirm_Click, so it stays false when the window is closed any other way.
        /// </summary>
        public bool DeleteFilesFromDisk { get; private set; }
        /// <summary>
        /// True only after the confirm button path runs, so callers can read it instead of the
        /// dialog result.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// The caller's label, restored when the delete checkbox is cleared so the original text
        /// survives toggling.
        /// </summary>
        private

 readonly string _confirmLabelBase;
        private readonly string _confirmLabelDelete;

        /// <param name="title">Header line, e.g. <c>"Remove 1 item root from list?"</c>.</param>
        /// <param name="rows">Preview rows (one per media item).</param>
        /// <param name="isDelete">When true, shows the "also delete files from disk" checkbox.</param>
        /// <param name="confirmLabelBase">Default confirm button label.</param>
        public CascadingActionConfirmDialog(
            string title,
            IReadOnlyList<PreviewRow> rows,
            bool isDelete,
            string confirmLabelBase)
        {
            InitializeComponent();
            HeaderText.Text = title;
            _confirmLabelBase = confirmLabelBase;
            _confirmLabelDelete = "Remove & Delete Files";
            ConfirmButton.Content = confirmLabelBase;
            // With isDelete false the panel is collapsed, so neither the checkbox nor the label
            // swap can be reached from the UI.
            DeletePanel.Visibility = isDelete ? Visibility.Visible : Visibility.Collapsed;

            foreach (var r in rows)
            {
                var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                var name = new System.Windows.Controls.TextBlock
                {
                    Text = r.DisplayName,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                };
                // A dynamic resource reference rather than a fixed brush, so the text follows
                // theme resource changes while the dialog is open.
                name.SetResourceReference(
                    System.Windows.Controls.TextBlock.ForegroundProperty,
                    "ToolbarForeground");
                panel.Children.Add(name);
                // A blank or whitespace-only detail adds no second line, which leaves a one-line
                // row.
                if (!string.IsNullOrWhiteSpace(r.PathOrDetail))
                {
                    var path = new System.Windows.Controls.TextBlock
                    {
                        Text = r.PathOrDetail,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 36,
                        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                    };
                    path.SetResourceReference(
                        System.Windows.Controls.TextBlock.ForegroundProperty,
                        "MutedForeground");
                    panel.Children.Add(path);
                }

                var item = new System.Windows.Controls.ListBoxItem
                {
                    Content = panel,
                    Padding = new Thickness(2)
                };
                PreviewList.Items.Add(item);
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            // Compared with true because IsChecked is a nullable bool, so a null or indeterminate
            // state counts as not deleting files.
            DeleteFilesFromDisk = DeleteFilesCheckBox.IsChecked == true;
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void DeleteCheck_Changed(object sender, RoutedEventArgs e)
        {
            bool on = DeleteFilesCheckBox.IsChecked == true;
            DeleteWarning.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            ConfirmButton.Content = on ? _confirmLabelDelete : _confirmLabelBase;
        }
    }

    /// <summary>Row used by <see cref="CascadingActionConfirmDialog"/> and shared with other confirm dialogs.</summary>
    public class PreviewRow
    {
        /// <summary>
        /// Optional second line, and a null or whitespace value hides it in the dialog.
        /// </summary>
        public string? PathOrDetail { get; set; }
        public string DisplayName { get; set; } = "";
    }
}
