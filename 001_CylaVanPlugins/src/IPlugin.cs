using System;
using System.Collections.Generic;

namespace CylaVan.Plugins;

/// <summary>
/// Defines what kind of data the host expects for a configuration field.
/// </summary>
/// <param name="key">The configuration key.</param>
/// <param name="type">The configuration type ("Text", "Password", "Boolean", "Integer", "File").</param>
/// <param name="label">The human-readable label.</param>
/// <param name="placeholder">Optional placeholder.</param>
/// <param name="isSecret">Whether the field is sensitive (e.g. password or API key).</param>
/// <param name="isRequired">Whether the config is mandatory.</param>
/// <param name="defaultValue">Optional default value.</param>
public class ConfigField(
    string key,
    string type,
    string label,
    string? placeholder = null,
    bool isSecret = false,
    bool isRequired = false,
    string? defaultValue = null)
{
    /// <summary>
    /// Key is the name under which the host passes this field's saved value in the dictionary given
    /// to Initialize, so it must match what the plugin reads.
    /// </summary>
    public string Key { get; set; } = key;
    /// <summary>
    /// Type is a free string, not an enum; a value outside the documented set will not be rejected
    /// here.
    /// </summary>
    public string Type { get; set; } = type;
    public string Label { get; set; } = label;
    public string? Placeholder { get; set; } = placeholder;
    /// <summary>
    /// IsSecret and IsRequired only record intent; nothing in this type masks a value or enforces
    /// that one is supplied.
    /// </summary>
    public bool IsSecret { get; set; } = isSecret;
    public bool IsRequired { get; set; } = isRequired;
    /// <summary>
    /// DefaultValue is kept as a string even for Boolean and Integer fields, so the plugin must
    /// parse it itself.
    /// </summary>
    public string? DefaultValue { get; set; } = defaultValue;
}

/// <summary>
/// The types of plugins supported by Alvelin's Media Renamer.
/// </summary>
public enum PluginType
{
    /// <summary>
    /// Each plugin reports one of these through IPlugin.Type, so the host can tell a metadata
    /// provider from a download provider.
    /// </summary>
    MetadataProvider,
    DownloadProvider
}

/// <summary>
/// The base interface that all plugins must implement.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// A unique ID for this plugin (e.g., "tvmaze", "thepiratebay").
    /// </summary>
    string PluginId { get; }

    /// <summary>
    /// Human-readable plugin name (e.g., "TVMaze", "The Pirate Bay").
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Plugin version (e.g., "1.0.0").
    /// </summary>
    string Version { get; }

    /// <summary>
    /// The plugin type.
    /// </summary>
    PluginType Type { get; }

    /// <summary>
    /// A brief description of what this plugin does.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Whether this plugin is currently enabled.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Returns the configuration schema for the plugin.
    /// </summary>
    /// <returns>An array of config fields the user can edit.</returns>
    ConfigField[] GetConfigSchema();

    /// <summary>
    /// Called once after loading the assembly to initialize the plugin.
    /// </summary>
    /// <param name="config">The match dictionary of configuration values.</param>
    /// <returns>True if initialization was successful.</returns>
    bool Initialize(Dictionary<string, string> config);
}
