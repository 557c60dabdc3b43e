using System.Security.Cryptography;
using System.Text.Json;
namespace PrilaTra;
sealed record BackupFile(string Path, byte[] Data);
/// <summary>
/// Managed and Player default to null, so backups lacking them still deserialize.
/// </summary>
sealed record WindowsBackup(int Version, string Selected, JsonElement Accounts, JsonElement Libraries,
    Options Preferences, List<BackupFile> Files, Dictionary<string, string> ManualCodes,
    Dictionary<string, string>? Managed = null, PlayerPreferences? Player = null)
{
    /// <summary>Seals the backup with the password; the plaintext is wiped afterwards.</summary>
    internal byte[] Protect(string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(this);
        try { return BackupEnvelope.Transform(plain, password, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Opens a sealed backup and validates it. A wrong password or an altered file throws before
    /// anything is returned.
    /// </summary>
    internal static WindowsBackup Unprotect(byte[] data, string password)
    {
        var plain = BackupEnvelope.Transform(data, password, false);
        WindowsBackup backup;
        try { backup = JsonSerializer.Deserialize<WindowsBackup>(plain) ?? throw new InvalidDataException(); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        ProfileRestore.Validate(backup);
        return backup;
    }
}
