/*
 * Drives the main window: sign-in and sign-out switch between two panels, and the signed-in panel
 * shows projects and the selected project's tasks through sorted and filtered collection views.
 * LoadProjectsAsync fills the projects and selects one, which makes OnProjectSelected load that
 * project's tasks and section tabs. RefreshTracking re-marks the tracked rows and re-sorts after
 * tracking starts or stops, and Tick repaints today's total and the running rows. Times come from
 * the tracker's running seconds plus TodayFloorStore rows for the current UTC day and user.
 * _runningTaskFloor holds the running task's last seen floor row, so each rise in that row is
 * added once to the task's total.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuariTia.Core.Services;
using QuariTia.Tracker.Services;

namespace QuariTia.UI;

/// <summary>
/// The main window: the sign-in form, or the signed-in view with the projects (recency order,
/// play/pause), the selected project's section tabs and tasks, today's total, the dashboard and
/// sign-out.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shortcuts to shared singletons: every handler reads the current user, the API and the
    /// tracking state through them and keeps no copies.
    /// </summary>
    private static AuthService Auth => AuthService.Instance;
    private static TrackerService Tracker => TrackerService.Instance;
    private static App Host => (App)Application.Current;

    /// <summary>
    /// Backing lists. Projects and tasks are shown through _projectView and _taskView, which sort
    /// and filter without reordering these collections; the tabs are bound directly.
    /// </summary>
    private readonly ObservableCollection<ProjectItem> _projects = new();
    private readonly ObservableCollection<TaskItem> _tasks = new();
    private readonly ObservableCollection<SectionTabItem> _tabs = new();
    private readonly ListCollectionView _projectView;
    private readonly ListCollectionView _taskView;
    private ProjectItem? _selected;
    /// <summary>The section the task list shows; null is the "All" tab.</summary>
    private int? _sectionFilter;
    /// <summary>
    /// Today's floor row of the running task when it was last folded into the task's total: each
    /// chunk cut from the run (every few minutes, at idle, at the stop) raises the row by its seconds.
    /// </summary>
    private int _runningTaskFloor;

    public MainWindow()
    {
        InitializeComponent();
        // The default view of an ObservableCollection is a ListCollectionView, which is what
        // allows CustomSort, so the lists show in recency order rather than insertion order.
        _projectView = (ListCollectionView)CollectionViewSource.GetDefaultView(_projects);
        _projectView.CustomSort = new ProjectRecencyComparer();
        ProjectList.ItemsSource = _projectView;
        _taskView = (ListCollectionView)CollectionViewSource.GetDefaultView(_tasks);
        _taskView.CustomSort = new TaskRecencyComparer();
        // The filter reads _sectionFilter only when the view refreshes, so changing the field does
        // nothing until Refresh is called.
        _taskView.Filter = o => _sectionFilter is null || ((TaskItem)o).SectionId == _sectionFilter;
        TaskList.ItemsSource = _taskView;
        SectionTabs.ItemsSource = _tabs;
    }

    /// <summary>h:mm:ss, as in "0:00:00".</summary>
    public static string Clock(int seconds) => $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";

    /// <summary>
    /// Drops every loaded list and the selection so that a later sign-in starts empty; the null
    /// _selected also makes the next project selection count as new.
    /// </summary>
    public void ShowSignIn()
    {
        _projects.Clear();
        _tasks.Clear();
        _tabs.Clear();
        _selected = null;
        PasswordBox.Clear();
        SignedInPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only switches panels and clears messages; it fills no lists, which is LoadProjectsAsync's
    /// job.
    /// </summary>
    public void ShowSignedIn()
    {
        UserName.Text = Auth.CurrentUser?.Name ?? string.Empty;
        StatusText.Text = string.Empty;
        SignInError.Text = string.Empty;
        SignInPanel.Visibility = Visibility.Collapsed;
        SignedInPanel.Visibility = Visibility.Visible;
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs, so a second click cannot start a
        // parallel login. It is re-enabled in finally whether or not the login worked.
        SignInButton.IsEnabled = false;
        SignInError.Text = string.Empty;
        try
        {
            // The email is trimmed but the password is sent as typed; the rest of the signed-in
            // setup is left to Host.SignedInAsync.
            await Auth.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            await Host.SignedInAsync();
        }
        catch (ApiException ex)
        {
            SignInError.Text = ex.Message;
        }
        catch (Exception ex)
        {
            SignInError.Text = "The server could not be reached: " + ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // An exception escaping an async void handler would go to the dispatcher rather than to a
        // caller, so failures are caught and shown here.
        try { await Host.EndSessionAsync(logout: true, notifyServer: true); }
        catch (Exception ex) { StatusText.Text = "Sign-out failed: " + ex.Message; }
    }

    private async void OnDashboard(object sender, RoutedEventArgs e)
    {
        var url = await Auth.GetDashboardUrlValidatedAsync();
        // A null URL means there is no usable session. Otherwise UseShellExecute lets the shell
        // open the URL in the default browser.
        if (url is null)
        {
            StatusText.Text = "Sign in again to open the dashboard.";
            return;
        }
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OnSettingsRequested(object? sender, EventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();

    // ── Lists ────────────────────────────────────────────────────────────────

    /// <summary>Loads the projects; today's seconds per project raise the day's floor.</summary>
    public async Task LoadProjectsAsync()
    {
        Core.Models.ProjectsPayload payload;
        try { payload = await Auth.Api.GetProjectsAsync(); }
        catch (Exception ex)
        {
            StatusText.Text = "Projects could not be loaded: " + ex.Message;
            return;
        }
        // Floors are keyed by UTC day key and user id, the same key that Tick and TaskFloors read
        // with, so the bumps below show on the next tick.
        var day = TrackerService.DayKey(DateTime.UtcNow);
        var userId = Auth.CurrentUser?.Id;
        // The per-day totals are raised first. Then each project's own row is raised to the
        // server's today time, with a day total of 0 and no task. Rows only rise, so a server
        // value below the local one leaves the local value.
        TodayFloorStore.Instance.Bump(day, userId, payload.TodayTimes);
        foreach (var p in payload.Projects)
            TodayFloorStore.Instance.BumpScoped(day, userId, 0, p.Id, p.TodayTime, null, 0);

        // The id is kept because the rebuilt list holds new ProjectItem objects. Selection is
        // restored by id, or else falls to the first item in sorted view order.
        var selectedId = _selected?.Id;
        _projects.Clear();
        foreach (var p in payload.Projects)
        {
            _projects.Add(new ProjectItem
            {
                Id = p.Id,
                Title = p.Title,
                AvatarLetter = p.Title.Length > 0 ? p.Title[..1].ToUpperInvariant() : "?",
                RecentActivityAt = p.RecentActivityAt,
            });
        }
        // Runs before the selection is set, so the IsTracking flags and the sort are current when
        // the first item is picked.
        RefreshTracking();
        // Every item is a new object, so the selected item always differs from _selected, and
        // OnProjectSelected reloads the tasks even when the project is the same.
        ProjectList.SelectedItem = _projects.FirstOrDefault(p => p.Id == selectedId)
                                   ?? _projectView.Cast<ProjectItem>().FirstOrDefault();
    }

    private async void OnProjectSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the item that is already current does nothing.
        if (ProjectList.SelectedItem is not ProjectItem project || project == _selected) return;
        // _selected is set before the await, so a later selection replaces it. The check after the
        // await then drops a response whose project is no longer selected.
        _selected = project;
        Core.Models.TasksPayload payload;
        try { payload = await Auth.Api.GetTasksAsync(project.Id); }
        catch (Exception ex)
        {
            StatusText.Text = "Tasks could not be loaded: " + ex.Message;
            return;
        }
        if (_selected != project) return;

        // ToDictionary throws on duplicate section ids. A task whose section is not in the payload
        // gets an empty section name.
        var names = payload.Sections.ToDictionary(s => s.Id, s => s.Name);
        _tasks.Clear();
        foreach (var t in payload.Tasks)
        {
            _tasks.Add(new TaskItem
            {
                Id = t.Id,
                Title = t.Title,
                CreatedAt = t.CreatedAt,
                LastStartedAt = t.LastStartedAt,
                TrackedSeconds = t.TotalWorkTime,
                SectionId = t.SectionId,
                SectionName = t.SectionId is { } id && names.TryGetValue(id, out var name) ? name : string.Empty,
                HasSections = payload.Sections.Count > 0,
                IsArchived = t.ArchivedAt is not null,
                IsAllDone = t.CompletedAt is not null,
                IsMineDone = t.MyCompletedAt is not null,
                CanManage = payload.CanManageTasks,
                IsRunning = Tracker.TrackingTaskId == t.Id,
            });
        }
        // The running task's current floor row becomes the baseline. FoldCuts then adds only the
        // rises that happen after these totals were loaded.
        _runningTaskFloor = TaskFloors().GetValueOrDefault(Tracker.TrackingTaskId?.ToString() ?? "");
        // Each load goes back to the All tab. Its count is the number of tasks returned, while
        // each section tab shows the server's TasksCount.
        _sectionFilter = null;
        _tabs.Clear();
        _tabs.Add(new SectionTabItem { Name = "All", Count = payload.Tasks.Count, IsActive = true });
        foreach (var s in payload.Sections)
            _tabs.Add(new SectionTabItem { Name = s.Name, SectionId = s.Id, Count = s.TasksCount });
        // Refresh applies the reset filter and the recency sort. Tick then fills the time texts of
        // the new rows.
        _taskView.Refresh();
        Tick();
    }

    private void OnSectionTab(object sender, RoutedEventArgs e)
    {
        // The clicked tab's DataContext is its SectionTabItem. The All tab has a null SectionId,
        // which clears the filter.
        if ((sender as FrameworkElement)?.DataContext is not SectionTabItem tab) return;
        foreach (var t in _tabs) t.IsActive = t == tab;
        _sectionFilter = tab.SectionId;
        _taskView.Refresh();
    }

    private async void OnProjectPlay(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ProjectItem project) return;
        // Pressing play on the tracked project stops tracking instead.
        if (project.IsTracking)
        {
            await Tracker.StopAsync();
            return;
        }
        // IsRunning marks the start request as in flight and is cleared when it ends, whether it
        // worked or failed. The tracked state itself is IsTracking, which RefreshTracking sets.
        // The null task id starts project-level tracking.
        project.IsRunning = true;
        try { await Tracker.StartAsync(project.Id, null, project.Title, null); }
        catch (Exception ex) { StatusText.Text = "Tracking could not start: " + ex.Message; }
        finally { project.IsRunning = false; }
    }

    private async void OnTaskPlay(object sender, RoutedEventArgs e)
    {
        // A task is always started under the selected project, so without one nothing happens.
        if ((sender as FrameworkElement)?.DataContext is not TaskItem task || _selected is not { } project) return;
        if (task.IsRunning)
        {
            await Tracker.StopAsync();
            return;
        }
        // As in OnProjectPlay, the project's IsRunning flag is held only while the start request
        // runs.
        project.IsRunning = true;
        try { await Tracker.StartAsync(project.Id, task.Id, project.Title, task.Title); }
        catch (Exception ex) { StatusText.Text = "Tracking could not start: " + ex.Message; }
        finally { project.IsRunning = false; }
    }

    /// <summary>Marks the tracked project and task, and re-sorts both lists with the FLIP animation.</summary>
    public void RefreshTracking()
    {
        // The flag changes and the Refresh run inside AnimateReorder, so the rows' move from the
        // re-sort can be animated.
        FlipAnimator.AnimateReorder(ProjectList, () =>
        {
            foreach (var p in _projects) p.IsTracking = Tracker.TrackingProjectId == p.Id;
            _projectView.Refresh();
        });
        FlipAnimator.AnimateReorder(TaskList, () =>
        {
            var floors = TaskFloors();
            foreach (var t in _tasks)
            {
                // A task that was running is folded one last time before its flag may be cleared,
                // so seconds cut at the stop reach its total. For example, with a baseline of 600
                // and a row of 780, 180 is added. The fold must come before IsRunning changes.
                if (t.IsRunning) FoldCuts(t, floors);
                t.IsRunning = Tracker.TrackingTaskId == t.Id;
            }
            // The baseline moves to the newly tracked task's row. Only rises after this point are
            // added to that task.
            _runningTaskFloor = floors.GetValueOrDefault(Tracker.TrackingTaskId?.ToString() ?? "");
            _taskView.Refresh();
        });
        Tick();
    }

    /// <summary>Each second: today's total and the running rows' times.</summary>
    public void Tick()
    {
        // Nothing is drawn while the sign-in panel is showing.
        if (SignedInPanel.Visibility != Visibility.Visible) return;
        // Read once, so every row in one tick uses the same running value.
        var running = Tracker.RunningSeconds;
        TodayTotal.Text = "Today " + Clock(Tracker.TodaySeconds());
        var (rows, floors) = TodayFloorStore.Instance.ReadRows(TrackerService.DayKey(DateTime.UtcNow), Auth.CurrentUser?.Id);
        foreach (var p in _projects)
        {
            // A project shows its floor row for today, plus the current run's seconds if it is the
            // tracked one. A row of 1200 with 45 running seconds gives 1245, shown as 0:20:45.
            p.TodaySeconds = rows.GetValueOrDefault(p.Id.ToString()) + (p.IsTracking ? running : 0);
            p.TodayTime = Clock(p.TodaySeconds);
        }
        foreach (var t in _tasks)
        {
            // Folding before the sum moves any newly cut seconds into TrackedSeconds.
            if (t.IsRunning) FoldCuts(t, floors);
            var seconds = t.TrackedSeconds + (t.IsRunning ? running : 0);
            // Task times show hours and minutes only: 3725 seconds gives 1:02.
            t.TrackedTime = $"{seconds / 3600}:{seconds / 60 % 60:00}";
        }
    }

    /// <summary>Today's floor rows of the tasks, keyed by task id.</summary>
    private static Dictionary<string, int> TaskFloors() =>
        TodayFloorStore.Instance.ReadRows(TrackerService.DayKey(DateTime.UtcNow), Auth.CurrentUser?.Id).Tasks;

    /// <summary>Adds to a running task's total the seconds its floor row rose by since the last fold.</summary>
    private void FoldCuts(TaskItem task, Dictionary<string, int> floors)
    {
        var floor = floors.GetValueOrDefault(task.Id.ToString());
        // Only a rise is added. A lower row, such as after a new day starts over, subtracts
        // nothing, but the baseline still moves to it so the next rise counts from there. A
        // baseline of 300 and a row of 420 adds 120 and makes 420 the new baseline.
        if (floor > _runningTaskFloor) task.TrackedSeconds += floor - _runningTaskFloor;
        _runningTaskFloor = floor;
    }
}
