using CylaVan.Models;

namespace CylaVan.Interfaces;

/// <summary>
/// A parser for one kind of media: it reads a file's name, tags and metadata look-ups into a parse
/// result. MediaParser picks the parser whose ContentType matches the file.
/// </summary>
public interface IContentTypeParser
{
    ContentType ContentType { get; }

    Task<ParsedMediaBase> ParseAsync(string filePath);
}
