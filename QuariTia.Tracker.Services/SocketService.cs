using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SocketIOClient;
using QuariTia.Core;
using QuariTia.Core.Services;

namespace QuariTia.Tracker.Services;

/// <summary>
/// Talks to the server's Socket.IO endpoint.
/// Connects with the bearer token in `auth.token` (no query-string leak),
/// notifies the server when the local tracker starts/stops, and listens for
/// `system:event` notifications addressed to the current user.
/// </summary>
public sealed class SocketService
{
    public static readonly SocketService Instance = new();

    // Tracker-mandatory event types — the timer stops immediately on these.
    // Names match the types the server sends in its system:event payloads.
    private static readonly HashSet<string> TrackerStopEvents = new(StringComparer.Ordinal)
    {
        "TASK_UNASSIGNED",
        "TRACKING_DISABLED",
        "MEMBER_BANNED",
    };

    private SocketIOClient.SocketIO? _socket;
    private string _token = string.Empty;

    /// <summary>
    /// Fired when the server asks the client to refresh its projects list.
    /// Subscribers refetch after any assignment change rather than patching
    /// lists manually.
    /// </summary>
    public event Action? ProjectsRefreshRequested;

    /// <summary>
    /// Fired with the rendered title/body and an optional URL the web side attached
    /// (we only ever use it for APP_UPDATE → "update:check-now" so a click can pop the
    /// About modal instead of trying to open in a browser).
    /// </summary>
    public event Action<string, string, string?>? NotificationRequested;

    /// <summary>
    /// Fired when the server takes this login over from another device
    /// (`system:event` with type `LOGOUT_USER`). The payload carries the new device's
    /// id; if that id isn't ours, we self-logout the same way an expired JWT does.
    /// </summary>
    public event Action? SessionTakeover;

    public bool IsConnected => _socket is { Connected: true };

    /// <summary>
    /// Fires <c>true</c> when the socket comes online,
    /// <c>false</c> when it drops. Lets the UI reflect the connection state
    /// without leaking socket internals.
    /// </summary>
    public event Action<bool>? ConnectionStateChanged;

    private SocketService()
    {
        // Tell the server about timer state transitions, whether or not any
        // window is showing (covers background tracking).
        TrackerService.Instance.Started      += (_, _) => _ = EmitPlayAsync();
        TrackerService.Instance.Stopped      += (_, _) => _ = EmitPauseAsync();
        // Going idle is reported to the server as a pause, the same as an explicit stop.
        TrackerService.Instance.IdleStarted  += (_, _) => _ = EmitPauseAsync();
    }

    // ── Connection lifecycle ────────────────────────────────────────────────

    public async Task ConnectAsync(string token)
    {
        // Explicit, requested connect (login / app start) — undo any earlier
        // DisconnectAsync so a fresh connection can exist again.
        _stopped = false;
        // Repeated calls are safe: if a client already exists it is only re-authenticated and
        // reconnected.
        await ConnectGuardedAsync(token);
    }

    // ── Connect gate + reconnect loop ──────────────────────────────────────
    // The gate serialises connects so overlapping connect requests can't create
    // several concurrent SocketIO clients; the loop keeps retrying after a drop.
    private readonly object _reconnectSync = new();
    private readonly System.Random _rng = new();
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    // Set only by an explicit DisconnectAsync; a disconnect event arriving after it
    // must NOT start the retry loop we just stopped (it's racy otherwise).
    private volatile bool _stopped = false;
    private CancellationTokenSource? _reconnectCts;
    private Task? _reconnectLoop;

    private async Task ConnectGuardedAsync(string token)
    {
        // Everything that touches _socket creation or reuse runs behind this one-slot gate.
        await _connectGate.WaitAsync();
        try { await ConnectCoreAsync(token); }
        finally { _connectGate.Release(); }
    }

