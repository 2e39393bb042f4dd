using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuariTia.Core.Services;
using QuariTia.UI.Controls;

namespace QuariTia.UI;

/// <summary>One Project+Task-row section tab ("All · 3", "Project · 5"). Count is the backend
/// amount; DotBrush marks projects that have something tracking right now.</summary>
public sealed class SectionTabItem : INotifyPropertyChanged
{
    public string Name { get; init; } = string.Empty;

    /// <summary>/api/Sections id for non-builtin sections; null = the limit-border "All" pill.</summary>
    public int? SectionId { get; init; }

    public Brush? DotBrush { get; init; }

    /// <summary>false for builtin sections while the limit border is off (mock: "In Progress", "Archived").</summary>
    public bool HasCount { get; init; } = true;

    public bool HasDot => DotBrush != null;

    private int _count;
    public int Count
    {
        get => _count;
        set { _count = value; OnPropertyChanged(); }
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set { _isActive = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class ProjectItem : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string AvatarLetter { get; set; } = "?";
    public string AvatarBg { get; set; } = "#FF8000";
    public string AvatarText { get; set; } = "#FFFFFF";
    public string? RecentActivityAt { get; set; }

    private ImageSource? _avatarImage;
    public ImageSource? AvatarImage
    {
        get => _avatarImage;
        set { _avatarImage = value; OnPropertyChanged(); }
    }

    public int TodaySeconds { get; set; }

    private string _todayTime = "0:00:00";
    public string TodayTime
    {
        get => _todayTime;
        set { _todayTime = value; OnPropertyChanged(); }
    }

    // Mirror of the backend's activeTimer link. This drives the row's LIVE state (play
    // <-> pause, Time counting against the clock) — it's not just a highlight; the local
    // stopwatch goes with it.
    private bool _isTracking;
    public bool IsTracking
    {
        get => _isTracking;
        set { _isTracking = value; OnPropertyChanged(); }
    }

    // The POST /api/projects/run/{id} request is in flight: play shows disabled and the
    // title a touch dimmer. Cleared when the backend confirms (IsTracking follows).
    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set { _isRunning = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class TaskItem : INotifyPropertyChanged
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public string? LastStartedAt { get; set; }
    // Timer model: the backend's TrackedTime is a plain counter (Stop = AddSeconds) and
    // lastStartedAt is the tracking flag — running tasks are "in play" and jump to the
    // top (mirror of web section-page.tsx / my-tasks.tsx).
    public int TrackedSeconds { get; set; }
    private string _trackedTime = "0:00";
    public string TrackedTime
    {
        get => _trackedTime;
        set { _trackedTime = value; OnPropertyChanged(); }
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set { _isRunning = value; OnPropertyChanged(); }
    }

    // ---- offline section -------------------------------------------------------------
    // Web-created offline tasks have no server id: Id stays 0, LocalId carries
    // the backend's notes key ("tn:<taskId>"), and the row is built read-only until the
    // owning project comes online (the note is retired and this row is dropped).
    public bool IsOffline { get; set; }
    public string? LocalId { get; set; }

    // ---- sync state ------------------------------------------------------------------
    // Add in flight (title + DB write) ("Saving…") / edit in flight / last edit failed (rows keep
    // their Id, so CRUD merges).
    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        // ShowOfflineBadge depends on IsSyncing, so it is raised here as well; otherwise the badge
        // and "Saving…" could both stay visible.
        set { _isSyncing = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowOfflineBadge)); }
    }

    // Offline badge hides while an edit flush is in flight ("Saving…" shows instead).
    public bool ShowOfflineBadge => IsOffline && !IsSyncing;

    // Mirrors the API's CanUpdateTimeEntry (only non-offline, non-archived rows).
    public bool IsTrackable => !IsOffline && !IsArchived && !IsDone;

    private bool _isMineDone;
    public bool IsMineDone
    {
        get => _isMineDone;
        set { _isMineDone = value; NotifyDoneChanged(); }
    }

    // The API's isDoneByUser: true only when no other assignee is still marked not done.
    private bool _isAllDone;
    public bool IsAllDone
    {
        get => _isAllDone;
        set { _isAllDone = value; NotifyDoneChanged(); }
    }

