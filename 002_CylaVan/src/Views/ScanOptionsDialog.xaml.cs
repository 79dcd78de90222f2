/*
 * Shows a folder field and four checkboxes, and publishes the choices as read-only properties only
 * when Start passes validation. Browse fills the field from a folder picker, and Start copies the
 * field and boxes into the properties and closes the window, so callers should read them only
 * after ShowDialog returns true.
 */
using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace CylaVan.Views
{
    public partial class ScanOptionsDialog : Window
    {
        public string ScanFolder { get; private set; } = "";
        public bool IncludeSubfolders { get; private set; }
        public bool ConvertCbr { get; private set; }
        public bool UpdateComicInfo { get; private set; }
        public bool MoveToLibrary { get; private set; }

        public ScanOptionsDialog(string? defaultFolder = null)
        {
            InitializeComponent();
            if (!string.IsNullOrWhiteSpace(defaultFolder))
                FolderBox.Text = defaultFolder;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Select folder to scan for comics",
            };
            // Seeding SelectedPath opens the picker at the typed folder, and cancelling the picker
            // leaves the field unchanged.
            if (!string.IsNullOrWhiteSpace(FolderBox.Text)) dialog.SelectedPath = FolderBox.Text;
            if (dialog.ShowDialog() == Forms.DialogResult.OK)
                FolderBox.Text = dialog.SelectedPath;
        }

        private void StartScan_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FolderBox.Text))
            {
                ThemedMessageDialog.Show("Please select a folder to scan.", "Scan Comics",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ScanFolder = FolderBox.Text.Trim();
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate box as
            // unchecked.
            IncludeSubfolders = SubfoldersCheck.IsChecked == true;
            ConvertCbr = ConvertCbrCheck.IsChecked == true;
            UpdateComicInfo = UpdateComicInfoCheck.IsChecked == true;
            MoveToLibrary = MoveToLibraryCheck.IsChecked == true;
            // Setting DialogResult closes this modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
