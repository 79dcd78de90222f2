using System.ComponentModel;

namespace CylaVan.Models.Transcode;

/// <summary>
/// One job of the encode queue: the file, what to do with it, and its state while it runs.
/// </summary>
public class TranscodeJob : INotifyPropertyChanged
{
    private TranscodeJobStatus _status;
    private double _progress;
    private string _message = "";

    public string SourcePath { get; set; } = "";
    public TranscodeJobType Type { get; set; }
    /// <summary>Picks the x265 settings of a Transcode job.</summary>
    public ContentProfileKind Profile { get; set; }
    /// <summary>The track editor's choices for a Remux job; empty keeps every track.</summary>
    public List<TrackSelection> Tracks { get; set; } = [];
    /// <summary>The finished file, set when the job is done (the source name with .mkv).</summary>
    public string? OutputPath { get; set; }

    public string FileName => Path.GetFileName(SourcePath);

    public TranscodeJobStatus Status
    {
        get => _status;
        set { _status = value; OnChanged(nameof(Status)); }
    }

    /// <summary>Percent done, 0 to 100.</summary>
    public double Progress
    {
        get => _progress;
        set { _progress = value; OnChanged(nameof(Progress)); }
    }

    /// <summary>The last thing the job reported, or why it failed.</summary>
    public string Message
    {
        get => _message;
        set { _message = value; OnChanged(nameof(Message)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