    /// <summary>
    /// Every computed property that reads IsMineDone or IsAllDone, directly or through IsDone, must
    /// be listed here, or its binding keeps showing the old value.
    /// </summary>
    private void NotifyDoneChanged()
    {
        OnPropertyChanged(nameof(IsMineDone));
        OnPropertyChanged(nameof(IsAllDone));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsTrackable));
        OnPropertyChanged(nameof(ShowTimerButton));
        OnPropertyChanged(nameof(RowForeground));
        OnPropertyChanged(nameof(TitleDecorations));
        OnPropertyChanged(nameof(CompleteActionTip));
        OnPropertyChanged(nameof(DoneTip));
    }

    private int? _sectionId;
    public int? SectionId
    {
        get => _sectionId;
        set { _sectionId = value; OnPropertyChanged(); }
    }

    private string _sectionName = string.Empty;
    public string SectionName
    {
        get => _sectionName;
        set { _sectionName = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowSectionLabel)); OnPropertyChanged(nameof(SectionHint)); }
    }

    // The project has sections at all: grand total only without them.
    private bool _hasSections;
    public bool HasSections
    {
        get => _hasSections;
        set { _hasSections = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowSectionLabel)); }
    }

    // "Section" label column: hidden in archive view (it shows the "Project" label instead).
    public bool ShowSectionLabel => HasSections && !IsArchived && !string.IsNullOrEmpty(SectionName);

    private bool _isArchived;
    public bool IsArchived
    {
        get => _isArchived;
        set
        {
            _isArchived = value;
            // IsDone, IsTrackable, the menu flags and the label column all read IsArchived; a new
            // computed property that reads it needs its own notify here.
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsTrackable));
            OnPropertyChanged(nameof(ShowTimerButton));
            OnPropertyChanged(nameof(RowForeground));
            OnPropertyChanged(nameof(ArchiveActionTip));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(ShowCompleteAction));
            OnPropertyChanged(nameof(CompleteActionTip));
            OnPropertyChanged(nameof(TitleDecorations));
            OnPropertyChanged(nameof(ShowSectionLabel));
            OnPropertyChanged(nameof(HasMenu));
            OnPropertyChanged(nameof(ShowMenuColumn));
            OnPropertyChanged(nameof(ShowRestore));
        }
    }

    private bool _canManage;
    public bool CanManage
    {
        get => _canManage;
        // The properties raised here are the computed ones that read CanManage, directly or
        // through ShowArchiveAction.
        set { _canManage = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowArchiveAction)); OnPropertyChanged(nameof(HasMenu)); OnPropertyChanged(nameof(ShowRestore)); }
    }

    // Mirrors the API's CanChangeArchivedState: admins/managers only; offline rows
    // (no server id) are read-only.
    public bool ShowArchiveAction => CanManage && !IsOffline;

    public bool ShowTimerButton => !IsArchived && !IsDone;

    // Mirrors the API: move across sections while online (patch-batch carries the projectId).
    public bool CanMoveSection => !IsOffline;
    public string SectionHint => CanMoveSection ? "Move to another section" : SectionName;
    public string ArchiveActionTip => IsArchived ? "Unarchive task" : "Archive task";

    public bool HasMenu => ShowCompleteAction || ShowArchiveAction;
    public bool ShowMenuColumn => !IsArchived;
    public bool ShowRestore => IsArchived && ShowArchiveAction;

    public string CreatedHint => string.IsNullOrEmpty(CreatedAt) ? string.Empty : "Created " + CreatedAt;

    // Complete reads on the left of the row, on the task's own line — never on the meta line.
    public bool IsDone => !IsArchived && (IsMineDone || IsAllDone);
    public bool ShowCompleteAction => !IsArchived && !IsOffline;
    public string CompleteActionTip => IsDone ? "Reopen task" : "Mark as completed";
    public string DoneTip => IsAllDone ? "Completed" : "Your part is done; waiting on other assignees";
    public TextDecorationCollection? TitleDecorations => IsDone ? TextDecorations.Strikethrough : null;

    private static readonly SolidColorBrush ArchivedText = FrozenBrush(107, 114, 128); // gray-500
    private static readonly SolidColorBrush DoneText = FrozenBrush(156, 163, 175);     // gray-400

    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The archived and done brushes are frozen statics shared by all rows; the normal brush comes
    /// from the app resources and throws if "Gray900Brush" is missing.
    /// </summary>
    public Brush RowForeground => IsArchived
        ? ArchivedText
        : (IsDone ? DoneText : (Brush)Application.Current.FindResource("Gray900Brush"));

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// "Live act" map (mirror of web's useLiveActs): object id → highest last-act timestamp
/// this run. The API's lastStartedAt attributes the whole accumulated elapsed to the Stop
/// moment, so the GLOBAL ordering — mini timer, dashboard cards, project/task sorts — uses
/// the real moments: what we started/stopped this run plus the dashboard's newest act.
/// Backend values stay as the floor (fresh app instance, run finished on the web).
/// </summary>
internal static class RecencyStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, long> _map = new();

    private static string Key(string kind, long id) => $"{kind}:{id}";

    /// <summary>Records an act moment (forward only). null = now.</summary>
    public static void Bump(string kind, long id, long? atMs = null)
    {
        // Ids of zero or less (offline rows with Id 0) are never recorded, so they can't share a
        // single "task:0" slot.
        if (id <= 0) return;
        var at = atMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Forward only: an older moment never replaces a newer one, so events that arrive late or
        // out of order can't push a row back down.
        lock (_lock) { var k = Key(kind, id); if (!_map.TryGetValue(k, out var v) || v < at) _map[k] = at; }
    }

    /// <summary>Best known act ms: max(backend lastStartedAt, session record).</summary>
    public static long EffectiveMs(string kind, long id, string? backendValue)
    {
        // Unparsable or empty backend values count as 0 ms, which sorts the row as oldest.
        var server = ParseMs(backendValue);
        if (id <= 0) return server;
        lock (_lock) return _map.TryGetValue(Key(kind, id), out var v) ? Math.Max(server, v) : server;
    }

    /// <summary>Session-only ms (0 = this run didn't touch it).</summary>
    public static long LiveMs(string kind, long id)
    {
        if (id <= 0) return 0;
        lock (_lock) return _map.TryGetValue(Key(kind, id), out var v) ? v : 0;
    }

    // UTC+0 rule: a zone-less backend moment such as "2026-11-28T15:52:48.322" is
    // UTC+0, not local time.
    private static long ParseMs(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        return DateTime.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dt)
            ? new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeMilliseconds()
            : 0;
    }
}

