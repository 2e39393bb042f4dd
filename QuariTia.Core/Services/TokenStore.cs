/*
 * Saves the session as JSON passed through Dpapi.Protect into one file and loads it back through
 * Dpapi.TryUnprotect. A file still holding plain JSON is read as is and rewritten protected.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using QuariTia.Core.Models;

namespace QuariTia.Core.Services;

/// <summary>
/// DPAPI-protected token storage.
/// </summary>
public class TokenStore
{
    private static readonly string FilePath = Path.Combine(AppConfig.UserDataDir, "session.json");

    public async Task SaveAsync(StoredSession session)
    {
        var dir = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(dir);
        var plain = JsonSerializer.Serialize(session);
        var protectedData = Dpapi.Protect(plain);
        await File.WriteAllTextAsync(FilePath, protectedData);
    }

    public async Task<StoredSession?> LoadAsync()
    {
        if (!File.Exists(FilePath)) return null;

        // Any read, decrypt, parse or migration-save failure ends in the catch and returns null,
        // the same as having no session.
        try
        {
            var protectedData = await File.ReadAllTextAsync(FilePath);

            // Migrate: plain JSON from before DPAPI was added. Rewrite it
            // protected so the token is never left on disk in clear text.
            if (protectedData.TrimStart().StartsWith('{'))
            {
                var legacy = JsonSerializer.Deserialize<StoredSession>(protectedData);
                if (legacy != null) await SaveAsync(legacy);
                return legacy;
            }

            var plain = Dpapi.TryUnprotect(protectedData);
            return plain is null ? null : JsonSerializer.Deserialize<StoredSession>(plain);
        }
        catch { return null; }
    }

    public void Clear()
    {
        // Deletion errors are not caught here and reach the caller.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
