/*
 * Entity Framework Core entity classes, each mapped by its Table attribute to its own table with
 * an integer Id key. They hold issue identifiers, suggested-encode file records with size and
 * media details, web accounts, sessions and an activity log. Sessions and activity rows point at
 * accounts only through a plain AccountId, since no navigation properties are declared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services.Data;

[Table("IndiciaIssues")]
public class DbIndiciaIssue
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Non-nullable strings default to empty, so a newly built row never carries null here.
    /// </summary>
    public string VolumeId { get; set; } = "";
    public string? IssueTitle { get; set; }
    public string IssueNumber { get; set; } = "";
    public string? CoverDate { get; set; }
    public int? CoverYear { get; set; }
    public string? Variant { get; set; }
    public int? IndiciaId { get; set; }
    public int? GcdId { get; set; }
    public int? MetronId { get; set; }
    public int? ComicVineId { get; set; }
}

[Table("SuggestedEncodes")]
public class DbSuggestedEncode
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string FilePath { get; set; } = "";
    /// <summary>
    /// A row created without setting Kind is stored as "Movie".
    /// </summary>
    public string Kind { get; set; } = "Movie";
    public string LibraryName { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>File last-write time in UTC ticks.</summary>
    public long ModifiedUtcTicks { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public int DurationSeconds { get; set; }
    public string VideoCodec { get; set; } = "";
    public string AudioSummary { get; set; } = "";
    /// <summary>
    /// The scan time is kept as text, while ModifiedUtcTicks stores its time as a long tick count.
    /// </summary>
    public string ScannedAtUtc { get; set; } = "";
}

[Table("WebAccounts")]
public class DbWebAccount
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Username { get; set; } = "";
    [Required]
    public string PasswordHash { get; set; } = "";
    [Required]
    public string Role { get; set; } = "User";
    public bool Disabled { get; set; }
    public bool MeetsPasswordPolicy { get; set; }
    /// <summary>
    /// Set from DateTime.UtcNow when the object is constructed, so a row saved without an explicit
    /// value records its creation time.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastLoginUtc { get; set; }
}

[Table("WebSessions")]
public class DbWebSession
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string TokenHash { get; set; } = "";
    public int AccountId { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public bool Remembered { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string? CreatedFrom { get; set; }
}

[Table("WebActivity")]
public class DbWebActivity
{
    [Key]
    public int Id { get; set; }

    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string Username { get; set; } = "";
    /// <summary>
    /// Nullable yet initialized to an empty string, so it is null only when explicitly assigned
    /// null.
    /// </summary>
    public string? Address { get; set; } = "";
    [Required]
    public string Action { get; set; } = "";
    public string? Target { get; set; }
    /// <summary>
    /// Nullable, so an activity row can be written with no matching account while Username is still
    /// recorded.
    /// </summary>
    public int? AccountId { get; set; }
    public bool Allowed { get; set; }
}
