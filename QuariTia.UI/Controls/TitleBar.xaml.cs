/*
 * Code-behind for a custom window title bar. Its buttons minimize, toggle maximize, close, or
 * raise SettingsRequested, and its drag area moves the window or toggles maximize on a
 * double-click. The host window is looked up on each use. While the bar is loaded it listens to
 * the host's StateChanged to keep the maximize/restore icon and tooltip in step.
 */
using System.Windows;
using System.Windows.Input;

namespace QuariTia.UI.Controls;

public partial class TitleBar
{
    public event EventHandler? SettingsRequested;
    /// <summary>
    /// The window whose StateChanged is subscribed, or null when none is hooked. A repeated Loaded
    /// therefore adds no second handler, and Unloaded knows what to detach.
    /// </summary>
    Window? _hookedHost;

    public TitleBar()
    {
        InitializeComponent();
        // 최대화/복원 아이콘 전환: 부모 Window.StateChanged를 받아
        // maximize / restore-down 아이콘을 바꾼다.
        Loaded += (_, _) =>
        {
            if (_hookedHost is not null || Host is not { } w) return;
            _hookedHost = w;
            w.StateChanged += OnHostStateChanged;
            UpdateMaxRestoreIcon();
        };
        Unloaded += (_, _) =>
        {
            if (_hookedHost is { } w) w.StateChanged -= OnHostStateChanged;
            _hookedHost = null;
        };
    }

    void OnHostStateChanged(object? sender, EventArgs e) => UpdateMaxRestoreIcon();

    void UpdateMaxRestoreIcon()
    {
        bool max = Host?.WindowState == WindowState.Maximized;
        IconMaxRestore.Source = new Uri(
            max ? "/Assets/Icons/minimize-2-white.svg" : "/Assets/Icons/maximize-white.svg",
            UriKind.Relative);
        BtnMaxRestore.ToolTip = max ? "Restore" : "Maximize";
    }

    /// <summary>
    /// Null until the control sits inside a Window, so every caller checks it.
    /// </summary>
    Window? Host => Window.GetWindow(this);

    void OnDragArea(object sender, MouseButtonEventArgs e)
    {
        if (Host is not { } w) return;
        // A double-click toggles the state; otherwise only a left press starts DragMove, which
        // needs the left button held down.
        if (e.ClickCount == 2)
            w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else if (e.ChangedButton == MouseButton.Left)
            w.DragMove();
    }

    void OnSettings(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke(this, EventArgs.Empty);
    void OnMinimize(object sender, RoutedEventArgs e) { if (Host is { } w) w.WindowState = WindowState.Minimized; }
    void OnMaxRestore(object sender, RoutedEventArgs e)
    {
        if (Host is { } w) w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    void OnClose(object sender, RoutedEventArgs e) => Host?.Close();
}
