using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

public class Project
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Raw server timestamp of the project's newest act; the project list sorts by it.
    /// </summary>
    [JsonPropertyName("recent_activity_at")]
    public string? RecentActivityAt { get; set; }

    /// <summary>
    /// Seconds this user tracked on the project today.
    /// </summary>
    [JsonPropertyName("today_time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int TodayTime { get; set; }
}

public class TaskSection
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("tasks_count")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int TasksCount { get; set; }
}
