/*
 * Edits the naming template of one content type at a time, chosen from a fixed list of six.
 * Picking a type loads its stored template, its default and its token list from the naming
 * service. Each edit of the text re-validates it, lists the errors and shows a preview, and Save
 * is enabled only while the text is valid. Save and Reset both re-run the selection handler
 * afterwards, so the box, the default line and the tokens show the stored state again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CylaVan.Models;
using CylaVan.Services.NamingConventions;

namespace CylaVan.Views;

/// <summary>
/// Lists the naming template of each content type and edits one: live preview with sample values,
/// validation, save, and reset to the default.
/// </summary>
public partial class NamingTemplateEditorWindow : Window
{
    /// <summary>
    /// These strings are the type keys passed to every naming service call, and index 0 is also the
    /// fallback used by CurrentType.
    /// </summary>
    private static readonly string[] ContentTypes = ["Movie", "TV", "Music", "Audiobooks", "Books", "Comics"];

    private readonly AppSettings _settings;
    private readonly NamingConventionService _naming;

    private sealed record TokenRow(string TokenText, string DisplayName, string ExampleValue, string Description);

    public NamingTemplateEditorWindow(AppSettings settings, NamingConventionService naming)
    {
        InitializeComponent();
        _settings = settings;
        _naming = naming;
        TypeList.ItemsSource = ContentTypes;
        // Selecting index 0 raises SelectionChanged, which fills the template box and the token
        // list before the window is shown.
        TypeList.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to the first type when nothing is selected, so the handlers never pass null as
    /// the type.
    /// </summary>
    private string CurrentType => TypeList.SelectedItem as string ?? ContentTypes[0];

    private void TypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var template = _naming.GetTemplate(CurrentType);
        TemplateBox.Text = template.Template;
        // A LastModified of DateTime.MinValue counts as never changed, so the note is left off;
        // otherwise the time is shown in local time with the short "g" format.
        DefaultText.Text = $"Default: {_naming.GetDefaultTemplate(CurrentType)}"
                           + (template.LastModified == DateTime.MinValue ? "" : $"   (changed {template.LastModified.ToLocalTime():g})");
        // Token keys are wrapped in braces here, so TokenText is exactly what a double-click
        // inserts.
        TokenList.ItemsSource = _naming.GetAvailableTokens(CurrentType)
            .Select(t => new TokenRow("{" + t.TokenKey + "}", t.DisplayName, t.ExampleValue, t.Description))
            .ToList();
    }

    private void TemplateBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var (isValid, errors) = _naming.ValidateTemplate(CurrentType, TemplateBox.Text);
        ErrorText.Text = string.Join(Environment.NewLine, errors);
        // A preview is requested only for a valid template; an invalid one clears the preview and
        // disables Save.
        PreviewText.Text = isValid ? "Preview: " + _naming.GetPreview(CurrentType, TemplateBox.Text) : "";
        SaveButton.IsEnabled = isValid;
    }

    private void TokenList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TokenList.SelectedItem is not TokenRow row) return;
        var at = TemplateBox.CaretIndex;
        // Setting Text raises TextChanged, so the template is re-validated and the preview
        // refreshed after each insert.
        TemplateBox.Text = TemplateBox.Text.Insert(at, row.TokenText);
        // The caret moves to just past the inserted token, so repeated double-clicks chain tokens
        // in order.
        TemplateBox.CaretIndex = at + row.TokenText.Length;
        TemplateBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _naming.SetTemplate(CurrentType, TemplateBox.Text);
            // Reloads from the service rather than keeping the typed text, so the changed time in
            // the default line is refreshed; the null event args are never read by the handler.
            TypeList_SelectionChanged(this, null!);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from SetTemplate appears as a warning, and the typed text stays
            // in the box so it can be corrected.
            ThemedMessageDialog.Show(this, ex.Message, "Template not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _naming.ResetTemplate(CurrentType);
        _settings.Save();
        TypeList_SelectionChanged(this, null!);
    }
}
