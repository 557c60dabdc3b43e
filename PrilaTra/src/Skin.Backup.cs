using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrilaTra;

/// <summary>
/// Backup and restore helpers for BackupPage and CaptureBackup (Skin.PlaylistHubSearchAndBackup.cs), and the provider
/// bindings file the playlist editor reads and writes.
/// </summary>
internal sealed partial class Skin
{
    const string BindingsFile = "galreto-provider-bindings.json";

    static class BackupCatalog
    {
        /// <summary>
        /// A saved library is kept only under a name that can be an account id, the same rule
        /// ProfileRestore.Validate applies to the accounts.
        /// </summary>
        internal static bool ValidLibraryId(string name) => Regex.IsMatch(name, "\\A[a-zA-Z0-9_-]{1,128}\\z");
    }

    static class ProviderBindingCodec
    {
        /// <summary>The value a binding holds when the real one is kept in a file beside it.</summary>
        internal const string Sidecar = "sidecar";
    }

    /// <summary>
    /// The provider bindings of this profile: DNS codes and panel ownership per account. A profile
    /// without the file has none.
    /// </summary>
    static ProviderBindings ReadBindings()
    {
        var path = Path.Combine(RelayHost.SettingsRoot, BindingsFile);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<ProviderBindings>(File.ReadAllBytes(path)) ?? throw new InvalidDataException()
            : new ProviderBindings();
    }

    /// <summary>
    /// Remembers the six-digit DNS code an account was entered with, or forgets it when the
    /// account was entered any other way.
    /// </summary>
    static void SaveManualCode(string id, string code)
    {
        var bindings = ReadBindings();
        if (ProviderPanel.IsCode(code)) bindings.Codes[id] = code;
        else if (!bindings.Codes.Remove(id)) return;
        WriteBindings(bindings);
    }

    /// <summary>
    /// Queues the backup for the next start, where ProfileRestore.ApplyPending replaces the profile
    /// before anything reads it, and closes the player. A wrong password or a damaged file throws
    /// before anything is written.
    /// </summary>
    void RestoreLocalData(byte[] bytes, string password)
    {
        var backup = WindowsBackup.Unprotect(bytes, password);
        var root = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") ?? RelayHost.SettingsRoot;
        var plain = JsonSerializer.SerializeToUtf8Bytes(backup);
        try { ProfileRestore.Put(Path.Combine(root, ProfileRestore.Pending), PrilaTra.Core.WindowsDataProtection.Protect(plain, "GALRETO Windows queued restore 1"u8.ToArray())); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        System.Windows.MessageBox.Show(window, L("The backup is ready. GALRETO will close now; open it again to finish restoring.", "پشتیبان آماده است. GALRETO اکنون بسته می‌شود؛ برای پایان بازیابی دوباره آن را باز کنید."), "PrilaTra");
        window.Close();
    }
}
