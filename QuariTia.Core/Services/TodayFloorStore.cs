/*
 * Persists one record per user and day in a JSON file: a total seconds figure plus per-project and
 * per-task seconds keyed by id text. Every public method holds _lock across reading the whole
 * file, changing it and writing it back, so calls on the shared Instance don't interleave. A
 * stored record for a different dayKey or userId is treated as absent: reads return zero or empty,
 * and updates start a new record that replaces it. Bump only raises values, Rebase and
 * ReconcileRows overwrite them, and read or write failures are only traced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuariTia.Core.Services;

public sealed class TodayFloorStore
{
    public static readonly TodayFloorStore Instance = new();

    private readonly object _lock = new();

    private sealed class FloorFile
    {
        [JsonPropertyName("userId")] public int? UserId { get; set; }
        [JsonPropertyName("dayKey")] public string DayKey { get; set; } = "";
        [JsonPropertyName("seconds")] public int Seconds { get; set; }
        [JsonPropertyName("projects")] public Dictionary<string, int> Projects { get; set; } = new();
        [JsonPropertyName("tasks")] public Dictionary<string, int> Tasks { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false
    };

    private TodayFloorStore() { }

    private static string FilePath => Path.Combine(AppConfig.UserDataDir, "today-floor.json");

    public void Bump(string dayKey, int? userId, int seconds)
    {
        BumpScoped(dayKey, userId, seconds, null, 0, null, 0);
    }

    public void BumpScoped(string dayKey, int? userId, int seconds,
        int? projectId, int projectSeconds, int? taskId, int taskSeconds)
    {
        if (string.IsNullOrEmpty(dayKey)) return;
        lock (_lock)
        {
            var cur = ReadRaw();
            // Starting fresh does not by itself force a write: a new-day bump of 0 with no rows
            // leaves the old file in place, which reads then ignore.
            if (cur == null || cur.DayKey != dayKey || cur.UserId != userId)
                cur = new FloorFile { DayKey = dayKey, UserId = userId };

            var changed = false;
            // Keeps the largest value seen: with 300 stored, 250 changes nothing and 320 is
            // written.
            if (seconds > cur.Seconds)
            {
                cur.Seconds = seconds;
                changed = true;
            }
            if (Raise(cur.Projects, projectId, projectSeconds)) changed = true;
            if (Raise(cur.Tasks, taskId, taskSeconds)) changed = true;
            // Skipping the write when nothing rose avoids rewriting the file on every unchanged
            // bump.
            if (!changed) return;
            Write(cur);
        }
    }

    private static bool Raise(Dictionary<string, int> map, int? id, int seconds)
    {
        if (id == null || seconds <= 0) return false;
        // Invariant culture keeps keys such as "42" the same under any locale, matching what Set
        // and ReadRows see.
        var key = id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (map.TryGetValue(key, out var prev) && prev >= seconds) return false;
        map[key] = seconds;
        return true;
    }

    public void Rebase(string dayKey, int? userId, int seconds)
    {
        RebaseScoped(dayKey, userId, seconds, null, 0, null, 0);
    }

    public void RebaseScoped(string dayKey, int? userId, int seconds,
        int? projectId, int projectSeconds, int? taskId, int taskSeconds)
    {
        if (seconds < 0 || string.IsNullOrEmpty(dayKey)) return;
        lock (_lock)
        {
            var cur = ReadRaw();
            if (cur == null || cur.DayKey != dayKey || cur.UserId != userId)
                cur = new FloorFile { DayKey = dayKey, UserId = userId };

            // Unlike Bump, this can lower the total, and Set accepts zero, so a row can be reset;
            // rows not named here are kept.
            cur.Seconds = seconds;
            Set(cur.Projects, projectId, projectSeconds);
            Set(cur.Tasks, taskId, taskSeconds);
            Write(cur);
        }
    }

    /// <summary>
    /// 同日・同ユーザーのパスの行を渡された値で上書きする。パスが無ければ新しく作る。
    /// </summary>
    public void ReconcileRows(string dayKey, int? userId,
        IReadOnlyDictionary<string, int>? projects, IReadOnlyDictionary<string, int>? tasks)
    {
        if (string.IsNullOrEmpty(dayKey)) return;
        if (projects == null && tasks == null) return;
        lock (_lock)
        {
            var cur = ReadRaw();
            var fresh = cur == null || cur.DayKey != dayKey || cur.UserId != userId;
            if (fresh) cur = new FloorFile { DayKey = dayKey, UserId = userId };

            // A replaced or new record counts as a change, so a stale file is overwritten even
            // when no given row differs.
            var changed = fresh;
            if (projects != null)
                changed |= Overwrite(cur!.Projects, projects);
            if (tasks != null)
                changed |= Overwrite(cur!.Tasks, tasks);
            if (!changed) return;
            Write(cur!);
        }
    }

    /// <summary>truth の非負の項目全てで map を上書き。戻り: 値が変わったか。</summary>
    private static bool Overwrite(Dictionary<string, int> map,
        IReadOnlyDictionary<string, int> truth)
    {
        var changed = false;
        foreach (var (k, v) in truth)
        {
            if (v < 0) continue; // 不正値は触らない
            // Rows missing from truth are left as they are, not removed; keys are used exactly as
            // given.
            if (!map.TryGetValue(k, out var prev) || prev != v)
            {
                map[k] = v;
                changed = true;
            }
        }
        return changed;
    }

    private static void Set(Dictionary<string, int> map, int? id, int seconds)
    {
        if (id == null || seconds < 0) return;
        map[id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)] = seconds;
    }

    public int Read(string dayKey, int? userId)
    {
        if (string.IsNullOrEmpty(dayKey)) return 0;
        lock (_lock)
        {
            var cur = ReadRaw();
            if (cur == null || cur.DayKey != dayKey || cur.UserId != userId) return 0;
            return cur.Seconds;
        }
    }

    public (Dictionary<string, int> Projects, Dictionary<string, int> Tasks) ReadRows(string dayKey, int? userId)
    {
        if (!string.IsNullOrEmpty(dayKey))
        {
            lock (_lock)
            {
                var cur = ReadRaw();
                if (cur != null && cur.DayKey == dayKey && cur.UserId == userId)
                    return (cur.Projects ?? new(), cur.Tasks ?? new());
            }
        }
        return (new Dictionary<string, int>(), new Dictionary<string, int>());
    }

    public void Clear()
    {
        lock (_lock)
        {
            // A failed delete is only traced, leaving the old record to be read until the next
            // write replaces it.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception ex) { Trace.WriteLine("[TodayFloor] Clear failed: " + ex.Message); }
        }
    }

    private static FloorFile? ReadRaw()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var raw = File.ReadAllText(FilePath);
            // A corrupt file or a JSON null yields null here, which callers treat as no record, so
            // the next update overwrites it.
            var file = JsonSerializer.Deserialize<FloorFile>(raw);
            if (file != null)
            {
                file.Projects ??= new Dictionary<string, int>();
                file.Tasks ??= new Dictionary<string, int>();
            }
            return file;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[TodayFloor] Read failed: " + ex.Message);
            return null;
        }
    }

    private static void Write(FloorFile file)
    {
        try
        {
            // The data directory is created first, so the first write on a new profile does not
            // fail.
            Directory.CreateDirectory(AppConfig.UserDataDir);
            DurableFile.WriteText(FilePath, JsonSerializer.Serialize(file, JsonOpts));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[TodayFloor] Write failed: " + ex.Message);
        }
    }
}
