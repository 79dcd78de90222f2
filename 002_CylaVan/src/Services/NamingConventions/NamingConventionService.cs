/*
 * Turns per-content-type path templates into relative folder and file paths, previews them against
 * built-in sample values, and validates user edits. Templates come from settings overrides or the
 * built-in defaults, both looked up under a canonicalised content type, and each template is split
 * on '/' into directory levels that are rendered one at a time. BuildSubfolderStructure and
 * GetPreview put every level through the same three stages: bracket blocks are kept or dropped
 * whole, {Token} placeholders are filled from a dictionary, and leftover empty brackets and
 * dangling separators are scrubbed, with levels that end up empty left out. SetTemplate runs
 * ValidateTemplate before it stores and saves, and the static MigratePlexEditions builds its own
 * instance to read the current movie template. The token schema, default templates and sample
 * values are rebuilt for each instance in case-insensitive dictionaries.
 */
using System.IO;
using System.Text.RegularExpressions;
using CylaVan.Models;
using CylaVan.Models.NamingConvention;

namespace CylaVan.Services.NamingConventions;

/// <summary>
/// Schema-driven naming engine. A template is a literal path with
/// <c>{Token}</c> (always emitted; empty when unknown) and
/// <c>{Token?}</c> (optional) placeholders, split by <c>/</c> into
/// directory levels. This service is pure name rendering.
/// </summary>
public class NamingConventionService : INamingConventionService
{
    /// <summary>
    /// Holds the stored template overrides and the legacy edition flag; SetTemplate writes to it
    /// and saves, while ResetTemplate only removes an entry from it.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Receives every diagnostic line; MigratePlexEditions passes a no-op so its internal instance
    /// logs nothing.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>
    /// Token lists per content type, which ValidateTemplate treats as the only known tokens; keys
    /// compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<PathToken>> _tokens;
    /// <summary>
    /// Built-in templates that GetTemplate falls back to whenever settings hold no override for the
    /// canonical type.
    /// </summary>
    private readonly Dictionary<string, string> _defaultTemplates;
    /// <summary>
    /// Values read only by GetPreview; an entry holding an empty string counts as missing, just
    /// like an absent key.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _sampleData;

    /// <summary>
    /// Group 1 captures the token name (any characters but '}', ':' or '?'), group 2 the optional
    /// '?' marker, and a ':...' suffix is matched but discarded; "{Year?}" gives name "Year" with
    /// group 2 "?", "{Title:x}" gives "Title" with group 2 unmatched, and "{}" is not a token at
    /// all.
    /// </summary>
    private static readonly Regex TokenRegex =
        new(@"\{([^}:?]+)(\?)?(?::[^}]*)?\}", RegexOptions.Compiled);

    // A bracketed optional block, e.g. [ {Edition}] in a movie template.
    // The pattern matches only innermost brackets.
    private static readonly Regex OptionalBlockRegex =
        new(@"\[([^\[\]]*)\]", RegexOptions.Compiled);

    /// <summary>
    /// Appends an Edition block to a movie template stored before Edition
    /// existed, clears the legacy flag and returns true when it changed the
    /// template — so the caller saves once. No-op once the flag is spent, and
    /// a template that already carries Edition is left untouched.
    /// </summary>
    public static bool MigratePlexEditions(AppSettings settings)
    {
        // Once the flag is false the method returns at once, so later runs never touch the
        // template.
        if (!settings.LegacyPlexEditions) return false;

        // The flag is cleared before the Edition check, so it is spent even when the method
        // returns false below.
        settings.LegacyPlexEditions = false;
        // GetTemplate is an instance method, so an instance is needed; it resolves the stored
        // override or, when there is none, the built-in movie default.
        var rules = new NamingConventionService(settings, _ => { });
        var current = rules.GetTemplate("Movie").Template;

        // Already carries Edition — a customised layout — so migrate nothing.
        if (current.Contains("{Edition", StringComparison.OrdinalIgnoreCase)) return false;

        // The block is appended after the final '/', so it lands on the last level, the file name:
        // "{Title} ({Year?})/{Title} ({Year?})" becomes "{Title} ({Year?})/{Title} ({Year?})[
        // {Edition}]". This write bypasses SetTemplate, so nothing is validated or saved here.
        settings.NamingConventions["Movie"] = new NamingConventionTemplate
        {
            ContentType = "Movie",
            Template = current + "[ {Edition}]",
            LastModified = DateTime.UtcNow
        };
        return true;
    }

