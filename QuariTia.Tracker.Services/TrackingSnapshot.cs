/*
 * Holds an init-only record of a tracked project, task and capture time.
 */
namespace QuariTia.Tracker.Services;

internal sealed class TrackingSnapshot
{
    public int ProjectId { get; init; }

    public int TaskId { get; init; }

    /// <summary>
    /// Kept as text and defaults to empty, never null.
    /// </summary>
    public string TakenAt { get; init; } = "";
}
