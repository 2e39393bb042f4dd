using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

/// <summary>
/// Answer of login and refresh; ExpiresAt is the access token's expiry in Unix milliseconds.
/// </summary>
public class LoginResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public long ExpiresAt { get; set; }

    [JsonPropertyName("user")]
    public User User { get; set; } = new();
}