    public NamingConventionService(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        _tokens = InitializeTokens();
        _defaultTemplates = InitializeDefaults();
        // Each construction builds its own copies of all three schema tables.
        _sampleData = InitializeSampleData();
    }

    /// <summary>
    /// Canonical content types. Legacy aliases (Audiobook/Book/Comic)
    /// normalize here rather than duplicating every template.
    /// </summary>
    private static string Canonical(string contentType) => contentType switch
    {
        "Audiobook" => "Audiobooks",
        "Book" => "Books",
        "Comic" => "Comics",
        _ => contentType
    };

    /// <summary>
    /// Returns the stored override for the canonical type when one exists; otherwise it builds a
    /// new template object from the default, marked with LastModified = DateTime.MinValue. An
    /// unknown type yields an empty template string, which BuildSubfolderStructure renders as an
    /// empty path.
    /// </summary>
    public NamingConventionTemplate GetTemplate(string contentType)
    {
        // The alias switch is case-sensitive: "Comic" maps to "Comics", while "comic" passes
        // through unchanged and matches no built-in entry, because a case-insensitive lookup does
        // not add the plural.
        contentType = Canonical(contentType);
        if (_settings.NamingConventions.TryGetValue(contentType, out var customTemplate))
            return customTemplate;

        _defaultTemplates.TryGetValue(contentType, out var defaultTpl);
        return new NamingConventionTemplate
        {
            ContentType = contentType,
            Template = defaultTpl ?? "",
            Description = $"Default {contentType} naming convention",
            LastModified = DateTime.MinValue
        };
    }

    /// <summary>
    /// Reads only the built-in table and ignores overrides; unknown types give "".
    /// </summary>
    public string GetDefaultTemplate(string contentType) =>
        _defaultTemplates.TryGetValue(Canonical(contentType), out var t) ? t : "";

    /// <summary>
    /// Removing the override makes GetTemplate fall back to the default. Unlike SetTemplate, this
    /// does not call Save, so the removal is persisted only if the settings are saved later.
    /// </summary>
    public void ResetTemplate(string contentType)
    {
        contentType = Canonical(contentType);
        _settings.NamingConventions.Remove(contentType);
    }

    /// <summary>
    /// Validation runs against the canonical type's token list. On failure the joined errors are
    /// logged and thrown as an ArgumentException, and nothing is stored.
    /// </summary>
    public void SetTemplate(string contentType, string template)
    {
        contentType = Canonical(contentType);
        var (isValid, errors) = ValidateTemplate(contentType, template);
        if (!isValid)
        {
            string errMsg = string.Join("; ", errors);
            _log($"[ERROR] Naming convention validation failed for {contentType}: {errMsg}");
            throw new ArgumentException(errMsg);
        }

        // A new object replaces any previous override, so fields such as Description are not
        // carried over from it.
        _settings.NamingConventions[contentType] = new NamingConventionTemplate
        {
            ContentType = contentType,
            Template = template,
            LastModified = DateTime.UtcNow
        };
        _settings.Save();
        _log($"[INFO] Updated naming convention for {contentType}: {template}");
    }

    /// <summary>
    /// Returns the cached schema list itself, not a copy, so a caller that modifies it changes what
    /// ValidateTemplate accepts; unknown types get a fresh empty list.
    /// </summary>
    public List<PathToken> GetAvailableTokens(string contentType)
    {
        contentType = Canonical(contentType);
        return _tokens.TryGetValue(contentType, out var t)
            ? t
            : new List<PathToken>();
    }

