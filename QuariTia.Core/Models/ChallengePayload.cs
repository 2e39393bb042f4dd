/*
 * Maps a challenge message's snake_case JSON fields onto properties; strings start empty rather
 * than null, numbers at zero.
 */
using System.Text.Json.Serialization;

namespace QuariTia.Core.Models;

public class ChallengePayload
{
    [JsonPropertyName("challenge_id")]
    public string ChallengeId { get; set; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("server_ts")]
    public long ServerTs { get; set; }
}
