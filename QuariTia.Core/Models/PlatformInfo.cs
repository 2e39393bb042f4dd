/*
 * Builds a JSON description of the running machine and app, nested as report, then platform, then
 * OS. Every value is filled by property initializers when each object is constructed.
 */
using System;
using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

public class PlatformInfo
{
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "win32";

    [JsonPropertyName("os")]
    public OsInfo Os { get; set; } = new();

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = AppConfig.AppVersion;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "wpf";
}

public class OsInfo
{
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "win32";

    [JsonPropertyName("release")]
    public string Release { get; set; } = Environment.OSVersion.VersionString;

    /// <summary>
    /// Reflects the operating system's bitness, not the process's, so a 32-bit process on 64-bit
    /// Windows still reports x64.
    /// </summary>
    [JsonPropertyName("arch")]
    public string Arch { get; set; } = Environment.Is64BitOperatingSystem ? "x64" : "x86";

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = Environment.MachineName;

    [JsonPropertyName("cpus")]
    public int Cpus { get; set; } = Environment.ProcessorCount;

    /// <summary>
    /// This is the memory the garbage collector considers available as of the last collection,
    /// which a configured limit can make lower than installed RAM.
    /// </summary>
    [JsonPropertyName("totalmem")]
    public long Totalmem { get; set; } = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
}

public class PlatformInfoReport
{
    [JsonPropertyName("platformInfo")]
    public PlatformInfo PlatformInfo { get; set; } = new();

    [JsonPropertyName("is_tracker_app")]
    public bool IsTrackerApp { get; set; } = true;
}
