/*
 * Defines JSON data shapes for System.Text.Json, each property mapped to a snake_case key through
 * JsonPropertyName. Responses are wrapped in ApiResponse<T>, where Status gives the outcome,
 * Message holds raw error details and Data carries a payload such as ProjectsPayload,
 * TasksPayload, SingleTaskPayload, AppSettings or BatchTrackData. Tracking data is shaped as
 * TrackPayload, which nests per-minute MinuteBucketPayload entries, and idle periods as
 * IdleTrackRequest. Fields marked AllowReadingFromString accept a number written either bare or
 * quoted.
 */
using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

public class ProjectTask
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("project_id")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Both 3600 and "3600" deserialize to 3600, while a non-numeric string throws JsonException.
    /// </summary>
    [JsonPropertyName("total_work_time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int TotalWorkTime { get; set; }

    /// <summary>
    /// Timestamps stay as raw strings and are not parsed here, so their format is whatever the JSON
    /// holds; each is null when the key is absent or null.
    /// </summary>
    [JsonPropertyName("last_started_at")]
    public string? LastStartedAt { get; set; }

    [JsonPropertyName("archived_at")]
    public string? ArchivedAt { get; set; }

    [JsonPropertyName("completed_at")]
    public string? CompletedAt { get; set; }

    [JsonPropertyName("my_completed_at")]
    public string? MyCompletedAt { get; set; }

    /// <summary>
    /// Null when the key is absent or null.
    /// </summary>
    [JsonPropertyName("section_id")]
    public int? SectionId { get; set; }

    /// <summary>
    /// Defaults to empty so that a missing key yields "" rather than null.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// The initializers apply only when a key is absent, so an empty object gives TrackingStatus 1,
/// IdleTime 180 and ScreenshotTime 300.
/// </summary>
public class AppSettings
{
    [JsonPropertyName("tracking_status")]
    public int TrackingStatus { get; set; } = 1;
    [JsonPropertyName("idle_time")]
    public int IdleTime { get; set; } = 180;
    [JsonPropertyName("screenshot_time")]
    public int ScreenshotTime { get; set; } = 300;
    /// <summary>
    /// Nullable and string-tolerant, so absent gives null and "5" gives 5.
    /// </summary>
    [JsonPropertyName("screenshot_blur")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? ScreenshotBlur { get; set; }
    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = string.Empty;
    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }
    [JsonPropertyName("screenshot_status")]
    public bool? ScreenshotStatus { get; set; }
    [JsonPropertyName("screenshot_alert")]
    public bool? ScreenshotAlert { get; set; }
    [JsonPropertyName("user")]
    public User? User { get; set; }
}

public class SingleTaskPayload
{
    [JsonPropertyName("task")]
    public ProjectTask? Task { get; set; }
}

public class ProjectsPayload
{
    [JsonPropertyName("projects")]
    public List<Project> Projects { get; set; } = new();
    /// <summary>
    /// Accepts a quoted number as well as a bare one.
    /// </summary>
    [JsonPropertyName("today_times")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int TodayTimes { get; set; }
}

public class TasksPayload
{
    [JsonPropertyName("tasks")]
    public List<ProjectTask> Tasks { get; set; } = new();
    [JsonPropertyName("sections")]
    public List<TaskSection> Sections { get; set; } = new();
    [JsonPropertyName("can_manage_tasks")]
    public bool CanManageTasks { get; set; }
}

/// <summary>
/// Message is kept as an untyped JsonElement because its shape is not fixed, and FirstError digs
/// into it; the nullable flags let a missing key be told apart from false.
/// </summary>
public class ApiResponse<T>
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("remark")]
    public string Remark { get; set; } = string.Empty;
    [JsonPropertyName("data")]
    public T? Data { get; set; }
    [JsonPropertyName("message")]
    public System.Text.Json.JsonElement? Message { get; set; }
    [JsonPropertyName("timezone")]
    public string? Timezone { get; set; }
    [JsonPropertyName("suspended")]
    public bool? Suspended { get; set; }
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }
    [JsonPropertyName("screenshot_status")]
    public bool? ScreenshotStatus { get; set; }
    [JsonPropertyName("screenshot_alert")]
    public bool? ScreenshotAlert { get; set; }
    /// <summary>
    /// Exact, case-sensitive comparison, so "Success" or an empty status counts as failure.
    /// </summary>
    public bool IsSuccess => Status == "success";

    /// <summary>
    /// Returns the first string inside Message.error, otherwise null; for example {"error":[1,"Bad
    /// token","x"]} gives "Bad token", while a Message that is a plain string, or an error that is
    /// not an array, gives null.
    /// </summary>
    public string? FirstError()
    {
        // Matches only when Message has a value whose kind is Object, and binds that value to m.
        if (Message is not { ValueKind: System.Text.Json.JsonValueKind.Object } m)
            return null;
        if (!m.TryGetProperty("error", out var arr)) return null;
        if (arr.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        // Non-string items such as numbers or nested objects are skipped, not converted.
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                return item.GetString();
        }
        return null;
    }
}

