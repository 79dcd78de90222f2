namespace CylaVan.Models;

/// <summary>The three levels of the Audiobook Library tab.</summary>
public enum AudiobookLevel { Authors, Books, Detail }

/// <summary>Which way the Audiobook Library panels slide.</summary>
public enum AudiobookNavDirection { Forward, Back }

/// <summary>
/// One author folder of an Audiobook library (Root/Author), with the author's stored details when a
/// database row of that name exists.
/// </summary>
public class AudiobookAuthorEntry
{
    public string FolderName { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public int BookCount { get; init; }
    public string SizeDisplay { get; init; } = "";
    /// <summary>The bytes behind SizeDisplay, for sorting by size.</summary>
    public long SizeBytes { get; init; }

    public int? DbAuthorId { get; set; }
    public string? Bio { get; set; }
    public string? BirthDate { get; set; }
    public string? DeathDate { get; set; }
    public string? PhotoPath { get; set; }
    public string? Website { get; set; }
    public string? TopWork { get; set; }
}

/// <summary>One audiobook folder (a folder under an author that holds audio files) as the Audiobooks table has it.</summary>
public class AudiobookLibraryEntry
{
    public string FolderPath { get; init; } = "";
    public string FolderName { get; init; } = "";
    public string? Title { get; set; }
    public bool IsManagedManually { get; set; }
    public string? Series { get; set; }
    public string? SeriesNumber { get; set; }
    public int? Year { get; set; }
    public string? Asin { get; set; }
    /// <summary>The audio formats in the folder, e.g. "M4B".</summary>
    public string Format { get; init; } = "";
    /// <summary>The number of audio files (parts); null when the folder can't be read.</summary>
    public int? TrackCount { get; init; }
    public string SizeDisplay { get; init; } = "";
}
