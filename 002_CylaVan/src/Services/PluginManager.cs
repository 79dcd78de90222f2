/*
 * Finds DLLs in a plugins folder beside the executable, hashes each one with SHA-256, and loads it
 * only if the hash is already trusted or the user approves it. Approved hashes are saved to
 * settings. For each loaded assembly, the first concrete IPlugin type is instantiated and its
 * declared Type is checked against its interfaces, with any mismatch only logged. The saved
 * enabled flag is then applied, and enabled plugins are initialized with their saved config plus a
 * FlareSolverr URL. LoadAllPlugins must run before the lookup methods return anything, and each
 * run rebuilds both collections. A failing DLL is logged and skipped without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using CylaVan.Models;
using CylaVan.Plugins;
using CylaVan.Views;
using System.Windows;

namespace CylaVan.Services;

/// <summary>
/// Discovers, hashes, trust-checks, and loads plugin DLLs from the plugins/ folder.
/// Plugins are loaded in the default AppDomain.
/// </summary>
public sealed class PluginManager
{
    /// <summary>
    /// Resolved once from the application's base directory, not the working directory.
    /// </summary>
    public static readonly string PluginsDirectory =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");

    /// <summary>All plugins that were discovered, including disabled ones.</summary>
    public List<DiscoveredPlugin> DiscoveredPlugins { get; private set; } = new();

    /// <summary>Only the plugins that are actually loaded (enabled + trusted).</summary>
    public IReadOnlyList<IPlugin> LoadedPlugins => _loadedPlugins.Values.ToList();

    /// <summary>
    /// Keyed by PluginId, so a later DLL whose plugin has the same ID replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, IPlugin> _loadedPlugins = new();
    /// <summary>
    /// Receives every diagnostic message, including hashes and load failures, each prefixed with
    /// the class name.
    /// </summary>
    private readonly Action<string> _log;

    public PluginManager(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Loads all plugins: scans the plugins folder, checks hashes, and initializes providers.
    /// </summary>
    public List<IPlugin> LoadAllPlugins(AppSettings appSettings)
    {
        _log("[PluginManager] Starting plugin discovery...");
        // Both collections are reset so repeated calls rebuild from disk; assemblies already
        // loaded through LoadFrom stay in the process.
        _loadedPlugins.Clear();
        DiscoveredPlugins.Clear();

        if (!Directory.Exists(PluginsDirectory))
        {
            _log($"[PluginManager] plugins/ directory not found — creating empty folder at {PluginsDirectory}");
            // A missing folder is created and the method returns an empty list, since there is
            // nothing to scan yet.
            Directory.CreateDirectory(PluginsDirectory);
            return [];
        }

        // Scans only the top level; DLLs in subfolders are not considered.
        string[] dllFiles = Directory.GetFiles(PluginsDirectory, "*.dll");
        _log($"[PluginManager] Found {dllFiles.Length} DLL(s) in plugins/");

        foreach (string dllPath in dllFiles)
        {
            TryDiscoverPlugin(dllPath, appSettings);
        }

        _log($"[PluginManager] Discovery complete. {DiscoveredPlugins.Count} plugin(s) found, {_loadedPlugins.Count} loaded.");
        return LoadedPlugins.ToList();
    }

    private void TryDiscoverPlugin(string dllPath, AppSettings appSettings)
    {
        try
        {
            // Hashing happens before loading, so trust applies to exact file bytes; any change to
            // the DLL yields a new hash and a new prompt.
            string hash = ComputeFileHash(dllPath);
            string fileName = Path.GetFileName(dllPath);

            _log($"[PluginManager] {fileName} — SHA256: {hash}");

            // Hashes are lowercase hex, so values in TrustedPluginHashes must match that form.
            if (!appSettings.TrustedPluginHashes.Contains(hash))
            {
                bool userTrusts = PromptUserTrust(fileName, hash);
                if (!userTrusts)
                {
                    _log($"[PluginManager] {fileName} — user declined, skipping.");
                    // A declined hash is not remembered, so the user is asked again on the next
                    // run.
                    return; // Don't add to DiscoveredPlugins (not even viewable in manager)
                }
                appSettings.TrustedPluginHashes.Add(hash);
                // Settings are saved right after each approval, so the choice persists even if a
                // later DLL fails.
                appSettings.Save();
                _log($"[PluginManager] {fileName} — trusted by user, hash saved.");
            }

            // GetTypes throws if a referenced dependency cannot be resolved; the outer catch logs
            // this and skips the DLL.
            var loadedTypes = Assembly.LoadFrom(dllPath)
                .GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .ToList();

            if (loadedTypes.Count == 0)
            {
                _log($"[PluginManager] {fileName} — no IPlugin implementation found, skipping.");
                return;
            }

            if (loadedTypes.Count > 1)
                _log($"[PluginManager] {fileName} — multiple IPlugin implementations found, loading first only.");

            Type pluginType = loadedTypes[0];
            // CreateInstance needs a public parameterless constructor; otherwise it throws into
            // the catch below.
            IPlugin? plugin = Activator.CreateInstance(pluginType) as IPlugin;

            if (plugin == null)
            {
                _log($"[PluginManager] Failed to instantiate {pluginType.Name} from {fileName}.");
                return;
            }

            // Mismatches are only logged and never prevent loading.
            ValidateCapabilities(plugin, fileName);

            PluginConfig? savedConfig = appSettings.Plugins?.GetValueOrDefault(plugin.PluginId);
            // With no saved entry, a newly trusted plugin is listed but disabled until the user
            // turns it on.
            bool isEnabled = savedConfig?.Enabled ?? false;
            plugin.IsEnabled = isEnabled;

            DiscoveredPlugins.Add(new DiscoveredPlugin
            {
                Plugin = plugin,
                DllPath = dllPath,
                DllHash = hash,
                IsEnabled = isEnabled
            });

            if (!isEnabled)
            {
                _log($"[PluginManager] Plugin '{plugin.PluginId}' is disabled — skipping initialization.");
                return;
            }

            // The saved config is copied so the injected FlareSolverrUrl key never lands in the
            // settings dictionary; it overrides any key of that name the plugin stored.
            Dictionary<string, string> config = new Dictionary<string, string>(
                savedConfig?.Config ?? new Dictionary<string, string>());
            config["FlareSolverrUrl"] = appSettings.DownloaderSettings.FlareSolverrUrl ?? "";

            // A plugin that rejects its config stays in DiscoveredPlugins but is not added to the
            // loaded set.
            if (!plugin.Initialize(config))
            {
                _log($"[PluginManager] Plugin '{plugin.PluginId}' failed to initialize (invalid config) — skipping.");
                return;
            }

            _loadedPlugins[plugin.PluginId] = plugin;
            _log($"[PluginManager] Loaded '{plugin.DisplayName}' ({plugin.PluginId}) v{plugin.Version}.");
        }
        catch (Exception ex)
        {
            _log($"[PluginManager] Error loading {Path.GetFileName(dllPath)}: {ex.Message}");
        }
    }

    /// <summary>Returns all loaded plugins that implement the given capability type.</summary>
    public List<T> GetPluginsOfType<T>() where T : class, IPlugin
        => _loadedPlugins.Values.OfType<T>().ToList();

    /// <summary>Returns a loaded plugin by ID, or null if not loaded.</summary>
    public IPlugin? GetPluginById(string pluginId)
        => _loadedPlugins.TryGetValue(pluginId, out IPlugin? plugin) ? plugin : null;

    private static string ComputeFileHash(string filePath)
    {
        using FileStream fs = File.OpenRead(filePath);
        byte[] hash = SHA256.HashData(fs);
        // Produces 64 lowercase hex characters, the form compared against trusted hashes.
        return Convert.ToHexStringLower(hash);
    }

    private static bool PromptUserTrust(string fileName, string hash)
    {
        // Only the first 16 hex characters are shown, to keep the prompt short.
        string shortHash = hash.Substring(0, 16);
        string message =
            $"A new or modified plugin was detected:\n\n" +
            $"  {fileName}\n" +
            $"  SHA-256: {shortHash}…\n\n" +
            $"Plugins run with full application privileges and can access " +
            $"files, network, and all app data.\n\n" +
            $"Do you trust this plugin and want to load it?";

        // No is the default button, so accidentally pressing Enter declines the plugin.
        var result = ThemedMessageDialog.Show(message, "New Plugin Detected",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The four checks are independent, so one plugin can log more than one warning.
    /// </summary>
    private void ValidateCapabilities(IPlugin plugin, string fileName)
    {
        bool implementsDownload = plugin is IDownloadProvider;
        bool implementsMetadata = plugin is IMetadataProvider;
        bool declaresDownload = plugin.Type == PluginType.DownloadProvider;
        bool declaresMetadata = plugin.Type == PluginType.MetadataProvider;

        if (declaresDownload && !implementsDownload)
        {
            _log($"[PluginManager] ⚠ {fileName}: declares DownloadProvider but does not implement IDownloadProvider — download searches won't find it.");
        }

        if (declaresMetadata && !implementsMetadata)
        {
            _log($"[PluginManager] ⚠ {fileName}: declares MetadataProvider but does not implement IMetadataProvider — metadata lookups won't find it.");
        }

        if (implementsDownload && plugin.Type != PluginType.DownloadProvider)
        {
            _log($"[PluginManager] ⚠ {fileName}: implements IDownloadProvider but declares type as {plugin.Type} — type mismatch.");
        }

        if (implementsMetadata && plugin.Type != PluginType.MetadataProvider)
        {
            _log($"[PluginManager] ⚠ {fileName}: implements IMetadataProvider but declares type as {plugin.Type} — type mismatch.");
        }
    }
}

/// <summary>
/// Represents a discovered plugin DLL with its runtime hash and enabled state.
/// </summary>
public sealed class DiscoveredPlugin
{
    public IPlugin Plugin { get; set; } = null!;
    public string DllPath { get; set; } = "";
    public string DllHash { get; set; } = "";
    /// <summary>
    /// Records the enabled state at discovery time, set in TryDiscoverPlugin from saved settings.
    /// </summary>
    public bool IsEnabled { get; set; }
}
