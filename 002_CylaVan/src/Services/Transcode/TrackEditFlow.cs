/*
 * Checks a chosen path, probes it and opens a modal track editor for a new remux job. Any failed
 * check shows a message and returns null, in this order: missing file, non-MKV extension, failed
 * probe.
 */
using CylaVan.Models.Transcode;
using CylaVan.Views;

namespace CylaVan.Services.Transcode;

public static class TrackEditFlow
{
    public static async Task<TranscodeJob?> PickAsync(string path, TranscodeSettings ts, System.Windows.Window? owner)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ThemedMessageDialog.Show(owner, "No video file found for the selected item.");
            return null;
        }
        if (!path.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
        {
            ThemedMessageDialog.Show(owner, "Track editing only supports MKV files. Use Convert to MKV first.");
            return null;
        }
        // The callback given to ProbeService ignores its argument, so nothing it reports reaches
        // the user.
        var probeService = new ProbeService(ts, _ => { });
        var probe = await probeService.ProbeAsync(path);
        if (probe is null)
        {
            ThemedMessageDialog.Show(owner, "Could not probe the selected file.");
            return null;
        }
        var job = new TranscodeJob { SourcePath = path, Type = TranscodeJobType.Remux };
        var win = new TrackEditWindow(probe, job, ts, TrackEditMode.Remux) { Owner = owner };
        // ShowDialog returns a nullable bool, so false or null both give null. Only true returns
        // the job that was handed to the window.
        return win.ShowDialog() == true ? job : null;
    }
}
