/*
 * Keeps one process-wide set of user preferences (auto start, close to tray, the no-activity
 * alert, notification toggles, and the mini-timer's visibility and position) and mirrors it to
 * settings.json in the user data folder. The file is read once, when the static instance is
 * created. Setting a property changes only memory. Callers then call Save, which writes the whole
 * set and raises Changed. Read and write failures are only traced, so the defaults or the current
 * values stay in effect.
 */
#pragma warning disable CS8618, CS8602
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuariTia.Core.Services;

/// <summary>
/// Persist mini-timer position and preferences (settings.json).
/// </summary>
public sealed class AppPreferencesStore
{
    /// <summary>
    /// Created once with the static field; the private constructor loads the file at that moment.
    /// </summary>
    public static readonly AppPreferencesStore Instance = new();

    public bool AutoStart { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool NoActivityAlert { get; set; } = true;
    /// <summary>
    /// Only Load enforces a range here, clamping the stored value to 1..5. For example, a stored 9
    /// loads as 5 and a stored 0 loads as 1. A value set directly is saved unclamped and only
    /// corrected on the next load.
    /// </summary>
    public int NoActivityAlertMinutes { get; set; } = 1;
    public bool NotifyProjectAssign { get; set; } = true;
    public bool NotifyProjectUnassign { get; set; } = true;
    public bool NotifyTaskAssign { get; set; } = true;
    public bool NotifyTaskUnassign { get; set; } = true;
    public bool NotifyTaskCompleted { get; set; } = true;
    public bool MiniTimerEnabled { get; set; } = true;
    /// <summary>
    /// Null means no position has been saved yet; left and top are stored independently.
    /// </summary>
    public double? MiniTimerLeft { get; set; }
    public double? MiniTimerTop { get; set; }

    /// <summary>
    /// Raised only after Save writes the file successfully, not when a property is set or the file
    /// is loaded.
    /// </summary>
    public event EventHandler? Changed;

    private AppPreferencesStore()
    {
        Load();
    }

    private static string FilePath =>
        Path.Combine(AppConfig.UserDataDir, "settings.json");

    private void Load()
    {
        try
        {
            // With no file, every property keeps its initializer default.
            if (!File.Exists(FilePath)) return;
            string json = File.ReadAllText(FilePath);
            // Keys missing from the JSON take PrefsData's own defaults, which match this class's
            // defaults, so a file with fewer keys still loads sensibly. A file containing only a
            // JSON null deserializes to null and is ignored.
            PrefsData? data = JsonSerializer.Deserialize<PrefsData>(json);
            if (data is null) return;

            AutoStart = data.AutoStart;
            CloseToTray = data.CloseToTray;
            NoActivityAlert = data.NoActivityAlert;
            NoActivityAlertMinutes = Math.Clamp(data.NoActivityAlertMinutes, 1, 5);
            NotifyProjectAssign = data.NotifyProjectAssign;
            NotifyProjectUnassign = data.NotifyProjectUnassign;
            NotifyTaskAssign = data.NotifyTaskAssign;
            NotifyTaskUnassign = data.NotifyTaskUnassign;
            NotifyTaskCompleted = data.NotifyTaskCompleted;
            MiniTimerEnabled = data.MiniTimerEnabled;
            MiniTimerLeft = data.MiniTimerLeft;
            MiniTimerTop = data.MiniTimerTop;
        }
        catch (Exception ex)
        {
            // A read or parse error leaves the defaults in place, because no property is assigned
            // before deserialization succeeds.
            System.Diagnostics.Trace.WriteLine("[Prefs] load failed: " + ex.Message);
        }
    }

    public void Save()
    {
        try
        {
            // Creates the user data folder on first save so the write below cannot fail for a
            // missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var data = new PrefsData
            {
                AutoStart = AutoStart,
                CloseToTray = CloseToTray,
                NoActivityAlert = NoActivityAlert,
                NoActivityAlertMinutes = NoActivityAlertMinutes,
                NotifyProjectAssign = NotifyProjectAssign,
                NotifyProjectUnassign = NotifyProjectUnassign,
                NotifyTaskAssign = NotifyTaskAssign,
                NotifyTaskUnassign = NotifyTaskUnassign,
                NotifyTaskCompleted = NotifyTaskCompleted,
                MiniTimerEnabled = MiniTimerEnabled,
                MiniTimerLeft = MiniTimerLeft,
                MiniTimerTop = MiniTimerTop,
            };
            // Rewrites the whole file on every call; Changed is skipped if the write throws.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[Prefs] save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The on-disk shape, with camelCase keys set by JsonPropertyName.
    /// </summary>
    private sealed class PrefsData
    {
        [JsonPropertyName("autoStart")] public bool AutoStart { get; set; } = true;
        [JsonPropertyName("closeToTray")] public bool CloseToTray { get; set; } = true;
        [JsonPropertyName("noActivityAlert")] public bool NoActivityAlert { get; set; } = true;
        [JsonPropertyName("noActivityAlertMinutes")] public int NoActivityAlertMinutes { get; set; } = 1;
        [JsonPropertyName("notifyProjectAssign")] public bool NotifyProjectAssign { get; set; } = true;
        [JsonPropertyName("notifyProjectUnassign")] public bool NotifyProjectUnassign { get; set; } = true;
        [JsonPropertyName("notifyTaskAssign")] public bool NotifyTaskAssign { get; set; } = true;
        [JsonPropertyName("notifyTaskUnassign")] public bool NotifyTaskUnassign { get; set; } = true;
        [JsonPropertyName("notifyTaskCompleted")] public bool NotifyTaskCompleted { get; set; } = true;
        [JsonPropertyName("miniTimerEnabled")] public bool MiniTimerEnabled { get; set; } = true;
        [JsonPropertyName("miniTimerLeft")] public double? MiniTimerLeft { get; set; }
        [JsonPropertyName("miniTimerTop")] public double? MiniTimerTop { get; set; }
    }
}
