/*
 * Holds the tracking and screenshot settings in one shared instance, with defaults until the first
 * Apply. The constructor restores only the timezone from a small text file. Apply merges per-user
 * overrides over org values and persists the timezone when it changes. It then raises
 * SettingsUpdated, and raises TrackingDisabled when tracking switches from on to off. The setters
 * are private, so Apply is the only path by which values change after startup.
 */
#pragma warning disable CS8618
using System.Text.Json.Serialization;

namespace QuariTia.Core.Services;

/// <summary>
/// Central tracking/screenshot settings with safe defaults until the first
/// server settings response arrives.
/// </summary>
public class AppSettingsStore
{
    public static readonly AppSettingsStore Instance = new();

    private static string TimezoneFile =>
        Path.Combine(AppConfig.UserDataDir, "org-timezone-dotnet.txt");

    /// <summary>
    /// Nonzero counts as on; Apply compares the before and after values to detect a switch-off.
    /// </summary>
    public int TrackingStatus { get; private set; } = 1;
    public int IdleTime { get; private set; } = 180;
    public int ScreenshotTime { get; private set; } = 300;
    public int ScreenshotBlur { get; private set; }
    public bool ScreenshotStatus { get; private set; } = true;
    public bool ScreenshotAlert { get; private set; }
    public string Timezone { get; private set; } = "UTC";
    public bool Suspended { get; private set; }
    public string AppVersion { get; private set; } = string.Empty;

    private AppSettingsStore()
    {
        try
        {
            // Only the timezone survives a restart. Any read error is swallowed and leaves "UTC".
            if (File.Exists(TimezoneFile))
            {
                string saved = File.ReadAllText(TimezoneFile).Trim();
                if (!string.IsNullOrEmpty(saved))
                    Timezone = saved;
            }
        }
        catch { }
    }

    public event EventHandler? SettingsUpdated;
    public event EventHandler? TrackingDisabled;

    public void Apply(Models.AppSettings s)
    {
        bool trackingWasOn = TrackingStatus != 0;

        // A positive user value wins, otherwise the org value is used. For example, user 0 and org
        // 240 gives 240; user null and org 0 falls back to 180 in the line that assigns IdleTime.
        int effectiveIdle = (s.User?.IdleTime is > 0)
            ? s.User.IdleTime!.Value
            : s.IdleTime;
        int effectiveShot = (s.User?.ScreenshotTime is > 0)
            ? s.User.ScreenshotTime!.Value
            : s.ScreenshotTime;
        // Unlike idle and screenshot time, a user blur of 0 still overrides the org value. The
        // result is clamped to 0..100, so 150 becomes 100.
        int effectiveBlur = s.User?.ScreenshotBlur ?? s.ScreenshotBlur ?? 0;

        TrackingStatus = s.TrackingStatus;
        IdleTime = effectiveIdle > 0 ? effectiveIdle : 180;
        ScreenshotTime = effectiveShot > 0 ? effectiveShot : 300;
        ScreenshotBlur = Math.Clamp(effectiveBlur, 0, 100);
        // A null from the server keeps the previous value instead of resetting it.
        if (s.ScreenshotStatus.HasValue) ScreenshotStatus = s.ScreenshotStatus.Value;
        if (s.ScreenshotAlert.HasValue) ScreenshotAlert = s.ScreenshotAlert.Value;

        // An empty timezone keeps the current one, and the file is written only when the value
        // actually changes.
        if (!string.IsNullOrEmpty(s.Timezone) && s.Timezone != Timezone)
        {
            Timezone = s.Timezone;
            try
            {
                Directory.CreateDirectory(AppConfig.UserDataDir);
                File.WriteAllText(TimezoneFile, Timezone);
            }
            catch { }
        }

        Suspended = s.Suspended;
        AppVersion = s.AppVersion ?? string.Empty;

        System.Diagnostics.Trace.WriteLine(
            $"[Settings] tracking_status={TrackingStatus} idle_time={IdleTime}s " +
            $"screenshot_time={ScreenshotTime}s screenshot_blur={ScreenshotBlur}% " +
            $"screenshot_status={ScreenshotStatus} screenshot_alert={ScreenshotAlert} " +
            $"timezone={Timezone} suspended={Suspended}");

        // Raised on every Apply, always before TrackingDisabled.
        SettingsUpdated?.Invoke(this, EventArgs.Empty);

        // Fires only on a nonzero-to-zero switch, so repeated zero responses do not raise it
        // again.
        if (trackingWasOn && TrackingStatus == 0)
        {
            System.Diagnostics.Trace.WriteLine("[Settings] Tracking disabled by server.");
            TrackingDisabled?.Invoke(this, EventArgs.Empty);
        }
    }
}
