/*
 * Shows a notification, preferring a pluggable native callback and otherwise drawing a card in a
 * borderless, topmost, non-activating window at the bottom-right of the work area. The card closes
 * itself after six seconds while a thin bar along its bottom shrinks to show the time left.
 * Hovering pauses both the close timer and the bar; leaving resumes them with the remaining
 * balance. Closing fades the window out before calling Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QuariTia.UI.Controls;
namespace QuariTia.UI;

public static class ToastService
{
    /// <summary>
    /// When set, handles every notification; if it throws, the in-app card is shown instead.
    /// </summary>
    public static Action<string, string>? NativeNotifier;
    const double ToastSeconds = 6;

    public static void Show(string title, string body)
    {
        if (NativeNotifier is { } n) {
            // Returns only when the callback succeeds; the empty catch sends any failure on to the
            // card.
            try { n(title, body); return; } catch { }
        }
        ShowCard(title, body);
    }

    static void ShowCard(string title, string body)
    {
        var app = Application.Current;
        // Without a WPF Application there is no dispatcher and no resources, so nothing is shown.
        if (app == null) return;
        // Invoke runs synchronously on the UI thread, so a caller on another thread waits until
        // the window is shown.
        app.Dispatcher.Invoke(() =>
        {
            // FindResource throws when a key is missing, so every brush, style, geometry and font
            // named here must exist in application resources.
            Brush Res(string key) => (Brush)app.FindResource(key);
            var stack = new StackPanel { Margin = new Thickness(10, 5, 6, 0) };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Medium,
                FontSize = 13,
                Foreground = Res("Gray900Brush"),
                TextWrapping = TextWrapping.Wrap,
            });
            // A null or empty body leaves a title-only card.
            if (!string.IsNullOrEmpty(body))
                stack.Children.Add(new TextBlock
                {
                    Text = body,
                    FontSize = 13,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = Res("Gray500Brush"),
                    TextWrapping = TextWrapping.Wrap,
                });
            var iconTile = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Background = Res("Gray100Brush"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Icon
                {
                    Data = (Geometry)app.FindResource("IconInfo"),
                    Width = 16,
                    Height = 16,
                    Foreground = Res("Gray500Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var close = new Button
            {
                Style = (Style)app.FindResource("UiIconBtnGhostSm"),
                Width = 24, Height = 24,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Res("Gray400Brush"),
                Content = new Icon { Data = (Geometry)app.FindResource("IconX"), Width = 14, Height = 14 },
            };
            // Three columns: a fixed-width icon tile, text taking the leftover width, and a
            // fixed-width close button. The icon tile stays in column 0 by default.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(stack, 1);
            Grid.SetColumn(close, 2);
            row.Children.Add(iconTile);
            row.Children.Add(stack);
            row.Children.Add(close);
            // Shares the content grid's single cell with the padded row and sits on its bottom
            // edge. Scaling X from a left origin shrinks it toward the left.
            var gauge = new Border
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = Res("Gray300Brush"),
                RenderTransform = new ScaleTransform(1, 1),
                RenderTransformOrigin = new Point(0, 0.5),
            };
            var content = new Grid();
            content.Children.Add(new Border { Padding = new Thickness(12, 12, 10, 13), Child = row });
            content.Children.Add(gauge);
            var card = new Border
            {
                Margin = new Thickness(16),
                Background = Brushes.White,
                BorderBrush = Res("Gray200Brush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = content,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 10,
                    Direction = 270,
                    Opacity = 0.12,
                    Color = Color.FromRgb(0x11, 0x18, 0x27),
                },
            };
            // content를 둥근 RectangleGeometry로 잘라 corner 영역이 카드 밖으로 칠해지지 않게 한다.
            // shadow는 card의 마진 영역에 그려지므로 clip의 영향을 받지 않는다.
            content.Clip = null;
            card.Loaded += (_, __) =>
            {
                // Built after load because ActualWidth and ActualHeight are zero before layout.
                // The radius of 11 is the card's 12 corner radius less its 1-pixel border.
                content.Clip = new RectangleGeometry(
                    new Rect(0, 0, content.ActualWidth, content.ActualHeight),
                    radiusX: 11,
                    radiusY: 11);
            };
            // Opacity starts at 0 for the fade-in. ShowActivated false leaves focus in whichever
            // window the user is working in.
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Height,
                Width = 352,
                Content = card,
                Opacity = 0,
                FontFamily = (FontFamily)app.FindResource("InterDisplay"),
            };
            var wa = SystemParameters.WorkArea;
            win.Left = wa.Right - win.Width;
            // Provisional top only; the real height is known after layout, so Top is recomputed
            // after Show and again on Loaded.
            win.Top = wa.Bottom - 120;
            TimeSpan remaining = TimeSpan.FromSeconds(ToastSeconds);
            DateTime startedAt = DateTime.UtcNow;
            // The drain animation needs an AnimationClock we can pause/resume independently
            // per hover: on MouseEnter we pause BOTH the DispatcherTimer and this clock;
            // on MouseLeave we resume both.
            var timer = new DispatcherTimer();
            // Runs from full width to zero over the same six seconds as the close timer.
            var drainAnim = new DoubleAnimation(1, 0, new Duration(remaining));
            var drainClock = drainAnim.CreateClock();
            ((ScaleTransform)gauge.RenderTransform!).ApplyAnimationClock(ScaleTransform.ScaleXProperty, drainClock);
            // Stops the timer first so a later tick cannot start a second fade; both the timer
            // tick and the close button end here.
            void CloseAnimated()
            {
                timer.Stop();
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
                fade.Completed += (_, _) => SafeClose(win);
                win.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            timer.Tick += (_, _) => CloseAnimated();
            close.Click += (_, _) => CloseAnimated();
            card.MouseEnter += (_, _) =>
            {
                timer.Stop();
                // Subtract elapsed time so the next Leave restarts with the correct
                // remaining balance, not a fresh full window.
                remaining -= DateTime.UtcNow - startedAt;
                drainClock.Controller?.Pause();
            };
            card.MouseLeave += (_, _) =>
            {
                startedAt = DateTime.UtcNow;
                // A DispatcherTimer interval cannot be negative, so a used-up balance becomes 1 ms
                // and the toast closes almost at once.
                timer.Interval = remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1);
                timer.Start();
                drainClock.Controller?.Resume();
            };
            // Re-anchor to the bottom of the work area once the window has its size.
            win.Loaded += (_, _) => win.Top = wa.Bottom - win.ActualHeight;
            win.Show();
            win.Top = wa.Bottom - win.ActualHeight;
            win.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
            timer.Interval = remaining;
            timer.Start();
        });
    }

    static void SafeClose(Window w)
    {
        // Any exception from Close is swallowed, so the fade's Completed handler does not throw.
        try { w.Close(); } catch { }
    }
}
