using System.Net.Http.Headers;
using System.Net.Http.Json;
using QuariTia.Core.Models;

namespace QuariTia.Core.Services;

/// <summary>
/// A call the server answered with a failure envelope or a failing status. Unlike
/// HttpRequestException it means the server was reached and said no.
/// </summary>
public class ApiException : Exception
{
    public int Status { get; }
    public string Remark { get; }

    public ApiException(int status, string remark, string message) : base(message)
    {
        Status = status;
        Remark = remark;
    }
}

/// <summary>
/// HTTP client of the server API. Every answer is the ApiResponse envelope; every Date header feeds
/// ClockSkew. Signed-in calls carry the bearer token and the device proof, and their 401 answers
/// follow the remark: "unauthenticated" refreshes and retries once, "proof_invalid" takes a fresh
/// challenge and retries once, and an ended session raises ForcedLogout.
/// </summary>
public class ApiService
{
    /// <summary>
    /// QUARITIA_SERVER_URL (for example http://127.0.0.1:5080) points the program at another server
    /// than the one AppConfig names.
    /// </summary>
    private static string? ServerOverride =>
        Environment.GetEnvironmentVariable("QUARITIA_SERVER_URL") is { Length: > 0 } url ? url.TrimEnd('/') : null;

    public static string DefaultBaseUrl => ServerOverride is { } url ? url + "/api/" : AppConfig.BaseUrl;
    public static string SocketUrl => ServerOverride ?? AppConfig.SocketUrl;
    public static string SocketPath => AppConfig.SocketPath;
    public static string DashboardAuthUrl => ServerOverride is { } url ? url + "/auth" : AppConfig.DashboardAuthUrl;

    private static readonly string[] SessionEndRemarks = { "session_revoked", "session_missing", "banned" };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _baseUrl;
    private ProofService? _proof;
    private string? _token;

    /// <summary>
    /// A null base URL means <see cref="DefaultBaseUrl"/>.
    /// </summary>
    public ApiService(string? baseUrl)
    {
        _baseUrl = baseUrl ?? DefaultBaseUrl;
    }

    /// <summary>Runs a token refresh; set by AuthService and called on an "unauthenticated" 401.</summary>
    public Func<Task>? RefreshHook { get; set; }

    /// <summary>The refresh in flight, awaited by a 401 handler instead of starting another.</summary>
    public Task? PendingRefresh { get; set; }

    public event EventHandler<string>? ForcedLogout;

    public string? LastForcedLogoutRemark { get; private set; }
    public string? LastForcedLogoutEndpoint { get; private set; }
    public int? LastForcedLogoutStatus { get; private set; }

    public string? CurrentToken => _token;

    public void SetProofService(ProofService proof) => _proof = proof;
    public void SetToken(string token) => _token = token;
    public void ClearToken() => _token = null;

