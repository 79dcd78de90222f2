using System.Globalization;
using System.Text.Json;

namespace CylaVan.Services.DownloadQueue;

/// <summary>
/// Pure JSON-to-DownloadQueueItem translation for each supported client, kept separate from the
/// HTTP plumbing so the mapping (the part that actually rots when a client changes its API) can be
/// tested without a live client.
/// </summary>
public static class QueueParsers
{
    #region qBittorrent

    public static List<DownloadQueueItem> ParseQBittorrent(string json)
    {
        var list = new List<DownloadQueueItem>();
        using var doc = JsonDocument.Parse(json);
        // A valid JSON root that isn't an array gives an empty list. Malformed JSON still throws
        // from Parse, and the caller turns that into a source error.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var t in doc.RootElement.EnumerateArray())
        {
            var state = Str(t, "state");
            var eta = Long(t, "eta");
            // qBittorrent reports eta as a huge sentinel for "stalled, no ETA" / seeding-complete.
            if (eta is <= 0 or >= 8640000) eta = null;

            list.Add(new DownloadQueueItem
            {
                Source = "qBittorrent",
                Kind = "torrent",
                Name = Str(t, "name"),
                State = QBittorrentStateText(state),
                Progress = Math.Clamp(Dbl(t, "progress") ?? 0, 0, 1),
                SizeBytes = Long(t, "size"),
                SpeedBytesPerSec = Long(t, "dlspeed"),
                EtaSeconds = eta,
                Seeds = Int(t, "num_seeds"),
                SeedsTotal = Int(t, "num_complete"),
                Peers = Int(t, "num_leechs"),
                PeersTotal = Int(t, "num_incomplete"),
                Ratio = Dbl(t, "ratio"),
            });
        }
        return list;
    }

    /// <summary>qBittorrent reports state as machine names; map the common ones to a label.
    /// Unknown ones pass through as-is so a version that added a new state still shows something.</summary>
    public static string QBittorrentStateText(string state) => state switch
    {
        "downloading" or "forcedDL" => "Downloading",
        "metaDL" or "forcedMetaDL" => "Fetching metadata",
        "stalledDL" => "Stalled",
        "queuedDL" => "Queued",
        "pausedDL" or "stoppedDL" => "Paused",
        "checkingDL" or "checkingUP" or "checkingResumeData" => "Checking",
        "allocating" => "Allocating",
        "moving" => "Moving",
        "uploading" or "forcedUP" or "stalledUP" => "Seeding",
        "queuedUP" => "Queued",
        "pausedUP" or "stoppedUP" => "Done",
        "error" => "Error",
        "missingFiles" => "Missing files",
        _ => string.IsNullOrEmpty(state) ? "Unknown" : state,
    };

    #endregion

    #region NZBGet

