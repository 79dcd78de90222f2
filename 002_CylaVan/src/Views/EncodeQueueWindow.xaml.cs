using System.Windows;
using System.Windows.Data;
using CylaVan.Models;
using CylaVan.Models.Transcode;
using CylaVan.Services.Transcode;

namespace CylaVan.Views;

/// <summary>
/// The encode queue's jobs with their state and progress. One window is shared: opening it again
/// brings the open one to the front.
/// </summary>
public partial class EncodeQueueWindow : Window
{
    private static EncodeQueueWindow? _shared;
    private readonly TranscodeQueueManager _queue;

    private EncodeQueueWindow(TranscodeQueueManager queue)
    {
        InitializeComponent();
        _queue = queue;
        // The worker thread changes the list; WPF takes the queue's lock to read it.
        BindingOperations.EnableCollectionSynchronization(queue.Jobs, queue.SyncRoot);
        JobList.ItemsSource = queue.Jobs;
    }

    public static void ShowShared(TranscodeQueueManager queue, AppSettings settings)
    {
        if (_shared == null)
        {
            _shared = new EncodeQueueWindow(queue) { Owner = Application.Current?.MainWindow };
            _shared.Closed += (_, _) => _shared = null;
            _shared.Show();
        }
        _shared.Activate();
    }

    private void CancelJob_Click(object sender, RoutedEventArgs e)
    {
        if (JobList.SelectedItem is TranscodeJob job) _queue.Cancel(job);
    }

    private void ClearFinished_Click(object sender, RoutedEventArgs e) => _queue.ClearFinished();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
