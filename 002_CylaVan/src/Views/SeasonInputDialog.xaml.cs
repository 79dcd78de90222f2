/*
 * Asks for a season number for the named series and sets Season only when OK gets a positive
 * integer.
 */
using System.Windows;

namespace CylaVan.Views;

public partial class SeasonInputDialog : Window
{
    public int Season { get; private set; }

    public SeasonInputDialog(string seriesTitle)
    {
        InitializeComponent();
        SeriesLabel.Text = $"Enter the season number to search for a season pack of \"{seriesTitle}\":";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Input such as 0, -2 or "abc" fails, so the window stays open with the text selected for
        // retyping.
        if (int.TryParse(SeasonBox.Text.Trim(), out int n) && n > 0)
        {
            Season = n;
            DialogResult = true;
        }
        else
        {
            SeasonBox.Focus();
            SeasonBox.SelectAll();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