/// <summary>Project row order: the tracking project stays on top; then projects touched this
/// run, newest first; then by recent activity (backend value or session record, newest first);
/// id breaks the remaining ties.</summary>
internal sealed class ProjectRecencyComparer : System.Collections.IComparer
{
    public int Compare(object? x, object? y)
    {
        // Non-ProjectItem objects compare equal so the sort doesn't throw on foreign items.
        if (x is not ProjectItem p || y is not ProjectItem q) return 0;
        // true sorts before false because the comparison is reversed (q against p).
        if (p.IsTracking != q.IsTracking) return q.IsTracking.CompareTo(p.IsTracking);
        var liveP = RecencyStore.LiveMs("project", p.Id);
        var liveQ = RecencyStore.LiveMs("project", q.Id);
        // Rows touched this run form their own group above the rest, ordered only by session
        // moments, so a stale backend value can't interleave with them.
        var touchedP = liveP > 0 ? 1 : 0;
        var touchedQ = liveQ > 0 ? 1 : 0;
        if (touchedP != touchedQ) return touchedQ.CompareTo(touchedP);
        if (touchedP == 1 && liveP != liveQ) return liveQ > liveP ? 1 : -1;
        // Id is the last tiebreak so equal timestamps keep a stable order and rows don't jump
        // between sorts.
        if (touchedP == 1) return p.Id.CompareTo(q.Id);
        // Only untouched rows reach here; EffectiveMs still takes the larger of the backend value
        // and any session record.
        var recentP = RecencyStore.EffectiveMs("project", p.Id, p.RecentActivityAt);
        var recentQ = RecencyStore.EffectiveMs("project", q.Id, q.RecentActivityAt);
        if (recentP != recentQ) return recentQ > recentP ? 1 : -1;
        return p.Id.CompareTo(q.Id);
    }
}

