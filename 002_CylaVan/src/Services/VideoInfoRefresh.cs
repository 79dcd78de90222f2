using CylaVan.Models;
using CylaVan.Services;

namespace CylaVan.Services;

/// <summary>
/// Re-runs ffprobe against the actual on-disk file and patches the given
/// ParsedMediaBase's VideoInfo in place.
/// Best-effort: a missing ffprobe binary, a timeout, or an unreadable file simply
/// leaves the existing VideoInfo untouched.
/// </summary>
public static class VideoInfoRefresh
{
    /// <summary>
    /// Returns true only when a new probe result was stored and logged; every skip path returns
    /// false so the caller keeps the existing VideoInfo.
    /// </summary>
    public static async Task<bool> RefreshAsync(
        ParsedMediaBase parsed, FfprobeService ffprobe, AppSettings settings, Action<string> log)
    {
        if (!settings.TechnicalRoutingEnabled || ffprobe == null) return false;
        // File.Exists is false for directories, so disc folders are skipped here rather than
        // probed.
        if (!File.Exists(parsed.OriginalName)) return false; // folder (DVD/Blu-ray disc) or missing

        var info = await ffprobe.ProbeAsync(parsed.OriginalName);
        if (info == null) return false;

        // Each record type has its own VideoInfo property, so assignment goes per type; any other
        // subtype is left untouched.
        switch (parsed)
        {
            case ParsedMovieMedia m: m.VideoInfo = info; break;
            case ParsedTvMedia t: t.VideoInfo = info; break;
            case ParsedMedia p: p.VideoInfo = info; break;
            default: return false;
        }
        log($"[FFprobe] Re-probed {Path.GetFileName(parsed.OriginalName)}: {info.ResolutionLabel} ({info.Width}x{info.Height}) | " +
            $"Audio=[{string.Join(",", info.AudioLanguages)}]");
        return true;
    }
}