    private async Task ConnectCoreAsync(string token)
    {
        _token = token;
        // An existing client is reused with a refreshed token rather than rebuilt, so its event
        // handlers are never registered twice.
        if (_socket is not null)
        {
            // Auth is re-read on each connect, so a refreshed token takes effect on the next
            // handshake.
            _socket.Options.Auth = AuthPayload();
            if (!_socket.Connected)
            {
                try { await _socket.ConnectAsync(); }
                catch (Exception ex) { Trace.WriteLine($"[Socket] reconnect failed: {ex.Message}"); }
                // A transient connect failure must not leave the client
                // permanently disconnected — keep retrying with backoff.
                if (!_socket.Connected) StartReconnectLoop();
            }
            return;
        }

        var socket = new SocketIO(ApiService.SocketUrl, new SocketIOOptions
        {
            Path = ApiService.SocketPath,
            // The client's automatic reconnection is disabled; we run our OWN
            // bounded, backoff+jitter reconnect loop (StartReconnectLoop) which
            // re-runs the full connect so the tracking state is synced again.
            Reconnection = false,
            ReconnectionAttempts = 1,
            ReconnectionDelay = 1000,
            ReconnectionDelayMax = 30_000,
            RandomizationFactor = 0.3,
            Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
            Auth = AuthPayload(),
        });

        socket.OnConnected += async (_, _) =>
        {
            Trace.WriteLine("[Socket] Connected.");
            ConnectionStateChanged?.Invoke(true);
            // Each successful connect, including reconnects, re-sends play if a timer is running,
            // so the server catches up on state missed while offline.
            await SyncTrackingStateAsync();
        };
        socket.OnDisconnected += (_, reason) =>
        {
            Trace.WriteLine($"[Socket] Disconnected: {reason}");
            ConnectionStateChanged?.Invoke(false);
            // Every drop, server side or network side, starts the retry loop unless
            // DisconnectAsync has set _stopped.
            StartReconnectLoop();
        };
        socket.OnError        += (_, err)    => Trace.WriteLine($"[Socket] Error: {err}");
        socket.OnReconnectAttempt += (_, n)  => Trace.WriteLine($"[Socket] Connect attempt {n}");

        socket.On("system:event", OnSystemEvent);
        // Assigned before the first connect, so a failure below still leaves a client that later
        // attempts reuse.
        _socket = socket;

        try { await socket.ConnectAsync(); }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Socket] Connect failed: {ex.Message}");
        }

        if (!socket.Connected)
        {
            StartReconnectLoop();
        }
    }

    public async Task DisconnectAsync()
    {
        // Mark stopped FIRST so a disconnect event fired by the teardown below
        // can't kick the retry loop back up. This is the authoritative off-switch.
        _stopped = true;
        StopReconnectLoop();
        if (_socket is null) return;
        try { await _socket.DisconnectAsync(); } catch { }
        try { _socket.Dispose(); } catch { }
        // Clearing the field means the next ConnectAsync builds a brand new client with fresh
        // handlers.
        _socket = null;
        Trace.WriteLine("[Socket] Disconnected (client).");
        ConnectionStateChanged?.Invoke(false);
    }

    // ── Reconnect loop (bounded backoff + jitter) ──────────────────────────
    // Single-flight: only one loop at a time (guarded by the lock) so multiple
    // disconnect signals can't spawn competing reconnect storms. It does NOT
    // stop after N attempts — it keeps going until the socket is back or
    // DisconnectAsync() cancels it.
    private void StartReconnectLoop()
    {
        if (_stopped) return;            // explicit logout — stay down
        lock (_reconnectSync)
        {
            if (_stopped) return;        // re-check under the lock (Disconnect may have cancelled)
            // A loop that has not completed is reused, so repeated disconnect events or connect
            // failures while it waits add no second loop.
            if (_reconnectLoop is { IsCompleted: false }) return; // already running
            // The previous source is disposed only after its loop has finished, so no running loop
            // is left holding a disposed token.
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            var ct = _reconnectCts.Token;
            // The token is captured locally, so a later restart that swaps _reconnectCts cannot
            // cancel this loop by accident.
            _reconnectLoop = Task.Run(() => ReconnectLoopAsync(ct), ct);
        }
    }

    private void StopReconnectLoop()
    {
        lock (_reconnectSync)
        {
            try { _reconnectCts?.Cancel(); } catch { }
        }
    }

    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        double delayMs = 1_000;
        const double maxDelayMs = 30_000;
        // Checking _stopped as well as the token means a DisconnectAsync that lands between
        // iterations ends the loop even if cancellation was not observed yet.
        while (!ct.IsCancellationRequested && !_stopped)
        {
            // Small random jitter so every client doesn't reconnect at the same instant.
            double jitter = delayMs * (1 + (_rng.NextDouble() * 2 - 1) * 0.3);
            try { await Task.Delay(TimeSpan.FromMilliseconds(jitter), ct); }
            catch (OperationCanceledException) { break; }

            // Another path (app open, token refresh) may have already brought
            // the socket back; if so, we're done — don't needlessly reconnect.
            if (_socket is { Connected: true }) return;
            // With an empty token there is nothing to authenticate with, so the loop ends rather
            // than retrying a connect that cannot succeed.
            if (_stopped || string.IsNullOrEmpty(_token)) return;

            // This goes through the gate, so an attempt here and a ConnectAsync from login wait on
            // each other instead of racing to build two clients.
            try { await ConnectGuardedAsync(_token); }
            catch (Exception ex) { Trace.WriteLine($"[Socket] reconnect attempt failed: {ex.Message}"); }

            if (_socket is { Connected: true })
            {
                Trace.WriteLine("[Socket] Reconnected.");
                return;
            }
            // Backoff grows by 1.5x per failed attempt: 1000, 1500, 2250, 3375 ms and so on. The
            // ninth growth would give about 38 443 ms, so from then on the base delay is held at
            // 30 000 ms and the loop keeps trying indefinitely.
            delayMs = Math.Min(delayMs * 1.5, maxDelayMs);
        }
    }

    private Dictionary<string, string> AuthPayload() => new()
    {
        ["token"]      = _token,
        ["appVersion"] = AppConfig.AppVersion
    };

    // ── Tracker state pings ─────────────────────────────────────────────────

    private async Task SyncTrackingStateAsync()
    {
        if (TrackerService.Instance.IsTracking) await EmitPlayAsync();
    }

    private async Task EmitPlayAsync()
    {
        // A local copy is taken because DisconnectAsync can null _socket from another thread at
        // any time.
        var socket = _socket;
        // Emits are dropped while offline; the OnConnected sync re-sends play once the link is
        // back.
        if (socket is not { Connected: true }) return;
        var t = TrackerService.Instance;
        // Nothing to report unless a project is being tracked.
        if (t.TrackingProjectId is not { } projectId) return;
        try
        {
            await socket.EmitAsync("tracker:play", new object[]
            {
                new
                {
                    projectId,
                    taskId       = t.TrackingTaskId,
                    projectTitle = t.TrackingProjectTitle,
                    taskTitle    = t.TrackingTaskTitle,
                }
            });
            Trace.WriteLine($"[Socket] emit tracker:play project={projectId} task={t.TrackingTaskId}");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Socket] play emit failed: {ex.Message}");
        }
    }

    private async Task EmitPauseAsync()
    {
        var socket = _socket;
        if (socket is not { Connected: true }) return;
        try
        {
            await socket.EmitAsync("tracker:pause");
            Trace.WriteLine("[Socket] emit tracker:pause");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Socket] pause emit failed: {ex.Message}");
        }
    }

    // ── Inbound system:event handler ────────────────────────────────────────

    private void OnSystemEvent(SocketIOResponse response)
    {
        try
        {
            var first = response.GetValue<JsonElement>(0);
            // A missing or non-string type becomes an empty string, which matches no branch and
            // falls through to the generic notify path.
            var type = first.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";

            // Silent events must never surface to the user (meta.silent === true is a hard skip).
            if (first.TryGetProperty("meta", out var meta) &&
                meta.ValueKind == JsonValueKind.Object &&
                meta.TryGetProperty("silent", out var silent) &&
                silent.ValueKind == JsonValueKind.True)
            {
                return;
            }

            // Without a payload, default(JsonElement) is passed on; its Undefined kind makes every
            // TryGet helper return null or an empty list.
            var payload = first.TryGetProperty("payload", out var p) ? p : default;
            HandleEvent(type, payload);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Socket] system:event parse error: {ex.Message}");
        }
    }

    private void HandleEvent(string type, JsonElement payload)
    {
        Trace.WriteLine($"[Socket] system:event type={type}");

        // LOGOUT_USER is the server forcing the user out, e.g. after a sign-in
        // from another device. Handle before the generic notify path so no toast
        // flashes up right before the app is torn down.
        if (type == "LOGOUT_USER")
        {
            HandleLogoutUser(payload);
            return;
        }

        // Tracker-required events first — these MUST stop the timer regardless of
        // whether the user has notifications enabled.
        if (TrackerStopEvents.Contains(type))
        {
            // The reason token is derived from the type, for example TASK_UNASSIGNED gives
            // "socket_task_unassigned".
            _ = StopTrackerAsync($"socket_{type.ToLowerInvariant()}");
        }
        else if (type == "PROJECT_UNASSIGNED")
        {
            // The timer stops only when the unassigned project is the one being tracked; other
            // projects just trigger a refresh.
            if (TryGetInt(payload, "unassignedProjectId") is { } unassignedId &&
                TrackerService.Instance.TrackingProjectId == unassignedId)
            {
                _ = StopTrackerAsync("socket_project_unassigned");
            }
        }

        // Refresh the project list so the UI reflects the change without
        // waiting for a restart.
        ProjectsRefreshRequested?.Invoke();

        // Archive stops the timer when it concerns the task being tracked;
        // it has its own reason token, so it is kept out of TrackerStopEvents.
        if (type == "BOARD_TASK_ARCHIVED")
        {
            // {archived:false} is the unarchive → restored; never a trigger.
            if (TryGetBool(payload, "archived") == true &&
                TryGetInt(payload, "taskId") is { } archivedTaskId)
            {
                if (TrackerService.Instance.IsTracking &&
                    TrackerService.Instance.TrackingTaskId == archivedTaskId)
                {
                    _ = StopTrackerAsync("socket_task_archived");
                    var archivedTitle = TryGetString(payload, "taskTitle");
                    NotificationRequested?.Invoke(
                        "Task archived",
                        $"\"{(string.IsNullOrEmpty(archivedTitle) ? "This task" : archivedTitle)}\" was archived. Tracking has been paused.",
                        null);
                }
            }
            // Archive events never reach the generic title/body notification path, whether or not
            // they stop the timer.
            return;
        }

        // "Task completed": when it concerns the task we're actively tracking,
        // auto-pause (with a toast); otherwise fall through to the assignee
        // notification path.
        if (type == "BOARD_TASK_COMPLETED")
        {
            if (!PauseIfTrackedTaskCompleted(payload))
                HandleTaskCompleted(payload);
            return;
        }

        var title = TryGetString(payload, "title");
        var body  = TryGetString(payload, "body");
        // APP_UPDATE bypasses preferences and the title/body check, falling back to default text
        // when either is missing.
        if (type == "APP_UPDATE")
        {
            NotificationRequested?.Invoke(
                string.IsNullOrEmpty(title) ? "Update Available" : title,
                string.IsNullOrEmpty(body)  ? "A new version of QuariTia is available." : body,
                "update:check-now");
            return;
        }
        // Any other event without both a title and a body is dropped silently.
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(body)) return;

        // Respect the user's notification preferences.
        if (!ShouldNotify(type)) return;
        NotificationRequested?.Invoke(title, body, null);
    }

    private static bool ShouldNotify(string type)
    {
        var p = AppPreferencesStore.Instance;
        return type switch
        {
            "PROJECT_ASSIGNED"   => p.NotifyProjectAssign,
            "PROJECT_UNASSIGNED" => p.NotifyProjectUnassign,
            "TASK_ASSIGNED"      => p.NotifyTaskAssign,
            "TASK_UNASSIGNED"    => p.NotifyTaskUnassign,
            _                    => true
        };
    }

    /// <summary>
    /// Stops the active timer when the task just completed is the one being tracked,
    /// either because the task is completed or because the current user completed
    /// their own part of it. Covers BOARD_TASK_COMPLETED (actorDone/completed flags).
    /// </summary>
    /// <returns>True when the task was tracked and has been auto-paused.</returns>
    private bool PauseIfTrackedTaskCompleted(JsonElement payload)
    {
        // A missing or unparsable taskId means no pause, and the caller goes on to the assignee
        // notification path.
        if (TryGetInt(payload, "taskId") is not { } doneId) return false;
        if (!TrackerService.Instance.IsTracking ||
            TrackerService.Instance.TrackingTaskId != doneId) return false;

        bool completed = TryGetBool(payload, "completed") == true;
        // actorDone: the current user completed their own assignee part of the task.
        bool actorDone = TryGetInt(payload, "actor") is { } actorForPause &&
                         AuthService.Instance.CurrentUser?.Id is { } meForPause &&
                         actorForPause == meForPause &&
                         TryGetBool(payload, "actorDone") == true;
        // The timer stops only when the whole task is complete, or when the current user finished
        // their own part.
        if (!completed && !actorDone) return false;

        _ = StopTrackerAsync("socket_task_completed");
        // Toast so a silently stopped tracker doesn't look like the app bugged out.
        var title = TryGetString(payload, "taskTitle");
        NotificationRequested?.Invoke(
            "Task completed",
            $"\"{(string.IsNullOrEmpty(title) ? "This task" : title)}\" was marked as completed. Tracking has been paused.",
            null);
        return true;
    }

    private void HandleTaskCompleted(JsonElement payload)
    {
        // Only notify about an actor who has finished their part.
        if (TryGetBool(payload, "actorDone") != true) return;

        var taskTitle = TryGetString(payload, "taskTitle");
        if (string.IsNullOrEmpty(taskTitle)) return;

        // Never show a notification about a task the user completed themselves,
        // and only to assignees of the task.
        if (AuthService.Instance.CurrentUser?.Id is not { } me) return;
        // Comparing against a null actor is false, so an event with no actor still notifies.
        if (TryGetInt(payload, "actor") == me) return;
        // A missing or malformed assigneeIds gives an empty list, so nobody is notified.
        if (!TryGetIntArray(payload, "assigneeIds").Contains(me)) return;
        if (!AppPreferencesStore.Instance.NotifyTaskCompleted) return;

        var actorName = TryGetString(payload, "actorName");
        var projectTitle = TryGetString(payload, "projectTitle");
        int total = TryGetInt(payload, "total") ?? 0,
            done  = TryGetInt(payload, "done")  ?? 0;
        if (string.IsNullOrEmpty(actorName)) actorName = "A teammate";
        var where = string.IsNullOrEmpty(projectTitle) ? "" : $" in {projectTitle}";
        // Whole task done (or a single assignee) → "marked as complete";
        // otherwise → "completed their part of".
        bool allDone = TryGetBool(payload, "completed") == true || total <= 1;
        string body = allDone
            ? $"{actorName} marked \"{taskTitle}\" as complete{where}."
            : $"{actorName} completed their part of \"{taskTitle}\"{where} ({done}/{total} done).";
        Trace.WriteLine($"[Socket] BOARD_TASK_COMPLETED notify task={TryGetInt(payload, "taskId")}");
        NotificationRequested?.Invoke("Task completed", body, null);
    }

    /// <summary>
    /// Server takeover: the server emits LOGOUT_USER with the new login's device
    /// id in the payload. If the new device id equals ours, or we logged in only
    /// moments ago, this is the echo of our own login — ignore it.
    /// </summary>
    private void HandleLogoutUser(JsonElement payload)
    {
        // Accept both camelCase and snake_case keys.
        string? newDeviceId =
            TryGetString(payload, "newDeviceId")   ??
            TryGetString(payload, "new_device_id") ??
            TryGetString(payload, "deviceId")      ??
            TryGetString(payload, "device_id");

        var mine = "?";
        // Used only for the trace line; a failed read leaves "?".
        try { mine = new DeviceKeyStore().DeviceId; } catch { }
        Trace.WriteLine($"[Socket] LOGOUT_USER received — newDeviceId='{newDeviceId}' myDeviceId='{mine}' loggedInWithin12s={AuthService.Instance.LoggedInWithin(12_000)}");

        // Own-login echo: within 12s of our login, this is the login we just
        // did — never another device taking over.
        if (AuthService.Instance.LoggedInWithin(12_000))
        {
            Trace.WriteLine("[Socket] LOGOUT_USER ignored — own-login echo");
            return;
        }
        // With no device id in the payload, the event is treated as a takeover from another
        // device.
        if (!string.IsNullOrEmpty(newDeviceId))
        {
            try
            {
                var keys = new DeviceKeyStore();
                // Device ids are compared case-insensitively.
                if (string.Equals(newDeviceId, keys.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    Trace.WriteLine("[Socket] LOGOUT_USER ignored — new device is us");
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[Socket] device-id check failed: {ex.Message}");
                // Safer to treat as a real takeover on read failure.
            }
        }

        Trace.WriteLine("[Socket] LOGOUT_USER — session takeover from another device");
        SessionTakeover?.Invoke();
    }

    private static async Task StopTrackerAsync(string reason)
    {
        Trace.WriteLine($"[Socket] stopping tracker — reason={reason}");
        // Callers discard this task, so failures are only logged here and never reach them.
        try { await TrackerService.Instance.StopAsync(); }
        catch (Exception ex) { Trace.WriteLine($"[Socket] stop tracker failed: {ex.Message}"); }
    }

    // ── Payload helpers ─────────────────────────────────────────────────────

    private static string? TryGetString(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static int? TryGetInt(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        // Numeric strings such as "42" are accepted too. Numbers outside the int range, or with a
        // fraction, give null.
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s) ? s : null;
    }

    private static bool? TryGetBool(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) ? n != 0 : null,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var b) ? b : null,
            _ => null,
        };
    }

    private static List<int> TryGetIntArray(JsonElement el, string prop)
    {
        var list = new List<int>();
        if (el.ValueKind != JsonValueKind.Object) return list;
        if (!el.TryGetProperty(prop, out var v)) return list;
        if (v.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in v.EnumerateArray())
        {
            // Items that can't be read as an int are skipped rather than failing the whole list.
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var n)) list.Add(n);
            else if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), out var s)) list.Add(s);
        }
        return list;
    }
}
