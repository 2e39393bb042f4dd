#pragma warning disable CS8618
using System.Text;

namespace QuariTia.Core.Services;

/// <summary>
/// High-level auth service: login → restore session → auto-refresh → logout.
/// </summary>
public class AuthService
{
    /// <summary>
    /// Single instance wiring the API client, the proof signer and the token store together.
    /// </summary>
    public static readonly AuthService Instance = new();

    private readonly ApiService _api = new ApiService(null);
    private readonly ProofService _proof;
    private readonly TokenStore _store = new();

    /// <summary>
    /// Single-shot timer that is replaced on every reschedule; StopRefreshTimer disposes the old
    /// one first.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Latches so a burst of rejected calls produces one report and one ForcedLogout event;
    /// LoginAsync and LogoutAsync reset it.
    /// </summary>
    private bool _forcedLogoutFired;

    public event EventHandler<string>? ForcedLogout;

    /// <summary>Fires after a successful token refresh so other clients (WebSocket, etc.) can update their auth header.</summary>
    public event Action<string>? TokenRefreshed;

    /// <summary>
    /// Recorded with every forced-logout report so the report shows how the session began and how
    /// long ago.
    /// </summary>
    private string _sessionSource = "none";
    private DateTime _sessionLoadedUtc = DateTime.UtcNow;
    private void MarkSession(string source)
    { _sessionSource = source; _sessionLoadedUtc = DateTime.UtcNow; }

    /// <summary>
    /// Reduce a reason string to a fixed enum of safe codes so that no personally
    /// identifying detail reaches the backend (Sentry) via the forced-logout telemetry.
    /// Only the fixed set below is ever sent; anything else is reported as "other".
    /// </summary>
    private static string ScrubSafeCode(string? value) => value switch
    {
        null or "" => "none",
        "unauthenticated" => "denied",
        "session_revoked" => "revoked",
        "session_missing" => "missing",
        "banned" => "banned",
        "proof_retry_heal_failed" => "proofheal",
        _ => "other",
    };

    // ─────────────────────────────────────────────────────────────────────────

    public Models.User? CurrentUser { get; private set; }
    public ApiService Api => _api;

    /// <summary>
    /// The refresh hook lets the API client trigger DoRefreshAsync on a 401, and forced logouts
    /// coming from the API funnel through OnForcedLogout.
    /// </summary>
    private AuthService()
    {
        var deviceStore = new DeviceKeyStore();
        _proof          = new ProofService(deviceStore, ApiService.DefaultBaseUrl);
        _api.SetProofService(_proof);
        _api.RefreshHook  = DoRefreshAsync;
        _api.ForcedLogout += (_, reason) => OnForcedLogout(reason);
    }

    // ── Restore persisted session on app start ────────────────────────────────

    public async Task<Models.User?> TryRestoreSessionAsync()
    {
        // Returns null when nothing is stored or the stored session has no access token, so the
        // caller shows the login screen.
        var session = await _store.LoadAsync();
        if (session is null || string.IsNullOrEmpty(session.AccessToken))
            return null;

        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool restoredViaRefresh = false;
        // An ExpiresAt of 0 is treated as unknown and never triggers the startup refresh.
        if (session.ExpiresAt > 0 && nowMs >= session.ExpiresAt)
        {
            // Token expired — try refresh
            System.Diagnostics.Trace.WriteLine("[Auth] Stored token expired, attempting refresh...");
            try
            {
                var refreshed = await _api.RefreshAsync(session.RefreshToken);
                session = ToStoredSession(refreshed);
                await _store.SaveAsync(session);
                restoredViaRefresh = true;
            }
            catch (Exception refreshEx) when (IsNetworkError(refreshEx))
            {
                // Offline / captive portal / DNS failure at launch — do NOT
                // discard the session. Restore the stored token optimistically;
                // the normal 401 → refresh path picks up a new token once the
                // network returns.
                System.Diagnostics.Trace.WriteLine(
                    $"[Auth] Startup refresh failed offline ({refreshEx.GetType().Name}) — keeping session for offline use.");
                // fall through to restore below
            }
            catch (Exception ex)
            {
                // Refresh genuinely rejected by the server (revoked / banned).
                System.Diagnostics.Trace.WriteLine("[Auth] Refresh on startup rejected: " + ex.Message);
                // Only a non-network failure clears the store; a connectivity failure keeps the
                // old session.
                _store.Clear();
                return null;
            }
        }

        _api.SetToken(session.AccessToken);
        CurrentUser = session.User;
        MarkSession(restoredViaRefresh ? "store-refreshed" : "store");
        // A session kept after an offline failure is already expired, so the refresh is scheduled
        // at the 60 s minimum.
        ScheduleRefresh(session.ExpiresAt);
        System.Diagnostics.Trace.WriteLine("[Auth] Session restored for " + session.User.Name);

        // Fire-and-forget: pick up settings changed since last launch. Safe to ignore
        // failure — the user can still work with whatever state was last cached locally.
        _ = RefreshSettingsAsync();

        return session.User;
    }

