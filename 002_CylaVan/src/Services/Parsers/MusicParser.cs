/*
 * Builds a ParsedMusicMedia for an audio file. A cleaned filename serves as the fallback title,
 * and embedded tags read through TagLib# are the primary source. The completeness of those tags is
 * scored; at 80 or above the result is returned without any network lookup. Below that, an album
 * search built from the tags and the filename fills in only the fields the tags left empty, and
 * confidence is raised only if the match score is higher.
 */
using CylaVan.Interfaces;
using CylaVan.Models;
using CylaVan.Models.Metadata;
using System.IO;

namespace CylaVan.Services.Parsers;

public sealed class MusicParser : IContentTypeParser
{
    private readonly MetadataService _metadata;
    private readonly Action<string> _log;

    public ContentType ContentType => ContentType.Music;

    public MusicParser(AppSettings settings, MetadataService metadata, Action<string> log)
    {
        _metadata = metadata;
        _log = log;
    }

    /// <summary>
    /// Adapts the typed task to the interface by casting its result to the base type in a
    /// continuation.
    /// </summary>
    public Task<ParsedMediaBase> ParseAsync(string filePath)
        => ParseMusicAsync(filePath).ContinueWith(t => (ParsedMediaBase)t.Result);

    public async Task<ParsedMusicMedia> ParseMusicAsync(string filePath)
    {
        var fileName = Path.GetFileName(filePath);

        // 1) Start with the raw filename-only parser as a cheap baseline.
        var cleaned = ParserUtilities.CleanNonVideoTitle(Path.GetFileNameWithoutExtension(filePath));
        _log($"[Parser] ── Music parse start: \"{fileName}\"");
        _log($"[Parser] Cleaned filename query: \"{cleaned}\"");

        // 2) Try to read embedded tags via TagLib# — the richest source of truth.
        string? tagTitle = null, tagArtist = null, tagAlbumArtist = null, tagAlbum = null;
        int? tagYear = null, tagTrack = null, tagTotalTracks = null;
        int? tagDisc = null, tagTotalDiscs = null;
        // Any failure while opening or reading tags is logged. All tag values then stay null, and
        // the parse continues from the filename alone.
        try
        {
            using var tfile = TagLib.File.Create(filePath);
            var t = tfile.Tag;
            tagTitle = string.IsNullOrWhiteSpace(t.Title) ? null : t.Title.Trim();
            // Only the first performer or album artist is kept when several are present.
            tagArtist = t.Performers.Length > 0 ? t.Performers[0].Trim() : null;
            tagAlbumArtist = t.AlbumArtists.Length > 0 ? t.AlbumArtists[0].Trim() : null;
            tagAlbum = string.IsNullOrWhiteSpace(t.Album) ? null : t.Album.Trim();
            // TagLib stores Year as uint with 0 meaning "not set" — never cast
            // directly to int? or you'll get Some(0), not None.
            tagYear = t.Year > 0 ? (int?)t.Year : null;
            // Track and disc numbers follow the same rule: zero means unset and becomes null.
            tagTrack = t.Track > 0 ? (int?)t.Track : null;
            tagTotalTracks = t.TrackCount > 0 ? (int?)t.TrackCount : null;
            tagDisc = t.Disc > 0 ? (int?)t.Disc : null;
            tagTotalDiscs = t.DiscCount > 0 ? (int?)t.DiscCount : null;

            _log($"[Parser] Tags read — title=\"{tagTitle ?? "(none)"}\" " +
                 $"artist=\"{tagArtist ?? "(none)"}\" albumArtist=\"{tagAlbumArtist ?? "(none)"}\" " +
                 $"album=\"{tagAlbum ?? "(none)"}\" year={tagYear?.ToString() ?? "(none)"} " +
                 $"track={tagTrack?.ToString() ?? "(none)"}/{tagTotalTracks?.ToString() ?? "(none)"} " +
                 $"disc={tagDisc?.ToString() ?? "(none)"}/{tagTotalDiscs?.ToString() ?? "(none)"}");
        }
        catch (Exception ex)
        {
            _log($"[Parser] Could not read tags from \"{fileName}\": {ex.Message}");
        }

        // 3) Build the base ParsedMusicMedia using the raw tags.
        var result = new ParsedMusicMedia
        {
            OriginalName = filePath,
            Title = tagTitle ?? cleaned,
            Year = tagYear,
            Artist = tagArtist ?? tagAlbumArtist,
            AlbumArtist = tagAlbumArtist,
            Album = tagAlbum,
            TrackNumber = tagTrack,
            TrackTitle = tagTitle,
            TotalTracks = tagTotalTracks,
            DiscNumber = tagDisc,
            TotalDiscs = tagTotalDiscs,
        };

        // 4) Score TagLib completeness FIRST — if the tags are already solid,
        //    we can trust them and skip the metadata API round-trip entirely.
        result.Confidence = ParserUtilities.ScoreTagCompleteness(
            ContentType, tagTitle, result.Artist, tagAlbum, tagYear);
        // The score uses the artist after its fallback to the album artist, so a file with only
        // album-artist tags still counts as having a creator.
        _log($"[Parser] Tag completeness score: {result.Confidence} (title=\"{tagTitle ?? "(none)"}\" creator=\"{result.Artist ?? "(none)"}\" year={tagYear?.ToString() ?? "(none)"})");

        // 5) >= 80 → trust the tags, skip the API entirely.
        if (result.Confidence >= 80)
        {
            // A null year prints as empty parentheses in this debug text.
            var artistForInfo = result.Artist ?? "";
            result.DebugInfo = $"Tags: \"{result.Title}\"{(artistForInfo.Length > 0 ? $" by {artistForInfo}" : "")} ({result.Year})";
            _log($"[Parser] Tag confidence {result.Confidence} ≥ 80 — skipping API lookup");
            _log($"[Parser] Music \"{fileName}\" → \"{result.Title}\" confidence={result.Confidence} (tags)");
            return result;
        }

        // 6) < 80 → enrich from the metadata providers to fill missing bits.
        //    Tag values and the cleaned filename are combined into the search query.
        var searchQuery = ParserUtilities.BuildMusicSearchQuery(
            tagTitle, tagArtist ?? tagAlbumArtist, tagAlbum, cleaned);
        _log($"[Parser] Tag confidence {result.Confidence} < 80 — proceeding to API lookup with query \"{searchQuery}\"");

        try
        {
            // The artist hint uses the same performer-then-album-artist fallback as the query.
            var candidates = await _metadata.SearchAlbumAsync(searchQuery, tagArtist ?? tagAlbumArtist);
            if (candidates.Count > 0)
            {
                // The first candidate is taken as is, with no further scoring, so the service's
                // result order decides the match.
                var best = candidates[0];
                // Only missing fields are filled; the title never changes here, and a tagged
                // album, year or artist always wins over the provider.
                if (result.Album is null) result.Album = best.Title;
                if (result.Year is null) result.Year = best.Year;
                if (result.Artist is null && !string.IsNullOrEmpty(best.Artist))
                    result.Artist = best.Artist;

                // Taking the maximum means the lookup can only raise confidence. For example, a
                // tag score of 50 and a match score of 70 give 70, while a match score of 30
                // leaves 50.
                result.Confidence = Math.Max(
                    result.Confidence,
                    ParserUtilities.ScoreNonVideoConfidence(searchQuery, best.Title ?? ""));
                result.DebugInfo = $"Music API: \"{best.Title}\" by {best.Artist} ({best.Year})";
            }
            else
            {
                _log($"[Parser] No music candidates returned for \"{searchQuery}\"");
            }
        }
        catch (Exception ex)
        {
            _log($"[Parser] Music enrichment failed for \"{fileName}\": {ex.Message}");
            // An API error is recorded only when no earlier debug text exists.
            if (string.IsNullOrEmpty(result.DebugInfo)) result.DebugInfo = $"API error: {ex.Message}";
        }

        // 7) Always leave non-empty debug info so the UI can show something meaningful.
        if (string.IsNullOrEmpty(result.DebugInfo))
            result.DebugInfo = "No metadata provider returned results";

        _log($"[Parser] ── Music \"{fileName}\" complete → title=\"{result.Title}\" " +
             $"artist=\"{result.Artist ?? "n/a"}\" year={result.Year?.ToString() ?? "n/a"} " +
             $"confidence={result.Confidence}");
        return result;
    }
}
