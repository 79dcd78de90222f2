namespace CylaVan.Models;

/// <summary>The three levels of the Book Library tab.</summary>
public enum BookLevel { Authors, Books, Detail }

/// <summary>Which way the Book Library panels slide.</summary>
public enum BookNavDirection { Forward, Back }

/// <summary>
/// One author folder of a Book library (Root/Author), with the author's stored details when a
/// database row of that name exists.
/// </summary>
public class BookAuthorEntry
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

/// <summary>One book folder (Root/Author/Title (Year)) as the Books table has it.</summary>
public class BookLibraryEntry
{
    public string FolderPath { get; init; } = "";
    public string FolderName { get; init; } = "";
    public string? Title { get; set; }
    public bool IsManagedManually { get; set; }
    public string? Series { get; set; }
    public string? SeriesNumber { get; set; }
    public int? Year { get; set; }
    public string? Isbn { get; set; }
    /// <summary>The e-book formats in the folder, e.g. "EPUB, PDF".</summary>
    public string Format { get; init; } = "";
    public string SizeDisplay { get; init; } = "";
}
