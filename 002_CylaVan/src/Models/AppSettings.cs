using System.Text.Json;
using System.Text.Json.Serialization;
using CylaVan.Services;
using CylaVan.Models.NamingConvention;
using CylaVan.Models.Transcode;

namespace CylaVan.Models;

/// <summary>
/// Everything the user can set. It is kept as settings.json in AppDataFolder: Load reads it at start,
/// Save writes it back.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Where the settings, the database and the logs live. Tests point it at a temporary folder.
    /// </summary>
    public static string AppDataFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaVan");

    public static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>Lower-case, with the dot, as Path.GetExtension gives them.</summary>
    public static readonly string[] VideoExtensions = [".mkv", ".mp4", ".avi", ".m4v", ".mov", ".wmv", ".ts", ".m2ts", ".mpg", ".mpeg", ".webm"];
    public static readonly string[] AudioExtensions = [".mp3", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wav", ".wma", ".m4b"];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public List<LibrarySetting> Libraries { get; set; } = [];
    public string TvRootFolder { get; set; } = "";
    public string MovieRootFolder { get; set; } = "";

    public string TmdbApiKey { get; set; } = "";
    public string FanartTvApiKey { get; set; } = "";
    public string MetronUsername { get; set; } = "";
    public string MetronPassword { get; set; } = "";
    public MetadataProvider PreferredTvProvider { get; set; } = MetadataProvider.TMDB;
    public MetadataProvider PreferredMovieProvider { get; set; } = MetadataProvider.TMDB;
    public string? PreferredComicsProvider { get; set; }
    public string PreferredComicVersion { get; set; } = "";
    public string PreferredLanguageCode { get; set; } = "en";

    public double FuzzyMatchThreshold { get; set; } = 0.85;
    public double CacheHitThreshold { get; set; } = 0.9;
    public List<string> SceneTags { get; set; } = ["1080p", "720p", "2160p", "4k", "bluray", "brrip", "bdrip", "webrip", "web-dl", "webdl", "hdtv", "dvdrip", "x264", "x265", "h264", "h265", "hevc", "remux", "proper", "repack"];
    public bool GenreBasedDestinationsEnabled { get; set; }
    public bool TechnicalRoutingEnabled { get; set; }
    public List<RoutingRule> RoutingRules { get; set; } = [];
    public Dictionary<string, NamingConventionTemplate> NamingConventions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool LegacyPlexEditions { get; set; }
    public bool MoveExtraContentFolders { get; set; } = true;

    public bool AutoDownloadArtDuringAutoRename { get; set; } = true;
    public bool FetchEpisodeCastCrew { get; set; }
    public bool SaveEpisodeThumbnails { get; set; }
    public bool WriteEpisodeNfoDuringAutoRename { get; set; }
    public ArtExportSettings ArtExport { get; set; } = new();
    public string PosterFileName { get; set; } = "poster.jpg";
    public string LogoFileName { get; set; } = "clearlogo.png";

    public LoggingLevel LoggingLevel { get; set; } = LoggingLevel.Extra;
    public bool EnableFileLogging { get; set; } = true;
    public string LogFilePath { get; set; } = Path.Combine(AppDataFolder, "logs", "cylavan.log");

    public DownloaderSettings DownloaderSettings { get; set; } = new();
    public UsenetSettings UsenetSettings { get; set; } = new();
    public TranscodeSettings TranscodeSettings { get; set; } = new();
    public MusicSettings Music { get; set; } = new();
    public List<string> TrustedPluginHashes { get; set; } = [];
    public Dictionary<string, PluginConfig> Plugins { get; set; } = [];

    /// <summary>The poster names to write beside the canonical poster; the art saver skips the canonical one.</summary>
    public IEnumerable<string> PosterFileNamesToWrite() => [PosterFileName];

    /// <summary>The logo names to write beside clearlogo.png.</summary>
    public IEnumerable<string> ExtraLogoFileNames() =>
        string.Equals(LogoFileName, "clearlogo.png", StringComparison.OrdinalIgnoreCase) ? [] : [LogoFileName];

    /// <summary>
    /// Reads settings.json from AppDataFolder; a missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), JsonOptions) ?? new AppSettings();
        }
        catch (JsonException) { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataFolder);
        AtomicFile.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    // Web player
    public bool WebServerEnabled { get; set; }
    /// <summary>The address the web player listens on; 0.0.0.0 opens it to the LAN.</summary>
    public string WebServerAddress { get; set; } = "127.0.0.1";
    public int WebServerPort { get; set; } = 8484;
    /// <summary>The old single web password's hash; imported as the "admin" account while no accounts exist.</summary>
    public string? WebAdminPasswordHash { get; set; }
    // Core: update feed
    public string UpdateFeedUrl { get; set; } = "https://www.studio.example/cylavan/updates.json";

    // Metadata web APIs
    public string TvdbApiKey { get; set; } = "";
    public string ComicVineApiKey { get; set; } = "";
    public string TmdbBaseUrl { get; set; } = "https://api.themoviedb.org/3";
    /// <summary>TMDB's image server; the art downloads add the size ("w780", "original") and the image's path.</summary>
    public string TmdbImageBaseUrl { get; set; } = "https://image.tmdb.org/t/p";
    public string TvdbBaseUrl { get; set; } = "https://api4.thetvdb.com/v4";
    public string FanartTvBaseUrl { get; set; } = "https://webservice.fanart.tv/v3";
    public string DeezerBaseUrl { get; set; } = "https://api.deezer.com";
    public string DiscogsBaseUrl { get; set; } = "https://api.discogs.com";
    public string MusicBrainzBaseUrl { get; set; } = "https://musicbrainz.org/ws/2";
    public string CoverArtArchiveBaseUrl { get; set; } = "https://coverartarchive.org";
    public string OpenLibraryBaseUrl { get; set; } = "https://openlibrary.org";
    public string OpenLibraryCoversBaseUrl { get; set; } = "https://covers.openlibrary.org";
    public string AudibleBaseUrl { get; set; } = "https://api.audible.com";
    public string AudnexusBaseUrl { get; set; } = "https://api.audnex.us";
    public string MetronBaseUrl { get; set; } = "https://metron.cloud/api";
    public string ComicVineBaseUrl { get; set; } = "https://comicvine.gamespot.com/api";
    /// <summary>Indicia has no published address; it stays off until one is entered.</summary>
    public string IndiciaBaseUrl { get; set; } = "";

    // Renamer
    /// <summary>Folder names and sort keys put a leading article last: "Office, The".</summary>
    public bool MovePrefixesToEnd { get; set; }
    // Books and audiobooks
    /// <summary>The user's own Audiobookshelf server, e.g. http://localhost:13378; authors are pushed only once it is set.</summary>
    public string AudiobookshelfBaseUrl { get; set; } = "";
    public string AudiobookshelfApiToken { get; set; } = "";
    /// <summary>The renamer copies files into the library and leaves the originals, instead of moving them.</summary>
    public bool RenamerCopyFiles { get; set; }
}

