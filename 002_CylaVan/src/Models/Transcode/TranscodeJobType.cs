namespace CylaVan.Models.Transcode;

/// <summary>
/// What a queued job does to its file. Transcode: video to x265. NormalizeAudio: audio loudness
/// normalised (EBU R128). Remux: the track editor's choices written with mkvmerge. Repair: the
/// streams copied into a fresh MKV with new timestamps.
/// </summary>
public enum TranscodeJobType
{
    Transcode,
    NormalizeAudio,
    Remux,
    Repair
}
