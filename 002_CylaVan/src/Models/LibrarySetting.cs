namespace CylaVan.Models;

/// <summary>
/// One configured library: a root folder and the kind of media it holds ("TV", "Movie", "Music", "Book",
/// "Audiobook", "Comic").
/// </summary>
public class LibrarySetting
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Type { get; set; } = "";
}
