namespace CylaVan.Models.Transcode;

/// <summary>
/// Where the outside programs the transcode, probe and subtitle tools run are found.
/// </summary>
public class TranscodeSettings
{
    public string FfmpegPath { get; set; } = "ffmpeg";
    public string MkvmergePath { get; set; } = "mkvmerge";
    public string SeConvPath { get; set; } = "";
    public string TesseractPath { get; set; } = "tesseract";
    public string FfprobePath { get; set; } = "ffprobe";
}
