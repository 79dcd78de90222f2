using System.Runtime.CompilerServices;

// The cross-platform tests reach the internal services (OfflineLibraryPrompt) directly.
[assembly: InternalsVisibleTo("CylaVan.Tests.CrossPlatform")]
