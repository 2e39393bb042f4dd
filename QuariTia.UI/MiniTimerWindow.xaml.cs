/*
 * Builds a borderless, transparent, always-on-top card window in code and only raises events for
 * user actions, leaving the owner to act on them. The owner pushes state in through Update, which
 * restyles the play button and rewrites the time and detail lines. Dragging the card moves the
 * window and writes its position to AppPreferencesStore; the constructor reads that position back
 * through PlaceAtSavedSpot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using QuariTia.Core.Services;
using QuariTia.UI.Controls;

namespace QuariTia.UI;

/// <summary>
/// Always-on-top mini timer: a small card of controls — drag, toggle tracking,
/// hide until next tracking, close. Its position is remembered between runs.
/// </summary>
public sealed class MiniTimerWindow : Window
{
    public event Action? ToggleRequested;
    public event Action? HideRequested;
    public event Action? CloseRequested;
    public event Action? OpenRequested;

    private readonly Border _play = new();
    private readonly Icon _playIcon = new() { Width = 16, Height = 16 };
    private readonly TextBlock _time = new();
    private readonly TextBlock _detail = new();

    public MiniTimerWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The window is not activated when shown, so it does not take focus from whatever the user
        // is working in.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        // The window takes the card's size: the 280-wide row plus the card's padding, border and
        // 12-unit outer margin.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = (FontFamily)Application.Current.FindResource("InterDisplay");
        Title = "QuariTia timer";
        Content = BuildCard();
        PlaceAtSavedSpot();
        // A double click raises OpenRequested and returns before DragMove, so it neither drags nor
        // saves a position.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { OpenRequested?.Invoke(); return; }
            // DragMove blocks until the button is released, so SaveSpot records the final spot. It
            // throws InvalidOperationException when the left button is no longer down, and that
            // case is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
            SaveSpot();
        };
    }

    private Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    private UIElement BuildCard()
    {
        _play.Width = 32;
        _play.Height = 32;
        _play.CornerRadius = new CornerRadius(4);
        _play.BorderThickness = new Thickness(1);
        _play.Cursor = Cursors.Hand;
        _play.Child = _playIcon;
        _playIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _playIcon.VerticalAlignment = VerticalAlignment.Center;
        // Marking the press handled keeps it from bubbling to the window's drag handler, so
        // clicking play toggles tracking without starting a drag.
        _play.MouseLeftButtonDown += (_, e) => { e.Handled = true; ToggleRequested?.Invoke(); };

        _time.FontSize = 16;
        _time.FontWeight = FontWeights.SemiBold;
        _time.Foreground = Res("TextDarkBrush");
        _detail.FontSize = 12;
        _detail.Foreground = Res("Gray500Brush");
        _detail.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        text.Children.Add(_time);
        text.Children.Add(_detail);

        var row = new Grid { Width = 280 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_play);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var hide = SmallButton("IconMinus", "Hide until tracking starts again", () => HideRequested?.Invoke());
        Grid.SetColumn(hide, 2);
        row.Children.Add(hide);
        var close = SmallButton("IconX", "Turn off the mini timer (tray menu turns it back on)", () => CloseRequested?.Invoke());
        Grid.SetColumn(close, 3);
        row.Children.Add(close);

        return new Border
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8, 8, 6, 8),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.White,
            BorderBrush = Res("Gray200Brush"),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.12 },
            Child = row,
            Cursor = Cursors.SizeAll,
        };
    }

    /// <summary>
    /// Builds a 28x28 ghost-styled icon button from the named geometry resource with the given
    /// tooltip. A click simply runs the supplied callback.
    /// </summary>
    private Button SmallButton(string icon, string tip, Action onClick)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.FindResource("UiIconBtnGhostSm"),
            Width = 28,
            Height = 28,
            ToolTip = tip,
            Content = new Icon { Data = (Geometry)Application.Current.FindResource(icon), Width = 14, Height = 14 },
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    public void Update(bool tracking, string time, string project, string task)
    {
        _time.Text = time;
        // Blank names are dropped before joining. For example, project "Site" with an empty task
        // gives "Site", and both names filled give "Site · Copy".
        var detail = string.Join(" · ", new[] { project, task }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // While tracking, the joined names are shown, or "Tracking" when both are blank. When not
        // tracking, the names are ignored.
        _detail.Text = tracking ? (detail.Length > 0 ? detail : "Tracking") : "Not tracking · today";
        _play.Background = tracking ? Res("AccentBrush") : Res("Accent05Brush");
        _play.BorderBrush = tracking ? Res("AccentBrush") : Res("Accent50Brush");
        _playIcon.Data = (Geometry)Application.Current.FindResource(tracking ? "IconPause" : "IconPlay");
        _playIcon.Foreground = tracking ? Brushes.White : Res("AccentBrush");
        _play.ToolTip = tracking ? "Pause tracking" : "Start tracking";
    }

    private void PlaceAtSavedSpot()
    {
        var prefs = AppPreferencesStore.Instance;
        var area = SystemParameters.WorkArea;
        // A saved spot is used only if both values exist and lie inside the virtual screen with
        // some slack. On a single 1920x1080 screen at 0,0, left must be between -50 and 1870, and
        // top between -20 and 1050.
        if (prefs.MiniTimerLeft is { } left && prefs.MiniTimerTop is { } top
            && left > SystemParameters.VirtualScreenLeft - 50 && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
            && top > SystemParameters.VirtualScreenTop - 20 && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 30)
        {
            Left = left;
            Top = top;
            return;
        }
        // Otherwise the card goes to the lower right of the primary work area. On a 1920x1040 work
        // area, that gives Left 1600 and Top 950.
        Left = area.Right - 320;
        Top = area.Bottom - 90;
    }

    private void SaveSpot()
    {
        // This runs after every drag, even one that does not move the window, and overwrites the
        // stored position each time.
        var prefs = AppPreferencesStore.Instance;
        prefs.MiniTimerLeft = Left;
        prefs.MiniTimerTop = Top;
        prefs.Save();
    }
}
