using System.Net.Http.Json;
using System.Text.Json;
using QuariTia.Core.Services;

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

    /// <summary>Signs out locally whoever is signed in, then signs the given account in.</summary>
    public static async Task<Core.Models.User> SignInAsync(string email, string password)
    {
        await AuthService.Instance.LogoutAsync(notifyServer: false);
        return await AuthService.Instance.LoginAsync(email, password);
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
