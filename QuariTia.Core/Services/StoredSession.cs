namespace QuariTia.Core.Services;

/// <summary>
/// The signed-in session as TokenStore keeps it; ExpiresAt is in Unix milliseconds.
/// </summary>
public class StoredSession
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public long ExpiresAt { get; set; }
    public Models.User User { get; set; } = new();
}
