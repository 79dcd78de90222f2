using System.Windows;
using CylaVan.Models.Transcode;

namespace CylaVan.Views;

/// <summary>
/// Lists a file's audio and subtitle tracks for keeping or dropping and for setting their default
/// flag, language and title. OK writes the choices into the job's Tracks.
/// </summary>
public partial class TrackEditWindow : Window
{
    private readonly TranscodeJob _job;
    private readonly List<Row> _rows;

    /// <summary>A TrackSelection with the type shown as text for the grid.</summary>
    private sealed class Row : TrackSelection
    {
        public string Kind => IsSubtitle ? "Subtitle" : "Audio";
    }

    public TrackEditWindow(ProbeResult probe, TranscodeJob job, TranscodeSettings ts, TrackEditMode mode)
    {
        InitializeComponent();
        _job = job;
        HeaderText.Text = Path.GetFileName(probe.FilePath);
        _rows = probe.AudioTracks.Select(a => new Row
            {
                StreamIndex = a.StreamIndex, Codec = $"{a.Codec} {a.Channels}ch", IsDefault = a.IsDefault,
                Language = a.Language, Title = a.Title,
            })
            .Concat(probe.SubtitleTracks.Select(s => new Row
            {
                StreamIndex = s.StreamIndex, IsSubtitle = true, Codec = s.Codec, IsDefault = s.IsDefault,
                Language = s.Language, Title = s.Title,
            }))
            .ToList();
        TrackGrid.ItemsSource = _rows;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        TrackGrid.CommitEdit();
        if (_rows.Any(r => !r.IsSubtitle) && !_rows.Any(r => !r.IsSubtitle && r.Keep))
        {
            ThemedMessageDialog.Show(this, "Keep at least one audio track.");
            return;
        }
        _job.Tracks = _rows.Select(r => new TrackSelection
        {
            StreamIndex = r.StreamIndex, IsSubtitle = r.IsSubtitle, Codec = r.Codec, Keep = r.Keep,
            IsDefault = r.IsDefault, Language = r.Language.Trim(), Title = r.Title.Trim(),
        }).ToList();
        DialogResult = true;
    }
}
