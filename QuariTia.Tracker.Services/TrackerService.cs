using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuariTia.Core.Models;
using QuariTia.Core.Services;

namespace QuariTia.Tracker.Services;

/// <summary>
/// Tracks time on a project (and optionally a task). The run is cut into chunks at stop, at idle
/// and every few minutes; each chunk goes into the durable <see cref="Queue"/>, raises today's
/// floor and is delivered to the server. No input for <see cref="AppSettingsStore.IdleTime"/>
/// pauses tracking; the idle stretch is reported when input returns.
/// </summary>
public sealed class TrackerService
{
    public static readonly TrackerService Instance = new();

    private const int ChunkSeconds = 300;
    private const int DrainEverySeconds = 60;
    /// <summary>A gap this large between the wall clock and the monotonic clock is a clock jump.</summary>
    private const double ClockStepSeconds = 5;

    private readonly Timer _timer;
    private readonly Stopwatch _mono = Stopwatch.StartNew();
    private DateTime _lastWallUtc = DateTime.UtcNow;
    private TimeSpan _lastMono;
    private int _ticks;
    private int _inTick;
    private bool _wasOnline = SyncStatus.Instance.IsOnline;

    private TrackingSnapshot? _run;
    private DateTime _chunkStartUtc;
    private DateTime? _idleSinceUtc;
    private string _sessionId = string.Empty;

    public event EventHandler? Started;
    public event EventHandler? Stopped;
    public event EventHandler? IdleStarted;

    /// <summary>Finished chunks waiting for delivery; parked per user on sign-out.</summary>
    public OfflineTrackQueue Queue { get; } = new();

    /// <summary>False while stopped and while paused by idle.</summary>
    public bool IsTracking { get; private set; }
    public int? TrackingProjectId => _run?.ProjectId;
    public int? TrackingTaskId => _run is { TaskId: > 0 } r ? r.TaskId : null;
    public string? TrackingProjectTitle { get; private set; }
    public string? TrackingTaskTitle { get; private set; }

    private static ApiService Api => AuthService.Instance.Api;
    private static int? UserId => AuthService.Instance.CurrentUser?.Id;

    private TrackerService()
    {
        AppSettingsStore.Instance.TrackingDisabled += (_, _) => _ = StopAsync();
        SyncStatus.Instance.Changed += snap =>
        {
            // Back online: deliver what waited.
            if (snap.IsOnline && !_wasOnline) _ = DrainAsync();
            _wasOnline = snap.IsOnline;
        };
        _timer = new Timer(_ => Tick(), null, 1000, 1000);
    }

    /// <summary>
    /// Starts tracking, stopping the current run first. The server is told; with no network the
    /// run still starts, while a rejection (for example a project no longer assigned) throws.
    /// </summary>
    public async Task StartAsync(int projectId, int? taskId, string projectTitle, string? taskTitle)
    {
        if (_run is not null) await StopAsync();
        try
        {
            await Api.RunProjectAsync(projectId, taskId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Trace.WriteLine($"[Tracker] Run call failed offline ({ex.Message}) — tracking anyway.");
        }
        var now = DateTime.UtcNow;
        _run = new TrackingSnapshot { ProjectId = projectId, TaskId = taskId ?? 0, TakenAt = Iso(now) };
        TrackingProjectTitle = projectTitle;
        TrackingTaskTitle = taskTitle;
        _chunkStartUtc = now;
        _idleSinceUtc = null;
        _sessionId = Guid.NewGuid().ToString();
        IsTracking = true;
        Trace.WriteLine($"[Tracker] Started project={projectId} task={taskId}");
        Started?.Invoke(this, EventArgs.Empty);
    }

    public async Task StopAsync()
    {
        var run = _run;
        if (run is null) return;
        var now = DateTime.UtcNow;
        if (_idleSinceUtc is { } idleStart)
            await ReportIdleAsync(run, idleStart, now, resumed: false);
        else
            await CutChunkAsync(run, now);
        _run = null;
        _idleSinceUtc = null;
        TrackingProjectTitle = null;
        TrackingTaskTitle = null;
        IsTracking = false;
        Trace.WriteLine($"[Tracker] Stopped project={run.ProjectId}");
        Stopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Seconds of the chunk now running, not yet in today's floor.</summary>
    public int RunningSeconds => IsTracking ? (int)(DateTime.UtcNow - _chunkStartUtc).TotalSeconds : 0;

    /// <summary>Seconds tracked today: the day's floor plus the chunk now running.</summary>
    public int TodaySeconds() => TodayFloorStore.Instance.Read(DayKey(DateTime.UtcNow), UserId) + RunningSeconds;

    /// <summary>The day of a UTC moment in the org's timezone, as "yyyy-MM-dd".</summary>
    public static string DayKey(DateTime utc)
    {
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(AppSettingsStore.Instance.Timezone);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("yyyy-MM-dd");
        }
        catch
        {
            return utc.ToString("yyyy-MM-dd");
        }
    }

    /// <summary>Delivers queued chunks and queued idle reports while signed in.</summary>
    public async Task DrainAsync()
    {
        if (Api.CurrentToken is null) return;
        try
        {
            await Queue.DrainAsync(UploadAsync);
            await PendingIdleQueue.Instance.DrainAsync(Api.PostIdleAsync, UserId);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Tracker] Drain failed: {ex.Message}");
        }
    }

    // ── Chunks ───────────────────────────────────────────────────────────────

