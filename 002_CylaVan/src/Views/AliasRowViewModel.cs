using CylaVan.Services.Data;

namespace CylaVan.Views;

/// <summary>One row of the alias grid, which makes a column of each property.</summary>
public sealed class AliasRowViewModel
{
    public int Id { get; }
    public string Alias { get; }
    public string Canonical { get; }
    public int? Year { get; }
    public string? Publisher { get; }

    public AliasRowViewModel(DbComicSeriesAlias row)
    {
        Id = row.Id;
        Alias = row.AliasName;
        Canonical = row.CanonicalName;
        Year = row.StartYear;
        Publisher = row.Publisher;
    }
}
