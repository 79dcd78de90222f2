/*
 * Tests the series pick helpers with xUnit. They cover how provider keys map to fields, that
 * ApplyPick changes only the box its key names, and how the Indicia box is chosen when pinned.
 * Each case builds a SeriesIdBoxes value, makes one static call and compares strings, so the tests
 * share no state and need no call order.
 */
using CylaVan.Services;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

public class ComicSeriesIdPickerTests
{
    /// <summary>
    /// The empty key matches none of the three names after trimming, so it falls to the None branch
    /// like any unrelated word.
    /// </summary>
    [Theory]
    [InlineData("metron",    SeriesIdField.Metron)]
    [InlineData("comicvine", SeriesIdField.ComicVine)]
    [InlineData("indicia",   SeriesIdField.Indicia)]
    [InlineData("unknown",   SeriesIdField.None)]
    [InlineData("",          SeriesIdField.None)]
    public void MapProviderToField_known_keys(string key, SeriesIdField expected)
    {
        Assert.Equal(expected, ComicSeriesIdPicker.MapProviderToField(key));
    }

    [Fact]
    public void ApplyPick_metron_sets_metron_only()
    {
        // Every other box holds a distinct value, so a pick that leaked into the wrong field would
        // fail one of the checks below.
        var before = new SeriesIdBoxes(Metron: "", ComicVine: "111", Indicia: "222");
        var after = ComicSeriesIdPicker.ApplyPick(before, "metron", "13529");
        Assert.Equal("13529", after.Metron);
        Assert.Equal("111", after.ComicVine);
        Assert.Equal("222", after.Indicia);
    }

    [Fact]
    public void ApplyPick_comicvine_sets_comicvine_only()
    {
        var before = new SeriesIdBoxes(Metron: "5", ComicVine: "", Indicia: "2");
        var after = ComicSeriesIdPicker.ApplyPick(before, "comicvine", "3260");
        Assert.Equal("3260", after.ComicVine);
        Assert.Equal("5", after.Metron);
        Assert.Equal("2", after.Indicia);
    }

    [Fact]
    public void ApplyPick_indicia_sets_indicia_only()
    {
        var before = new SeriesIdBoxes(Metron: "5", ComicVine: "111", Indicia: "");
        var after = ComicSeriesIdPicker.ApplyPick(before, "indicia", "7609");
        Assert.Equal("7609", after.Indicia);
        Assert.Equal("5", after.Metron);
        Assert.Equal("111", after.ComicVine);
    }

    [Fact]
    public void ApplyPick_unknown_returns_input_unchanged()
    {
        // Record struct equality compares all three strings, so this one assertion proves the
        // default branch returned the input untouched.
        var before = new SeriesIdBoxes(Metron: "a", ComicVine: "b", Indicia: "c");
        var after = ComicSeriesIdPicker.ApplyPick(before, "xyz", "999");
        Assert.Equal(before, after);
    }

    [Fact]
    public void ApplyPick_is_case_insensitive()
    {
        var before = new SeriesIdBoxes("", "", "");
        // The upper-case key still matches because MapProviderToField compares with
        // OrdinalIgnoreCase.
        var after = ComicSeriesIdPicker.ApplyPick(before, "METRON", "13529");
        Assert.Equal("13529", after.Metron);
    }

    [Fact]
    public void IndiciaBoxForPick_pinned_returns_original()
    {
        // The picked ID 7609 differs from the original, so getting "2" back shows the pin won.
        Assert.Equal("2", ComicSeriesIdPicker.IndiciaBoxForPick(pinned: true, original: "2", pickedId: "7609"));
    }

    [Fact]
    public void IndiciaBoxForPick_unpinned_returns_picked()
    {
        Assert.Equal("7609", ComicSeriesIdPicker.IndiciaBoxForPick(pinned: false, original: "2", pickedId: "7609"));
    }
}
