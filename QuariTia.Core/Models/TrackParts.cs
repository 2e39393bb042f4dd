using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

/// <summary>
/// Foreground-application usage inside a chunk; nothing fills it yet (IAppTracker has no
/// implementation), so TrackPayload.Apps stays null.
/// </summary>
public class TrackApp
{
}

/// <summary>
/// Visited-URL usage inside a chunk; like TrackApp, nothing fills it yet.
/// </summary>
public class TrackUrl
{
}

/// <summary>
/// A screenshot travelling beside a chunk, never inside its JSON; nothing takes screenshots yet.
/// </summary>
public class TrackScreenshotAttachment
{
}

/// <summary>
/// The server's verdict on one chunk of a batch: "stored", "ignored" or "failed", with the reason
/// of a failure.
/// </summary>
public class BatchTrackItem
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// Raised by IAppTracker when the foreground application changes.
/// </summary>
public class AppChangedEventArgs : EventArgs
{
}
