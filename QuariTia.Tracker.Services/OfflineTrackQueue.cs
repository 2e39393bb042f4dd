using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuariTia.Core.Models;
using QuariTia.Core;
using QuariTia.Core.Services;

namespace QuariTia.Tracker.Services;

/// <summary>
/// Durable store-and-forward queue for finished tracking chunks.
///
/// Every chunk is written to the pending-tracks folder under the user data directory
/// the moment it is produced; a single serial drain worker delivers the oldest chunks
/// (strict file-name order) with backoff, and removes each file only after the server
/// has accepted it. Files survive crashes/restarts, so unflushed time is recovered on
/// next launch.
/// </summary>
public sealed class OfflineTrackQueue
{
    private static readonly string QueueDir =
        Path.Combine(AppConfig.UserDataDir, "pending-tracks");
    // Non-retryable chunks are archived, not deleted.
    private static readonly string RejectedDir =
        Path.Combine(AppConfig.UserDataDir, "rejected-tracks-dotnet");

    private sealed class QueuedTrack
    {
        public DateTime QueuedAtUtc { get; set; }
        public int Attempts { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public TrackPayload Payload { get; set; } = new();

        // Why this chunk was archived as rejected (set on drop, otherwise null).
        // future_timestamp chunks are REQUEUEABLE when the clock resolves.
        public string? RejectReason { get; set; }
        public DateTime? RejectedAtUtc { get; set; }
        public int RequeueCount { get; set; }
        // The user whose session archived it; only that user's drain re-queues it.
        public int? UserId { get; set; }
    }

    // Retry schedule for a failing head chunk: base × 2^(attempts-1), capped at MaxDelay.
    private const int BaseDelaySeconds = 5;
    private const int MaxDelaySeconds = 300;

    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _counter;
    // True when an upload attempt failed or a chunk is held — makes the next drain
    // visible in the sync status.
    private bool _retryBacklog;
    private int _stalledPasses;
    private const int StalledReportThreshold = 3;

    // Re-queue passes allowed for an archived future-rejected chunk before it needs
    // fresh evidence to be re-queued again.
    private const int MaxRequeues = 3;

    public int Count { get; private set; }

    /// <summary>Fires whenever the pending count changes.</summary>
    public event Action<int>? CountChanged;

    /// <summary>Reason the server last rejected an upload; recorded with the archived chunk.</summary>
    public string? LastDropReason { get; set; }

    /// <summary>Short code of the last upload failure, captured so a stalled drain can be
    /// reported with the real server reason instead of a generic "upload_failing".</summary>
    public string? LastRetryReason { get; set; }

    // True when the LAST upload attempt had NO answer (timeout/connection-level),
    // not a definite rejection. Such passes neither arm nor reset the stall detector.
    public bool LastRetryNoAnswer { get; set; }

    public OfflineTrackQueue()
    {
        try
        {
            Directory.CreateDirectory(QueueDir);
            // If this fails, Count stays 0 until the next UpdateCount, and DrainAsync may return
            // early on that count.
            Count = Directory.GetFiles(QueueDir, "*.json").Length;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Queue] Init failed: {ex.Message}");
        }
    }

