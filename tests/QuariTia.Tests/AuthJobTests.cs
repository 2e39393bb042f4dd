/*
 * Exercises AuthService end to end against the server behind Stub. It covers sign-in and the saved
 * session, restore and token refresh, sign-out, server-forced logout, organisation settings, the
 * dashboard link and device proofs. All tests share the AuthService singleton and the files in
 * AppConfig.UserDataDir, so most of them sign in through Stub first rather than rely on state left
 * by another test. Event handlers are removed in finally blocks so they stop counting once their
 * test ends.
 */
using System.Text.Json;
using QuariTia.Core;
using QuariTia.Core.Services;
using Xunit;

namespace QuariTia.Tests;

/// <summary>
/// Sign-in, session and dashboard jobs, through AuthService against the stand-in server.
/// </summary>
public class AuthJobTests
{
    private static readonly AuthService Auth = AuthService.Instance;
    /// <summary>
    /// The saved session file; tests read it to check its form and whether it exists.
    /// </summary>
    private static string SessionFile => Path.Combine(AppConfig.UserDataDir, "session.json");

    [Fact]
    public async Task SignIn_SavesProtectedSession_AndPullsOrgSettings()
    {
        // The settings are put on the server before sign-in, so the settings pulled after sign-in
        // carry them.
        await Stub.PostAsync("/stub/settings", new { timezone = "Europe/Berlin", tracking_status = 1 });
        var user = await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);

