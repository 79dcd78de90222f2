using System.Globalization;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Data;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Probes the video files under the library roots into the SuggestedEncodes table, re-probing only
/// files whose size or write time changed, and lists the files that are not yet x265 (or AV1) as
/// candidates for the "Standardize" pass.
/// </summary>
public sealed class TranscodeAnalyzerService
{
    /// <summary>Codecs that are already efficient and need no encode.</summary>
    private static readonly HashSet<string> EfficientCodecs = new(StringComparer.OrdinalIgnoreCase) { "hevc", "av1" };

    private readonly MediaDbContextFactory _dbFactory;
    private readonly TranscodeSettings _ts;
    private readonly Action<string> _log;

    public TranscodeAnalyzerService(MediaDbContextFactory dbFactory, TranscodeSettings ts, Action<string> log)
    {
        _dbFactory = dbFactory;
        _ts = ts;
        _log = log;
    }

    /// <summary>
    /// Rows under a root that is missing (an unplugged drive) are kept; rows for files gone from
    /// a present root are removed. Cancelling keeps what was probed so far.
    /// </summary>
    public async Task<ScanResult> ScanAsync(IReadOnlyList<ScanRoot> roots, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var probe = new ProbeService(_ts, _log);
        int probed = 0, unchanged = 0, removed = 0, missing = 0;
        using var db = _dbFactory.Create();
        try
        {
            foreach (var root in roots)
            {
                if (!Directory.Exists(root.Path)) { missing++; continue; }
                var prefix = Path.TrimEndingDirectorySeparator(root.Path) + Path.DirectorySeparatorChar;
                var rows = db.SuggestedEncodes.Where(r => r.FilePath.StartsWith(prefix)).ToDictionary(r => r.FilePath);
                var files = Directory.EnumerateFiles(root.Path, "*", SearchOption.AllDirectories)
                    .Where(f => AppSettings.VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .ToHashSet();

                foreach (var gone in rows.Values.Where(r => !files.Contains(r.FilePath)))
                {
                    db.SuggestedEncodes.Remove(gone);
                    removed++;
                }
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    var info = new FileInfo(file);
                    if (rows.TryGetValue(file, out var row) && row.SizeBytes == info.Length &&
                        row.ModifiedUtcTicks == info.LastWriteTimeUtc.Ticks)
                    {
                        unchanged++;
                        continue;
                    }
                    progress?.Report($"Probing {Path.GetFileName(file)}…");
                    var p = await probe.ProbeAsync(file, ct);
                    if (p == null) continue;
                    if (row == null) db.SuggestedEncodes.Add(row = new DbSuggestedEncode { FilePath = file });
                    row.Kind = root.Kind;
                    row.LibraryName = root.LibraryName;
                    row.SizeBytes = info.Length;
                    row.ModifiedUtcTicks = info.LastWriteTimeUtc.Ticks;
                    row.WidthPx = p.VideoWidthPx;
                    row.HeightPx = p.VideoHeightPx;
                    row.DurationSeconds = (int)p.DurationSeconds;
                    row.VideoCodec = p.VideoCodec;
                    row.AudioSummary = string.Join(", ", p.AudioTracks.Select(a => $"{a.Language} {a.Codec} {a.Channels}ch"));
                    row.ScannedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    probed++;
                }
            }
        }
        catch (OperationCanceledException)
        {
            await db.SaveChangesAsync(CancellationToken.None);
            return new ScanResult(probed, unchanged, removed, missing, true);
        }
        await db.SaveChangesAsync(CancellationToken.None);
        _log($"[Analyzer] Scan: {probed} probed, {unchanged} unchanged, {removed} removed, {missing} roots missing.");
        return new ScanResult(probed, unchanged, removed, missing, false);
    }

    /// <summary>The scanned files not yet in an efficient codec, largest first.</summary>
    public List<SuggestedEncodeRow> LoadSuggestions()
    {
        using var db = _dbFactory.Create();
        return db.SuggestedEncodes.AsEnumerable()
            .Where(r => !EfficientCodecs.Contains(r.VideoCodec))
            .OrderByDescending(r => r.SizeBytes)
            .Select(r => new SuggestedEncodeRow(r.FilePath, r.Kind, r.LibraryName, r.SizeBytes, r.VideoCodec,
                r.WidthPx, r.HeightPx, r.DurationSeconds, r.AudioSummary))
            .ToList();
    }
}