    /// <summary>Persist a finished chunk to disk for guaranteed (eventual) delivery.</summary>
    public async Task EnqueueAsync(TrackPayload payload)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(QueueDir);
            // Zero-padded sequence preserves ordering under lexicographic sort.
            var seq = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{_counter++:D6}";
            var item = new QueuedTrack { Payload = payload, QueuedAtUtc = DateTime.UtcNow };
            await DurableFile.WriteSecureTextAsync(
                Path.Combine(QueueDir, seq + ".json"),
                JsonSerializer.Serialize(item));
            // Count is read before UpdateCount rescans the folder, so the new file is added by
            // hand in this message.
            Trace.WriteLine($"[Queue] Enqueued chunk {seq} seconds={payload.TimeInSeconds} (depth now {Count + 1}).");
            UpdateCount();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Drain queued chunks in FIFO order, sending each via the supplied uploader.
    /// Stops at the first transient failure (to preserve ordering and back off).
    /// A chunk is removed only when the server has accepted it.
    /// </summary>
    public async Task DrainAsync(Func<TrackPayload, Task<UploadResult>> uploader)
    {
        // Clock-skew gate: while this machine's clock is ahead, every chunk we'd send is
        // future-stamped. Hold without touching the queue files.
        if (ClockSkew.IsAhead)
        {
            // Count can lag the folder contents, but any queued chunk marks the next drain visible
            // once the clock is fixed.
            if (Count > 0) _retryBacklog = true;
            return;
        }

        // Archived rejects alone still justify a pass, since they may become eligible for
        // re-queue.
        if (Count == 0 && !HasArchivedRejects())
        {
            // Nothing queued and nothing to re-queue — clear any clock hold.
            SyncStatus.Instance.SetClockHold(false);
            return;
        }

        // Offline short-circuit: nothing is lost (the queue still holds every chunk).
        if (!SyncStatus.Instance.IsOnline)
            return;

        // Zero-timeout wait: a drain that finds the lock taken returns at once instead of queuing
        // behind an enqueue, park or another drain.
        if (!await _lock.WaitAsync(0))
            return; // another drain already in progress

        try
        {
            // Re-queue archived future-rejected chunks that are no longer in the future.
            RequeueEligibleRejects();

            var files = Directory.GetFiles(QueueDir, "*.json");
            Array.Sort(files, StringComparer.Ordinal);
            var total = files.Length;
            // The silent background drain only shows progress after a failed or held
            // upload (_retryBacklog).
            var visible = !SyncStatus.Instance.IsOnline || _retryBacklog;
            var delivered = 0;
            var dropped = 0;
            var sawRetry = false;
            var heldFuture = false;
            var attempted = 0;

            if (visible) SyncStatus.Instance.BeginRun(total);
            foreach (var path in files)
            {
                QueuedTrack? item;
                try
                {
                    var json = DurableFile.ReadSecureText(path);
                    item = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<QueuedTrack>(json);
                }
                catch (Exception ex)
                {
                    // Unreadable item — prune so it can't wedge the queue.
                    Trace.WriteLine($"[Queue] Corrupt item {Path.GetFileName(path)} pruned: {ex.Message}");
                    TryDelete(path);
                    continue;
                }

                if (item?.Payload == null)
                {
                    TryDelete(path);
                    continue;
                }

                // Honour the backoff window for this head chunk before sending.
                if (DateTime.UtcNow < NextDueUtc(item))
                    break;

                // Still stamped in the future — holding. Break WITHOUT an attempt so the
                // backoff is not inflated while the clock is wrong.
                if (DateTime.TryParse(item.Payload.EndedAt, null,
                        System.Globalization.DateTimeStyles.AssumeUniversal |
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var headEnd) &&
                    headEnd > ServerClock.ComparisonUtcNow.AddSeconds(240))
                {
                    Trace.WriteLine($"[Queue] Head chunk ends at {headEnd:HH:mm:ss}Z (future-stamped) — holding until real time catches up.");
                    sawRetry = true;
                    heldFuture = true;
                    _retryBacklog = true;
                    break;
                }

                attempted++;
                // Cleared before each attempt so the flag reflects only the last upload in this
                // pass; the uploader sets it when there was no answer.
                LastRetryNoAnswer = false;
                UploadResult result;
                try
                {
                    result = await uploader(item.Payload);
                }
                catch (Exception ex)
                {
                    // Treat any uploader throw as a transient failure so a single bad
                    // chunk can never kill the worker.
                    Trace.WriteLine($"[Queue] Upload threw for {Path.GetFileName(path)}: {ex.Message} — will retry.");
                    result = UploadResult.Retry;
                }
                if (result == UploadResult.Delivered || result == UploadResult.Drop)
                {
                    if (result == UploadResult.Drop)
                    {
                        // Non-retryable server rejection — archive the chunk instead of
                        // dropping the worked time.
                        dropped++;
                        Trace.WriteLine($"[Queue] Archiving non-retryable chunk {Path.GetFileName(path)} " +
                                        $"(server permanently rejected it, reason={LastDropReason ?? "(none)"}).");
                        TryArchive(path, item, LastDropReason);
                        // Cleared so a later drop without a reason is not archived under this
                        // chunk's stale reason.
                        LastDropReason = null;
                    }
                    else
                    {
                        delivered++;
                        TryDelete(path);
                    }
                    UpdateCount();
                    if (visible) SyncStatus.Instance.Progress(total, delivered, dropped);
                    continue;
                }

                // Transient failure — bump attempt + last-attempt time (nothing dropped).
                sawRetry = true;
                _retryBacklog = true;
                item.Attempts++;
                item.LastAttemptUtc = DateTime.UtcNow;
                TrySave(path, item);
                break; // preserve FIFO ordering; retry after backoff
            }
            // The backlog flag only clears once the queue is fully empty; a partial pass keeps the
            // next drain visible.
            if (Count == 0) _retryBacklog = false;
            // Hold state: the head chunk is future-stamped and waiting on the clock.
            SyncStatus.Instance.SetClockHold(heldFuture);
            if (visible || sawRetry) SyncStatus.Instance.EndRun(total, delivered, dropped, Count);

            // Stall detection: after N consecutive passes that delivered NOTHING while
            // the queue stayed non-empty, report a diagnostic. A pass that delivered
            // anything, or that ended with the queue empty, resets the counter.
            var remaining = Count;
            // A pass whose LAST attempt had no answer at all is "no reply", not
            // "won't process": it neither arms the stall detector nor resets it.
            var deadAirPass = delivered == 0 && attempted > 0 && !heldFuture && LastRetryNoAnswer;
            // A pass that attempted nothing and held nothing (for example one blocked by backoff)
            // leaves the stall counter unchanged, neither arming nor resetting it.
            if (remaining > 0 && delivered == 0 && (attempted > 0 || heldFuture) && !deadAirPass)
            {
                _stalledPasses++;
                // The report fires only on the exact pass reaching the threshold, so a continuing
                // stall reports once until a delivery or an empty queue resets the counter.
                if (_stalledPasses == StalledReportThreshold)
                {
                    Trace.WriteLine($"[Queue] STALLED — {_stalledPasses} consecutive drains delivered nothing, {remaining} queued (clockHold={heldFuture}, attempted={attempted})");
                    ErrorReporter.Report("sync_stalled",
                        $"Queue wedged: {_stalledPasses} consecutive drains delivered 0 of {remaining} queued item(s)",
                        data: new Dictionary<string, object?>
                        {
                            ["pending"] = remaining,
                            ["clock_hold"] = heldFuture,
                            ["attempted"] = attempted,
                            ["reason"] = heldFuture ? "clock_hold" : "upload_failing",
                            ["upload_error"] = heldFuture ? null : LastRetryReason,
                        },
                        operation: "sync-stalled");
                }
            }
            else if (delivered > 0 || remaining == 0)
            {
                _stalledPasses = 0;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---------- Offline parking (per-user isolation) ----------

    /// <summary>Per-user park folder, so one user's pending chunks are never drained
    /// under another user's session.</summary>
    private static string ParkedDir(int userId) => Path.Combine(AppConfig.UserDataDir, $"parked-tracks-dotnet-{userId}");

    /// <summary>Move EVERY pending chunk out of the drain-eligible queue. With a known
    /// user the chunks go to that user's park folder and are re-imported on their next
    /// login via UnparkAsync. When no identity is known, they go to the rejected
    /// archive.</summary>
    public async Task ParkAllAsync(int? userId)
    {
        await _lock.WaitAsync();
        try
        {
            var pending = Directory.Exists(QueueDir) ? Directory.GetFiles(QueueDir, "*.json") : Array.Empty<string>();
            if (pending.Length == 0) return;
            // With no user, chunks go to the rejected archive with reason logout_unknown_user;
            // that reason is not future_timestamp, so RequeueEligibleRejects never returns them.
            if (userId is not { } uid)
            {
                foreach (var f in pending) ArchiveWithReason(f, "logout_unknown_user");
                Trace.WriteLine($"[Queue] Parked {pending.Length} chunk(s) to rejected archive (logout, unknown user).");
            }
            else
            {
                Directory.CreateDirectory(ParkedDir(uid));
                foreach (var f in pending)
                {
                    // overwrite: true replaces a parked file with the same name, so parking the
                    // same queue twice leaves one copy.
                    try { File.Move(f, Path.Combine(ParkedDir(uid), Path.GetFileName(f)), overwrite: true); }
                    catch (Exception ex) { Trace.WriteLine($"[Queue] Park failed for {Path.GetFileName(f)}: {ex.Message}"); }
                }
                Trace.WriteLine($"[Queue] Parked {pending.Length} undelivered chunk(s) for user {uid} — re-imported on next login.");
            }
            UpdateCount();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Queue] ParkAll failed: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Re-import chunks parked for this user.</summary>
    public async Task UnparkAsync(int? userId)
    {
        if (userId is not { } uid) return;
        await _lock.WaitAsync();
        try
        {
            if (!Directory.Exists(ParkedDir(uid))) return;
            var parked = Directory.GetFiles(ParkedDir(uid), "*.json");
            if (parked.Length == 0) return;
            Directory.CreateDirectory(QueueDir);
            foreach (var f in parked)
            {
                try { File.Move(f, Path.Combine(QueueDir, Path.GetFileName(f)), overwrite: true); }
                catch (Exception ex) { Trace.WriteLine($"[Queue] Unpark failed for {Path.GetFileName(f)}: {ex.Message}"); }
            }
            Trace.WriteLine($"[Queue] Unparked {parked.Length} chunk(s) for user {uid} — queued for delivery.");
            UpdateCount();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Queue] Unpark failed: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Delete pending chunks on logout.</summary>
    public async Task ClearAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            foreach (var f in Directory.GetFiles(QueueDir, "*.json"))
                TryDelete(f);
            UpdateCount();
            Trace.WriteLine("[Queue] Cleared all pending chunks (logout).");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Queue] ClearAll failed: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    private static DateTime NextDueUtc(QueuedTrack item)
    {
        // A chunk that was never attempted, or one reset by a re-queue, is due at once.
        if (item.Attempts == 0 || item.LastAttemptUtc == null)
            return DateTime.MinValue; // due immediately
        // base × 2^(attempts-1), capped.
        var delay = Math.Min(MaxDelaySeconds, BaseDelaySeconds * Math.Pow(2, item.Attempts - 1));
        return item.LastAttemptUtc.Value.AddSeconds(delay);
    }

    private void UpdateCount()
    {
        try { Count = Directory.GetFiles(QueueDir, "*.json").Length; }
        catch { /* best effort */ }
        CountChanged?.Invoke(Count);
    }

    private static void TrySave(string path, QueuedTrack item)
    {
        try { DurableFile.WriteSecureText(path, JsonSerializer.Serialize(item)); }
        catch (Exception ex) { Trace.WriteLine($"[Queue] Save failed for {Path.GetFileName(path)}: {ex.Message}"); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort */ }
    }

    /// <summary>Move a chunk into the rejected archive with the given reason. A readable
    /// chunk is archived via TryArchive; an unreadable one is moved as raw bytes, and
    /// deleted if the move fails.</summary>
    private static void ArchiveWithReason(string path, string reason)
    {
        QueuedTrack? parsed = null;
        try
        {
            var json = DurableFile.ReadSecureText(path);
            parsed = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<QueuedTrack>(json);
        }
        catch { }
        if (parsed?.Payload != null)
        {
            TryArchive(path, parsed, reason);
            return;
        }
        try
        {
            Directory.CreateDirectory(RejectedDir);
            // An unparsable chunk is kept as raw bytes so the worked time is not lost; it is
            // deleted only if the move also fails.
            File.Move(path, Path.Combine(RejectedDir, Path.GetFileName(path)), overwrite: true);
        }
        catch
        {
            TryDelete(path);
        }
    }

    /// <summary>Move a non-retryable chunk from the live queue into the rejected archive
    /// (keeps it for diagnosis instead of discarding worked time). If the archive write
    /// fails, the raw file is moved instead; if that fails too, it is deleted.</summary>
    private static void TryArchive(string path, QueuedTrack item, string? reason)
    {
        try
        {
            Directory.CreateDirectory(RejectedDir);
            item.RejectReason = reason;
            item.RejectedAtUtc = DateTime.UtcNow;
            item.UserId = AuthService.Instance.CurrentUser?.Id;
            DurableFile.WriteSecureText(Path.Combine(RejectedDir, Path.GetFileName(path)),
                JsonSerializer.Serialize(item));
            // The live file is deleted only after the archive copy is written, so a crash in
            // between leaves two copies rather than none.
            TryDelete(path);
        }
        catch
        {
            try { File.Move(path, Path.Combine(RejectedDir, Path.GetFileName(path)), overwrite: true); }
            catch { TryDelete(path); }
        }
    }

    private static bool HasArchivedRejects()
    {
        try { return Directory.Exists(RejectedDir) && Directory.GetFiles(RejectedDir, "*.json").Length > 0; }
        catch { return false; }
    }

    /// <summary>Re-queue the current user's archived chunks that were rejected as "future" (or
    /// without a recorded reason) and now end at least a minute before server time. Bounded by
    /// RequeueCount; once the budget is spent, a chunk is re-queued again only if it was
    /// rejected before its own end time.</summary>
    private void RequeueEligibleRejects()
    {
        string[] rejected;
        try
        {
            if (!Directory.Exists(RejectedDir)) return;
            rejected = Directory.GetFiles(RejectedDir, "*.json");
        }
        catch { return; }
        if (rejected.Length == 0) return;

        var requeued = 0;
        foreach (var path in rejected)
        {
            QueuedTrack? item;
            try
            {
                var json = DurableFile.ReadSecureText(path);
                item = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<QueuedTrack>(json);
            }
            catch { continue; }
            if (item?.Payload == null) continue;
            // Another user's chunk waits in the archive for that user's next session.
            if (item.UserId is { } owner && owner != AuthService.Instance.CurrentUser?.Id) continue;

            // A null reason counts as eligible, so chunks archived without a recorded reason are
            // also retried once their end time has passed.
            if (item.RejectReason != null
                && !string.Equals(item.RejectReason, "future_timestamp", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!DateTime.TryParse(item.Payload.EndedAt, null,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var ends))
                continue;
            // Requeue only once the chunk ends at least 60 seconds before server time, so a chunk
            // right at the edge is not sent back just to be rejected again.
            if (ends > ServerClock.ComparisonUtcNow.AddSeconds(-60)) continue;

            if (item.RequeueCount >= MaxRequeues)
            {
                // Budget spent: only a chunk rejected while it was still in the future
                // earns a fresh budget.
                if (item.RejectedAtUtc is not { } rejAt || !(rejAt < ends))
                    continue;
                item.RequeueCount = 0;
            }

            try
            {
                item.RequeueCount++;
                // Backoff state is reset so the re-queued chunk is due immediately instead of
                // inheriting old delays.
                item.Attempts = 0;
                item.LastAttemptUtc = null;
                Directory.CreateDirectory(QueueDir);
                DurableFile.WriteSecureText(
                    Path.Combine(QueueDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_rq_{Path.GetFileName(path)}"),
                    JsonSerializer.Serialize(item));
                // Deleted only after the queue copy is written, so a failed write leaves the chunk
                // in the archive for the next pass.
                TryDelete(path);
                requeued++;
            }
            catch { }
        }
        if (requeued > 0)
        {
            Trace.WriteLine($"[Queue] Re-queued {requeued} previously rejected chunk(s) — clock now agrees with server.");
            _retryBacklog = true;
            UpdateCount();
        }
    }

    public enum UploadResult
    {
        /// <summary>Server accepted the chunk — remove from the queue.</summary>
        Delivered,
        /// <summary>Transient failure (network/offline/5xx) — keep & retry with backoff.</summary>
        Retry,
        /// <summary>Server permanently rejected it (non-retryable) —
        /// archive it so it can't block the queue forever.</summary>
        Drop,
    }
}