    // ── Login ─────────────────────────────────────────────────────────────────

    public async Task<Models.User> LoginAsync(string email, string password)
    {
        // Reset before the call so a forced logout from the previous session cannot suppress
        // reporting for this one.
        _forcedLogoutFired = false;
        var response = await _api.LoginAsync(email, password);

        var session = ToStoredSession(response);
        // Persisted before the in-memory state changes, so a crash afterwards still lets the next
        // launch restore this login.
        await _store.SaveAsync(session);

        CurrentUser = response.User;
        MarkSession("login");
        MarkLoggedIn();
        ScheduleRefresh(response.ExpiresAt);

        // Pull the org settings in the background so `suspended` + screenshot_* + idle_time
        // are applied.
        _ = RefreshSettingsAsync();

        return response.User;
    }

    /// <summary>
    /// True when the exception chain looks like a connectivity failure (DNS,
    /// refused, timeout) rather than a definitive API rejection. Used to decide
    /// whether a failed startup refresh should clear the stored session.
    /// </summary>
    private static bool IsNetworkError(Exception ex)
    {
        // Walks the whole InnerException chain, so a wrapped HttpRequestException still counts as
        // a network failure.
        for (Exception? inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is System.Net.Http.HttpRequestException or
                TaskCanceledException or
                TimeoutException or
                System.Net.Sockets.SocketException)
                return true;
            if (inner.InnerException is null) break;
        }
        return false;
    }

    /// <summary>
    /// Timestamp read by LoggedInWithin; 0 means no explicit login since the last logout.
    /// </summary>
    public void MarkLoggedIn() =>
        _lastLoginAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// For example, with the default of 12,000 ms, a check 5 s after login returns true and one 15
    /// s after returns false.
    /// </summary>
    public bool LoggedInWithin(int windowMs = 12_000) =>
        _lastLoginAtMs != 0
        && (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastLoginAtMs) < windowMs;

    // ── Logout ────────────────────────────────────────────────────────────────

    public async Task LogoutAsync(bool notifyServer = true)
    {
        _forcedLogoutFired = false;
        _lastLoginAtMs     = 0;      // clear so a fresh login window starts clean
        // The timer is stopped first so a proactive refresh cannot restore a token while logout is
        // clearing it.
        StopRefreshTimer();

        // A failed server call (offline, or the session already gone) still clears the local
        // token and store below.
        if (notifyServer)
        {
            try { await _api.LogoutAsync(); }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[Auth] Server logout failed: " + ex.Message); }
        }

        _api.ClearToken();
        _store.Clear();
        CurrentUser = null;
    }

    // ── Proactive token refresh ───────────────────────────────────────────────

    /// <summary>
    /// Schedule a refresh 30 s before the access token expires.
    /// </summary>
    private void ScheduleRefresh(long expiresAtMs)
    {
        StopRefreshTimer();
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An unknown expiry (0 or less) is treated as 30 minutes, giving a wait of 1,770 s.
        long ttlMs = expiresAtMs > 0 ? expiresAtMs - nowMs : 1_800_000L;
        // Wait is TTL minus 30 s, held between 1 minute and 2 hours; for example a 10-minute TTL
        // waits 570 s and an already expired token waits 60 s.
        long waitMs = Math.Clamp(ttlMs - 30_000L, 60_000L, 7_200_000L);
        System.Diagnostics.Trace.WriteLine($"[Auth] Next refresh in {TimeSpan.FromMilliseconds(waitMs):hh\\:mm\\:ss}");

        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            try { await DoRefreshAsync(); }
            catch { /* error already logged inside */ }
        }, null, (int)waitMs, System.Threading.Timeout.Infinite);
    }

    private void StopRefreshTimer()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    // ── DoRefresh — called by the 401 handler and the proactive timer ─────────

    private bool _refreshInProgress;
    // Millis of the last *explicit* login (LoginAsync).
    private long _lastLoginAtMs;

    /// <summary>
    /// Shared by the 401 handler and the timer; a call made while one is running returns at once
    /// without waiting for it.
    /// </summary>
    private async Task DoRefreshAsync()
    {
        // The flag is set under the lock so two concurrent callers cannot both start a refresh.
        lock (this)
        {
            if (_refreshInProgress) return;
            _refreshInProgress = true;
        }

        // Complete the TCS via a Task so it's never abandoned (avoids CS4014)
        var tcs = new TaskCompletionSource();
        // Waiters may never observe a failed task, so the continuation reads its exception to keep
        // it from being reported as unobserved.
        _ = tcs.Task.ContinueWith(t => t.Exception,
            TaskContinuationOptions.OnlyOnFaulted); // suppress the "unobserved fault" warning
        // Published so 401 handlers can await this refresh instead of starting their own.
        _api.PendingRefresh = tcs.Task;

        System.Diagnostics.Trace.WriteLine("[Auth] Refreshing token...");
        try
        {
            var stored = await _store.LoadAsync();
            if (stored is null)
            {
                // No session — treat as cancelled so protected calls don't throw a spurious exception.
                tcs.TrySetCanceled();
                return;
            }

            var response = await _api.RefreshAsync(stored.RefreshToken);
            var newStored = ToStoredSession(response);
            await _store.SaveAsync(newStored);

            _api.SetToken(response.AccessToken);
            CurrentUser = response.User;
            MarkSession("refresh");
            // Completed before rescheduling so waiting requests resume with the new token as early
            // as possible.
            tcs.SetResult();   // unblocks any 401 handler waiting on PendingRefresh

            ScheduleRefresh(response.ExpiresAt);
            TokenRefreshed?.Invoke(response.AccessToken);
            System.Diagnostics.Trace.WriteLine("[Auth] Token refreshed successfully.");
        }
        catch (Exception ex)
        {
            // TrySet is used because the task may already have been completed before a later step
            // threw.
            tcs.TrySetException(ex);   // propagates the error to any waiting 401 handler

            // Schedule a single retry in 60 s so a transient error doesn't
            // permanently kill background work.
            System.Diagnostics.Trace.WriteLine("[Auth] Refresh failed: " + ex.Message + ". Retrying in 60s.");
            // Overwrites the timer field without disposing it; any later ScheduleRefresh or
            // StopRefreshTimer disposes this retry timer.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                try { await DoRefreshAsync(); }
                catch { /* error already logged inside */ }
            }, null, 60_000, System.Threading.Timeout.Infinite);
            // Rethrown so a 401 caller sees the failure; the timer callback catches and discards
            // it.
            throw;
        }
        finally
        {
            // Cleared in finally on every path, including the early return when no session is
            // stored.
            _api.PendingRefresh = null;
            lock (this) { _refreshInProgress = false; }
        }
    }

    /// <summary>
    /// Called when the server has forcibly terminated this device's session.
    /// Clears the stored session so the next launch shows the login screen,
    /// fires an error report (once per session), and raises
    /// <see cref="ForcedLogout"/> for the UI to swap back to the login view.
    /// </summary>
    private void OnForcedLogout(string reason = "unauthenticated")
    {
        // Only the first call per session does anything; later calls return until a login or
        // logout resets the flag.
        if (_forcedLogoutFired) return;
        _forcedLogoutFired = true;

        // The detail dict is sent to the QuariTia backend (Sentry). The raw `reason` /
        // `remark` strings can carry account-identifying text (for example
        // "<account email> is deactivated"), so only their scrubbed fixed-enum codes are
        // shipped.
        ErrorReporter.Report(
            "forced_logout",
            "Forced logout: " + ScrubSafeCode(reason),
            null,
            new Dictionary<string, object?>
            {
                ["reason_code"]  = ScrubSafeCode(reason),
                ["remark_code"]  = ScrubSafeCode(_api.LastForcedLogoutRemark),
                ["endpoint"]     = _api.LastForcedLogoutEndpoint,
                ["status"]       = _api.LastForcedLogoutStatus,
                ["session_source"] = _sessionSource,
                ["session_age_s"]  = (int)(DateTime.UtcNow - _sessionLoadedUtc).TotalSeconds,
            },
            null,
            null);

        // Local state is cleared after the report is built, because the report reads the API's
        // last forced-logout fields and the session age.
        StopRefreshTimer();
        _api.ClearToken();
        _store.Clear();
        CurrentUser = null;
        ForcedLogout?.Invoke(this, reason);
    }

    // ── Refresh org settings from the server ──────────────────────────────────

    /// <summary>
    /// Pull the org settings from the server and apply the result to
    /// <see cref="AppSettingsStore"/> + <see cref="CurrentUser"/>. Fire-and-forget
    /// from <see cref="TryRestoreSessionAsync"/> and <see cref="LoginAsync"/> —
    /// failure is logged but swallowed so the UI stays usable when the pull is stale.
    /// </summary>
    public async Task RefreshSettingsAsync()
    {
        try
        {
            var settings = await _api.GetSettingsAsync();
            // A response without a user keeps the current user rather than clearing it.
            if (settings.User is not null)
                CurrentUser = settings.User;
            AppSettingsStore.Instance.Apply(settings);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[Auth] RefreshSettingsAsync failed: " + ex.Message);
        }
    }

    // ── Build dashboard URL (PWA handshake) ───────────────────────────────────

    /// <summary>
    /// Constructs the dashboard URL using the handshake: "console:" + token is
    /// base64url-encoded, reversed and sent as <c>?request=</c> to
    /// <see cref="ApiService.DashboardAuthUrl"/>.
    /// </summary>
    public string? GetDashboardUrl()
    {
        var token = _api.CurrentToken;
        if (string.IsNullOrEmpty(token)) return null;
        // Prefix and token are encoded together, then the whole base64url string is reversed
        // character by character; for example "abc" becomes "cba".
        string raw     = "console:" + token;   // literal colon, NOT URL-encoded
        string b64url  = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw))
                            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        string reversed = new string(b64url.Reverse().ToArray());   // JS .reverse()
        string authUrl  = ApiService.DashboardAuthUrl;
        // Appends with '&' when the configured URL already has a query string.
        char sep = authUrl.Contains('?') ? '&' : '?';
        return $"{authUrl}{sep}request={reversed}";
    }

    /// <summary>
    /// Pings the settings endpoint before building the dashboard URL. When the ping
    /// fails, continues only while a token is still held.
    /// </summary>
    public async Task<string?> GetDashboardUrlValidatedAsync()
    {
        try
        {
            await _api.GetSettingsAsync();
            System.Diagnostics.Trace.WriteLine("[Auth] Dashboard: session ping ok.");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                "[Auth] Dashboard: session ping failed (" + ex.Message + ") — continuing only if still logged in.");
            // A failed ping still yields a URL whenever a token is held, so an offline check does
            // not block opening the dashboard.
            if (string.IsNullOrEmpty(_api.CurrentToken))
                return null;
        }

        System.Diagnostics.Trace.WriteLine(
            "[Auth] Dashboard: handshake with token id " + (_api.CurrentToken ?? "").Split('|')[0]);
        return GetDashboardUrl();   // handshake only; console re-authenticates itself
    }

    private static StoredSession ToStoredSession(Models.LoginResponse r) =>
        new()
        {
            AccessToken  = r.AccessToken,
            RefreshToken = r.RefreshToken,
            ExpiresAt    = r.ExpiresAt,
            User         = r.User,
        };
}