        Assert.Equal("Alice Moreau", user.Name);
        Assert.Equal((1, "Alice Moreau"), (Auth.CurrentUser?.Id, Auth.CurrentUser?.Name));
        // The saved session must not contain the access token in plain text and must not start as
        // JSON, so it is stored in protected form.
        var onDisk = File.ReadAllText(SessionFile);
        Assert.DoesNotContain(Auth.Api.CurrentToken!, onDisk);
        Assert.False(onDisk.TrimStart().StartsWith('{'));
        // The settings pull may land after sign-in returns, so the test polls for it.
        Assert.True(await Stub.WaitUntilAsync(() => AppSettingsStore.Instance.Timezone == "Europe/Berlin"));
    }

    [Fact]
    public async Task SignIn_WithWrongPassword_ShowsTheServersMessage()
    {
        await Stub.QuietAsync();
        var ex = await Assert.ThrowsAsync<ApiException>(() => Auth.LoginAsync(Stub.AliceEmail, "wrong"));
        // The server's message reaches ApiException unchanged, and no token is kept after the
        // failed login.
        Assert.Equal("These credentials do not match our records.", ex.Message);
        Assert.Null(Auth.Api.CurrentToken);
    }

    [Fact]
    public async Task Restore_KeepsValidSession_RefreshesExpired_ClearsRejected()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var token = Auth.Api.CurrentToken;
        // A still-valid session restores without a refresh: the same user comes back and the token
        // is unchanged.
        var restored = await Stub.WithSettingsPullAsync(Auth.TryRestoreSessionAsync);
        Assert.Equal(1, restored?.Id);
        Assert.Equal(token, Auth.Api.CurrentToken);

        // Expired on this side: the refresh token buys a new access token.
        var store = new TokenStore();
        var saved = (await store.LoadAsync())!;
        // An ExpiresAt of 1 is long past, so restore must use the refresh token and end with a
        // different access token.
        saved.ExpiresAt = 1;
        await store.SaveAsync(saved);
        Assert.Equal(1, (await Stub.WithSettingsPullAsync(Auth.TryRestoreSessionAsync))?.Id);
        Assert.NotEqual(token, Auth.Api.CurrentToken);
        // The refreshed token must work for a real call.
        await Auth.Api.GetSettingsAsync();

        // Expired, and the server rejects the refresh: the saved session is gone.
        saved = (await store.LoadAsync())!;
        saved.ExpiresAt = 1;
        // When the server refuses the refresh, restore returns null and also deletes the saved
        // session.
        saved.RefreshToken = "not-a-refresh-token";
        await store.SaveAsync(saved);
        Assert.Null(await Auth.TryRestoreSessionAsync());
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task ExpiredToken_On401_IsRefreshedAndTheCallRetried()
    {
        await Stub.SignInAsync(Stub.BrunoEmail, Stub.BrunoPassword);
        var before = Auth.Api.CurrentToken;
        string? announced = null;
        void OnRefreshed(string t) => announced = t;
        Auth.TokenRefreshed += OnRefreshed;
        try
        {
            // Waits past the server's token lifetime so that the next call meets a 401. The call
            // must still succeed by refreshing and retrying, and TokenRefreshed must announce the
            // new token. This test takes at least that lifetime in real time.
            await Task.Delay(TimeSpan.FromSeconds(Stub.TokenTtlSeconds + 1));
            var settings = await Auth.Api.GetSettingsAsync();
            Assert.Equal(2, settings.User?.Id);
        }
        finally
        {
            Auth.TokenRefreshed -= OnRefreshed;
        }
        Assert.NotEqual(before, Auth.Api.CurrentToken);
        Assert.Equal(Auth.Api.CurrentToken, announced);
        Assert.Equal(2, Auth.CurrentUser?.Id);
    }

    [Fact]
    public async Task SignOut_EndsTheSessionAtTheServer()
    {
        await Stub.SignInAsync(Stub.BrunoEmail, Stub.BrunoPassword);
        await Auth.LogoutAsync();

        Assert.Null(Auth.CurrentUser);
        Assert.Null(Auth.Api.CurrentToken);
        Assert.False(File.Exists(SessionFile));
        var sessions = (await Stub.StateAsync()).GetProperty("sessions").EnumerateArray().ToList();
        // The server keeps a record of sessions, and the last one of user 2 must be marked ended.
        Assert.True(sessions.Last(s => s.GetProperty("user_id").GetInt32() == 2).GetProperty("ended").GetBoolean());

        // The server call fails (here no token is left to send it with): the local session still ends.
        await Stub.SignInAsync(Stub.BrunoEmail, Stub.BrunoPassword);
        // With the token cleared, the server call cannot be sent. LogoutAsync must still clear the
        // user and delete the session file.
        Auth.Api.ClearToken();
        await Auth.LogoutAsync();
        Assert.Null(Auth.CurrentUser);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task ServerEndedSession_ForcesLogout_AndReportsIt()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        string? reason = null;
        void OnForced(object? _, string r) => reason = r;
        Auth.ForcedLogout += OnForced;
        try
        {
            // The server revokes user 1's session. The next API call then fails with ApiException
            // and raises ForcedLogout with the server's remark as the reason.
            await Stub.PostAsync("/stub/revoke", new { user_id = 1, remark = "session_revoked" });
            await Assert.ThrowsAsync<ApiException>(() => Auth.Api.GetSettingsAsync());
        }
        finally
        {
            Auth.ForcedLogout -= OnForced;
        }

        Assert.Equal("session_revoked", reason);
        Assert.Null(Auth.CurrentUser);
        Assert.Null(await new TokenStore().LoadAsync());
        // The error report for the forced logout names user 1 and carries the reason code revoked
        // but not the raw remark. The report arrives in the background, so the test polls.
        Assert.True(await Stub.WaitUntilAsync(async () => (await Stub.StateAsync()).GetProperty("error_reports")
            .EnumerateArray().Any(r => r.GetProperty("kind").GetString() == "forced_logout"
                && r.GetProperty("data").GetProperty("reason_code").GetString() == "revoked"
                && !r.GetProperty("data").TryGetProperty("remark", out _)
                && r.GetProperty("user_id").GetInt32() == 1)));
    }

    [Fact]
    public async Task OrgSettings_TrackingTurnedOff_RaisesTrackingDisabled()
    {
        await Stub.SignInAsync(Stub.BrunoEmail, Stub.BrunoPassword);
        // A first refresh with tracking on sets the starting state, so that turning tracking off
        // next is a change.
        await Auth.RefreshSettingsAsync();
        var disabled = 0;
        void OnDisabled(object? _, EventArgs __) => disabled++;
        AppSettingsStore.Instance.TrackingDisabled += OnDisabled;
        try
        {
            await Stub.PostAsync("/stub/settings", new { tracking_status = 0, idle_time = 600 });
            await Auth.RefreshSettingsAsync();
        }
        finally
        {
            AppSettingsStore.Instance.TrackingDisabled -= OnDisabled;
            // The settings are put back with tracking on and the usual idle time, so later tests
            // start from them.
            await Stub.PostAsync("/stub/settings", new { tracking_status = 1, idle_time = 180 });
            await Auth.RefreshSettingsAsync();
        }
        // Exactly one event for the change from on to off.
        Assert.Equal(1, disabled);
    }

    [Fact]
    public async Task Dashboard_HandshakeUrl_IsAcceptedByTheServer()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var url = await Auth.GetDashboardUrlValidatedAsync();

        // The handshake URL opens a dashboard session, and the server answers with the user's
        // name. After sign-out, the same URL is refused with 401, so it only works while the
        // session lives.
        Assert.StartsWith(Stub.Url + "/auth?request=", url);
        using var res = await Stub.Http.GetAsync(url);
        Assert.True(res.IsSuccessStatusCode);
        Assert.Equal("Alice Moreau", await res.Content.ReadAsStringAsync());

        await Auth.LogoutAsync();
        using var after = await Stub.Http.GetAsync(url);
        Assert.Equal(401, (int)after.StatusCode);
    }

    [Fact]
    public async Task DeviceProof_SignsRequests_AndAForgedProofIsRefused()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var proof = new ProofService(new DeviceKeyStore(), ApiService.DefaultBaseUrl);

        // Builds a settings request signed the way the app's calls are. It can optionally replace
        // the X-Device-Proof header with a given value.
        async Task<(int, string)> GetSettings(string? forged)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiService.DefaultBaseUrl + "settings");
            req.Headers.Authorization = new("Bearer", Auth.Api.CurrentToken);
            await proof.SignAsync(req);
            if (forged != null)
            {
                req.Headers.Remove("X-Device-Proof");
                req.Headers.Add("X-Device-Proof", forged);
            }
            using var res = await Stub.Http.SendAsync(req);
            var body = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
            return ((int)res.StatusCode, body.GetProperty("remark").GetString()!);
        }

        Assert.Equal((200, ""), await GetSettings(null));
        // The genuine proof gives 200 with an empty remark. A made-up proof gives 401 with the
        // remark proof_invalid.
        Assert.Equal((401, "proof_invalid"), await GetSettings(Convert.ToBase64String(new byte[64])));
    }
}
