using System.Runtime.InteropServices;

namespace QuariTia.Tracker.Services;

/// <summary>
/// The moment of the last keyboard or mouse input, read from Windows (GetLastInputInfo). Other
/// systems compile the stand-in in stubs/LastInput instead.
/// </summary>
public static class LastInput
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    public static DateTime LastInputUtc
    {
        get
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return DateTime.UtcNow;
            // Both tick counts wrap at 2^32 ms; the unsigned difference is right across the wrap.
            uint idleMs = (uint)Environment.TickCount - info.dwTime;
            return DateTime.UtcNow.AddMilliseconds(-idleMs);
        }
    }
}
