/*
 * Checks how the socket client and the tracker react to server pushes, and what the client reports
 * back over the socket. Events go out through the /stub/emit endpoint, and what the client sent is
 * read back from the socket_events list in /stub/state. Each test calls ConnectAsync first. In
 * finally blocks, each test unhooks its handlers, stops tracking and disconnects, so the shared
 * singletons start clean for the next test.
 */
using System.Text.Json;
using QuariTia.Core.Services;
using QuariTia.Tracker.Services;
using Xunit;

namespace QuariTia.Tests;

/// <summary>
/// The live socket against the stand-in server: play/pause reports and system:event handling.
/// </summary>
public class SocketTests
{
    private static readonly TrackerService Tracker = TrackerService.Instance;
    private static readonly SocketService Socket = SocketService.Instance;

    /// <summary>
    /// Signs Alice in and then restores the session, so the socket is not inside the 12 s window in
    /// which a LOGOUT_USER counts as the echo of our own login.
    /// </summary>
    private static async Task ConnectAsync()
    {
        await Stub.SignInAsync(Stub.AliceEmail, Stub.AlicePassword);
        var store = new TokenStore();
        var session = await store.LoadAsync();
        await AuthService.Instance.LogoutAsync(notifyServer: false);
        await store.SaveAsync(session!);
        await Stub.WithSettingsPullAsync(AuthService.Instance.TryRestoreSessionAsync);
        await Socket.ConnectAsync(AuthService.Instance.Api.CurrentToken!);
        Assert.True(await Stub.WaitUntilAsync(() => Socket.IsConnected));
    }

    /// <summary>
    /// The anonymous type is serialized with an "event" key, since @ only escapes the C# keyword.
    /// Events are addressed to user 1, the account that ConnectAsync signs in.
    /// </summary>
    private static Task Emit(string type, object payload) =>
        Stub.PostAsync("/stub/emit", new { user_id = 1, @event = new { type, payload } });

    /// <summary>
    /// Polls the server's state every 100 ms for up to 10 s until a socket event with this name
    /// also satisfies the predicate. It returns false on timeout, so the Assert around it fails
    /// instead of hanging.
    /// </summary>
    private static async Task<bool> ServerGot(string name, Func<JsonElement, bool> match) =>
        await Stub.WaitUntilAsync(async () => (await Stub.StateAsync()).GetProperty("socket_events").EnumerateArray()
            .Any(e => e.GetProperty("event").GetString() == name && match(e)));

    [Fact]
    public async Task Socket_ReportsPlayAndPause_AndTaskUnassignedStopsTracking()
    {
        await ConnectAsync();
        try
        {
            // Taken one second before tracking starts, so the pause check below can tell this
            // test's pause from any pause an earlier test left in socket_events. The check
            // compares the strings ordinally, which orders round-trip timestamps of the same form
            // by time.
            var mark = DateTime.UtcNow.AddSeconds(-1).ToString("o");
            await Tracker.StartAsync(10, 1001, "Website Redesign", "Colour palette");
            Assert.True(await ServerGot("tracker:play", e =>
                e.GetProperty("payload").GetProperty("taskId").GetInt32() == 1001
                && e.GetProperty("payload").GetProperty("projectTitle").GetString() == "Website Redesign"));

            // Unassigning the task being tracked has to stop tracking, and stopping is what sends
            // tracker:pause.
            await Emit("TASK_UNASSIGNED", new { taskId = 1001 });
            Assert.True(await Stub.WaitUntilAsync(() => !Tracker.IsTracking));
            Assert.True(await ServerGot("tracker:pause", e => string.CompareOrdinal(e.GetProperty("at").GetString(), mark) > 0));
        }
        finally
        {
            // Runs even after a failed assertion, so no tracking session or socket leaks into the
            // next test.
            await Tracker.StopAsync();
            await Socket.DisconnectAsync();
        }
    }

    [Fact]
    public async Task SystemEvents_StopRefreshNotifyAndTakeOver_AsTheirTypeSays()
    {
        await ConnectAsync();
        var refreshes = 0;
        var notes = new List<(string Title, string Body)>();
        var takeovers = 0;
        void OnRefresh() => refreshes++;
        // Handlers may run off the test thread, so the list is only touched under its own lock,
        // both here and in Noted.
        void OnNote(string title, string body, string? _) { lock (notes) notes.Add((title, body)); }
        void OnTakeover() => takeovers++;
        bool Noted(string title, string body) { lock (notes) return notes.Contains((title, body)); }
        Socket.ProjectsRefreshRequested += OnRefresh;
        Socket.NotificationRequested += OnNote;
        Socket.SessionTakeover += OnTakeover;
        try
        {
            // Another project unassigned: the list refreshes, tracking goes on.
            await Tracker.StartAsync(11, 1100, "Mobile App", "Store listing");
            // Project 10 is not the one being tracked (11), so only the project list refreshes.
            // Unassigning 11 next stops tracking.
            await Emit("PROJECT_UNASSIGNED", new { unassignedProjectId = 10 });
            Assert.True(await Stub.WaitUntilAsync(() => refreshes == 1));
            Assert.True(Tracker.IsTracking);
            await Emit("PROJECT_UNASSIGNED", new { unassignedProjectId = 11 });
            Assert.True(await Stub.WaitUntilAsync(() => !Tracker.IsTracking));

            await Tracker.StartAsync(11, 1100, "Mobile App", "Store listing");
            // Completing the tracked task stops tracking, and the notification body quotes the
            // task title from the payload.
            await Emit("BOARD_TASK_COMPLETED", new { taskId = 1100, completed = true, taskTitle = "Store listing" });
            Assert.True(await Stub.WaitUntilAsync(() => !Tracker.IsTracking));
            Assert.True(await Stub.WaitUntilAsync(() => Noted("Task completed", "\"Store listing\" was marked as completed. Tracking has been paused.")));

            // PROJECT_ASSIGNED passes the payload's title and body straight through as the
            // notification.
            await Emit("PROJECT_ASSIGNED", new { title = "New project", body = "You were added to Docs." });
            Assert.True(await Stub.WaitUntilAsync(() => Noted("New project", "You were added to Docs.")));

            // The first LOGOUT_USER names this machine's own device id and must raise no takeover.
            // Only the second, from another device, counts.
            await Emit("LOGOUT_USER", new { newDeviceId = new DeviceKeyStore().DeviceId });
            await Emit("LOGOUT_USER", new { newDeviceId = "another-device" });
            Assert.True(await Stub.WaitUntilAsync(() => takeovers == 1));
            // Waits a little longer, so a late takeover from the first event would still show up
            // as a count of 2.
            await Task.Delay(300);
            Assert.Equal(1, takeovers);
        }
        finally
        {
            // Unsubscribing keeps these closures from counting events raised by later tests on the
            // same singleton.
            Socket.ProjectsRefreshRequested -= OnRefresh;
            Socket.NotificationRequested -= OnNote;
            Socket.SessionTakeover -= OnTakeover;
            await Tracker.StopAsync();
            await Socket.DisconnectAsync();
        }
    }
}
