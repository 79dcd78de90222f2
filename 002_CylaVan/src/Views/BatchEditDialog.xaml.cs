using System.Windows;
using System.Windows.Controls;

namespace CylaVan.Views;

/// <summary>
/// Edits a set of fields for several items at once. Each field shows its current value; only
/// the ticked fields come back in <see cref="ChangedFields"/>, so untouched fields are left alone.
/// </summary>
public partial class BatchEditDialog : Window
{
    private readonly List<(BatchFieldDefinition Field, CheckBox Apply, TextBox Value)> _rows = new();

    /// <summary>The ticked fields with their new values, in the order given; filled on OK.</summary>
    public List<(string FieldKey, string NewValue)> ChangedFields { get; } = new();

    public BatchEditDialog(string title, IReadOnlyList<BatchFieldDefinition> fields)
    {
        InitializeComponent();
        Title = title;
        foreach (var f in fields)
        {
            int row = FieldGrid.RowDefinitions.Count;
            FieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var apply = new CheckBox { Content = f.Label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 12, 3) };
            var value = new TextBox { Text = f.CurrentDisplay ?? "", Margin = new Thickness(0, 3, 0, 3) };
            value.TextChanged += (_, _) => apply.IsChecked = true;
            Grid.SetRow(apply, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            FieldGrid.Children.Add(apply);
            FieldGrid.Children.Add(value);
            _rows.Add((f, apply, value));
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ChangedFields.Clear();
        foreach (var (field, apply, value) in _rows)
            if (apply.IsChecked == true)
                ChangedFields.Add((field.FieldKey, value.Text.Trim()));
        DialogResult = true;
    }
}

/// <summary>One field offered by <see cref="BatchEditDialog"/>: its key, label and current value.</summary>
public class BatchFieldDefinition
{
    /// <summary>The name the caller applies the value under (e.g. a property or tag name).</summary>
    public string FieldKey { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>The value shown to start with, e.g. the shared value or "(multiple values)".</summary>
    public string? CurrentDisplay { get; set; }
}
