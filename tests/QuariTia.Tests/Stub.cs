using System.Net.Http.Json;
using System.Text.Json;
using QuariTia.Core.Services;
using QuariTia.Tracker.Services;

// Tests share singletons, files and the stand-in server: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuariTia.Tests;

/// <summary>
/// The stand-in server's /stub/ control endpoints, and the seeded accounts.
/// </summary>
internal static class Stub
{
    public const string AliceEmail = "alice@example.com";
    public const string AlicePassword = "alice-pass-1";
    public const string BrunoEmail = "bruno@example.com";
    public const string BrunoPassword = "bruno-pass-2";

    public static readonly string Url = Environment.GetEnvironmentVariable("QUARITIA_SERVER_URL")
        ?? throw new InvalidOperationException("QUARITIA_SERVER_URL is not set: run the tests through test.sh.");
    public static readonly int TokenTtlSeconds =
        int.Parse(Environment.GetEnvironmentVariable("STUB_TOKEN_TTL_S") ?? "3600");

    public static readonly HttpClient Http = new();

    public static async Task<JsonElement> StateAsync()
    {
        var doc = await Http.GetFromJsonAsync<JsonElement>(Url + "/stub/state");
        return doc.GetProperty("data");
    }

    public static async Task PostAsync(string path, object body)
    {
        using var res = await Http.PostAsJsonAsync(Url + path, body);
        res.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Clears the upload queue once a drain that an earlier test left running lets go of it, then
    /// signs out locally, so the tracker starts no other drain: no background work then changes the
    /// queue, the sync status, today's floor or the session under the test.
    /// </summary>
    public static async Task QuietAsync()
    {
        await TrackerService.Instance.Queue.ClearAllAsync();
        await AuthService.Instance.LogoutAsync(notifyServer: false);
    }

    /// <summary>Signs the given account in once all is quiet, and waits for the settings pull it starts.</summary>
    public static async Task<Core.Models.User> SignInAsync(string email, string password)
    {
        await QuietAsync();
        return await WithSettingsPullAsync(() => AuthService.Instance.LoginAsync(email, password));
    }

    /// <summary>
    /// Runs a sign-in or a session restore and waits until the org settings pull it starts in the
    /// background is applied, so that pull lands under no later assertion.
    /// </summary>
    public static async Task<T> WithSettingsPullAsync<T>(Func<Task<T>> start)
    {
        var applied = new TaskCompletionSource();
        void OnApplied(object? _, EventArgs __) => applied.TrySetResult();
        AppSettingsStore.Instance.SettingsUpdated += OnApplied;
        try
        {
            var result = await start();
            await applied.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return result;
        }
        finally
        {
            AppSettingsStore.Instance.SettingsUpdated -= OnApplied;
        }
    }

    /// <summary>Polls until the condition holds or the time runs out.</summary>
    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int timeoutMs = 10_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            if (await condition()) return true;
            await Task.Delay(100);
        }
        return await condition();
    }

    public static Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs = 10_000) =>
        WaitUntilAsync(() => Task.FromResult(condition()), timeoutMs);
}
