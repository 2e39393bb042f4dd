/*
 * Holds the app's build-stage switch and the settings that follow from it. The constant Stage
 * decides which Is* flag is true, and the data folder name, API, dashboard and socket endpoints
 * all branch on those flags. The version text comes from the entry assembly, then the executing
 * assembly, then 1.0.0. The build stamp prefers the executable's last write time in UTC.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;

namespace QuariTia.Core;

public static class AppConfig
{
    /// <summary>
    /// This is a const, so changing the stage needs a rebuild, and every flag and endpoint below is
    /// fixed for each build.
    /// </summary>
    public const DevelopmentStage Stage = DevelopmentStage.Production;

    public static bool IsDevelopment => Stage == DevelopmentStage.Development;
    public static bool IsStaging    => Stage == DevelopmentStage.Staging;
    public static bool IsProduction => Stage == DevelopmentStage.Production;
    
    // App metadata
    public static string AppVersion => (Assembly.GetEntryAssembly()?.GetName().Version ?? Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1,0,0)) is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
    /// <summary>
    /// Falls back to the version text when no stamp can be read.
    /// </summary>
    public static string BuildStamp => TryGetBuildStamp() ?? AppVersion;

    // Data storage
    public static string InstanceSuffix => IsProduction ? "" : "-Dev";
    /// <summary>
    /// Production gives QuariTia, while Development and Staging give QuariTia-Dev, which keeps
    /// their data folders apart.
    /// </summary>
    public static string UserDataFolderName => "QuariTia" + InstanceSuffix;
    public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UserDataFolderName);

    // Network endpoints
    public static string BaseUrlDomain => IsDevelopment ? "http://192.168.30.106:5000" : "https://api.service.example";
    public static string BaseUrl => BaseUrlDomain + "/api/";
    public static string DashboardAuthUrl => IsDevelopment ? "http://localhost:3001/auth" : "https://dash.service.example/auth";
    
    public static string SocketUrl => IsDevelopment
        ? "http://192.168.30.106:9000"
        : "https://ws.service.example";
    /// <summary>
    /// Only Staging switches to its own socket path.
    /// </summary>
    public static string SocketPath => IsStaging
        ? "/timo-socket-staging/socket.io"
        : "/timo-socket/socket.io";

    // Updates
    public static string UpdateFeedUrl => IsDevelopment
        ? "https://static.service.example/update/win-dotnet"
        : "https://static.service.example/update/win-dotnet";

    private static string? TryGetBuildStamp()
    {
        try
        {
            // Use the executable's last write time
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
            {
                var t = File.GetLastWriteTimeUtc(exe);
                return t.ToString("yyyyMMdd-HHmm");
            }
        }
        catch { /* ignore */ }
        return null;
    }
}
