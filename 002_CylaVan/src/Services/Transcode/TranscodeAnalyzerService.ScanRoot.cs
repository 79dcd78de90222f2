/*
 * Immutable record pairing a path with its library name and kind.
 */
namespace CylaVan.Services.Transcode;

public sealed record ScanRoot(string Path, string LibraryName, string Kind);
