using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;

namespace QuariTia.Core.Services;

/// <summary>
/// Manages the persistent Ed25519 device key used for request signing.
///
/// Storage format:
/// <code>
/// {
///   "v":           "v2",
///   "device_id":   "&lt;uuid&gt;",
///   "key_id":      "&lt;sha256-hex-of-raw-pubkey&gt;",
///   "public_key":  "&lt;base64url(raw 32-byte Ed25519 public key)&gt;",
///   "private_seed": "&lt;DPAPI-protected base64 of the 32-byte seed&gt;"
/// }
/// </code>
/// The seed is RFC 8032 §5.1.5; <c>key_id</c> is SHA-256 over the raw public
/// key bytes in lower-case hex. A "v1" file keeps the seed as plain base64.
/// </summary>
public class DeviceKeyStore
{
    /// <summary>
    /// The key file sits under the per-user data folder; its record and seed are cached in memory
    /// after the first read.
    /// </summary>
    private static readonly string FilePath =
        Path.Combine(AppConfig.UserDataDir, "device-auth-dotnet.json");

    private DeviceAuthRecord? _cache;

    // ── Public helpers ────────────────────────────────────────────────────────

    /// <summary>Stable UUID identifying this device.</summary>
    public string DeviceId => GetOrCreate().DeviceId;

    /// <summary>SHA-256 hex of the raw 32-byte Ed25519 public key.</summary>
    public string KeyId => GetOrCreate().KeyId;

    /// <summary>base64url(raw 32-byte Ed25519 public key), no padding.</summary>
    public string PublicKey => GetOrCreate().PublicKey;

    /// <summary>
    /// Sign <paramref name="message"/> with Ed25519 and return
    /// the raw 64-byte signature.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        // Decodes the cached plain seed; the cache never holds the DPAPI-wrapped form, because
        // GetOrCreate unwraps it first.
        var seedBytes = Convert.FromBase64String(GetOrCreate().PrivateSeed);
        var privateKey = new Ed25519PrivateKeyParameters(seedBytes, 0);
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    // ── Private ───────────────────────────────────────────────────────────────

    private DeviceAuthRecord GetOrCreate()
    {
        // The cached record is returned without re-reading, so changes to the file are not seen
        // until the next process.
        if (_cache is not null) return _cache;

        if (File.Exists(FilePath))
        {
            try
            {
                var json   = File.ReadAllText(FilePath);
                var record = JsonSerializer.Deserialize<DeviceAuthRecord>(json);
                if (record?.IsValid() == true)
                {
                    // A v2 seed that cannot be unwrapped (other user, other machine, corrupt data)
                    // yields a brand-new device id and key.
                    if (record.V == "v2")
                    {
                        var seed = Dpapi.TryUnprotect(record.PrivateSeed);
                        if (seed == null) return GenerateAndPersist(); // key unreadable → re-register
                        record.PrivateSeed = seed; _cache = record; return _cache;
                    }
                    // A valid record that is not v2 is v1: its seed is plain base64 and Persist
                    // rewrites it wrapped as v2.
                    _cache = record;
                    // Migrate a v1 (plaintext seed) file to v2 on first read.
                    Persist(record);
                    return _cache;
                }
            }
            catch (JsonException) { /* corrupt file — regenerate */ }
        }

        // A missing, unparsable or incomplete file all lead to a new identity; a read error is
        // thrown to the caller, so a file that is only locked for a moment keeps its identity.
        return GenerateAndPersist();
    }

    private DeviceAuthRecord GenerateAndPersist()
    {
        // Raw 32-byte seed (RFC 8032 §5.1.5). device_id is a local UUID;
        // key_id is SHA-256 over the raw public key.
        byte[] seedBytes = RandomNumberGenerator.GetBytes(32);
        var privateKey = new Ed25519PrivateKeyParameters(seedBytes, 0);
        var publicKey  = privateKey.GeneratePublicKey();
        var pubBytes   = publicKey.GetEncoded();   // raw 32-byte Ed25519 public key

        string deviceId   = Guid.NewGuid().ToString();
        // The key id is the lower-case hex SHA-256 of the raw 32 public-key bytes, so it is always
        // 64 characters long.
        string keyIdHex   = Convert.ToHexString(SHA256.HashData(pubBytes)).ToLowerInvariant();
        string pubB64url  = ToBase64Url(pubBytes);
        string seedB64    = Convert.ToBase64String(seedBytes);

        var record = new DeviceAuthRecord
        {
            DeviceId    = deviceId,
            KeyId       = keyIdHex,
            PublicKey   = pubB64url,
            PrivateSeed = seedB64,
        };

        Persist(record);
        _cache = record;
        return record;
    }

    /// <summary>
    /// Writes a copy with the seed wrapped, leaving the caller's record holding the plain seed for
    /// signing.
    /// </summary>
    private static void Persist(DeviceAuthRecord record)
    {
        // Keep the seed on disk ONLY wrapped by Dpapi, which binds it to the logged-in
        // Windows user — the seed is what carries the device's signing authority.
        // File ACLs aren't enough: same-user malware can read the AppData profile.
        var disk = new DeviceAuthRecord { V = "v2", DeviceId = record.DeviceId, KeyId = record.KeyId, PublicKey = record.PublicKey,
                                          PrivateSeed = Dpapi.Protect(record.PrivateSeed) };
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(disk));
    }

    /// <summary>Convert standard Base64 to unpadded Base64url (RFC 4648 §5).</summary>
    internal static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
}

/// <summary>
/// On-disk JSON schema. Property names use snake_case.
/// </summary>
internal sealed class DeviceAuthRecord
{
    /// <summary>
    /// A file without a "v" field is read as v1, which means a plain-base64 seed.
    /// </summary>
    [JsonPropertyName("v")]           public string V           { get; set; } = "v1";
    [JsonPropertyName("device_id")]   public string DeviceId    { get; set; } = string.Empty;
    [JsonPropertyName("key_id")]      public string KeyId       { get; set; } = string.Empty;
    [JsonPropertyName("public_key")]  public string PublicKey   { get; set; } = string.Empty;
    [JsonPropertyName("private_seed")] public string PrivateSeed { get; set; } = string.Empty;

    /// <summary>
    /// Any other version string, or any empty field, makes GetOrCreate generate a new key.
    /// </summary>
    public bool IsValid() =>
        (V == "v1" || V == "v2") &&
        !string.IsNullOrEmpty(DeviceId) &&
        !string.IsNullOrEmpty(KeyId) &&
        !string.IsNullOrEmpty(PublicKey) &&
        !string.IsNullOrEmpty(PrivateSeed);
}
