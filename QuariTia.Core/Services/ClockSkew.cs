namespace QuariTia.Core.Services;

/// <summary>
/// Measures how far the local machine clock is ahead of the server clock.
///
/// <para>
/// Each server <c>Date</c> sample is fed to <see cref="Report"/>; the offset is the
/// median of a small rolling window (absorbs the RTT and one-off jitter), judged once
/// at least two samples are present.
/// </para>
///
/// <para>
/// While the offset is above <see cref="AheadThresholdSeconds"/> (clock ahead),
/// <see cref="IsAhead"/> is true; when it drops back inside the threshold,
/// <see cref="IsAhead"/> goes false again.
/// </para>
/// </summary>
public static class ClockSkew
{
    /// <summary>
    /// An offset of exactly 180 s is not ahead; 180.5 s is.
    /// </summary>
    private const double AheadThresholdSeconds = 180.0;
    /// <summary>
    /// Holds the last five offsets in a ring buffer; the median of an even count takes the upper
    /// middle value.
    /// </summary>
    private const int SampleWindow = 5;

    private static readonly object _gate = new();
    private static readonly double[] _samples = new double[SampleWindow];
    private static int _sampleCount;
    private static int _sampleNext;

    private static bool _isAhead;
    private static double _aheadSeconds;
    private static double _offsetSeconds;  // signed: + = local ahead, - = local behind

    /// <summary>True while the local clock is ahead of the server beyond the punch threshold.</summary>
    public static bool IsAhead { get { lock (_gate) return _isAhead; } }

    /// <summary>How far the local clock is ahead of the server, in seconds (0 when not ahead).</summary>
    public static double AheadSeconds { get { lock (_gate) return _aheadSeconds; } }

    /// <summary>Smoothed signed offset: + = local ahead of server, - = local behind.</summary>
    public static double OffsetSeconds { get { lock (_gate) return _offsetSeconds; } }

    /// <summary>
    /// Raised on an ahead-state change, on the calling thread — consumers must marshal
    /// to the UI thread themselves.
    /// </summary>
    public static event Action<bool, double>? Changed;

    /// <summary>
    /// The local clock jumped <paramref name="stepSeconds"/> without the server clock
    /// moving — e.g. the time service resynced the machine. Applies the step to every
    /// sample at once so the skew state flips immediately instead of after the window
    /// refills from fresh server samples.
    /// </summary>
    public static void ApplyLocalStep(double stepSeconds)
    {
        // With no samples there is no offset to shift: the step says nothing of the server's
        // clock, so it is left to Report to judge the skew.
        bool changed;
        double ahead;
        lock (_gate)
        {
            if (_sampleCount == 0) return;
            // Shifts every stored sample by the step, so for example offsets of 200 s and a
            // step of -190 s become 10 s and clear the ahead state at once.
            for (int i = 0; i < _sampleCount; i++) _samples[i] += stepSeconds;
            double[] sorted = _samples
                .Take(_sampleCount)
                .OrderBy(v => v)
                .ToArray();
            double median = sorted[sorted.Length / 2];
            _offsetSeconds = median;
            ahead = median > AheadThresholdSeconds ? median : 0;
            changed = (median > AheadThresholdSeconds) != _isAhead;
            _isAhead = median > AheadThresholdSeconds;
            _aheadSeconds = ahead;
        }

        // Logged on every step that shifts samples, but listeners are notified only when the ahead
        // state flips.
        System.Diagnostics.Trace.WriteLine($"[ClockSkew] LOCAL clock step {stepSeconds:+0;-0}s detected — offset adjusted immediately (ahead={ahead > 0}).");

        if (!changed) return;

        // Notifications run outside the lock so a handler that reads IsAhead cannot deadlock.
        SyncStatus.Instance.SetClockSkew(ahead > 0, ahead);
        Changed?.Invoke(ahead > 0, ahead);
    }

    /// <summary>Feed a server <c>Date</c> header. Cheap no-op-ish; the hot path is one subtract + median compare.</summary>
    public static void Report(DateTimeOffset serverDate)
    {
        bool changed;
        bool isAhead;
        double aheadVal;

        lock (_gate)
        {
            // Keep a small rolling window of offset samples and take the median —
            // the server's Date header carries one-second precision plus the
            // network round-trip, so a median damps both.
            _samples[_sampleNext] = (DateTimeOffset.UtcNow - serverDate).TotalSeconds;
            // Once the window is full the oldest sample is overwritten.
            _sampleNext = (_sampleNext + 1) % SampleWindow;
            if (_sampleCount < SampleWindow) _sampleCount++;

            // Until the window has at least two samples there is nothing meaningful to median.
            if (_sampleCount < 2) return;

            double[] sorted = _samples
                .Take(_sampleCount)
                .OrderBy(v => v)
                .ToArray();
            // For samples 1, 2, 400, 3 and 4 the median is 3, so one delayed response cannot set
            // the ahead state.
            double median = sorted[sorted.Length / 2];
            _offsetSeconds = median;
            isAhead = median > AheadThresholdSeconds;
            aheadVal = isAhead ? median : 0;

            changed = isAhead != _isAhead;
            _isAhead = isAhead;
            _aheadSeconds = aheadVal;
        }

        // The report and events fire only on a transition, not on every sample while still ahead.
        if (!changed) return;

        if (isAhead)
        {
            System.Diagnostics.Trace.WriteLine($"[ClockSkew] Local clock is ~{aheadVal:F0}s AHEAD of server — holding track sync.");
            ErrorReporter.Report(
                "clock_skew",
                $"Machine clock ahead of server by ~{aheadVal:F0}s — sync held, user warned",
                null,
                new Dictionary<string, object?>
                {
                    ["ahead_seconds"] = (int)aheadVal,
                },
                "clock-skew",
                null);
        }
        else
        {
            System.Diagnostics.Trace.WriteLine("[ClockSkew] Clock back in agreement with server — sync resumes.");
        }

        SyncStatus.Instance.SetClockSkew(isAhead, aheadVal);
        Changed?.Invoke(isAhead, aheadVal);
    }
}
