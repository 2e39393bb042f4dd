/*
 * Checks tracking, the offline upload queue, today's floor, clock skew handling and idle reports
 * through the TrackerService singleton. Results are read back from the lists the server exposes in
 * /stub/state: tracks, runs and idle_reports. Tests that sign in let the tracker's own background
 * drains run, so they poll for results with WaitUntilAsync. Queue tests call QuietAsync instead,
 * so only their explicit DrainAsync calls touch the queue. Chunk builds queue entries directly,
 * and Session matches them on the server by their tracking session id.
 */
using System.Text.Json;
using QuariTia.Core.Models;
using QuariTia.Core.Services;
using QuariTia.Tracker.Services;
using Xunit;

namespace QuariTia.Tests;

/// <summary>
/// Tracking, the upload queue and idle reports, through TrackerService and the stand-in server.
/// </summary>
public class TrackerTests
{
    private static readonly TrackerService Tracker = TrackerService.Instance;

    /// <summary>
    /// Reads one snapshot of the named server list without polling, so callers wrap it in
    /// WaitUntilAsync when delivery is asynchronous.
    /// </summary>
    private static async Task<List<JsonElement>> ServerList(string name, Func<JsonElement, bool> match) =>
        (await Stub.StateAsync()).GetProperty(name).EnumerateArray().Where(match).ToList();

    /// <summary>
    /// Uses TryGetProperty so that rows stored without a session id simply do not match, instead of
    /// throwing.
    /// </summary>
    private static bool Session(JsonElement e, string id) =>
        e.TryGetProperty("tracking_session_id", out var s) && s.GetString() == id;

    /// <summary>
    /// Builds a 60-second chunk for project 10 that ends at endUtc. For example, an end of now+200
    /// s gives a start of now+140 s, so both stamps lie in the future.
    /// </summary>
    private static TrackPayload Chunk(string session, DateTime endUtc) => new()
    {
        ProjectId = 10,
        TimeInSeconds = 60,
        StartedAt = endUtc.AddSeconds(-60).ToString("o"),
        EndedAt = endUtc.ToString("o"),
        TrackingSessionId = session,
    };

    [Fact]
    public async Task StartThenStop_DeliversAChunkTheServerStores_AndRaisesToday()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        // Only tracks that start after this moment count, which hides user 1's tracks from earlier
        // tests.
        var since = DateTime.UtcNow.AddSeconds(-1).ToString("o");
        await Tracker.StartAsync(10, 1000, "Website Redesign", "Wireframes");
        Assert.True(Tracker.IsTracking);
        Assert.Equal((10, 1000), (Tracker.TrackingProjectId, Tracker.TrackingTaskId));
        // Lets more than a second pass, so the tracked time recorded for the task is above zero.
        await Task.Delay(1600);
        await Tracker.StopAsync();

