using System.Net.Http.Json;

namespace QuariTia.Core.Services;

/// <summary>
/// Sends error reports to the server's client-errors endpoint in the background. Reports go out
/// without the session token, so one made while the session ends (a forced logout) still arrives.
/// Never throws into its caller.
/// </summary>
public static class ErrorReporter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Level defaults to "error" when null.
    /// </summary>
    public static void Report(string kind, string message, Exception? exception = null,
        Dictionary<string, object?>? data = null, string? operation = null, string? level = null)
    {
        try
        {
            // Read now, on the caller's thread, so the report names the user even when the
            // session is cleared right after this call.
            var report = new Dictionary<string, object?>
            {
                ["kind"] = kind,
                ["message"] = message,
                ["exception"] = exception?.ToString(),
                ["data"] = data,
                ["operation"] = operation,
                ["level"] = level ?? "error",
                ["user_id"] = AuthService.Instance.CurrentUser?.Id,
                ["app_version"] = AppConfig.AppVersion,
                ["occurred_at"] = DateTime.UtcNow.ToString("o"),
            };
            _ = SendAsync(report);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[ErrorReporter] report failed: " + ex.Message);
        }
    }

    private static async Task SendAsync(Dictionary<string, object?> report)
    {
        try
        {
            using var res = await Http.PostAsJsonAsync(ApiService.DefaultBaseUrl + "client-errors", report);
            System.Diagnostics.Trace.WriteLine($"[ErrorReporter] {report["kind"]} sent ({(int)res.StatusCode}).");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[ErrorReporter] send failed: " + ex.Message);
        }
    }
}
