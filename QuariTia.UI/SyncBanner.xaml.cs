/*
 * Drives a sync-status card from SyncStatus snapshots, choosing one message by fixed priority:
 * clock or time-zone skew first, then offline (unless dismissed), then a clock hold, then the sync
 * phase. The control subscribes to SyncStatus.Changed when loaded and unsubscribes when unloaded.
 * It draws the current snapshot at once and passes later events through the dispatcher to Render.
 * One DispatcherTimer hides the success and paused cards after a delay, and every other path stops
 * it so a pending hide cannot close a card that should stay up. _offlineDismissed remembers that
 * the user closed the offline card and is cleared again by any online snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuariTia.Core.Services;

namespace QuariTia.UI
{
    /// <summary>
    /// Sync-status banner bound to <see cref="SyncStatus.Instance"/>: shown
    /// while syncing / just synced / sync error, with the bar filling as the
    /// queue drains, an "Offline" card when the net drops, and warnings when
    /// the computer's clock or time zone is wrong or the clock is settling.
    /// "All caught up" and "Sync paused" auto-hide.
    /// </summary>
    public partial class SyncBanner : UserControl
    {
        private static readonly Brush OrangeBg =
            new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0x6A, 0x00));
        private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x6A, 0x00));
        private static readonly Brush GreenBg =
            new SolidColorBrush(Color.FromArgb(0x26, 0x22, 0xC5, 0x5E));
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
        private static readonly Brush AmberBg =
            new SolidColorBrush(Color.FromArgb(0x26, 0xF5, 0x9E, 0x0B));
        private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        private static readonly Brush RedBg =
            new SolidColorBrush(Color.FromArgb(0x26, 0xF8, 0x71, 0x71));
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));

        /// <summary>
        /// Must match the progress track's Width in XAML, since the fill width is computed from it.
        /// </summary>
        private const double TrackWidth = 340; // the track's Width

        private readonly DispatcherTimer _autoHide;
        private bool _offlineDismissed;

        public SyncBanner()
        {
            InitializeComponent();
            _autoHide = new DispatcherTimer();
            _autoHide.Tick += (_, _) => { _autoHide.Stop(); Hide(); };
            Loaded += (_, _) =>
            {
                SyncStatus.Instance.Changed += OnStatus;
                // Renders at once so the banner shows the state from before subscribing instead of
                // waiting for the next event.
                Render(SyncStatus.Instance.Current());
            };
            // Unsubscribing lets a removed banner be released by the shared SyncStatus instance
            // and avoids double handlers if Loaded fires again.
            Unloaded += (_, _) => SyncStatus.Instance.Changed -= OnStatus;
        }

        private void OnStatus(SyncStatus.Snapshot snap)
        {
            // Invoke runs Render on the UI thread and blocks the raising thread until it finishes.
            Dispatcher.Invoke(() => Render(snap));
        }

        private void Render(SyncStatus.Snapshot s)
        {
            // Any online snapshot re-arms the offline card, so the next disconnect shows it again.
            if (s.IsOnline) _offlineDismissed = false; // back online → re-arm

            if (s.ClockSkewed)
            {
                _autoHide.Stop();
                SetIcon("⚠", RedBg, Red);
                // Skew is in seconds; 400 s rounds to 7 minutes, and anything under 30 s still
                // reads as 1 minute.
                int minutesAhead = System.Math.Max(1, (int)System.Math.Round(s.SkewSeconds / 60.0));
                double quarterHours = System.Math.Round(s.SkewSeconds / 900.0);
                // A skew of at least 25 minutes within 2 minutes of a whole number of quarter
                // hours is treated as a wrong time zone, because zone offsets come in 15-minute
                // steps; for example 1700 s rounds to 2 quarter hours (1800 s), a difference of
                // 100 s, so the time-zone message is shown.
                if (s.SkewSeconds >= 1500.0 &&
                    System.Math.Abs(s.SkewSeconds - quarterHours * 900.0) <= 120.0)
                {
                    TitleText.Text = "Your computer's time zone is wrong";
                    DescText.Text = "The time on this computer looks right, but its time zone is set to a " +
                                    "different region, so tracked time can't be saved to the server. Fix it in " +
                                    "Settings → Time & Language → Date & time: choose your real time zone, turn on " +
                                    "\"Set time automatically\", then Sync now. Your time is kept safely on this " +
                                    "device and will sync once this is corrected.";
                }
                else
                {
                    TitleText.Text = "Your computer's clock is wrong";
                    DescText.Text = $"This computer's clock is about {minutesAhead} minute(s) ahead, so tracked time " +
                                    "can't be saved to the server. Fix it in Settings → Time & Language → " +
                                    "\"Set time automatically\" → Sync now. Your time is kept safely on this " +
                                    "device and will sync once the clock is corrected.";
                }
                // Skew has no close button and cannot be dismissed; it stays up until a snapshot
                // without skew arrives.
                CloseBtn.Visibility = Visibility.Collapsed;
                ProgressTrack.Visibility = Visibility.Collapsed;
                Card.Visibility = Visibility.Visible;
                return;
            }

            // Once dismissed, the offline state falls through to the lower-priority cases below.
            if (!s.IsOnline && !_offlineDismissed)
            {
                _autoHide.Stop();
                SetIcon("⚠", RedBg, Red);
                TitleText.Text = "You are offline";
                DescText.Text = "Any tracked time or tasks will be saved locally and " +
                                "synced automatically once you reconnect.";
                CloseBtn.Visibility = Visibility.Visible;
                ProgressTrack.Visibility = Visibility.Collapsed;
                Card.Visibility = Visibility.Visible;
                return;
            }

            if (s.ClockHold)
            {
                _autoHide.Stop();
                SetIcon("⏳", AmberBg, Amber);
                TitleText.Text = "Waiting for your computer's clock";
                DescText.Text = "Your computer's clock just jumped back a little (automatic time sync " +
                                "correcting drift). Your tracked time is safe on this device and will sync " +
                                "by itself within a couple of minutes - nothing to do.";
                CloseBtn.Visibility = Visibility.Collapsed;
                ProgressTrack.Visibility = Visibility.Collapsed;
                Card.Visibility = Visibility.Visible;
                return;
            }
            // Only the offline card offers a close button, so every phase card hides it.
            CloseBtn.Visibility = Visibility.Collapsed;

            switch (s.Phase)
            {
                case SyncStatus.Phase.Running:
                    _autoHide.Stop();
                    SetIcon("↻", OrangeBg, Orange);
                    TitleText.Text = "Sync in progress";
                    DescText.Text = s.Message;
                    ShowProgress(s);
                    Card.Visibility = Visibility.Visible;
                    break;
                case SyncStatus.Phase.Success:
                    SetIcon("✓", GreenBg, Green);
                    TitleText.Text = "All caught up";
                    DescText.Text = s.Message;
                    ProgressTrack.Visibility = Visibility.Collapsed;
                    Card.Visibility = Visibility.Visible;
                    StartAutoHide(4000);
                    break;
                case SyncStatus.Phase.Error:
                    // This is reached offline only after the offline card was dismissed, and
                    // hiding keeps that dismissal from being replaced by a paused card.
                    if (!s.IsOnline)
                    {
                        Hide();
                        break;
                    }
                    SetIcon("⚠", AmberBg, Amber);
                    TitleText.Text = "Sync paused";
                    DescText.Text = s.Message;
                    ProgressTrack.Visibility = Visibility.Collapsed;
                    Card.Visibility = Visibility.Visible;
                    StartAutoHide(6000);
                    break;
                default:
                    Hide();
                    break;
            }
        }

        private void ShowProgress(SyncStatus.Snapshot s)
        {
            // A zero total hides the bar and also avoids dividing by zero below.
            if (s.Total <= 0)
            {
                ProgressTrack.Visibility = Visibility.Collapsed;
                return;
            }
            // Failed items count as processed, so the bar still reaches full when some fail; for
            // example total 10, completed 3 and failed 1 gives 0.4, which is 136px.
            int done = s.Completed + s.Failed;
            double pct = System.Math.Min(1.0, (double)done / s.Total);
            ProgressFill.Width = System.Math.Max(8, TrackWidth * pct); // never narrower than 8px
            ProgressTrack.Visibility = Visibility.Visible;
        }

        private void SetIcon(string glyph, Brush bg, Brush fg)
        {
            IconGlyph.Text = glyph;
            IconCircle.Background = bg;
            IconGlyph.Foreground = fg;
        }

        private void StartAutoHide(int ms)
        {
            // Stopping before setting the interval restarts the countdown, so a new success or
            // error gets its full delay.
            _autoHide.Stop();
            _autoHide.Interval = System.TimeSpan.FromMilliseconds(ms);
            _autoHide.Start();
        }

        /// <summary>Hide the card.</summary>
        private void Hide()
        {
            _autoHide.Stop();
            Card.Visibility = Visibility.Collapsed;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Dismiss the "you're offline" card until back online.
            _offlineDismissed = true;
            Hide();
        }
    }
}
