/*
 * Runs one search-then-details flow per media kind through MetadataService, over providers that
 * MetadataTestBed points at the local server. Service() builds a new registry and new provider
 * objects for each test. The constructor deletes the registry's providers file first, so every
 * test starts from the registry's defaults rather than an order another test saved. The fixture's
 * settings and log are shared by every test in the class, which is why the key changed in the
 * fall-through test is restored in finally.
 */
using CylaVan.Models;
using CylaVan.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CylaVan.Tests.CrossPlatform;

/// <summary>
/// One search-and-details round trip a kind through MetadataService over the registry's providers
/// (the stand-ins answering), the fall-through to the next provider, and the comic caches.
/// </summary>
[Collection("AppData")]
public class MetadataServiceTests : IClassFixture<MetadataTestBed>
{
    private readonly MetadataTestBed _bed;

    public MetadataServiceTests(MetadataTestBed bed)
    {
        _bed = bed;
        AppSettings.AppDataFolder = bed.Dir;
        // File.Delete does nothing for a missing file but throws if the folder is missing. The
        // Exists check also covers a fixture folder that does not yet contain the file's
        // directory.
        if (File.Exists(MetadataTestBed.ProvidersFile)) File.Delete(MetadataTestBed.ProvidersFile);
    }

    private MetadataService Service() => new(new MetadataProviderRegistry(_bed.Providers(), _bed.Logger), _bed.Logger);

    [Fact]
    public async Task Tv_series_search_details_and_episode()
    {
        var meta = Service();
        // The year narrows the results to one hit. Details are then requested with that hit's
        // provider key and id.
        var hit = Assert.Single(await meta.SearchSeriesAsync("breaking bad", 2008));
        Assert.Equal(("tmdb", 1396), (hit.ProviderKey, hit.ProviderId));

        var details = await meta.GetSeriesDetailsAsync("tmdb", 1396);
        Assert.Equal(("Ended", 5), (details!.Status, details.NumberOfSeasons));
        Assert.Equal("Pilot", (await meta.GetEpisodeAsync("tmdb", 1396, 1, 1))!.Title);
    }

    [Fact]
    public async Task Movie_search_by_year_and_details()
    {
        var meta = Service();
        var hit = Assert.Single(await meta.SearchMovieAsync("The Matrix", 1999));
        Assert.Equal(603, hit.ProviderId);
        Assert.Equal(["Action", "Science Fiction"], (await meta.GetMovieDetailsAsync("tmdb", 603))!.Genres);
    }

    [Fact]
    public async Task Album_search_by_artist_and_details_with_tracks()
    {
        var meta = Service();
        // Details use the key and id from the hit rather than fixed values, so the test holds
        // whichever music provider answers.
        var hit = Assert.Single(await meta.SearchAlbumAsync("Discovery", "Daft Punk"));
        var album = await meta.GetAlbumDetailsAsync(hit.ProviderKey, hit.ProviderId);
        Assert.Equal((2001, "Parlophone (France)", 3), (album!.Year, album.Label, album.Tracks.Count));
        Assert.Equal("Digital Love", album.Tracks.Single(t => t.TrackNumber == 3).Title);
    }

    [Fact]
    public async Task Book_search_and_details_from_Open_Library()
    {
        var meta = Service();
        // First() is used because a book search may return several hits, and only the top one is
        // checked.
        var hit = (await meta.SearchBookAsync("Dune", "Frank Herbert")).First();
        Assert.Equal(("openlibrary", "OL893415W"), (hit.ProviderKey, hit.ProviderId));

        var book = await meta.GetBookDetailsAsync(hit.ProviderKey, hit.ProviderId);
        Assert.Equal(("Frank Herbert", "9780441013593", "Ace Books"), (book!.Author, book.Isbn, book.Publisher));
        // The description is passed through StripMarkup before the comparison, so only its text is
        // checked.
        Assert.Equal("A desert planet and its spice.", OpenLibraryClient.StripMarkup(book.Description!));
    }