/// <summary>
/// Has no string number handling, so each count must arrive as a bare JSON number.
/// </summary>
public class MinuteBucketPayload
{
    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = "";
    [JsonPropertyName("ended_at")]
    public string EndedAt { get; set; } = "";
    [JsonPropertyName("keyboard")]
    public int Keyboard { get; set; }
    [JsonPropertyName("mouse")]
    public int Mouse { get; set; }
    [JsonPropertyName("overall")]
    public int Overall { get; set; }
    [JsonPropertyName("tracked")]
    public int Tracked { get; set; }
    [JsonPropertyName("input_tracked")]
    public int InputTracked { get; set; }
    [JsonPropertyName("total_time")]
    public int TotalTime { get; set; }
}

public class TrackPayload
{
    [JsonPropertyName("project_id")]
    public int? ProjectId { get; set; }
    [JsonPropertyName("task_id")]
    public int? TaskId { get; set; }
    [JsonPropertyName("time_in_seconds")]
    public int TimeInSeconds { get; set; }
    [JsonPropertyName("total_time")]
    public int TotalTime { get; set; }
    [JsonPropertyName("mouse_counts")]
    public int MouseCounts { get; set; }
    [JsonPropertyName("keyboard_counts")]
    public int KeyboardCounts { get; set; }
    [JsonPropertyName("subtract_seconds")]
    public int SubtractSeconds { get; set; }
    [JsonPropertyName("tracked")]
    public int Tracked { get; set; }
    [JsonPropertyName("input_tracked")]
    public int InputTracked { get; set; }
    [JsonPropertyName("overall")]
    public int Overall { get; set; }
    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = "";
    [JsonPropertyName("ended_at")]
    public string EndedAt { get; set; } = "";
    [JsonPropertyName("tracking_session_id")]
    public string? TrackingSessionId { get; set; }
    [JsonPropertyName("prev_hash")]
    public string? PrevHash { get; set; }
    [JsonPropertyName("chunk_hash")]
    public string? ChunkHash { get; set; }
    [JsonPropertyName("activity_minutes")]
    public List<MinuteBucketPayload>? ActivityMinutes { get; set; }
    [JsonPropertyName("apps")]
    public List<TrackApp>? Apps { get; set; }
    [JsonPropertyName("urls")]
    public List<TrackUrl>? Urls { get; set; }
    /// <summary>
    /// Excluded from JSON in both directions, so serializing leaves screenshots out and
    /// deserializing never fills them.
    /// </summary>
    [JsonIgnore]
    public List<TrackScreenshotAttachment>? Screenshots { get; set; }
}

/// <summary>
/// Both timestamps default to empty strings when unset.
/// </summary>
public class IdleTrackRequest
{
    [JsonPropertyName("project_id")]
    public int? ProjectId { get; set; }
    [JsonPropertyName("task_id")]
    public int? TaskId { get; set; }
    [JsonPropertyName("time_in_seconds")]
    public int TimeInSeconds { get; set; }
    [JsonPropertyName("resumed")]
    public bool Resumed { get; set; }
    [JsonPropertyName("idle_started_at")]
    public string IdleStartedAt { get; set; } = "";
    [JsonPropertyName("idle_ended_at")]
    public string IdleEndedAt { get; set; } = "";
}

public class BatchTrackData
{
    [JsonPropertyName("processed")]
    public int Processed { get; set; }
    [JsonPropertyName("stored")]
    public int Stored { get; set; }
    [JsonPropertyName("ignored")]
    public int Ignored { get; set; }
    [JsonPropertyName("failed")]
    public int Failed { get; set; }
    [JsonPropertyName("todaysTime")]
    public int? TodaysTime { get; set; }
    [JsonPropertyName("chain_hash")]
    public string? ChainHash { get; set; }
    /// <summary>
    /// Non-nullable JsonElement, so when the key is absent it stays default with ValueKind
    /// Undefined; check ValueKind before reading it.
    /// </summary>
    [JsonPropertyName("resetNow")]
    public System.Text.Json.JsonElement ResetNow { get; set; }
    [JsonPropertyName("items")]
    public List<BatchTrackItem> Items { get; set; }
}
