namespace CylaVan.Models;

/// <summary>The contents of metadata-providers.json: which providers are on and in what order.</summary>
public sealed class MetadataProvidersFile
{
    public List<MetadataProviderEntry> Providers { get; set; } = [];
}

/// <summary>One provider's line in metadata-providers.json; lower Order is asked first.</summary>
public sealed class MetadataProviderEntry
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Enabled { get; set; }
    public int Order { get; set; }
    public string? Notes { get; set; }
}
