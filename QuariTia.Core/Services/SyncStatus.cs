/*
 * Keeps one process-wide view of offline-sync progress, network availability and clock state for
 * display. Every setter changes fields under _gate, then calls Emit after releasing it. Emit takes
 * a fresh Snapshot and raises Changed. Setters that find nothing changed return without raising. A
 * sync run is reported as BeginRun, any number of Progress calls, then EndRun, which picks the
 * final phase and message.
 */
using System;
using System.Net.NetworkInformation;

namespace QuariTia.Core.Services;


public sealed class SyncStatus
{
    public static readonly SyncStatus Instance = new();

    public enum Phase { Idle, Running, Success, Error }

    public readonly record struct Snapshot(
        Phase Phase,
        int Total,
        int Completed,
        int Failed,
        int Pending,
        string Message,
        bool IsOnline,
        bool ClockSkewed,
        double SkewSeconds,
        bool ClockHold);

    private readonly object _gate = new();
    private Phase _phase = Phase.Idle;
    private int _total;
    private int _completed;
    private int _failed;
    private int _pending;
    private string _message = string.Empty;
    private bool _clockSkewed;
    private double _skewSeconds;
    private bool _clockHold;

    public event Action<Snapshot>? Changed;
    public bool IsOnline { get; private set; }

    private SyncStatus()
    {
        // If the availability probe throws, the state starts as online; if subscribing fails,
        // IsOnline changes only through explicit SetOnline calls.
        try { IsOnline = NetworkInterface.GetIsNetworkAvailable(); } catch { IsOnline = true; }
        try
        {
            NetworkChange.NetworkAvailabilityChanged += (_, e) => SetOnline(e.IsAvailable);
        }
        catch { }
    }

    public void SetOnline(bool online)
    {
        lock (_gate)
        {
            if (IsOnline == online) return;
            IsOnline = online;
        }
        Emit();
    }

    public void SetClockSkew(bool skewed, double skewSeconds)
    {
        lock (_gate)
        {
            // Small drift is ignored: with 100 stored, 120 neither emits nor stores, while 131
            // does, so the stored seconds can lag the real value by under 30.
            if (_clockSkewed == skewed && Math.Abs(_skewSeconds - skewSeconds) < 30) return;
            _clockSkewed = skewed;
            _skewSeconds = skewSeconds;
        }
        Emit();
    }

    public void SetClockHold(bool holding)
    {
        lock (_gate)
        {
            if (_clockHold == holding) return;
            _clockHold = holding;
        }
        Emit();
    }

    public void BeginRun(int total)
    {
        lock (_gate)
        {
            _total = total;
            _completed = 0;
            _failed = 0;
            _pending = total;
            _phase = Phase.Running;
            _message = FormatProgress(0, total);
        }
        Emit();
    }

    public void Progress(int total, int completed, int failed)
    {
        lock (_gate)
        {
            _total = total;
            _completed = completed;
            _failed = failed;
            // Pending is derived and clamped: total 10, completed 7, failed 4 gives 0, not -1.
            _pending = Math.Max(0, total - completed - failed);
            _phase = Phase.Running;
            _message = FormatProgress(completed + failed, total);
        }
        Emit();
    }

    public void EndRun(int total, int completed, int failed, int pending)
    {
        lock (_gate)
        {
            _total = total;
            _completed = completed;
            _failed = failed;
            _pending = Math.Max(0, pending);
            // Phase choice: total 10, completed 8, failed 2, pending 0 is Error with "2 item(s)
            // failed and were skipped."; only no failures and no pending gives Success.
            if (total <= 0)
            {
                _phase = Phase.Idle;
                _message = "Nothing to sync.";
            }
            else if (_pending == 0 && failed == 0)
            {
                _phase = Phase.Success;
                _message = "Your offline activity has been synced successfully.";
            }
            else
            {
                _phase = Phase.Error;
                _message = BuildError(failed, _pending);
            }
        }
        Emit();
    }

    public Snapshot Current()
    {
        // All fields are copied in one lock, so a snapshot never mixes two updates.
        lock (_gate)
            return new Snapshot(_phase, _total, _completed, _failed, _pending, _message, IsOnline, _clockSkewed, _skewSeconds, _clockHold);
    }

    private static string FormatProgress(int done, int total)
    {
        if (total <= 0) return "Nothing to sync.";
        // Math.Round rounds halves to even: done 1 of 8 is 12.5, shown as 12%. A done count beyond
        // total is capped at 100%.
        var pct = Math.Min(100, (int)Math.Round(100.0 * done / total));
        return $"Syncing offline activity… {pct}%";
    }

    private static string BuildError(int failed, int pending)
    {
        if (failed > 0 && pending > 0)
            return $"{failed} item(s) failed and {pending} item(s) will retry automatically.";
        if (failed > 0)
            return $"{failed} item(s) failed and were skipped.";
        if (pending > 0)
            return $"{pending} item(s) will retry automatically.";
        return "We could not sync everything. We will retry automatically.";
    }

    private void Emit()
    {
        // Handlers run on the caller's thread after the lock is released. The snapshot is read
        // anew, so it can already include a concurrent change.
        Changed?.Invoke(Current());
    }
}
