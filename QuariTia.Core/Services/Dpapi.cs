using System.Security.Cryptography;
using System.Text;

namespace QuariTia.Core.Services;

/// <summary>
/// Windows DPAPI (current-user) protect/unprotect for small secrets kept on disk
/// (such as the device Ed25519 signing-key seed). Entropy binds the ciphertext to
/// this app and the logged-in Windows user: another local user can't decrypt, and
/// same-user code must also know the entropy. A plain file in
/// %LOCALAPPDATA%\QuariTiaWPF would instead be readable by any local account.
/// </summary>
public static class Dpapi
{
    // Fixed app entropy — stops another DPAPI consumer under the same user from
    // unwrapping ours (it would need these bytes too).
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuariTiaWPF.dpapi.v1");

    /// <summary>Current-user-bound DPAPI wrap → base64.</summary>
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Unwrap, or null when undecryptable — wrong user / roaming-profile migration /
    /// corrupt → caller should treat as "no data" rather than crash.
    /// </summary>
    public static string? TryUnprotect(string protectedBase64)
    {
        // Any failure, including bad base64, returns null instead of throwing.
        try
        {
            byte[] plain = ProtectedData.Unprotect(
                Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; } // incl. CryptographicException, non-Windows
    }
}
