/*
 * Backs a settings window whose toggles and slider write straight into the shared
 * AppPreferencesStore, saving on every change. The constructor loads current values into the
 * controls under a _loading flag, so the change events fired while the controls are filled do not
 * save anything back. Start on System Startup is read from and written to the per-user Windows Run
 * registry key rather than only the preference, so the toggle shows whether the entry really
 * exists. The no-activity minutes slider also redraws its own tick marks and value pin whenever
 * its value or size changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using QuariTia.Core;
using QuariTia.Core.Services;

namespace QuariTia.UI
{
    /// <summary>
    /// User preferences: Start on System Startup (HKCU Run key), Show in
    /// System Tray on Close, No-Activity Alert + minutes, and the
    /// Notifications checkboxes. Changes apply and save immediately.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Windows launches the values under this per-user key at sign-in, so adding or removing
        /// one value is what turns auto-start on or off.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Carries the instance suffix so separate builds keep separate Run entries.
        private static readonly string RunValueName = "QuariTia" + AppConfig.InstanceSuffix;

        /// <summary>
        /// Starts true because XAML can raise Checked and ValueChanged while InitializeComponent
        /// sets the controls up, before LoadFromStore has run.
        /// </summary>
        private bool _loading = true;

        public SettingsWindow()
        {
            InitializeComponent();
            LoadFromStore();
        }

        private void LoadFromStore()
        {
            // Simple re-entrancy guard instead of unsubscribing every handler.
            _loading = true;
            var p = AppPreferencesStore.Instance;
            // Taken from the registry rather than p.AutoStart, so an entry added or removed
            // outside the app is still shown correctly.
            TglAutoStart.IsChecked = IsAutoStartEnabled();
            TglCloseToTray.IsChecked = p.CloseToTray;
            TglNoActivity.IsChecked = p.NoActivityAlert;
            SldMinutes.Value = p.NoActivityAlertMinutes;
            TxtMinutes.Text = p.NoActivityAlertMinutes.ToString();
            NoActivityMinutesRow.IsEnabled = p.NoActivityAlert;
            TglProjectAssign.IsChecked = p.NotifyProjectAssign;
            TglProjectUnassign.IsChecked = p.NotifyProjectUnassign;
            TglTaskAssign.IsChecked = p.NotifyTaskAssign;
            TglTaskUnassign.IsChecked = p.NotifyTaskUnassign;
            TglTaskCompleted.IsChecked = p.NotifyTaskCompleted;
            _loading = false;
        }

        // ── Start on System Startup ──
        private void AutoStart_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool enabled = TglAutoStart.IsChecked == true;
            // The preference is saved before the registry write, so if ApplyAutoStart fails the
            // stored flag and the Run entry can differ until the window is opened again.
            AppPreferencesStore.Instance.AutoStart = enabled;
            AppPreferencesStore.Instance.Save();
            ApplyAutoStart(enabled);
        }

        /// <summary>
        /// Adds/removes the HKCU Run entry.
        /// </summary>
        public static void ApplyAutoStart(bool enabled)
        {
            try
            {
                // Falls back to creating the key when it can't be opened for writing; any
                // exception is logged by the catch below and goes no further.
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (key == null) return;

                if (enabled)
                {
                    string exe = Environment.ProcessPath
                                 ?? Path.Combine(AppContext.BaseDirectory, "QuariTia.exe");
                    // The path is quoted so an install folder containing spaces still launches as
                    // a single command.
                    key.SetValue(RunValueName, $"\"{exe}\"");
                }
                else
                {
                    // With throwOnMissingValue false, turning off auto-start when no entry exists
                    // does nothing instead of throwing.
                    key.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
                Trace.WriteLine($"[Startup] Auto-start {(enabled ? "enabled" : "disabled")}.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[Startup] ApplyAutoStart failed: {ex.Message}");
            }
        }

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                // Only the value's presence counts, not which executable it points to; any read
                // error is reported as disabled.
                return key?.GetValue(RunValueName) != null;
            }
            catch { return false; }
        }

        // ── Show in System Tray on Close ──
        private void CloseToTray_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            AppPreferencesStore.Instance.CloseToTray = TglCloseToTray.IsChecked == true;
            AppPreferencesStore.Instance.Save();
        }

        // ── No-Activity Alert ──
        private void NoActivity_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool on = TglNoActivity.IsChecked == true;
            AppPreferencesStore.Instance.NoActivityAlert = on;
            AppPreferencesStore.Instance.Save();
            // The minutes row is usable only while the alert is on, the same rule LoadFromStore
            // applies.
            NoActivityMinutesRow.IsEnabled = on;
        }

        private void Minutes_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is a double, so it is rounded before display and storage; for
            // example 2.6 becomes 3.
            int minutes = (int)Math.Round(e.NewValue);
            // The null check covers events raised during InitializeComponent, before TxtMinutes
            // exists; the label and layout update even while loading, and only the save is held
            // back.
            if (TxtMinutes != null) TxtMinutes.Text = minutes.ToString();
            // Ticks + pin position: re-lay out on every move.
            LayoutSliderExtras();
            if (_loading) return;
            AppPreferencesStore.Instance.NoActivityAlertMinutes = minutes;
            AppPreferencesStore.Instance.Save();
        }

        private void SliderWrap_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutSliderExtras();

        /// <summary>
        /// Places the value pin centered above the thumb and lays out 1-min
        /// ticks, with value labels under the first and last tick.
        /// </summary>
        private void LayoutSliderExtras()
        {
            // These controls can still be null when the slider raises its first ValueChanged
            // during InitializeComponent.
            if (SldMinutes == null || MinutesPin == null || SliderTicks == null) return;
            double w = SldMinutes.ActualWidth;
            // Maps a slider value to an x position, leaving 8px at each end for the thumb; with
            // Minimum 1, Maximum 10 and width 316, value 1 maps to 8 and 10 maps to 308.
            double TrackX(double v) =>
                (v - SldMinutes.Minimum) / (SldMinutes.Maximum - SldMinutes.Minimum) * (w - 16.0) + 8.0;

            if (w <= 16.0) return; // track not laid out yet

            Canvas.SetLeft(MinutesPin, TrackX(SldMinutes.Value) - MinutesPin.Width / 2.0);

            var tickBrush = (Brush)FindResource("Neutral300Brush");
            var tickLabelBrush = (Brush)FindResource("Neutral400Brush");
            // Ticks are rebuilt from scratch on each call, so a resize or a new Minimum or Maximum
            // never leaves stale columns.
            SliderTicks.Children.Clear();
            for (int v = (int)SldMinutes.Minimum; v <= (int)SldMinutes.Maximum; v++)
            {
                var column = new StackPanel { Width = 16 };
                column.Children.Add(new Border
                {
                    Width = 1,
                    Height = 5,
                    Background = tickBrush,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                if (v == (int)SldMinutes.Minimum || v == (int)SldMinutes.Maximum)
                    column.Children.Add(new TextBlock
                    {
                        Text = v.ToString(),
                        FontSize = 11,
                        Foreground = tickLabelBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                Canvas.SetLeft(column, TrackX(v) - 8.0); // 16px wide column centered on the tick
                SliderTicks.Children.Add(column);
            }
        }

        // ── Notifications ──
        private void Notif_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var p = AppPreferencesStore.Instance;
            p.NotifyProjectAssign = TglProjectAssign.IsChecked == true;
            p.NotifyProjectUnassign = TglProjectUnassign.IsChecked == true;
            p.NotifyTaskAssign = TglTaskAssign.IsChecked == true;
            p.NotifyTaskUnassign = TglTaskUnassign.IsChecked == true;
            p.NotifyTaskCompleted = TglTaskCompleted.IsChecked == true;
            // One handler serves all five notification toggles, so it copies every toggle's state
            // and saves once.
            p.Save();
        }
    }
}
