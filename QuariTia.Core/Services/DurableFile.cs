using System.Text;

namespace QuariTia.Core.Services;

/// <summary>
/// Crash-safe file writes: the text goes to a temp file beside the target, is flushed to disk, and
/// then replaces the target in one move, so a crash leaves either the old or the new file whole.
/// The Secure variants wrap the text with <see cref="Dpapi"/>.
/// </summary>
public static class DurableFile
{
    public static void WriteText(string path, string text)
    {
        var temp = path + ".tmp";
        using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    public static void WriteSecureText(string path, string text) => WriteText(path, Dpapi.Protect(text));

    public static Task WriteSecureTextAsync(string path, string text) =>
        Task.Run(() => WriteSecureText(path, text));

    /// <summary>
    /// Text that cannot be unwrapped (other user, corrupt, never protected) reads as an empty string.
    /// </summary>
    public static string ReadSecureText(string path) => Dpapi.TryUnprotect(File.ReadAllText(path)) ?? string.Empty;
}
