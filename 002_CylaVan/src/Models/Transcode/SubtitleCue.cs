namespace CylaVan.Models.Transcode;

/// <summary>
/// One timed subtitle line, as read from or written to a SubRip file.
/// </summary>
public class SubtitleCue
{
    public int Index { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public string Text { get; set; } = "";
}
