/*
 * Deserializes a user record; the three timing fields accept either JSON numbers or numeric
 * strings and stay null when missing or null.
 */
using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

public class User
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("idle_time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? IdleTime { get; set; }

    [JsonPropertyName("screenshot_time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? ScreenshotTime { get; set; }

    [JsonPropertyName("screenshot_blur")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? ScreenshotBlur { get; set; }

    /// <summary>
    /// Filled from the JSON "fullname" field, not "name".
    /// </summary>
    [JsonPropertyName("fullname")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}
