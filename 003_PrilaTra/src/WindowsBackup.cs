using System.Text.Json;
namespace PrilaTra;
sealed record BackupFile(string Path, byte[] Data);
/// <summary>
/// Managed and Player default to null, so backups lacking them still deserialize.
/// </summary>
sealed record WindowsBackup(int Version, string Selected, JsonElement Accounts, JsonElement Libraries,
    Options Preferences, List<BackupFile> Files, Dictionary<string, string> ManualCodes,
    Dictionary<string, string>? Managed = null, PlayerPreferences? Player = null);
