/*
 * Checks the Core rules directly on the shared singletons and user data files. These are how
 * server settings merge and clamp, how preference files load, how clock skew is judged, the sync
 * status texts, today's floor rows, migration of stored session and device key files, and reading
 * the first error from a response. Tests that change shared settings, skew samples or files put
 * them back in finally blocks, so later tests start from the usual values.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using QuariTia.Core;
using QuariTia.Core.Models;
using QuariTia.Core.Services;
using Xunit;

namespace QuariTia.Tests;

/// <summary>
/// The rules the Core jobs rest on: settings, preferences, clock skew, sync messages, day floors,
/// stored-file migrations and the response envelope.
/// </summary>
public class CoreRuleTests
{
    [Fact]
    public void AppSettings_UserValuesWin_BlurClamped_AbsentFlagsKept_DisableFiresOnTransition()
    {
        var store = AppSettingsStore.Instance;
        var disabled = 0;
        void OnDisabled(object? _, EventArgs __) => disabled++;
        store.TrackingDisabled += OnDisabled;
        try
        {
            // User values beat organisation values even when they are lower: idle 90 over 300 and
            // blur 0 over 20. A false screenshot status is applied.
            store.Apply(new AppSettings { IdleTime = 300, ScreenshotBlur = 20, ScreenshotStatus = false,
                User = new User { IdleTime = 90, ScreenshotBlur = 0 } });
            Assert.Equal(90, store.IdleTime);
            Assert.Equal(0, store.ScreenshotBlur);
            Assert.False(store.ScreenshotStatus);

            // Out-of-range values fall back or are clamped: idle 0 gives 180, screenshot time -1
            // gives 300, and blur 150 is capped at 100. ScreenshotStatus is not set here and keeps
            // the earlier false.
            store.Apply(new AppSettings { IdleTime = 0, ScreenshotTime = -1, ScreenshotBlur = 150, TrackingStatus = 0,
                User = new User { IdleTime = 0 } });
            Assert.Equal(180, store.IdleTime);
            Assert.Equal(300, store.ScreenshotTime);
            Assert.Equal(100, store.ScreenshotBlur);
            Assert.False(store.ScreenshotStatus);
            // A second TrackingStatus of 0 raises nothing new. Only the change into disabled
            // counts, so the two applies give one event.
            store.Apply(new AppSettings { TrackingStatus = 0 });
            Assert.Equal(1, disabled);
        }
        finally
        {
            store.TrackingDisabled -= OnDisabled;
            // Screenshot status is set back to true for later tests.
            store.Apply(new AppSettings { ScreenshotStatus = true });
        }
    }

    [Fact]
    public void Preferences_LoadClampsMinutes_AndKeepsDefaultsForMissingKeys()
    {
        var prefs = AppPreferencesStore.Instance;
        var file = Path.Combine(AppConfig.UserDataDir, "settings.json");
        // Load is private, so it is called through reflection to reread the file just written.
        var load = typeof(AppPreferencesStore).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Directory.CreateDirectory(AppConfig.UserDataDir);
        try
        {
            // 30 minutes is clamped to 5, the given closeToTray is used, and the missing notify
            // key keeps its default of true.
            File.WriteAllText(file, "{\"noActivityAlertMinutes\": 30, \"closeToTray\": false}");
            load.Invoke(prefs, null);
            Assert.Equal(5, prefs.NoActivityAlertMinutes);
            Assert.False(prefs.CloseToTray);
            Assert.True(prefs.NotifyTaskCompleted);

            // 0 is raised to 1. closeToTray is missing now and is back at its default of true, so
            // each load starts from the defaults.
            File.WriteAllText(file, "{\"noActivityAlertMinutes\": 0}");
            load.Invoke(prefs, null);
            Assert.Equal(1, prefs.NoActivityAlertMinutes);
            Assert.True(prefs.CloseToTray);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task ClockSkew_MedianIgnoresOneOutlier_AheadHeldUntilLocalStepFixesIt()
    {
        await Stub.QuietAsync();
        // Each value is how many seconds the local clock is ahead, given as a server time that far
        // behind local now.
        void Feed(params double[] aheadSeconds)
        {
            foreach (var s in aheadSeconds) ClockSkew.Report(DateTimeOffset.UtcNow.AddSeconds(-s));
        }
        try
        {
            // The median of 1, 2, 400, 3 and 4 is 3, so a single outlier does not mark the clock
            // as ahead.
            Feed(1, 2, 400, 3, 4);
            Assert.False(ClockSkew.IsAhead);

            Feed(400, 400, 400);
            // After three more 400-second samples the clock counts as ahead and sync status
            // reports the skew. Comparisons then use a now about 400 seconds earlier.
            Assert.True(ClockSkew.IsAhead);
            Assert.True(SyncStatus.Instance.Current().ClockSkewed);
            Assert.InRange(ServerClock.ComparisonUtcNow, DateTime.UtcNow.AddSeconds(-405), DateTime.UtcNow.AddSeconds(-395));

            // A local clock step of -395 seconds is taken as fixing the lead, so both the ahead
            // flag and the skew status clear.
            ClockSkew.ApplyLocalStep(-395);
            Assert.False(ClockSkew.IsAhead);
            Assert.False(SyncStatus.Instance.Current().ClockSkewed);
        }
        finally
        {
            // Zero-lead samples reset the skew for later tests.
            Feed(0, 0, 0, 0, 0);
        }
    }

    [Fact]
    public async Task SyncStatus_MessagesFollowTheCounts()
    {
        await Stub.QuietAsync();
        var sync = SyncStatus.Instance;
        sync.Progress(3, 2, 0);
        // 2 of 3 rounds to 67%.
        Assert.Equal("Syncing offline activity… 67%", sync.Current().Message);
        sync.Progress(5, 4, 3);
        Assert.Equal(0, sync.Current().Pending);

        sync.EndRun(0, 0, 0, 0);
        // A run with no items reads as idle, and one where all items are done reads as success.
        // Failures and retries are reported separately, and with no retries the failed items are
        // said to be skipped.
        Assert.Equal((SyncStatus.Phase.Idle, "Nothing to sync."), (sync.Current().Phase, sync.Current().Message));
        sync.EndRun(3, 3, 0, 0);
        Assert.Equal(SyncStatus.Phase.Success, sync.Current().Phase);
        sync.EndRun(5, 2, 1, 2);
        Assert.Equal("1 item(s) failed and 2 item(s) will retry automatically.", sync.Current().Message);
        sync.EndRun(5, 4, 1, 0);
        Assert.Equal("1 item(s) failed and were skipped.", sync.Current().Message);
    }

    [Fact]
    public async Task TodayFloor_RowsOnlyRise_NewDayStartsOver_RebaseAndReconcileOverwrite()
    {
        await Stub.QuietAsync();
        var floor = TodayFloorStore.Instance;
        // The arguments after day and user are the day total, a project id and its seconds, and a
        // task id and its seconds. The second call is lower for all three, and every row keeps its
        // higher value.
        floor.BumpScoped("2000-01-01", 99, 300, 10, 300, 1000, 120);
        floor.BumpScoped("2000-01-01", 99, 200, 10, 100, 1000, 0);
        Assert.Equal(300, floor.Read("2000-01-01", 99));
        var (projects, tasks) = floor.ReadRows("2000-01-01", 99);
        Assert.Equal((300, 120), (projects["10"], tasks["1000"]));
        // Rows are per user, so user 98 reads 0.
        Assert.Equal(0, floor.Read("2000-01-01", 98));

        // Rebase overwrites instead of raising: the total goes from 300 to 50 and project 10 goes
        // from 300 to 0.
        floor.RebaseScoped("2000-01-01", 99, 50, 10, 0, null, 0);
        Assert.Equal(50, floor.Read("2000-01-01", 99));
        Assert.Equal(0, floor.ReadRows("2000-01-01", 99).Projects["10"]);

        // Reconcile sets project rows to the given values, even below the current row. A -1 entry
        // leaves no row.
        floor.ReconcileRows("2000-01-01", 99, new Dictionary<string, int> { ["10"] = 70, ["11"] = -1 }, null);
        projects = floor.ReadRows("2000-01-01", 99).Projects;
        Assert.Equal(70, projects["10"]);
        Assert.False(projects.ContainsKey("11"));

        // A bump for a new day drops the earlier day: its total reads 0, and the new day has no
        // project rows.
        floor.Bump("2000-01-02", 99, 10);
        Assert.Equal(0, floor.Read("2000-01-01", 99));
        Assert.Empty(floor.ReadRows("2000-01-02", 99).Projects);
    }

    [Fact]
    public async Task TokenStore_MigratesPlainSession_ToProtected()
    {
        await Stub.QuietAsync();
        var file = Path.Combine(AppConfig.UserDataDir, "session.json");
        Directory.CreateDirectory(AppConfig.UserDataDir);
        // A session written as plain JSON still loads. Loading rewrites it in protected form, and
        // a second load reads the rewritten file.
        File.WriteAllText(file, JsonSerializer.Serialize(new StoredSession { AccessToken = "plain-access", ExpiresAt = 5 }));

        var loaded = await new TokenStore().LoadAsync();
        Assert.Equal("plain-access", loaded?.AccessToken);
        Assert.DoesNotContain("plain-access", File.ReadAllText(file));
        Assert.Equal(5, (await new TokenStore().LoadAsync())?.ExpiresAt);

        // Unreadable content loads as null rather than throwing. Clear is then called so later
        // tests do not meet it.
        File.WriteAllText(file, "not protected data");
        Assert.Null(await new TokenStore().LoadAsync());
        new TokenStore().Clear();
    }

    [Fact]
    public void DeviceKey_V1FileMigratesToProtectedV2_UnreadableSeedGivesNewIdentity()
    {
        var file = Path.Combine(AppConfig.UserDataDir, "device-auth-dotnet.json");
        var backup = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            // A version 1 file is built by hand. It holds a random Ed25519 seed, a key id that is
            // the lowercase hex SHA-256 of the public key, the public key in unpadded base64url,
            // and the seed in plain base64.
            var seed = RandomNumberGenerator.GetBytes(32);
            var pub = new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey();
            var v1 = new Dictionary<string, string>
            {
                ["device_id"] = "device-v1",
                ["key_id"] = Convert.ToHexString(SHA256.HashData(pub.GetEncoded())).ToLowerInvariant(),
                ["public_key"] = Convert.ToBase64String(pub.GetEncoded()).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                ["private_seed"] = Convert.ToBase64String(seed),
            };
            Directory.CreateDirectory(AppConfig.UserDataDir);
            File.WriteAllText(file, JsonSerializer.Serialize(v1));

            // Loading keeps the device id and the same key, since a signature made now verifies
            // under the public key of the v1 seed.
            var keys = new DeviceKeyStore();
            Assert.Equal("device-v1", keys.DeviceId);
            var message = "c.n.GET./api/settings"u8.ToArray();
            var verifier = new Ed25519Signer();
            verifier.Init(false, pub);
            verifier.BlockUpdate(message, 0, message.Length);
            Assert.True(verifier.VerifySignature(keys.Sign(message)));

            // The file is rewritten as v2 with the seed no longer in plain base64, and a fresh
            // load still gives the same id.
            var onDisk = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;
            Assert.Equal("v2", onDisk["v"]);
            Assert.NotEqual(v1["private_seed"], onDisk["private_seed"]);
            Assert.Equal("device-v1", new DeviceKeyStore().DeviceId);

            // A seed that cannot be unprotected does not fail the load; it gives a new identity
            // with a different device id.
            onDisk["private_seed"] = Convert.ToBase64String(new byte[40]);
            File.WriteAllText(file, JsonSerializer.Serialize(onDisk));
            Assert.NotEqual("device-v1", new DeviceKeyStore().DeviceId);
        }
        finally
        {
            // The earlier device file is put back, or the test file is removed if there was none.
            if (backup is null) File.Delete(file); else File.WriteAllText(file, backup);
        }
    }

    [Fact]
    public void FirstError_TakesTheFirstStringOfMessageError()
    {
        // Only the first string inside message.error counts, and non-strings are skipped. A flat
        // string, a text message or no message at all gives null.
        string? First(string json) => JsonSerializer.Deserialize<ApiResponse<object>>(json)!.FirstError();

        Assert.Equal("b", First("{\"message\":{\"error\":[1,\"b\",\"c\"]}}"));
        Assert.Null(First("{\"message\":{\"error\":\"flat\"}}"));
        Assert.Null(First("{\"message\":\"text\"}"));
        Assert.Null(First("{\"status\":\"error\"}"));
    }
}
