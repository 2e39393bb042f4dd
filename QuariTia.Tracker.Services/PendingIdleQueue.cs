using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuariTia.Core;
using QuariTia.Core.Models;
using QuariTia.Core.Services;

namespace QuariTia.Tracker.Services;

/// <summary>
/// Durable backup of an idle report whose live delivery failed. Persisted here,
/// a later drain (for the matching user) re-delivers it.
/// </summary>
public sealed class PendingIdleQueue
{
    public static readonly PendingIdleQueue Instance = new();

    private sealed class Item
    {
        public int? UserId { get; set; }
        public IdleTrackRequest Request { get; set; } = null!;
    }

    private static string QueueDir =>
        Path.Combine(AppConfig.UserDataDir, "pending-idle-dotnet");

    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _counter;

    private PendingIdleQueue()
    {
    }

    public void Enqueue(IdleTrackRequest request, int? userId)
    {
        try
        {
            Directory.CreateDirectory(QueueDir);
            var file = Path.Combine(QueueDir,
                $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Interlocked.Increment(ref _counter):D4}.json");
            // Written through a temp file and a move, like the track queue, so a drain never reads
            // a half-written entry; an entry that still can't be parsed is deleted by the drain.
            DurableFile.WriteText(file, JsonSerializer.Serialize(new Item { UserId = userId, Request = request }));
            Trace.WriteLine($"[IdleQueue] Queued idle report {request.IdleStartedAt} → {request.IdleEndedAt} (delivery failed live).");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[IdleQueue] Enqueue failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Deliver queued reports (oldest first) for the current user; a failed send
    /// keeps the remainder queued for the next drain.
    /// </summary>
    public async Task DrainAsync(Func<IdleTrackRequest, Task> sender, int? currentUserId)
    {
        if (!Directory.Exists(QueueDir)) return;
        // Zero-timeout wait: a second concurrent drain returns at once instead of sending the same
        // files twice.
        if (!await _lock.WaitAsync(0)) return; // a drain is already running
        try
        {
            var files = Directory.GetFiles(QueueDir, "*.json");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                Item? item;
                try
                {
                    item = JsonSerializer.Deserialize<Item>(File.ReadAllText(file));
                }
                catch (JsonException)
                {
                    TryDelete(file); // corrupt entry — drop so it can't wedge the queue
                    continue;
                }
                if (item?.Request == null)
                {
                    TryDelete(file);
                    continue;
                }
                // Reports without a user id, or drained with no current user, are sent to whoever
                // drains them; only a definite mismatch is skipped.
                if (item.UserId is { } itemUser && currentUserId is { } user && itemUser != user)
                    continue; // belongs to a different account — leave for its next login

                try
                {
                    await sender(item.Request);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[IdleQueue] Delivery failed ({ex.Message}) — will retry.");
                    // Stop at the first failure so later reports never go out before an earlier
                    // one; the failed file stays for the next drain.
                    return;
                }
                TryDelete(file);
                Trace.WriteLine($"[IdleQueue] Queued idle report delivered ({Path.GetFileName(file)}).");
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