    private async Task CutChunkAsync(TrackingSnapshot run, DateTime endUtc)
    {
        var start = _chunkStartUtc;
        _chunkStartUtc = endUtc;
        var seconds = (int)Math.Round((endUtc - start).TotalSeconds);
        if (seconds < 1) return;
        var chunk = new TrackPayload
        {
            ProjectId = run.ProjectId,
            TaskId = run.TaskId > 0 ? run.TaskId : null,
            TimeInSeconds = seconds,
            TotalTime = seconds,
            Tracked = seconds,
            StartedAt = Iso(start),
            EndedAt = Iso(endUtc),
            TrackingSessionId = _sessionId,
        };
        await Queue.EnqueueAsync(chunk);

        // Today's floor rises by the chunk, for the day and its project/task rows.
        var day = DayKey(endUtc);
        var floor = TodayFloorStore.Instance;
        var (projects, tasks) = floor.ReadRows(day, UserId);
        floor.BumpScoped(day, UserId, floor.Read(day, UserId) + seconds,
            chunk.ProjectId, projects.GetValueOrDefault(run.ProjectId.ToString()) + seconds,
            chunk.TaskId, chunk.TaskId is { } t ? tasks.GetValueOrDefault(t.ToString()) + seconds : 0);
        _ = DrainAsync();
    }

    private async Task<OfflineTrackQueue.UploadResult> UploadAsync(TrackPayload chunk)
    {
        try
        {
            var data = await Api.PostTracksAsync(new[] { chunk });
            if (data.TodaysTime is { } today)
            {
                var day = DayKey(DateTime.UtcNow);
                if (data.ResetNow.ValueKind == System.Text.Json.JsonValueKind.True)
                    TodayFloorStore.Instance.Rebase(day, UserId, today);
                else
                    TodayFloorStore.Instance.Bump(day, UserId, today);
            }
            var item = data.Items?.FirstOrDefault();
            if (item?.Status == "failed")
            {
                Queue.LastDropReason = item.Reason;
                return OfflineTrackQueue.UploadResult.Drop;
            }
            return OfflineTrackQueue.UploadResult.Delivered;
        }
        catch (ApiException ex) when (ex.Status is >= 500 or 401 or 429)
        {
            Queue.LastRetryReason = ex.Remark.Length > 0 ? ex.Remark : $"http_{ex.Status}";
            return OfflineTrackQueue.UploadResult.Retry;
        }
        catch (ApiException ex)
        {
            Queue.LastDropReason = ex.Remark;
            return OfflineTrackQueue.UploadResult.Drop;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Queue.LastRetryReason = "no_answer";
            Queue.LastRetryNoAnswer = true;
            return OfflineTrackQueue.UploadResult.Retry;
        }
    }

    // ── Idle ─────────────────────────────────────────────────────────────────

    private async Task ReportIdleAsync(TrackingSnapshot run, DateTime idleStart, DateTime idleEnd, bool resumed)
    {
        var request = new IdleTrackRequest
        {
            ProjectId = run.ProjectId,
            TaskId = run.TaskId > 0 ? run.TaskId : null,
            TimeInSeconds = (int)Math.Round((idleEnd - idleStart).TotalSeconds),
            Resumed = resumed,
            IdleStartedAt = Iso(idleStart),
            IdleEndedAt = Iso(idleEnd),
        };
        try
        {
            await Api.PostIdleAsync(request);
            Trace.WriteLine($"[Tracker] Idle report sent ({request.TimeInSeconds}s).");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Tracker] Idle report failed ({ex.Message}) — queued.");
            PendingIdleQueue.Instance.Enqueue(request, UserId);
        }
    }

    private void Tick()
    {
        // A slow tick (a drain or a report in flight) is not overlapped by the next one.
        if (Interlocked.Exchange(ref _inTick, 1) == 1) return;
        _ = TickAsync().ContinueWith(_ => Interlocked.Exchange(ref _inTick, 0));
    }

    private async Task TickAsync()
    {
        try
        {
            var now = DateTime.UtcNow;
            var mono = _mono.Elapsed;
            var step = ((now - _lastWallUtc) - (mono - _lastMono)).TotalSeconds;
            _lastWallUtc = now;
            _lastMono = mono;
            if (Math.Abs(step) > ClockStepSeconds) ClockSkew.ApplyLocalStep(step);

            if (_run is { } run)
            {
                var lastInput = LastInput.LastInputUtc;
                if (IsTracking && (now - lastInput).TotalSeconds >= AppSettingsStore.Instance.IdleTime)
                {
                    // The chunk ends where the input stopped, not when idle was noticed.
                    await CutChunkAsync(run, lastInput > _chunkStartUtc ? lastInput : _chunkStartUtc);
                    _idleSinceUtc = lastInput;
                    IsTracking = false;
                    Trace.WriteLine($"[Tracker] Idle since {Iso(lastInput)}");
                    IdleStarted?.Invoke(this, EventArgs.Empty);
                }
                else if (!IsTracking && _idleSinceUtc is { } idleStart && lastInput > idleStart)
                {
                    _idleSinceUtc = null;
                    _chunkStartUtc = now;
                    IsTracking = true;
                    Started?.Invoke(this, EventArgs.Empty);
                    await ReportIdleAsync(run, idleStart, lastInput, resumed: true);
                }
                else if (IsTracking && (now - _chunkStartUtc).TotalSeconds >= ChunkSeconds)
                {
                    await CutChunkAsync(run, now);
                }
            }

            if (++_ticks % DrainEverySeconds == 0) await DrainAsync();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Tracker] Tick failed: {ex.Message}");
        }
    }

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
