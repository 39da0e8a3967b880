using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ServerParity.Core.Config;

/// <summary>
/// The stored passwords, server name to password. Each password is protected for the current
/// user with the system's data protection, so the file is no use to another account.
/// </summary>
public static class CredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ServerParity.Credentials");

    /// <summary>Every stored password; empty when there is no file. Throws when the file cannot be read.</summary>
    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return passwords;
        // Read as bytes, so a value that is not base64 fails as JSON, like any other damage to the file.
        var stored = JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(path)) ?? new();
        foreach (var (name, protectedBytes) in stored)
        {
            var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            passwords[name] = Encoding.UTF8.GetString(clear);
        }
        return passwords;
    }

    /// <summary>Replaces the stored passwords with these.</summary>
    public static void Save(IReadOnlyDictionary<string, string> passwords, string? path = null)
    {
        path ??= Paths.CredentialFile;
        var stored = passwords.ToDictionary(p => p.Key, p => Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(p.Value), Entropy, DataProtectionScope.CurrentUser)));
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(stored));
        File.Move(temp, path, true);
    }

    /// <summary>The stored password of a server, or null with the reason there is none. Never throws.</summary>
    public static string? TryGet(string name, out string? problem, string? path = null)
    {
        problem = null;
        try
        {
            if (Load(path).TryGetValue(name.Trim(), out var password) && password.Length > 0)
                return password;
            problem = $"No password is stored for '{name}'.";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException
                                   or JsonException or FormatException)
        {
            problem = "The stored passwords could not be read (" + ex.Message + "). Enter the password again on the Servers tab.";
        }
        return null;
    }
}