    /// <summary>
    /// Renders one item's metadata into a '/'-separated relative path, processing each directory
    /// level independently and leaving out any level that renders empty. Example: the movie default
    /// with Title "Alpha" and no Year renders each level as "Alpha ()", the empty parentheses are
    /// removed, and the result is "Alpha/Alpha".
    /// </summary>
    public string BuildSubfolderStructure(string contentType, Dictionary<string, string> metadata)
    {
        contentType = Canonical(contentType);
        string template = GetTemplate(contentType).Template;
        _log($"[NAMING] Building path for {contentType} — template: {template}");

        // The template is split before any substitution, and SanitizeComponent turns a '/' inside
        // a value into a space, so metadata can never add directory levels.
        var rawSegments = template.Split('/');
        var segments = new List<string>(rawSegments.Length);
        foreach (var rawSegment in rawSegments)
        {
            // A block containing any token without a value is dropped whole,
            // together with the separator inside it, so no dangling delimiter
            // is left behind.
            string segment = OptionalBlockRegex.Replace(rawSegment, bm =>
            {
                // This is the block text without its brackets, e.g. " - {Variant}" from "[ -
                // {Variant}]".
                string inner = bm.Groups[1].Value;
                // A single missing or whitespace-only token drops the whole block, while a block
                // with no tokens is never dropped and keeps its text without the brackets.
                // Example: "#{IssuePadded}[ - {Variant}]" without a Variant becomes
                // "#{IssuePadded}"; with Variant "Variant Cover A" it becomes "#{IssuePadded} -
                // Variant Cover A".
                bool droppable = TokenRegex.Matches(inner).Cast<Match>().Any(t =>
                {
                    string key = t.Groups[1].Value;
                    // Whitespace-only counts as missing, the same test the token pass below
                    // applies, so a kept block never holds an empty token.
                    return !metadata.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v);
                });
                if (droppable)
                {
                    _log($"[NAMING]   Block '[{inner}]' dropped — a token inside has no value");
                    return "";
                }
                return inner;
            });

            // Required and '?' tokens are treated alike here: a present value is sanitized and
            // inserted, and a missing one becomes "". Replacement works on the matches found in
            // the original text, so a value that itself contains braces, such as an edition tag,
            // is not expanded again.
            segment = TokenRegex.Replace(segment, m =>
            {
                string key = m.Groups[1].Value;
                // Tokens always render; an empty value leaves an artifact
                // that the cleanup pass below removes. A fully empty
                // segment is dropped (never a doubled "/" in the path).
                if (metadata.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
                {
                    // Sanitizing each value keeps path separators and other characters that are
                    // invalid in file names out of the result.
                    string sanitized = SanitizeComponent(value);
                    _log($"[NAMING]   {m.Value} → '{sanitized}'");
                    return sanitized;
                }
                _log($"[DEBUG]  Token {m.Value} has no value in {contentType} segment — omitting");
                return "";
            });

            // Drop leftover artifacts from empty tokens: empty brackets like
            // "( )" / "[ ]", and decorative separators left dangling at the
            // end, at the start, or doubled spaces.
            segment = Regex.Replace(segment, @"\(\s*\)", "");
            // Only brackets with nothing but whitespace inside are removed; text in literal
            // brackets that survived the block pass stays.
            segment = Regex.Replace(segment, @"\[\s*\]", "");
            // '#' counts as a trailing separator. The TV level "{EpisodeCode} - {EpisodeName}"
            // with no name renders "S05E16 - " and becomes "S05E16", and the Audiobooks level
            // "{SeriesName?} #{SeriesNumberPadded?}" with neither value renders " #", which
            // shrinks to nothing, so that level is skipped.
            segment = Regex.Replace(segment, @"(\s*[-–—_#:]\s*)+$", "");
            // '#' is left out of the leading set, so an issue number such as "#001" keeps its
            // prefix.
            segment = Regex.Replace(segment, @"^(\s*[-–—_:]\s*)+", "");
            // The final Trim removes the space left where a token at either end was empty, as in
            // "Alpha " once the empty parentheses are gone.
            segment = Regex.Replace(segment, @"\s{2,}", " ").Trim();

            // Empty levels are never joined, so the path has no "//" and no leading or trailing
            // '/'.
            if (segment.Length > 0)
                segments.Add(segment);
        }

        string builtPath = string.Join("/", segments);
        _log($"[NAMING] Built path: {builtPath}");
        return builtPath;
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first, except for an empty or
    /// whitespace-only template, which returns at once with a single error. The template is valid
    /// only when the list comes back empty.
    /// </summary>
    public (bool isValid, List<string> errors) ValidateTemplate(string contentType, string template)
    {
        contentType = Canonical(contentType);
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(template))
        {
            errors.Add("Template cannot be empty.");
            return (false, errors);
        }

        // Braces must balance and never close before they open; a stray "}"
        // would otherwise let a token pair up with the wrong brace.
        int depth = 0;
        bool stray = false;
        foreach (char c in template)
        {
            // Example: "}{Title}{" reaches depth -1 on its first character and is flagged as
            // stray; "{Title" ends at depth 1 and is flagged as unbalanced.
            if (c == '{') depth++; else if (c == '}') depth--;
            if (depth < 0) { stray = true; break; }
        }
        if (stray || depth != 0)
            errors.Add("Unbalanced braces in template.");

        // Same contract for [..] blocks.
        int blockDepth = 0;
        bool strayClose = false;
        foreach (char c in template)
        {
            // Only the balance is checked; a block holding no token passes and is later rendered
            // as its text without brackets.
            if (c == '[') blockDepth++; else if (c == ']') blockDepth--;
            if (blockDepth < 0) { strayClose = true; break; }
        }
        if (strayClose || blockDepth != 0)
            errors.Add("Unbalanced square brackets in template.");

        // A path segment without tokens that has no letters, digits or spaces
        // at all was never meant to name a folder.
        foreach (var segment in template.Split('/'))
        {
            // Levels that hold a token are skipped, and a level that trims to empty, like the
            // middle of "a//b", is not reported either.
            if (TokenRegex.IsMatch(segment)) continue;
            var stripped = segment.Trim();
            // Example: "{Artist}/-/{Album}" reports "-", while "Extras" or "#1" pass because each
            // holds a letter or digit.
            if (stripped.Length > 0 && stripped.All(c => !char.IsLetterOrDigit(c) && c != ' '))
                errors.Add($"Path segment \"{stripped}\" contains only punctuation — check for a stray '/'.");
        }

        // Token names match case-insensitively, so "{title}" is accepted for Movie. An unknown
        // content type has no tokens, which makes every token in its template unknown.
        var validTokens = GetAvailableTokens(contentType).Select(t => t.TokenKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Tokens are checked even when the brace checks failed, so one template can report several
        // errors; "{Year?}" is checked under the name "Year" because '?' is not part of group 1.
        foreach (Match match in TokenRegex.Matches(template))
        {
            string token = match.Groups[1].Value;
            // The doubled braces in the interpolated string produce literal braces, e.g. "Unknown
            // token: {Foo} (use ? suffix for optional: {Foo?})".
            if (!validTokens.Contains(token))
                errors.Add($"Unknown token: {{{token}}} (use ? suffix for optional: {{{token}?}})");
        }

        if (errors.Count > 0)
            _log($"[ERROR] Validation failed for {contentType} template: {string.Join("; ", errors)}");

        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Renders the template passed in, not the stored one, against the built-in sample values.
    /// Unlike BuildSubfolderStructure, it inserts values without SanitizeComponent and logs
    /// nothing. Example: the comics level "#{IssuePadded}[ - {Variant}]" previews as "#001 -
    /// Variant Cover A".
    /// </summary>
    public string GetPreview(string contentType, string template)
    {
        contentType = Canonical(contentType);
        // An unknown content type gets an empty sample, so every required token in it previews as
        // "(Key)".
        var sample = _sampleData.TryGetValue(contentType, out var d)
            ? d
            : new Dictionary<string, string>();

        // Same render as BuildSubfolderStructure (including the optional-block
        // drop) so the Settings preview shows what actually gets built.
        var rawSegments = template.Split('/');
        var segments = new List<string>(rawSegments.Length);
        foreach (var rawSegment in rawSegments)
        {
            string segment = OptionalBlockRegex.Replace(rawSegment, bm =>
            {
                string inner = bm.Groups[1].Value;
                bool droppable = TokenRegex.Matches(inner).Cast<Match>().Any(t =>
                {
                    string key = t.Groups[1].Value;
                    return !sample.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v);
                });
                // Blocks are dropped under the same rule as in BuildSubfolderStructure, so a
                // sample entry set to "" previews its block as absent.
                return droppable ? "" : inner;
            });

            segment = TokenRegex.Replace(segment, m =>
            {
                string key = m.Groups[1].Value;
                // Only here does the '?' marker matter: "{Series}" with the empty Books sample
                // shows "(Series)", which the "( )" cleanup leaves alone because it is not empty,
                // while "{Series?}" vanishes.
                if (sample.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v))
                    return v;
                // Required token without sample data is shown explicitly so it stands out;
                // optional tokens simply disappear.
                return IsConditional(m) ? "" : $"({key})";
            });

            // Same artifact cleanup as BuildSubfolderStructure, so the preview
            // shows what renaming will actually produce.
            segment = Regex.Replace(segment, @"\(\s*\)", "");
            segment = Regex.Replace(segment, @"\[\s*\]", "");
            segment = Regex.Replace(segment, @"(\s*[-–—_#:]\s*)+$", "");
            segment = Regex.Replace(segment, @"^(\s*[-–—_:]\s*)+", "");
            segment = Regex.Replace(segment, @"\s{2,}", " ").Trim();

            if (segment.Length > 0)
                segments.Add(segment);
        }
        return string.Join("/", segments);
    }