        Assert.False(Tracker.IsTracking);
        Assert.Null(Tracker.TrackingProjectId);
        bool Mine(JsonElement t) => t.GetProperty("user_id").GetInt32() == 1
            && string.CompareOrdinal(t.GetProperty("started_at").GetString(), since) > 0;
        Assert.True(await Stub.WaitUntilAsync(async () => (await ServerList("tracks", Mine)).Count == 1));
        var stored = (await ServerList("tracks", Mine)).Single();
        Assert.Equal(("stored", 1000), (stored.GetProperty("status").GetString(), stored.GetProperty("task_id").GetInt32()));
        Assert.True(await Stub.WaitUntilAsync(() => Tracker.Queue.Count == 0));
        Assert.NotEmpty(await ServerList("runs", r => r.GetProperty("project_id").GetInt32() == 10));
        // Today's floor for user 1 must cover at least the stored chunk's seconds, and the
        // per-task rows are keyed by the task id as a string.
        var day = TrackerService.DayKey(DateTime.UtcNow);
        Assert.True(TodayFloorStore.Instance.Read(day, 1) >= stored.GetProperty("time_in_seconds").GetInt32());
        Assert.True(TodayFloorStore.Instance.ReadRows(day, 1).Tasks["1000"] > 0);
    }

    [Fact]
    public async Task ProjectsAndTasks_ReturnWhatTheListsShow()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var projects = await AuthService.Instance.Api.GetProjectsAsync();
        // Ids are sorted first because the order of the returned projects is not part of the
        // check.
        Assert.Equal(new[] { 10, 11 }, projects.Projects.Select(p => p.Id).OrderBy(id => id));
        Assert.Equal("Mobile App", projects.Projects.Single(p => p.Id == 11).Title);
        Assert.NotNull(projects.Projects.Single(p => p.Id == 10).RecentActivityAt);

        var tasks = await AuthService.Instance.Api.GetTasksAsync(10);
        Assert.Equal(4, tasks.Tasks.Count);
        Assert.Equal(new[] { ("Design", 2), ("Build", 1) }, tasks.Sections.Select(s => (s.Name, s.TasksCount)));
        Assert.Equal(100, tasks.Tasks.Single(t => t.Title == "Wireframes").SectionId);
        // Project 12 is not in this user's list, and asking for its tasks must surface as an
        // ApiException.
        await Assert.ThrowsAsync<ApiException>(() => AuthService.Instance.Api.GetTasksAsync(12));
    }

    [Fact]
    public async Task FutureStampedChunk_IsArchived_AndRequeuedOnceServerTimePassesIt()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var session = Guid.NewGuid().ToString();
        await Tracker.Queue.EnqueueAsync(Chunk(session, DateTime.UtcNow.AddSeconds(200)));
        // Either this drain or one started by the tracker's timer may send the chunk, so the check
        // below waits on server state instead of relying on this call.
        await Tracker.DrainAsync();

        // A drain of the tracker's own timer may hold the queue and deliver the chunk instead.
        Task<List<JsonElement>> Sent() => ServerList("tracks", t => Session(t, session));
        Assert.True(await Stub.WaitUntilAsync(async () => (await Sent()).Count == 1 && Tracker.Queue.Count == 0));
        // The server keeps the chunk with the reason future_timestamp, and the queue still ends up
        // empty.
        Assert.Equal("future_timestamp", (await Sent())[0].GetProperty("reason").GetString());

        try
        {
            // The server's clock now reads five minutes later than this machine's: the chunk goes
            // back, but only in the session of the user who tracked it, not in another user's.
            foreach (var (email, password) in new[] { (Stub.BrunoEmail, Stub.BrunoPassword), (Stub.AliceEmail, Stub.AlicePassword) })
            {
                await Stub.SignInAsync(email, password);
                // Five reports of a server clock 300 s ahead put the chunk's end (now+200 s) in
                // the server's past, so a drain may send it again. The second account drains
                // first, then user 1.
                for (var i = 0; i < 5; i++) ClockSkew.Report(DateTimeOffset.UtcNow.AddSeconds(300));
                await Tracker.DrainAsync();
            }
            Assert.True(await Stub.WaitUntilAsync(async () => (await Sent()).Count >= 2));
            // Every copy of this session on the server belongs to user 1, so the second account's
            // drain never resent it.
            Assert.All(await Sent(), t => Assert.Equal(1, t.GetProperty("user_id").GetInt32()));
        }
        finally
        {
            // Reports the server clock as matching this machine's again, so no skew carries into
            // later tests.
            for (var i = 0; i < 5; i++) ClockSkew.Report(DateTimeOffset.UtcNow);
        }
    }

    [Fact]
    public async Task FailingUpload_BacksOff_AndKeepsTheOrder()
    {
        var queue = Tracker.Queue;
        await Stub.QuietAsync();
        await queue.EnqueueAsync(Chunk("first", DateTime.UtcNow.AddMinutes(-5)));
        await queue.EnqueueAsync(Chunk("second", DateTime.UtcNow.AddMinutes(-4)));
        var tried = new List<string?>();
        Task<OfflineTrackQueue.UploadResult> Fail(TrackPayload p)
        {
            tried.Add(p.TrackingSessionId);
            return Task.FromResult(OfflineTrackQueue.UploadResult.Retry);
        }
        try
        {
            // The failing upload returns Retry. Only "first" is tried, so the drain stops at the
            // failure and "second" never goes ahead of it.
            await queue.DrainAsync(Fail);
            Assert.Equal(new[] { "first" }, tried);
            // An immediate second drain tries nothing because of the backoff. Both chunks stay
            // queued and the sync status shows Error.
            await queue.DrainAsync(Fail);
            Assert.Single(tried);
            Assert.Equal(2, queue.Count);
            Assert.Equal(SyncStatus.Phase.Error, SyncStatus.Instance.Current().Phase);
        }
        finally
        {
            await queue.ClearAllAsync();
        }
    }

    [Fact]
    public async Task ParkedChunks_ReturnOnlyForTheirOwnUser()
    {
        var queue = Tracker.Queue;
        await Stub.QuietAsync();
        await queue.EnqueueAsync(Chunk("parked", DateTime.UtcNow.AddMinutes(-5)));

        // Parked chunks leave the live count. Unparking for user 2 brings nothing back, and only
        // unparking for user 1 restores the chunk.
        await queue.ParkAllAsync(1);
        Assert.Equal(0, queue.Count);
        await queue.UnparkAsync(2);
        Assert.Equal(0, queue.Count);
        await queue.UnparkAsync(1);
        Assert.Equal(1, queue.Count);
        await queue.ClearAllAsync();
    }

    [Fact]
    public async Task IdleStretch_PausesAndReports_OrQueuesTheReportUntilItCanBeSent()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        // The server's idle time is lowered and the settings are pulled again, so a last input 5 s
        // old counts as idle. The finally block puts back 180.
        await Stub.PostAsync("/stub/settings", new { idle_time = 2 });
        await AuthService.Instance.RefreshSettingsAsync();
        var idled = 0;
        void OnIdle(object? _, EventArgs __) => idled++;
        Tracker.IdleStarted += OnIdle;
        try
        {
            // A fresh last input keeps the new tracking from going idle at once.
            LastInput.Set(DateTime.UtcNow);
            await Tracker.StartAsync(11, null, "Mobile App", null);
            async Task GoIdleAndBack()
            {
                LastInput.Set(DateTime.UtcNow.AddSeconds(-5));
                Assert.True(await Stub.WaitUntilAsync(() => !Tracker.IsTracking));
                LastInput.Set(DateTime.UtcNow);
                Assert.True(await Stub.WaitUntilAsync(() => Tracker.IsTracking));
            }
            Task<List<JsonElement>> Reports() => ServerList("idle_reports",
                r => r.GetProperty("user_id").GetInt32() == 1 && r.GetProperty("project_id").GetInt32() == 11);

            await GoIdleAndBack();
            Assert.Equal(1, idled);
            Assert.True(await Stub.WaitUntilAsync(async () => (await Reports()).Count == 1));
            // The report is marked resumed because input came back and tracking restarted.
            Assert.True((await Reports())[0].GetProperty("resumed").GetBoolean());

            // Undeliverable (no session token): the report waits in the queue for the next drain.
            var token = AuthService.Instance.Api.CurrentToken!;
            // Without a token the second report cannot be sent, and the pause below gives a failed
            // send time to happen. The server still holds only one report.
            AuthService.Instance.Api.ClearToken();
            await GoIdleAndBack();
            await Task.Delay(500);
            Assert.Single(await Reports());
            AuthService.Instance.Api.SetToken(token);
            // With the token back, this drain sends the queued report.
            await Tracker.DrainAsync();
            Assert.True(await Stub.WaitUntilAsync(async () => (await Reports()).Count == 2));
        }
        finally
        {
            Tracker.IdleStarted -= OnIdle;
            await Tracker.StopAsync();
            await Stub.PostAsync("/stub/settings", new { idle_time = 180 });
            await AuthService.Instance.RefreshSettingsAsync();
        }
    }
}