    // ── Calls ────────────────────────────────────────────────────────────────

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        var keys = _proof!.Keys;
        var report = new PlatformInfoReport();
        var body = new Dictionary<string, object?>
        {
            ["email"] = email,
            ["password"] = password,
            ["device_id"] = keys.DeviceId,
            ["key_id"] = keys.KeyId,
            ["public_key"] = keys.PublicKey,
            ["platformInfo"] = report.PlatformInfo,
            ["is_tracker_app"] = report.IsTrackerApp,
        };
        var response = Data(await SendAsync<LoginResponse>(HttpMethod.Post, "login", body, signedIn: false));
        // A login signs this client in; restore and refresh hand their tokens over with SetToken.
        _token = response.AccessToken;
        return response;
    }

    public async Task<LoginResponse> RefreshAsync(string refreshToken) =>
        Data(await SendAsync<LoginResponse>(HttpMethod.Post, "refresh",
            new Dictionary<string, object?> { ["refresh_token"] = refreshToken }, signedIn: false));

    public Task LogoutAsync() => SendAsync<object>(HttpMethod.Post, "logout", null, signedIn: true);

    public async Task<AppSettings> GetSettingsAsync() =>
        Data(await SendAsync<AppSettings>(HttpMethod.Get, "settings", null, signedIn: true));

    public async Task<ProjectsPayload> GetProjectsAsync() =>
        Data(await SendAsync<ProjectsPayload>(HttpMethod.Get, "projects", null, signedIn: true));

    public async Task<TasksPayload> GetTasksAsync(int projectId) =>
        Data(await SendAsync<TasksPayload>(HttpMethod.Get, $"projects/{projectId}/tasks", null, signedIn: true));

    /// <summary>Tells the server tracking starts on the project, and on the task when one is given.</summary>
    public async Task<SingleTaskPayload?> RunProjectAsync(int projectId, int? taskId) =>
        (await SendAsync<SingleTaskPayload>(HttpMethod.Post, $"projects/run/{projectId}",
            new Dictionary<string, object?> { ["task_id"] = taskId }, signedIn: true)).Data;

    public async Task<BatchTrackData> PostTracksAsync(IEnumerable<TrackPayload> tracks) =>
        Data(await SendAsync<BatchTrackData>(HttpMethod.Post, "track",
            new Dictionary<string, object?> { ["tracks"] = tracks }, signedIn: true));

    public Task PostIdleAsync(IdleTrackRequest request) => SendAsync<object>(HttpMethod.Post, "idle", request, signedIn: true);

    // ── Pipeline ─────────────────────────────────────────────────────────────

    private static T Data<T>(ApiResponse<T> response) =>
        response.Data ?? throw new ApiException(200, response.Remark, "The server answered without data.");

    private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body, bool signedIn)
    {
        if (signedIn && _token is null)
            throw new ApiException(401, "session_missing", "Not signed in.");

        var (status, response) = await SendOnceAsync<T>(method, path, body, signedIn);
        if (signedIn && status == 401)
        {
            if (response.Remark == "unauthenticated" && RefreshHook is not null)
            {
                try
                {
                    // Join the refresh already running, else start one.
                    await (PendingRefresh ?? RefreshHook());
                    if (PendingRefresh is { } pending) await pending;
                }
                catch (ApiException ex)
                {
                    RaiseForcedLogout("unauthenticated", ex.Remark, path, ex.Status);
                    throw;
                }
                (status, response) = await SendOnceAsync<T>(method, path, body, signedIn);
            }
            else if (response.Remark == "proof_invalid")
            {
                _proof?.Reset();
                (status, response) = await SendOnceAsync<T>(method, path, body, signedIn);
                if (status == 401 && response.Remark == "proof_invalid")
                    RaiseForcedLogout("proof_retry_heal_failed", response.Remark, path, status);
            }

            if (status == 401 && SessionEndRemarks.Contains(response.Remark))
                RaiseForcedLogout(response.Remark, response.Remark, path, status);
            else if (status == 401 && response.Remark == "unauthenticated")
                RaiseForcedLogout("unauthenticated", response.Remark, path, status);
        }

        if (status is < 200 or >= 300 || !response.IsSuccess)
            throw new ApiException(status, response.Remark,
                response.FirstError() ?? (response.Remark.Length > 0 ? response.Remark : $"The server answered {status}."));
        return response;
    }

    private async Task<(int Status, ApiResponse<T> Response)> SendOnceAsync<T>(
        HttpMethod method, string path, object? body, bool signedIn)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (signedIn && _token is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (_proof is not null) await _proof.SignAsync(request);
        }

        using var res = await _http.SendAsync(request);
        if (res.Headers.Date is { } date) ClockSkew.Report(date);

        ApiResponse<T>? envelope = null;
        try { envelope = await res.Content.ReadFromJsonAsync<ApiResponse<T>>(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            // Not the envelope (a proxy's error page, an empty body): the status alone decides.
        }
        envelope ??= new ApiResponse<T> { Status = res.IsSuccessStatusCode ? "success" : "error" };
        return ((int)res.StatusCode, envelope);
    }

    private void RaiseForcedLogout(string reason, string? remark, string endpoint, int status)
    {
        LastForcedLogoutRemark = remark;
        LastForcedLogoutEndpoint = endpoint;
        LastForcedLogoutStatus = status;
        System.Diagnostics.Trace.WriteLine($"[Api] Forced logout: {reason} (remark={remark}, endpoint={endpoint}, status={status})");
        ForcedLogout?.Invoke(this, reason);
    }
}
