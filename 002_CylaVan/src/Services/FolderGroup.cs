using Microsoft.Win32;

using CylaVan.Services;
using CylaVan.Services.Data;

namespace CylaVan.Services;

/// <summary>One folder rolled up from the library DB: the library it belongs to, how many items it indexes, their size in bytes and the track count.</summary>
internal sealed record FolderGroup(string Folder, string Library, int Items, long Bytes, int Tracks);
