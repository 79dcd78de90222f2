using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TagLib;

namespace CylaVan.Services;

/// <summary>The subset of Open Library author data used to fill in author details; PhotoUrl is where PhotoPath was downloaded from.</summary>
public sealed record OpenLibraryAuthorFill(string? Olid, string? Bio, string? BirthDate, string? DeathDate,
    string? Website, string? TopWork, int? WorkCount, string? PhotoPath, string? PhotoUrl = null);
