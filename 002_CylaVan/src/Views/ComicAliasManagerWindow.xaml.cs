/*
 * Shows the comic alias map in a grid and lets the user add or delete entries through the alias
 * service. The grid is bound once to an observable collection. Each load, successful add and
 * confirmed delete ends by re-reading all aliases from the service and rebuilding that collection,
 * so the grid mirrors the stored list rather than being patched locally.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using CylaVan.Services;

namespace CylaVan.Views
{
    /// <summary>
    /// Editor for the comic-series alias map: lists, adds and deletes aliases.
    /// Backed by <see cref="ComicAliasService"/>.
    /// </summary>
    public partial class ComicAliasManagerWindow : Window
    {
        private readonly ComicAliasService _aliasService;
        /// <summary>
        /// Bound once as the grid's source. RefreshAsync clears and refills it in place, so the
        /// binding stays valid.
        /// </summary>
        private readonly ObservableCollection<AliasRowViewModel> _aliases = new();

        public ComicAliasManagerWindow(ComicAliasService aliasService)
        {
            InitializeComponent();
            _aliasService = aliasService;
            AliasGrid.ItemsSource = _aliases;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async Task RefreshAsync()
        {
            var rows = await _aliasService.GetAllAliasesAsync();
            _aliases.Clear();
            foreach (var r in rows)
                _aliases.Add(new AliasRowViewModel(r));
        }

        private async void AliasAdd_Click(object sender, RoutedEventArgs e)
        {
            string alias = NewAliasName.Text.Trim();
            string canonical = NewCanonicalName.Text.Trim();
            // Alias and canonical name are both required, and if either is blank nothing is saved
            // and the inputs are left as typed.
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(canonical))
                return;
            // The year is optional, and any text that doesn't parse as an integer, including
            // empty, is passed as null; for example "1987" becomes 1987 and "n/a" becomes null.
            int? year = int.TryParse(NewAliasYear.Text.Trim(), out var y) ? y : null;
            string pub = NewAliasPublisher.Text.Trim();
            // A blank publisher is sent as null rather than as an empty string.
            await _aliasService.AddAliasAsync(alias, canonical,
                year, string.IsNullOrWhiteSpace(pub) ? null : pub);
            NewAliasName.Text = NewCanonicalName.Text = NewAliasYear.Text = NewAliasPublisher.Text = "";
            await RefreshAsync();
        }

        private async void AliasDelete_Click(object sender, RoutedEventArgs e)
        {
            // The alias id comes from the clicked element's Tag, and a click from anything without
            // an int tag is ignored.
            if (sender is not FrameworkElement fe ||
                fe.Tag is not int id)
                return;
            if (ThemedMessageDialog.Show("Delete this alias?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
            await _aliasService.DeleteAliasAsync(id);
            await RefreshAsync();
        }
    }
}
