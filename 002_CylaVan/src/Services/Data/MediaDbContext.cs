using Microsoft.EntityFrameworkCore;

namespace CylaVan.Services.Data;

/// <summary>
/// The media database: one SQLite file holding every library, the metadata caches, the want list and
/// the web accounts.
/// </summary>
public class MediaDbContext : DbContext
{
    public MediaDbContext(DbContextOptions<MediaDbContext> options) : base(options) { }

    public DbSet<DbTvShow> TvShows => Set<DbTvShow>();
    public DbSet<DbTvSeason> TvSeasons => Set<DbTvSeason>();
    public DbSet<DbTvEpisode> TvEpisodes => Set<DbTvEpisode>();
    public DbSet<EpisodeAirDate> EpisodeAirDates => Set<EpisodeAirDate>();
    public DbSet<DbMovie> Movies => Set<DbMovie>();
    public DbSet<DbMovieEditionLink> MovieEditionLinks => Set<DbMovieEditionLink>();
    public DbSet<DbCastMember> CastMembers => Set<DbCastMember>();
    public DbSet<DbCrewMember> CrewMembers => Set<DbCrewMember>();
    public DbSet<DbEpisodeCastMember> EpisodeCastMembers => Set<DbEpisodeCastMember>();
    public DbSet<DbEpisodeCrewMember> EpisodeCrewMembers => Set<DbEpisodeCrewMember>();
    public DbSet<DbArtist> Artists => Set<DbArtist>();
    public DbSet<DbAlbum> Albums => Set<DbAlbum>();
    public DbSet<DbTrack> Tracks => Set<DbTrack>();
    public DbSet<DbMusicRelease> MusicReleases => Set<DbMusicRelease>();
    public DbSet<DbAuthor> Authors => Set<DbAuthor>();
    public DbSet<DbBook> Books => Set<DbBook>();
    public DbSet<DbAudiobook> Audiobooks => Set<DbAudiobook>();
    public DbSet<DbComic> Comics => Set<DbComic>();
    public DbSet<DbComicSeries> ComicSeries => Set<DbComicSeries>();
    public DbSet<DbComicSeriesAlias> ComicSeriesAliases => Set<DbComicSeriesAlias>();
    public DbSet<DbComicVineSeries> ComicVineSeries => Set<DbComicVineSeries>();
    public DbSet<DbComicVineIssue> ComicVineIssues => Set<DbComicVineIssue>();
    public DbSet<DbMetronSeries> MetronSeries => Set<DbMetronSeries>();
    public DbSet<DbMetronIssue> MetronIssues => Set<DbMetronIssue>();
    public DbSet<DbIndiciaIssue> IndiciaIssues => Set<DbIndiciaIssue>();
    public DbSet<DbArtworkCache> ArtworkCache => Set<DbArtworkCache>();
    public DbSet<MediaFileEntry> MediaFiles => Set<MediaFileEntry>();
    public DbSet<DbWantListItem> WantListItems => Set<DbWantListItem>();
    public DbSet<DbSuggestedEncode> SuggestedEncodes => Set<DbSuggestedEncode>();
    public DbSet<DbWebAccount> WebAccounts => Set<DbWebAccount>();
    public DbSet<DbWebSession> WebSessions => Set<DbWebSession>();
    public DbSet<DbWebActivity> WebActivity => Set<DbWebActivity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Cast and crew belong to their movie or show: removing the owner removes them too.
        modelBuilder.Entity<DbMovie>().HasMany(m => m.Cast).WithOne(c => c.Movie).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DbMovie>().HasMany(m => m.Crew).WithOne(c => c.Movie).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DbTvShow>().HasMany(s => s.Cast).WithOne(c => c.Show).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DbTvShow>().HasMany(s => s.Crew).WithOne(c => c.Show).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DbTvShow>().HasMany(s => s.Episodes).WithOne(e => e.Show).OnDelete(DeleteBehavior.Cascade);
        // A comic issue belongs to its series row, when it has one.
        modelBuilder.Entity<DbComic>().HasOne<DbComicSeries>().WithMany().HasForeignKey(c => c.ComicSeriesId).OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>
/// Opens contexts on one SQLite file; each caller creates, uses and disposes its own.
/// </summary>
public sealed class MediaDbContextFactory
{
    private readonly DbContextOptions<MediaDbContext> _options;

    public MediaDbContextFactory(string databasePath)
    {
        _options = new DbContextOptionsBuilder<MediaDbContext>()
            .UseSqlite($"Data Source={databasePath}")
            .Options;
    }

    public MediaDbContext Create() => new(_options);

    /// <summary>Create as a delegate, for services that take a context source.</summary>
    public Func<MediaDbContext> AsFunc => Create;
}
