// Stand-in for the keyboard and mouse idle reading, compiled into QuariTia.Tracker.Services on
// systems other than Windows, which have no GetLastInputInfo for this program. The last-input
// moment is whatever the last call to Set said; until a call sets it, the machine counts as in use.
namespace QuariTia.Tracker.Services;

public static class LastInput
{
    private static DateTime? _lastInputUtc;

    public static DateTime LastInputUtc => _lastInputUtc ?? DateTime.UtcNow;

    /// <summary>Records input at the given moment, so tests and tries can make the machine idle.</summary>
    public static void Set(DateTime utc) => _lastInputUtc = utc;
}
