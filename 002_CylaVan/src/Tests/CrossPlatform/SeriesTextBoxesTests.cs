/*
 * Checks how a library entry becomes the text and ID box states. It covers choosing the series
 * start year over the cover year, turning null text into an empty string, and copying the three ID
 * columns one to one.
 */
using CylaVan.Models;
using CylaVan.Services;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

public class SeriesTextBoxesTests
{
    [Fact]
    public void TextBoxesFromEntry_uses_seriesStartYear_when_present()
    {
        // Both years are set to different values, so getting 1994 back shows SeriesStartYear takes
        // priority over CoverYear.
        var e = new ComicLibraryEntry
        {
            SeriesName = "Nightwing",
            Publisher = "DC Comics",
            SeriesStartYear = 1994,
            CoverYear = 2005
        };
        var boxes = ComicSeriesIdPicker.TextBoxesFromEntry(e);
        Assert.Equal("Nightwing", boxes.Name);
        Assert.Equal("DC Comics", boxes.Publisher);
        Assert.Equal("1994", boxes.Year);
    }

    [Fact]
    public void TextBoxesFromEntry_falls_back_to_coverYear()
    {
        // SeriesStartYear is left unset, so the ?? in TextBoxesFromEntry falls through to
        // CoverYear and gives 2005.
        var e = new ComicLibraryEntry { SeriesName = "X", CoverYear = 2005 };
        var boxes = ComicSeriesIdPicker.TextBoxesFromEntry(e);
        Assert.Equal("2005", boxes.Year);
    }

    [Fact]
    public void TextBoxesFromEntry_handles_null_SeriesName()
    {
        var e = new ComicLibraryEntry { SeriesName = null };
        var boxes = ComicSeriesIdPicker.TextBoxesFromEntry(e);
        Assert.Equal("", boxes.Name);
    }

    [Fact]
    public void BoxesFromEntry_reads_three_id_columns()
    {
        var e = new ComicLibraryEntry
        {
            MetronSeriesId = "5",
            ComicVineSeriesId = "111",
            IndiciaSeriesId = "2"
        };
        var boxes = ComicSeriesIdPicker.BoxesFromEntry(e);
        Assert.Equal("5", boxes.Metron);
        Assert.Equal("111", boxes.ComicVine);
        Assert.Equal("2", boxes.Indicia);
    }
}
