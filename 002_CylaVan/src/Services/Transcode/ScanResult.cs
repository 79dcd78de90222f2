/*
 * Immutable record holding a scan's outcome counts and whether it was cancelled.
 */
using System.Text.Json;
using CylaVan.Models.Transcode;

namespace CylaVan.Services.Transcode;

public sealed record ScanResult(int Probed, int Unchanged, int Removed, int RootsMissing, bool Cancelled);
