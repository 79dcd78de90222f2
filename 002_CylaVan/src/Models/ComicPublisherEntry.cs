namespace CylaVan.Models;

/// <summary>
/// One publisher folder of a comics library (the level below the library root): its name, how many
/// series it holds and their size.
/// </summary>
public class ComicPublisherEntry
{
    public string FolderName { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public int SeriesCount { get; set; }
    public string SizeDisplay { get; set; } = "—";
}
