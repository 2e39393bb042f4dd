/*
 * Runs the application's lifetime. Startup subscribes to auth, socket and tracker events, builds
 * the main window and tray, starts a one-second UI clock, then restores a session or shows
 * sign-in. Handlers for service events hop onto the dispatcher before they touch windows. Sign-in
 * sets _userId, which gates the mini timer and names whose parked chunks come back; ending a
 * session stops the tracker before parking, so the last chunk is queued first. Closing the main
 * window either hides it or quits, and quitting stops tracking before shutdown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using QuariTia.Core.Services;
using QuariTia.Tracker.Services;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace QuariTia.UI;

/// <summary>
/// The start: restores the session, opens the main window, and joins the session, tracker and
/// socket to the windows, the mini timer and the tray icon.
/// </summary>
public partial class App : Application
{
    private static AuthService Auth => AuthService.Instance;
    private static TrackerService Tracker => TrackerService.Instance;
    private static SocketService Socket => SocketService.Instance;
    private static AppPreferencesStore Prefs => AppPreferencesStore.Instance;

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private MainWindow _main = null!;
    private MiniTimerWindow? _mini;
    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Windows.Forms.ToolStripMenuItem? _miniItem;
    /// <summary>The signed-in user, kept past a forced logout so their chunks can be parked.</summary>
    private int? _userId;
    /// <summary>
    /// The last run started, kept after it stops so the toggle can restart it and BumpRecency can
    /// credit it; ProjectId falls back to 0 when the tracker reports no project.
    /// </summary>
    private (int ProjectId, int? TaskId, string? ProjectTitle, string? TaskTitle)? _last;
    /// <summary>
    /// Set by the mini timer's hide button; it keeps the mini timer hidden until OnStarted clears
    /// it or the tray item enables it again.
    /// </summary>
    private bool _miniHiddenUntilTracking;
    private bool _noActivityShown;
    /// <summary>
    /// Lets OnMainClosing pass the close through once QuitAsync has begun; otherwise the close
    /// raised by Shutdown would be cancelled.
    /// </summary>
    private bool _quitting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SettingsWindow.ApplyAutoStart(Prefs.AutoStart);

        // A forced logout means the server already ended the session, so Auth.LogoutAsync is
        // skipped; a takeover signs out locally but does not tell the server.
        Auth.ForcedLogout += (_, _) => Dispatcher.InvokeAsync(() => EndSessionAsync(logout: false, notifyServer: false));
        // Every refreshed token reconnects the socket with that token.
        Auth.TokenRefreshed += token => _ = Socket.ConnectAsync(token);
        Socket.SessionTakeover += () => Dispatcher.InvokeAsync(() => EndSessionAsync(logout: true, notifyServer: false));
        Socket.NotificationRequested += (title, body, _) => ToastService.Show(title, body);
        Socket.ProjectsRefreshRequested += () => Dispatcher.InvokeAsync(() => _main.LoadProjectsAsync());
        Tracker.Started += (_, _) => Dispatcher.InvokeAsync(OnStarted);
        Tracker.Stopped += (_, _) => Dispatcher.InvokeAsync(OnStopped);
        // Idle pauses tracking without raising Stopped, so only the main window's tracking view
        // needs refreshing.
        Tracker.IdleStarted += (_, _) => Dispatcher.InvokeAsync(_main.RefreshTracking);

        _main = new MainWindow();
        _main.Closing += OnMainClosing;
        SetUpTray();
        _clock.Tick += (_, _) => OnClockTick();
        _clock.Start();
        _main.Show();

        if (await Auth.TryRestoreSessionAsync() is not null) await SignedInAsync();
        else _main.ShowSignIn();
    }

    /// <summary>After sign-in or restore: lists, live socket, and the user's parked chunks delivered.</summary>
    public async Task SignedInAsync()
    {
        _userId = Auth.CurrentUser?.Id;
        _main.ShowSignedIn();
        await _main.LoadProjectsAsync();
        // With no token the socket is still asked to connect, with an empty string.
        await Socket.ConnectAsync(Auth.Api.CurrentToken ?? string.Empty);
        // Unparking before the drain lets chunks parked at this user's last session end go out in
        // the same drain.
        await Tracker.Queue.UnparkAsync(_userId);
        await Tracker.DrainAsync();
    }

    /// <summary>
    /// Back to the sign-in form: tracking stopped, undelivered chunks parked for the user, socket
    /// dropped, and (unless the server already ended the session) signed out.
    /// </summary>
    public async Task EndSessionAsync(bool logout, bool notifyServer)
    {
        // Stopping first cuts the running chunk, or reports the idle stretch, so ParkAllAsync
        // parks it too; _userId is still set because it is cleared only after parking.
        await Tracker.StopAsync();
        await Tracker.Queue.ParkAllAsync(_userId);
        await Socket.DisconnectAsync();
        if (logout) await Auth.LogoutAsync(notifyServer);
        // With _userId null, UpdateMiniTimer hides the mini timer.
        _userId = null;
        _main.ShowSignIn();
        UpdateMiniTimer();
    }

    private void OnStarted()
    {
        // Started also fires when idle ends, so resuming rewrites _last with the same run.
        _last = (Tracker.TrackingProjectId ?? 0, Tracker.TrackingTaskId, Tracker.TrackingProjectTitle, Tracker.TrackingTaskTitle);
        BumpRecency();
        _miniHiddenUntilTracking = false;
        _main.RefreshTracking();
        UpdateMiniTimer();
    }

    private void OnStopped()
    {
        // _last still holds the stopped run, because only OnStarted sets it and nothing clears it.
        BumpRecency();
        _main.RefreshTracking();
        UpdateMiniTimer();
    }

    private void BumpRecency()
    {
        if (_last is not { } last) return;
        RecencyStore.Bump("project", last.ProjectId);
        if (last.TaskId is { } taskId) RecencyStore.Bump("task", taskId);
    }

    private void OnClockTick()
    {
        _main.Tick();
        UpdateMiniTimer();

        // No-activity alert: one toast per quiet stretch while tracking.
        var quiet = DateTime.UtcNow - LastInput.LastInputUtc;
        // Any failing condition resets the flag: with 5 minutes, a toast comes at 5:00 quiet, then
        // none until input returns and another 5 quiet minutes pass.
        if (!Tracker.IsTracking || !Prefs.NoActivityAlert || quiet < TimeSpan.FromMinutes(Prefs.NoActivityAlertMinutes))
        {
            _noActivityShown = false;
            return;
        }
        if (_noActivityShown) return;
        _noActivityShown = true;
        ToastService.Show("No activity", $"No keyboard or mouse input for {Prefs.NoActivityAlertMinutes} minute(s) while tracking.");
    }

    // ── Mini timer ───────────────────────────────────────────────────────────

    private void UpdateMiniTimer()
    {
        // The tray item's check mark follows the preference on every update.
        if (_miniItem is not null) _miniItem.Checked = Prefs.MiniTimerEnabled;
        if (!Prefs.MiniTimerEnabled || _userId is null || _miniHiddenUntilTracking)
        {
            _mini?.Hide();
            return;
        }
        if (_mini is null)
        {
            _mini = new MiniTimerWindow();
            _mini.ToggleRequested += () => _ = ToggleTrackingAsync();
            _mini.HideRequested += () => { _miniHiddenUntilTracking = true; UpdateMiniTimer(); };
            _mini.CloseRequested += () => SetMiniTimer(false);
            _mini.OpenRequested += ShowMain;
            // Dropping the reference on close lets the next update build a fresh window.
            _mini.Closed += (_, _) => _mini = null;
        }
        // The time shown is today's floor plus the running chunk, formatted by MainWindow.Clock.
        _mini.Update(Tracker.IsTracking, UI.MainWindow.Clock(Tracker.TodaySeconds()),
            Tracker.TrackingProjectTitle ?? string.Empty, Tracker.TrackingTaskTitle ?? string.Empty);
        if (!_mini.IsVisible) _mini.Show();
    }

    private void SetMiniTimer(bool enabled)
    {
        Prefs.MiniTimerEnabled = enabled;
        Prefs.Save();
        if (enabled) _miniHiddenUntilTracking = false;
        UpdateMiniTimer();
    }

    /// <summary>Stops tracking, or starts the last project/task again; with none yet, opens the main window.</summary>
    private async Task ToggleTrackingAsync()
    {
        try
        {
            // TrackingProjectId rather than IsTracking decides, so a run paused by idle is
            // stopped, not restarted.
            if (Tracker.TrackingProjectId is not null) await Tracker.StopAsync();
            else if (_last is { } last) await Tracker.StartAsync(last.ProjectId, last.TaskId, last.ProjectTitle ?? string.Empty, last.TaskTitle);
            else ShowMain();
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[App] Toggle failed: " + ex.Message);
            ToastService.Show("Tracking could not start", ex.Message);
        }
    }

    // ── Tray and closing ─────────────────────────────────────────────────────

    private void SetUpTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open QuariTia", null, (_, _) => ShowMain());
        _miniItem = new System.Windows.Forms.ToolStripMenuItem("Mini timer", null, (_, _) => SetMiniTimer(!Prefs.MiniTimerEnabled));
        menu.Items.Add(_miniItem);
        menu.Items.Add("Quit", null, (_, _) => _ = QuitAsync());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "QuariTia",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowMain();
    }

    private void ShowMain()
    {
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private void OnMainClosing(object? sender, CancelEventArgs e)
    {
        if (_quitting) return;
        // Closing is cancelled unless quitting; the window then hides to the tray or QuitAsync
        // runs, and its Shutdown closes the window for real.
        e.Cancel = true;
        if (Prefs.CloseToTray) _main.Hide();
        else _ = QuitAsync();
    }

    private async Task QuitAsync()
    {
        _quitting = true;
        // Stopping before shutdown puts the running chunk into the durable queue.
        await Tracker.StopAsync();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        Shutdown();
    }
}