    [Fact]
    public async Task Audiobook_search_on_Audible_and_details_from_Audnexus()
    {
        var meta = Service();
        var hit = Assert.Single(await meta.SearchAudiobookAsync("Project Hail Mary", "Andy Weir"));
        var book = await meta.GetAudiobookDetailsAsync("audiobook", hit.ProviderId);
        Assert.Equal(("Ray Porter", 1.0, 970), (book!.Narrator, book.SeriesPosition, book.RuntimeMinutes));
        Assert.Equal(["Science Fiction & Fantasy"], book.Genres);
        // An id the server does not know returns null rather than throwing.
        Assert.Null(await meta.GetAudiobookDetailsAsync("audiobook", "B00B5HZGUG"));
    }

    [Fact]
    public async Task Comic_search_collects_every_provider_and_details_come_from_the_chosen_one()
    {
        var meta = Service();
        var hits = await meta.SearchComicAsync("Sandman");

        // Comic search does not stop at the first provider that answers. Hits from each provider
        // are joined in provider order, and one provider can give several.
        Assert.Equal(["indicia", "indicia", "comicvine", "metron"], hits.Select(h => h.ProviderKey));
        // The two hits from the same provider carry different confidences, 1.0 for the first and
        // 0.5 for the second.
        Assert.Equal((1.0, 0.5), (hits[0].Confidence!.Value, hits[1].Confidence!.Value));
        // Details take a provider key, a series id and an issue number, and are asked only of the
        // named provider.
        var issue = await meta.GetComicDetailsAsync("indicia", "7609", "1");
        Assert.Equal(("Neil Gaiman", "The Sandman"), (issue!.Writer, issue.SeriesName));
        Assert.Equal("Sam Kieth", (await meta.GetComicDetailsAsync("comicvine", "2290", "1"))!.Penciller);
    }

    [Fact]
    public async Task A_provider_that_fails_or_finds_nothing_lets_the_next_answer()
    {
        // Every provider reads these shared settings. finally restores the key, or later tests
        // would see TMDB fail.
        _bed.Settings.TmdbApiKey = "revoked";
        try
        {
            var meta = Service();
            // TMDB refuses the key (401), so TVDB, next in order, answers.
            var hit = Assert.Single(await meta.SearchSeriesAsync("The Wire"));
            Assert.Equal(("tvdb", 79126), (hit.ProviderKey, hit.ProviderId));
            // When every provider fails or finds nothing, the result is an empty list, not an
            // exception.
            Assert.Empty(await meta.SearchSeriesAsync("No Such Show"));
            // The failing provider's HTTP status is written to the shared log.
            Assert.Contains(_bed.Log, l => l.Contains("[TMDB] HTTP 401"));
        }
        finally { _bed.Settings.TmdbApiKey = "tmdb-test-key"; }
    }

    [Fact]
    public async Task Comic_caches_refresh_and_an_issue_gets_its_credits()
    {
        var meta = Service();
        // Both refreshes write a series and its issues into the database caches.
        // EnrichMetronIssueAsync then fills in the credits of one cached issue.
        Assert.True(await meta.RefreshMetronSeriesAsync(1));
        Assert.True(await meta.RefreshComicVineVolumeAsync(2290));
        var enriched = await meta.EnrichMetronIssueAsync(101);

        Assert.Equal("Neil Gaiman", enriched!.Writer);
        using var db = _bed.Db.Create();
        // The refresh marks the series FullyFetched. The next assertion shows it stored all three
        // issues.
        Assert.True((await db.MetronSeries.SingleAsync(s => s.MetronSeriesId == 1)).FullyFetched);
        Assert.Equal(["1", "2", "3"], db.MetronIssues.Where(i => i.MetronSeriesId == 1).OrderBy(i => i.MetronIssueId).Select(i => i.IssueNumber!));
        Assert.Equal("Sam Kieth", db.MetronIssues.Single(i => i.MetronIssueId == 101).Penciller);
        Assert.Equal(2, db.ComicVineIssues.Count(i => i.VolumeId == 2290));
        // SingleAsync also proves that refreshing one volume stored exactly one ComicVine series
        // row.
        Assert.Equal(1989, (await db.ComicVineSeries.SingleAsync()).StartYear);
    }
}
