namespace CylaVan.Services;

/// <summary>What an ebook's own metadata says: title, author, year and the cover saved to disk.</summary>
public sealed class EbookMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public int? Year { get; set; }
    public string? CoverLocal { get; set; }
}

/// <summary>
/// Reads an ebook's metadata from a Calibre metadata.opf beside it, or from the OPF package inside
/// an .epub.
/// </summary>
public class EbookMetadataReader
{
    private readonly Action<string> _log;

    public EbookMetadataReader(Action<string> log) => _log = log;

    public EbookMetadata? ReadMetadata(string filePath) => throw new NotImplementedException();
}
