namespace CylaVan.Models;

/// <summary>
/// What kind of media a parsed file is; the renamer routes each kind to its own parser and library.
/// </summary>
public enum ContentType
{
    Unknown,
    TV,
    Movie,
    Music,
    Book,
    Audiobook,
    Comic,
    Manga,
    Bluray
}