/// <summary>Task row order: offline on top (restricted actions), running on top; done last;
/// then tasks touched this run, newest first; then lastStartedAt DESC; id last.</summary>
internal sealed class TaskRecencyComparer : System.Collections.IComparer
{
    public int Compare(object? x, object? y)
    {
        if (x is not TaskItem a || y is not TaskItem b) return 0;
        // Order of keys matters: offline first, then running, then not-done before done. Only
        // after these come the recency groups, mirroring the project comparer.
        if (a.IsOffline != b.IsOffline) return b.IsOffline.CompareTo(a.IsOffline);
        if (a.IsRunning != b.IsRunning) return b.IsRunning.CompareTo(a.IsRunning);
        // false sorts first here (not reversed), so done tasks sink below open ones.
        if (a.IsDone != b.IsDone) return a.IsDone.CompareTo(b.IsDone);
        var liveA = RecencyStore.LiveMs("task", a.Id);
        var liveB = RecencyStore.LiveMs("task", b.Id);
        var touchedA = liveA > 0 ? 1 : 0;
        var touchedB = liveB > 0 ? 1 : 0;
        if (touchedA != touchedB) return touchedB.CompareTo(touchedA);
        if (touchedA == 1 && liveA != liveB) return liveB > liveA ? 1 : -1;
        if (touchedA == 1) return a.Id.CompareTo(b.Id);
        var recentA = RecencyStore.EffectiveMs("task", a.Id, a.LastStartedAt);
        var recentB = RecencyStore.EffectiveMs("task", b.Id, b.LastStartedAt);
        if (recentA != recentB) return recentB > recentA ? 1 : -1;
        return a.Id.CompareTo(b.Id);
    }
}

/// <summary>
/// FLIP reorder animation for list rows: snapshot old Y offsets keyed by item object
/// (nothing mutated yet), run the mutation, then on the next render pass translate
/// each container back from its old position to the new one. Item objects are
/// long-lived (loaded once; IsRunning stamping flips props, it doesn't swap the
/// collection), so identity mapping survives the re-sort; rows created by the
/// mutation or with zero delta just skip the animation.
/// </summary>
internal static class FlipAnimator
{
    public static void AnimateReorder(System.Windows.Controls.ItemsControl list, System.Action mutate)
    {
        // Positions are keyed by item object, not by index, so the same row is matched after the
        // re-sort.
        var old = new Dictionary<object, System.Windows.Point>();
        try
        {
            foreach (var item in list.Items)
            {
                if (item is null) continue;
                // Virtualised or collapsed rows have no visible container and are left out; they
                // just appear in place without animation.
                if (list.ItemContainerGenerator.ContainerFromItem(item) is System.Windows.UIElement ui
                    && ui.IsVisible)
                {
                    old[item] = ui.TranslatePoint(new System.Windows.Point(0, 0), list);
                }
            }
        }
        catch { /* container generator not ready — snapshot what we have */ }

        // mutate runs after the snapshot even if the snapshot threw part-way, so the reorder is
        // never lost to a layout error.
        mutate();

        // With nothing snapshotted there is nothing to animate from.
        if (old.Count == 0) return;
        // Loaded priority waits until layout has placed the new containers; measuring straight
        // away would still read the old positions.
        list.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
        {
            try
            {
                foreach (var item in list.Items)
                {
                    // Rows added by the mutation have no old position and are skipped.
                    if (item is null || !old.TryGetValue(item, out var before)) continue;
                    if (list.ItemContainerGenerator.ContainerFromItem(item) is not System.Windows.UIElement ui) continue;
                    var after = ui.TranslatePoint(new System.Windows.Point(0, 0), list);
                    var dy = before.Y - after.Y;
                    // Moves under half a pixel are skipped to avoid restarting a needless
                    // animation on rows that didn't move.
                    if (Math.Abs(dy) < 0.5) continue;
                    var tt = new System.Windows.Media.TranslateTransform(0, dy);
                    // The row starts drawn at its old spot (offset dy) and eases to 0 over 350 ms;
                    // any RenderTransform already on the container is replaced.
                    ui.RenderTransform = tt;
                    tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(350))
                    {
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                    });
                }
            }
            catch { }
        }));
    }
}