    public static List<DownloadQueueItem> ParseNzbGet(string listGroupsJson, long? downloadRateBytesPerSec)
    {
        var list = new List<DownloadQueueItem>();
        using var doc = JsonDocument.Parse(listGroupsJson);
        if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var g in result.EnumerateArray())
        {
            var fileSizeMb = Dbl(g, "FileSizeMB") ?? 0;       // MB = 1,048,576 bytes
            var remainingMb = Dbl(g, "RemainingSizeMB") ?? 0;
            var status = Str(g, "Status");

            // Fraction already fetched. For example, 1000 MB with 250 MB remaining gives 0.75. A
            // zero size gives 0, which avoids dividing by zero.
            var done = fileSizeMb > 0 ? 1 - remainingMb / fileSizeMb : 0;

            // NZBGet has no per-item ETA, so estimate it from the current client download rate.
            // Only meaningful while actively downloading; queued/paused items have no ETA at all.
            var downloading = status.Equals("DOWNLOADING", StringComparison.OrdinalIgnoreCase);
            long? eta = null;
            // The rate is in bytes per second, so the remaining MB is converted to bytes first.
            // For example, 500 MB remaining at 10,485,760 B/s gives 50 seconds.
            if (downloading && downloadRateBytesPerSec is > 0)
                eta = (long)(remainingMb * 1_048_576 / downloadRateBytesPerSec.Value);

            list.Add(new DownloadQueueItem
            {
                Source = "NZBGet",
                Kind = "usenet",
                Name = Str(g, "NZBName"),
                State = NzbGetStateText(status),
                Progress = fileSizeMb > 0 ? Math.Clamp(done, 0, 1) : 0,
                SizeBytes = fileSizeMb > 0 ? (long)(fileSizeMb * 1_048_576) : null,
                SpeedBytesPerSec = downloading ? downloadRateBytesPerSec : null,
                EtaSeconds = eta,
            });
        }
        return list;
    }

    /// <summary>
    /// NZBGet's transfer rate comes from the separate "status" call (listgroups doesn't include
    /// it), so it's parsed on its own and handed to ParseNzbGet.
    /// </summary>
    public static long? ParseNzbGetRate(string statusJson)
    {
        using var doc = JsonDocument.Parse(statusJson);
        // A missing "result" or missing DownloadRate gives null, and items then show no speed.
        return doc.RootElement.TryGetProperty("result", out var r) ? Long(r, "DownloadRate") : null;
    }

    /// <summary>
    /// Matching on the upper-cased text makes the lookup case-insensitive. An unknown status is
    /// shown in its original casing.
    /// </summary>
    public static string NzbGetStateText(string status) => status.ToUpperInvariant() switch
    {
        "QUEUED" => "Queued",
        "PAUSED" => "Paused",
        "DOWNLOADING" => "Downloading",
        "FETCHING" => "Fetching",
        "PP_QUEUED" => "Waiting to process",
        "LOADING_PARS" or "VERIFYING_SOURCES" or "VERIFYING_REPAIRED" => "Checking",
        "REPAIRING" => "Repairing",
        "RENAMING" => "Renaming",
        "UNPACKING" => "Unpacking",
        "MOVING" => "Moving",
        "EXECUTING_SCRIPT" => "Processing",
        "PP_FINISHED" => "Done",
        _ => status.Length == 0 ? "Unknown" : status,
    };

    #endregion

    #region SABnzbd

    public static List<DownloadQueueItem> ParseSabnzbd(string json)
    {
        var list = new List<DownloadQueueItem>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("queue", out var queue)) return list;

        // Converted to bytes per second below as kbps × 1024. For example, 512 becomes 524,288.
        var kbps = Dbl(queue, "kbpersec") ?? 0;      // kibibytes per second
        if (!queue.TryGetProperty("slots", out var slots) || slots.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var s in slots.EnumerateArray())
        {
            var status = Str(s, "status");
            var mb = Dbl(s, "mb") ?? 0;          // MB = 1,048,576 bytes
            var mbLeft = Dbl(s, "mbleft") ?? 0;
            // The client's own percentage is preferred. Without it, the percentage comes from the
            // sizes: 800 MB with 200 MB left gives 75.
            var pct = Dbl(s, "percentage") ?? (mb > 0 ? (1 - mbLeft / mb) * 100 : 0);
            var downloading = status.Equals("Downloading", StringComparison.OrdinalIgnoreCase);

            list.Add(new DownloadQueueItem
            {
                Source = "SABnzbd",
                Kind = "usenet",
                Name = Str(s, "filename"),
                // SABnzbd already gives presentable state text, so pass it through.
                State = string.IsNullOrEmpty(status) ? "Unknown" : status,
                Progress = Math.Clamp(pct / 100.0, 0, 1),
                SizeBytes = mb > 0 ? (long)(mb * 1_048_576) : null,
                SpeedBytesPerSec = downloading && kbps > 0 ? (long)(kbps * 1024) : null,
                EtaSeconds = downloading ? ParseSabTimeLeft(Str(s, "timeleft")) : null,
            });
        }
        return list;
    }

    /// <summary>
    /// SABnzbd reports time left as clock-style text ("2:29:23", or with a day "1:2:29:23"). Returns
    /// whole seconds, or null when it doesn't parse.
    /// </summary>
    public static long? ParseSabTimeLeft(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Each segment is folded in base 60. For example, "2:29:23" gives 2×3600 + 29×60 + 23 =
        // 8963.
        var parts = text.Split(':');
        long secs = 0;
        foreach (var p in parts)
        {
            // NumberStyles.None rejects signs, spaces and decimals, so any such segment makes the
            // whole value null.
            if (!long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) return null;
            secs = secs * 60 + n;
        }
        // With four parts SABnzbd emits days:hours:minutes:seconds.
        if (parts.Length == 4)
        {
            long.TryParse(parts[0], out var d); long.TryParse(parts[1], out var h);
            long.TryParse(parts[2], out var m); long.TryParse(parts[3], out var s);
            secs = d * 86400 + h * 3600 + m * 60 + s;
        }
        // Zero time left is reported as null, the same as unknown.
        return secs > 0 ? secs : null;
    }

    #endregion

    #region JSON helpers

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double? Dbl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // Numbers sent as strings are also accepted, parsed with the invariant culture so the
        // host's locale doesn't change the decimal separator.
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return null;
    }

    /// <summary>
    /// Casting truncates toward zero, so 2.9 becomes 2.
    /// </summary>
    private static long? Long(JsonElement e, string name) => Dbl(e, name) is { } d ? (long)d : null;
    private static int? Int(JsonElement e, string name) => Dbl(e, name) is { } d ? (int)d : null;

    #endregion
}
