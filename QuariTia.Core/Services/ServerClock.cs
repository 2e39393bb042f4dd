namespace QuariTia.Core.Services;

/// <summary>
/// The server's time as estimated from the local clock and the measured clock skew.
/// </summary>
public static class ServerClock
{
    /// <summary>
    /// Local UTC now less the smoothed offset of <see cref="ClockSkew"/>: with the local clock 300 s
    /// ahead, this reads 300 s earlier than DateTime.UtcNow.
    /// </summary>
    public static DateTime ComparisonUtcNow => DateTime.UtcNow.AddSeconds(-ClockSkew.OffsetSeconds);
}