/// <summary>How big the art downloaded for posters may be, and whether it is kept beside the media.</summary>
public class ArtExportSettings
{
    public ImageResolutionLimit MaxResolution { get; set; } = ImageResolutionLimit.Resolution1080p;
    public bool DownloadAndCacheLocally { get; set; } = true;
}

public enum ImageResolutionLimit
{
    Resolution720p,
    Resolution1080p,
    Resolution2160p
}

/// <summary>The torrent client, FlareSolverr and how strictly download results are filtered.</summary>
public class DownloaderSettings
{
    public TorrentClientType ActiveClient { get; set; } = TorrentClientType.QBittorrent;
    public string QBittorrentUrl { get; set; } = "http://localhost:8080";
    public string QBittorrentUsername { get; set; } = "";
    public string QBittorrentPassword { get; set; } = "";
    public string? FlareSolverrUrl { get; set; }
    public int UpgradeCooldownDays { get; set; } = 7;
    public DownloaderStrictness Strictness { get; set; } = DownloaderStrictness.Balanced;
    // Download preferences (downloads area): what DownloaderQualityScorer scores and filters by
    public string PreferredResolution { get; set; } = "1080p";
    public List<string> PreferredKeywords { get; set; } = [];
    public List<string> ExcludedKeywords { get; set; } = ["CAM", "HDCAM", "TS", "HDTS", "TELESYNC", "TELECINE"];
    public int MinSeeders { get; set; } = 1;
}

public enum TorrentClientType
{
    None,
    QBittorrent
}

/// <summary>Strict hides results that miss the preferences, Balanced lists preferred ones first, Loose keeps the order.</summary>
public enum DownloaderStrictness
{
    Strict,
    Balanced,
    Loose
}

/// <summary>The Usenet download client, and where NZB files are saved when no client takes them.</summary>
public class UsenetSettings
{
    public UsenetClientConfig Client { get; set; } = new();
    public string NzbSavePath { get; set; } = "";
}

public class UsenetClientConfig
{
    public UsenetClientType ClientType { get; set; } = UsenetClientType.Other;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 6789;
    public bool UseSSL { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string SabApiPath { get; set; } = "";
}

public enum UsenetClientType
{
    Other,
    NzbGet,
    SABnzbd
}

/// <summary>A plugin's saved state: whether it is on, and the values of its ConfigFields by key.</summary>
public class PluginConfig
{
    public bool Enabled { get; set; }
    public Dictionary<string, string> Config { get; set; } = [];
}
