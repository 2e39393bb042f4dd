// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into QuariTia.Core
// only on systems other than Windows, where DPAPI does not exist. It really encrypts: AES-GCM under a
// random per-user key kept in a file readable by this user alone, with the entropy bound in as
// associated data, so wrong entropy or altered data fail to unprotect. On Windows the real package
// is used instead.
using System.Diagnostics;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object _gate = new();
    private static byte[]? _key;

    private static string KeyPath
    {
        get
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(dir, ".dpapi-standin.key");
        }
    }

    /// <summary>The scope is accepted but not told apart: one key serves the user.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(Key(), TagSize))
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key()
    {
        lock (_gate)
        {
            if (_key is not null) return _key;
            var path = KeyPath;
            if (File.Exists(path))
            {
                _key = Convert.FromBase64String(File.ReadAllText(path).Trim());
                return _key;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllText(path, Convert.ToBase64String(_key));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Trace.WriteLine("[Dpapi] Stand-in key created at " + path);
            return _key;
        }
    }
}
