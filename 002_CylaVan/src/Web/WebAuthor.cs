using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;

namespace CylaVan.Web;

/// <summary>Author entry surfaced for the LAN web player.</summary>
/// <remarks>
/// <paramref name="Library"/> is the display name of the library the author was
/// found under.
/// </remarks>
internal sealed record WebAuthor(string Name, int BookCount, string Size, string Path, string Library, bool Offline);
