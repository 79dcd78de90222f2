/*
 * A review dialog pairs each OCR-produced subtitle cue with the existing text cue whose start is
 * nearest, within three seconds, and flags pairs whose whitespace-collapsed text differs ignoring
 * case. The constructor wraps each OCR cue in a view model, computes matches, sizes the timeline
 * slider and selects the first cue. The list, the slider and the Prev/Next buttons all change the
 * list selection, and ShowCue fills the detail panes while a flag stops those writes from echoing
 * back. Edits in the OCR box are written straight into the passed-in SubtitleCue objects, which
 * ResultCues returns.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models.Transcode;

namespace CylaVan.Views
{
    public partial class SubtitleOcrReviewWindow : Window
    {
        private sealed class OcrCueVm : System.ComponentModel.INotifyPropertyChanged
        {
            private string _text;

            public SubtitleCue Cue { get; }
            public bool IsMismatch { get; set; }

            public OcrCueVm(SubtitleCue cue)
            {
                Cue = cue;
                _text = cue.Text;
            }

            public string Text
            {
                get => _text;
                // Equal values are ignored; otherwise the edit also goes to Cue.Text, and Preview
                // is notified too because it is derived from Text.
                set { if (_text == value) return; _text = value; Cue.Text = value; OnChanged(nameof(Text)); OnChanged(nameof(Preview)); }
            }

            public string TimeDisplay => Fmt(Cue.Start) + " – " + Fmt(Cue.End);
            public string Preview => Text.Replace("\n", " ");
            public string ExistingText { get; set; } = "";

            /// <summary>
            /// One hour or more shows as h:mm:ss, less as m:ss: 3725 seconds gives "1:02:05" and 75
            /// seconds gives "1:15".
            /// </summary>
            private static string Fmt(System.TimeSpan t)
                => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private readonly List<OcrCueVm> _cues;
        private readonly List<SubtitleCue> _existingCues;
        /// <summary>
        /// Set while ShowCue writes to the controls, so their change handlers ignore those writes.
        /// </summary>
        private bool _suppressEvents;

        /// <summary>
        /// The list is new on each call, but it holds the same cue objects that the edits changed.
        /// </summary>
        public List<SubtitleCue> ResultCues => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_cues, c => c.Cue));

        public SubtitleOcrReviewWindow(string windowTitle, string headerText, List<SubtitleCue> ocrCues, List<SubtitleCue> existingCues)
        {
            InitializeComponent();
            Title = windowTitle;
            HeaderText.Text = headerText;
            _existingCues = existingCues;
            _cues = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ocrCues, c => new OcrCueVm(c)));

            foreach (var vm in _cues)
            {
                var match = NearestCue(_existingCues, vm.Cue.Start);
                vm.ExistingText = match?.Text ?? "";
                // A cue with no existing cue within range keeps an empty ExistingText and is never
                // flagged.
                vm.IsMismatch = match != null &&
                    !string.Equals(Normalize(match.Text), Normalize(vm.Cue.Text), System.StringComparison.OrdinalIgnoreCase);
            }

            CueList.ItemsSource = _cues;

            // Configure the timeline slider
            double maxTime = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Select(_cues, c => c.Cue.End.TotalSeconds), System.Linq.Enumerable.Select(_existingCues, c => c.End.TotalSeconds)), 0));
            // The range ends at the latest end time in either list. DefaultIfEmpty yields 0 when
            // both lists are empty, and the floor of 1 keeps the range non-empty.
            TimelineSlider.Maximum = System.Math.Max(1, maxTime);
            StatusText.Text = _existingCues.Count == 0
                ? "No existing text subtitle track found — nothing to compare against."
                : $"{_cues.Count} OCR'd cues, {_existingCues.Count} existing cues, {System.Linq.Enumerable.Count(_cues, c => c.IsMismatch)} flagged as different.";

            // Changing the selection raises SelectionChanged, which fills the detail panes for the
            // first cue.
            if (_cues.Count > 0) CueList.SelectedIndex = 0;
        }

        /// <summary>
        /// Splits on any whitespace and drops empty pieces, so " Hi\n there " becomes "Hi there".
        /// Null is treated as empty.
        /// </summary>
        private static string Normalize(string s) => string.Join(" ", (s ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));

        private static SubtitleCue NearestCue(List<SubtitleCue> cues, System.TimeSpan at)
        {
            // Scores each cue by the absolute gap between starts. With an empty list bestScore
            // stays at MaxValue, so null is returned.
            SubtitleCue best = null;
            double bestScore = double.MaxValue;
            foreach (var c in cues)
            {
                double dt = System.Math.Abs((c.Start - at).TotalSeconds);
                // Strict less-than keeps the earlier cue in list order when gaps tie.
                if (dt < bestScore) { bestScore = dt; best = c; }
            }
            return bestScore <= 3 ? best : null;  // within 3s counts as "same cue"
        }

        private void ShowCue(OcrCueVm vm)
        {
            if (vm == null) return;
            _suppressEvents = true;
            SelectedTimeText.Text = vm.TimeDisplay;
            OcrTextBox.Text = vm.Text;
            ExistingTextBox.Text = string.IsNullOrEmpty(vm.ExistingText) ? "— none —" : vm.ExistingText;
            MismatchBadge.Visibility = vm.IsMismatch ? Visibility.Visible : Visibility.Collapsed;
            // Suppression is still on, so moving the slider here does not run the nearest-cue
            // search.
            TimelineSlider.Value = vm.Cue.Start.TotalSeconds;
            _suppressEvents = false;
        }

        private void CueList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CueList.SelectedItem is OcrCueVm vm) ShowCue(vm);
        }

        private void OcrTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEvents) return;
            if (CueList.SelectedItem is OcrCueVm vm) vm.Text = OcrTextBox.Text;
        }

        private void TimelineSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressEvents || _cues.Count == 0) return;
            var t = System.TimeSpan.FromSeconds(TimelineSlider.Value);
            // Picks the OCR cue whose start is nearest the slider. With cues at 10s and 14s and
            // the slider at 11.5s, the 10s cue wins. The sort is stable, so ties go to the earlier
            // cue.
            var nearest = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(_cues, c => System.Math.Abs((c.Cue.Start - t).TotalSeconds)));
            // Skipping an unchanged selection avoids a redundant scroll.
            if (ReferenceEquals(CueList.SelectedItem, nearest)) return;
            CueList.SelectedItem = nearest;
            CueList.ScrollIntoView(nearest);
        }

        private void Prev_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int i = CueList.SelectedIndex;
            // Does nothing at the first item or when nothing is selected (index -1).
            if (i > 0) CueList.SelectedIndex = i - 1;
            if (CueList.SelectedItem != null) CueList.ScrollIntoView(CueList.SelectedItem);
        }

        private void Next_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int i = CueList.SelectedIndex;
            // Requires an existing selection and stops at the last cue.
            if (i >= 0 && i < _cues.Count - 1) CueList.SelectedIndex = i + 1;
            if (CueList.SelectedItem != null) CueList.ScrollIntoView(CueList.SelectedItem);
        }

        private void Accept_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns this value
            // to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
