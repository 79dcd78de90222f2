/*
 * Builds one card per discovered plugin when the panel is constructed. Each card has an enable
 * check box and one input per config-schema field, filled from the saved plugin config or else the
 * field default. The controls of each card are kept in a PluginEditor, so Apply reads them back
 * without walking the visual tree. Apply runs only when the host window closes with DialogResult
 * true. It replaces each plugin's saved entry, saves the settings, reloads the plugins and
 * rebuilds the cards.
 */
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models;
using CylaVan.Plugins;
using CylaVan.Services;

namespace CylaVan.Views;

/// <summary>
/// The plugins page of the settings: one card per discovered plugin with its enable switch and the
/// config fields its GetConfigSchema asks for. When the dialog hosting it closes with OK, Apply writes
/// them into AppSettings.Plugins, saves the settings and reloads the plugins; Cancel leaves them.
/// </summary>
public partial class PluginSettingsPanel : UserControl
{
    private readonly PluginManager _plugins;
    private readonly AppSettings _settings;
    /// <summary>
    /// Holds one entry per card in card order; BuildCards clears and refills it together with the
    /// cards.
    /// </summary>
    private readonly List<PluginEditor> _editors = [];
    /// <summary>
    /// The window hosting the panel, kept so that its Closing handler is attached only once.
    /// </summary>
    private Window? _host;

    /// <summary>The controls of one plugin's card, read back by Apply.</summary>
    private sealed record PluginEditor(string PluginId, CheckBox Enabled, List<(ConfigField Field, Control Input)> Fields);

    public PluginSettingsPanel(PluginManager plugins, AppSettings settings)
    {
        InitializeComponent();
        _plugins = plugins;
        _settings = settings;
        FolderText.Text = $"Plugins are loaded from {PluginManager.PluginsDirectory}. Changes apply when the settings are saved with OK.";
        BuildCards();

        // Loaded comes again each time the tab is shown, so the host is hooked once.
        Loaded += (_, _) =>
        {
            // GetWindow returns null until the panel is inside a window's tree; in that case the
            // hook is tried again on the next Loaded.
            if (_host != null || Window.GetWindow(this) is not { } host) return;
            _host = host;
            host.Closing += (_, _) =>
            {
                // Closing also fires for Cancel or the close button, when DialogResult is false or
                // null, and nothing is written then.
                if (host.DialogResult == true) Apply();
            };
        };
    }

    private void BuildCards()
    {
        // Cards and editors are cleared together, which keeps them aligned when Apply rebuilds
        // them.
        PluginList.Children.Clear();
        _editors.Clear();
        EmptyText.Visibility = _plugins.DiscoveredPlugins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var discovered in _plugins.DiscoveredPlugins)
        {
            var plugin = discovered.Plugin;
            // A plugin with no saved entry starts disabled and uses the schema defaults.
            var saved = _settings.Plugins.GetValueOrDefault(plugin.PluginId);
            var card = new StackPanel();

            var enabled = new CheckBox
            {
                Content = $"{plugin.DisplayName}  v{plugin.Version}",
                FontWeight = FontWeights.SemiBold,
                IsChecked = saved?.Enabled ?? false
            };
            card.Children.Add(enabled);
            card.Children.Add(new TextBlock { Text = plugin.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 0, 6), Opacity = 0.8 });

            var grid = new Grid { Margin = new Thickness(20, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var fields = new List<(ConfigField, Control)>();
            foreach (var field in plugin.GetConfigSchema())
            {
                // The order is saved value, then schema default, then empty text; a value saved as
                // "" stays "", because only a missing key falls through to the default.
                var value = saved?.Config.GetValueOrDefault(field.Key) ?? field.DefaultValue ?? "";
                // A Boolean field becomes a check box, checked only when the text parses as true
                // in any letter case. A secret or Password field becomes a PasswordBox, and any
                // other field becomes a TextBox with the placeholder as its tooltip.
                Control input = field.Type.Equals("Boolean", StringComparison.OrdinalIgnoreCase)
                    ? new CheckBox { IsChecked = bool.TryParse(value, out var b) && b, VerticalAlignment = VerticalAlignment.Center }
                    : field.IsSecret || field.Type.Equals("Password", StringComparison.OrdinalIgnoreCase)
                        ? new PasswordBox { Password = value }
                        : new TextBox { Text = value, ToolTip = field.Placeholder };
                input.Margin = new Thickness(0, 2, 0, 2);

                // Each field adds an auto-height row, with the label in column 0 and the input in
                // column 1; Count - 1 is the index of the row just added.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = field.Label + (field.IsRequired ? " *" : ""), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                Grid.SetRow(input, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(input, 1);
                grid.Children.Add(label);
                grid.Children.Add(input);
                fields.Add((field, input));
            }
            card.Children.Add(grid);

            var border = new Border
            {
                Child = card,
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            // Resource references are used instead of fixed brushes, so the card follows a change
            // of theme.
            border.SetResourceReference(Border.BackgroundProperty, "CardBackground");
            border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            PluginList.Children.Add(border);

            _editors.Add(new PluginEditor(plugin.PluginId, enabled, fields));
        }
    }

    /// <summary>
    /// Writes each plugin's switch and field values into AppSettings.Plugins, saves the settings and
    /// reloads the plugins so the new config is used at once.
    /// </summary>
    public void Apply()
    {
        foreach (var editor in _editors)
        {
            var config = new Dictionary<string, string>();
            foreach (var (field, input) in editor.Fields)
            {
                // Every value is stored as a string: a check box as "True" or "False", text
                // trimmed, and a password as typed.
                config[field.Key] = input switch
                {
                    CheckBox c => (c.IsChecked == true).ToString(),
                    PasswordBox p => p.Password,
                    TextBox t => t.Text.Trim(),
                    _ => ""
                };
            }
            // The entry is replaced whole, so config keys that are no longer in the schema are
            // dropped.
            _settings.Plugins[editor.PluginId] = new PluginConfig { Enabled = editor.Enabled.IsChecked == true, Config = config };
        }
        _settings.Save();
        _plugins.LoadAllPlugins(_settings);
        // The cards are rebuilt from DiscoveredPlugins as it stands after the reload.
        BuildCards();
    }
}