    /// <summary>
    /// True only when group 2 of TokenRegex captured the '?' marker.
    /// </summary>
    private static bool IsConditional(Match m) => m.Groups[2].Success && m.Groups[2].Value == "?";

    /// <summary>
    /// Replaces each character that the current platform forbids in file names with a space,
    /// collapses runs of spaces and trims spaces and dots from both ends. Example: "Rock/Pop"
    /// becomes "Rock Pop", and "Vol. 2." becomes "Vol. 2". The forbidden set comes from
    /// Path.GetInvalidFileNameChars and so differs by operating system; ':' is replaced on Windows
    /// but kept on Linux.
    /// </summary>
    private static string SanitizeComponent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Unknown";

        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names are replaced with spaces.
        var cleaned = new string(value.Select(c => Array.IndexOf(invalid, c) >= 0 ? ' ' : c).ToArray());
        // Dots are trimmed along with spaces, so a rendered name never starts or ends with '.'.
        return Regex.Replace(cleaned, " {2,}", " ").Trim(' ', '.');
    }

    // =====================================================================
    // ---- Schema: tokens, defaults, sample previews --------------------
    // =====================================================================

    private static Dictionary<string, List<PathToken>> InitializeTokens() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["Movie"] = new()
        {
            T("Title", "Movie Title", "The movie title", "The Matrix"),
            T("Year", "Release Year", "Release year", "1999"),
            T("Director", "Director", "Director name(s)", "Wachowski Sisters"),
            T("Genre", "Genre", "Primary genre", "Action"),
            T("Rating", "MPAA Rating", "MPAA/content rating", "R"),
            T("Codec", "Video Codec", "Video codec (H.264, H.265, etc.)", "H.265"),
            T("Resolution", "Resolution", "Video height in pixels", "1080"),
            T("Audio", "Audio Codec", "Audio codec (AAC, FLAC, etc.)", "FLAC"),
            T("TmdbId", "TMDB ID (Plex tag)", "Renders as Plex's {tmdb-123} match-forcing tag, e.g. straight into a folder/file name. Empty if no TMDB ID is known — no manual bracket-typing needed.", "{tmdb-603}"),
            T("TvdbId", "TVDB ID (Plex tag)", "Renders as Plex's {tvdb-123} match-forcing tag. Empty if no TVDB ID is known — movies rarely have one.", "{tvdb-9270}"),
            // Wrap it as [ {Edition}] in the template so an absent edition
            // drops the whole bracket block.
            T("Edition", "Edition (Plex tag)", "Renders as Plex's whole {edition-Director's Cut} tag when the file names an edition (Theatrical, Extended, Director's Cut…); empty otherwise. It appears only where you put it: on the file name, on the folder too, or nowhere. Put it on the file name if you keep more than one cut of a movie, so they never share a name.", "{edition-Director's Cut}"),
        },
        ["TV"] = new()
        {
            T("SeriesTitle", "Series Title", "TV show name", "Breaking Bad"),
            T("Year", "Premiere Year", "Series premiere year", "2008"),
            T("Season", "Season", "Season number", "5"),
            T("SeasonPadded", "Season (Padded)", "Season zero-padded (2 digits)", "05"),
            T("Episode", "Episode", "Episode number", "16"),
            T("EpisodePadded", "Episode (Padded)", "Episode zero-padded (2 digits)", "16"),
            T("EpisodeCode", "Episode Code", "Full code, e.g. S05E16", "S05E16"),
            T("EpisodeName", "Episode Title", "Episode title", "Felina"),
            T("Codec", "Video Codec", "Video codec", "H.264"),
            T("Resolution", "Resolution", "Video height in pixels", "1080"),
            T("Audio", "Audio Codec", "Audio codec", "AAC"),
            T("TmdbId", "TMDB ID (Plex tag)", "Renders as Plex's {tmdb-123} match-forcing tag, e.g. straight into a folder/file name. Empty if no TMDB ID is known.", "{tmdb-1396}"),
            T("TvdbId", "TVDB ID (Plex tag)", "Renders as Plex's {tvdb-123} match-forcing tag. Empty if no TVDB ID is known.", "{tvdb-81189}"),
        },
        ["Music"] = new()
        {
            T("Artist", "Artist", "Artist/Band name", "The Beatles"),
            T("Album", "Album", "Album name", "Abbey Road"),
            T("AlbumArtist", "Album Artist", "Album artist (if different from track)", "The Beatles"),
            T("Track", "Track #", "Track number", "17"),
            T("TrackPadded", "Track # (Padded)", "Track number zero-padded", "17"),
            T("TrackTitle", "Track Title", "Track name", "Come Together"),
            T("Disc", "Disc #", "Disc number", "1"),
            T("DiscPadded", "Disc # (Padded)", "Disc number zero-padded", "01"),
            T("TotalTracks", "Total Tracks", "Total tracks on the disc (blank if not tagged)", "17"),
            T("TotalDiscs", "Total Discs", "Total discs in the release (blank if not tagged)", "2"),
            T("Year", "Year", "Release year", "1969"),
            T("Genre", "Genre", "Music genre", "Rock"),
        },
        ["Audiobooks"] = new()
        {
            T("Author", "Author", "Author name", "J.K. Rowling"),
            T("SeriesName", "Series Name", "Book series name", "Harry Potter"),
            T("SeriesNumber", "Series #", "Series order number", "1"),
            T("SeriesNumberPadded", "Series # (Padded)", "Series number zero-padded", "01"),
            T("Title", "Book Title", "Audiobook title", "Philosopher's Stone"),
            T("Subtitle", "Subtitle", "Book subtitle", ""),
            T("TrackNumber", "Part #", "Part/chapter number for multi-file audiobooks", "1"),
            T("TrackNumberPadded", "Part # (Padded)", "Part/chapter number zero-padded", "01"),
            T("TrackTitle", "Part Title", "Title of this specific part or chapter", "The Boy Who Lived"),
            T("Year", "Year", "Publication/release year", "1997"),
            T("Narrator", "Narrator", "Narrator name", "Stephen Fry"),
            T("Language", "Language", "Language code (en, fr, de…)", "en"),
            T("Genre", "Genre", "Genre/Category", "Fantasy"),
            T("Duration", "Duration", "Total duration (HH:MM:SS)", "08:17:57"),
            T("Bitrate", "Bitrate", "Audio bitrate", "128kbps"),
            T("Format", "Format", "Audio format/codec", "M4B"),
            T("Chapters", "Chapters", "Number of chapters", "32"),
            T("Abridged", "Abridged", "Is abridged (Yes/No)", "No"),
            T("Explicit", "Explicit", "Contains explicit content (Yes/No)", "No"),
            T("IsPublished", "Published", "Publication status (Yes/No)", "Yes"),
            T("Asin", "ASIN", "Audible catalog identifier", "B017V4IM1G"),
        },
        ["Books"] = new()
        {
            T("Author", "Author", "Author name(s)", "George Orwell"),
            T("Title", "Book Title", "Book title", "1984"),
            T("Subtitle", "Subtitle", "Book subtitle", ""),
            T("Series", "Series", "Series name", ""),
            T("SeriesNumber", "Series #", "Series order/position", "1"),
            T("SeriesNumberPadded", "Series # (Padded)", "Series number zero-padded", "01"),
            T("Year", "Year", "Publication year", "1949"),
            T("Publisher", "Publisher", "Publisher name", "Secker & Warburg"),
            T("Language", "Language", "Language code (en, fr, de…)", "en"),
            T("Genre", "Genre", "Genre/Category", "Dystopian"),
            T("Format", "Format", "File format (EPUB, MOBI, PDF…)", "EPUB"),
            T("ISBN", "ISBN", "International Standard Book Number", "978-0-452-26236-5"),
            T("Pages", "Pages", "Page count", "328"),
            T("Rating", "Rating", "User rating (0–5 stars)", "4.5"),
            T("Tags", "Tags", "Comma-separated tags/keywords", "classic, dystopia"),
            T("Description", "Description", "Brief description or synopsis", ""),
            T("Illustrator", "Illustrator", "Illustrator name", ""),
            T("Translator", "Translator", "Translator name", ""),
        },
        ["Comics"] = new()
        {
            T("Publisher", "Publisher", "Comic book publisher", "Marvel Comics"),
            T("Series", "Series Name", "Ongoing series title", "X-Men"),
            T("Volume", "Volume", "Series volume number", "1"),
            T("VolumePadded", "Volume (Padded)", "Volume number zero-padded", "01"),
            T("Issue", "Issue #", "Issue number", "1"),
            T("IssuePadded", "Issue # (Padded)", "Issue number zero-padded to 3 digits", "001"),
            T("IssueTitle", "Issue Title", "Individual issue story title", "First Class"),
            T("Year", "Cover Year", "Issue cover date year (4 digits)", "1963"),
            T("CoverDate", "Cover Date", "Issue cover date as Mon YYYY (e.g. Jan 1963)", "Jan 1963"),
            T("SeriesFirstYear", "Series Start Year", "Year the series first published (from series metadata — useful for folder naming to distinguish volumes)", "1963"),
            T("Genre", "Genre", "Genre/Category", "Superhero"),
            T("Writer", "Writer", "Script/story writer", "Stan Lee"),
            T("StoryArc", "Story Arc", "Story arc or crossover event name", "Days of Future Past"),
            T("Edition", "Edition", "Format/edition type (Annual, Trade Paperback, Omnibus, etc.)", "Annual"),
            T("Variant", "Variant", "Cover variant or printing (Variant Cover A, Second Printing, etc.)", "Variant Cover A"),
            T("Version", "Scan Edition", "Scan edition marker: c2c (cover-to-cover) or noads. Use this to keep both editions without a filename clash.", "c2c"),
            T("Format", "Format", "File format (CBZ, CBR)", "CBZ"),
        },
    };

    /// <summary>
    /// Builds one schema entry. The example value stays on the token; GetPreview reads the separate
    /// sample dictionary instead.
    /// </summary>
    private static PathToken T(string key, string display, string desc, string example) =>
        new() { TokenKey = key, DisplayName = display, Description = desc, ExampleValue = example };

    /// <summary>
    /// The '?' marker changes nothing in BuildSubfolderStructure, where the parentheses around an
    /// empty {Year?} are removed by the cleanup pass. Only GetPreview treats marked tokens
    /// differently, and the comics variant uses a bracket block so its " - " goes with it.
    /// </summary>
    private static Dictionary<string, string> InitializeDefaults() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["Movie"] = "{Title} ({Year?})/{Title} ({Year?})",
        ["TV"] = "{SeriesTitle} ({Year?})/Season {SeasonPadded}/{EpisodeCode} - {EpisodeName}",
        ["Music"] = "{Artist}/{Album}/{TrackPadded} - {TrackTitle}",
        ["Audiobooks"] = "{Author}/{SeriesName?} #{SeriesNumberPadded?}/{Title}",
        ["Books"] = "{Author}/{Title} ({Year?})",
        ["Comics"] = "{Publisher}/{Series} ({Year?})/#{IssuePadded}[ - {Variant}]",
    };

    /// <summary>
    /// Keys follow the token schema; entries set to "" behave exactly like missing ones in
    /// GetPreview, so a required token with such a sample previews as "(Key)".
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> InitializeSampleData() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Movie"] = new()
            {
                ["Title"] = "The Matrix",
                ["Year"] = "1999",
                ["Director"] = "Wachowski Sisters",
                ["Codec"] = "H.265",
                ["Resolution"] = "1080",
                ["Audio"] = "FLAC",
                ["Genre"] = "Action",
                ["Rating"] = "R",
                ["TmdbId"] = "{tmdb-603}",
                ["TvdbId"] = "{tvdb-9270}",
                ["Edition"] = "{edition-Director's Cut}",
            },
            ["TV"] = new()
            {
                ["SeriesTitle"] = "Breaking Bad",
                ["Year"] = "2008",
                ["Season"] = "5",
                ["SeasonPadded"] = "05",
                ["Episode"] = "16",
                ["EpisodePadded"] = "16",
                ["EpisodeCode"] = "S05E16",
                ["EpisodeName"] = "Felina",
                ["Codec"] = "H.264",
                ["Resolution"] = "1080",
                ["Audio"] = "AAC",
                ["TmdbId"] = "{tmdb-1396}",
                ["TvdbId"] = "{tvdb-81189}",
            },
            ["Music"] = new()
            {
                ["Artist"] = "The Beatles",
                ["Album"] = "Abbey Road",
                ["AlbumArtist"] = "The Beatles",
                ["Track"] = "17",
                ["TrackPadded"] = "17",
                ["TrackTitle"] = "Come Together",
                ["Disc"] = "1",
                ["DiscPadded"] = "01",
                ["TotalTracks"] = "17",
                ["TotalDiscs"] = "2",
                ["Year"] = "1969",
                ["Genre"] = "Rock",
            },
            ["Audiobooks"] = new()
            {
                ["Author"] = "J.K. Rowling",
                ["SeriesName"] = "Harry Potter",
                ["SeriesNumber"] = "1",
                ["SeriesNumberPadded"] = "01",
                ["Title"] = "Philosopher's Stone",
                ["Subtitle"] = "",
                ["TrackNumber"] = "1",
                ["TrackNumberPadded"] = "01",
                ["TrackTitle"] = "The Boy Who Lived",
                ["Narrator"] = "Stephen Fry",
                ["Format"] = "M4B",
                ["Duration"] = "08:17:57",
                ["Year"] = "1997",
                ["Language"] = "en",
                ["Genre"] = "Fantasy",
                ["Chapters"] = "32",
                ["Abridged"] = "No",
                ["Explicit"] = "No",
                ["IsPublished"] = "Yes",
                ["Bitrate"] = "128kbps",
                ["Asin"] = "B017V4IM1G",
            },
            ["Books"] = new()
            {
                ["Author"] = "George Orwell",
                ["Title"] = "1984",
                ["Year"] = "1949",
                ["Publisher"] = "Secker & Warburg",
                ["ISBN"] = "978-0-452-26236-5",
                ["Pages"] = "328",
                ["Rating"] = "4.5",
                ["Genre"] = "Dystopian",
                ["Language"] = "en",
                ["Format"] = "EPUB",
                ["Series"] = "",
                ["SeriesNumber"] = "",
                ["SeriesNumberPadded"] = "",
                ["Subtitle"] = "",
                ["Tags"] = "classic, dystopia",
                ["Description"] = "",
                ["Illustrator"] = "",
                ["Translator"] = "",
            },
            ["Comics"] = new()
            {
                ["Publisher"] = "Marvel Comics",
                ["Series"] = "X-Men",
                ["Volume"] = "1",
                ["VolumePadded"] = "01",
                ["Issue"] = "1",
                ["IssuePadded"] = "001",
                ["IssueTitle"] = "First Class",
                ["Year"] = "1963",
                ["CoverDate"] = "Jan 1963",
                ["SeriesFirstYear"] = "1963",
                ["Genre"] = "Superhero",
                ["Writer"] = "Stan Lee",
                ["StoryArc"] = "Days of Future Past",
                ["Edition"] = "Annual",
                ["Variant"] = "Variant Cover A",
                ["Version"] = "c2c",
                ["Format"] = "CBZ",
            }
        };
}
