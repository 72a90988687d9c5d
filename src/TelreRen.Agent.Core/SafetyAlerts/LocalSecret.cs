namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>
/// A stable per-device secret, sealed at rest. Created once; if an existing one cannot be
/// read it is replaced.
/// </summary>
public static class LocalSecret
{
    /// <summary>
    /// Loads the device secret or creates it. <paramref name="protect"/> is injected so this
    /// stays portable. A failure to seal degrades to a fresh per-session secret rather than
    /// throwing — callers still hold a working secret.
    /// </summary>
    public static byte[] LoadOrCreate(string path, Func<byte[], byte[]> protect,
        Func<byte[], byte[]> unprotect)
    {
        try
        {
            if (File.Exists(path))
            {
                var existing = unprotect(File.ReadAllBytes(path));
                // A value of any other length counts as unreadable and is replaced by a fresh
                // 32-byte secret below.
                if (existing.Length == 32) return existing;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException) { }

        var secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var tmp = path + ".tmp";
            // The secret is written to a sibling temp file and then moved over the target, so an
            // interrupted write leaves the previous file whole.
            File.WriteAllBytes(tmp, protect(secret));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException) { }
        // This is returned even when sealing or writing failed, so the next call will create a
        // different secret.
        return secret;
    }
}
