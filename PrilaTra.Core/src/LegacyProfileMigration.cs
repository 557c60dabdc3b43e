/*
 * Migrates an older profile directory into a new sibling profile directory. Import checks the two
 * paths and recovers any interrupted transaction. It returns early for a finished marker, a
 * missing source, a target that already has accounts, or a source with nothing recognised. Holding
 * a named mutex, it copies a filtered tree into a backup snapshot and reads and validates account
 * state from that snapshot. Inside ProfileTransaction.Update it then copies and checks sidecars,
 * re-saves each account's catalog and history through ConfigStore, saves and re-loads the state,
 * and writes the marker. The readers share ReadEnvelope and zero the bytes they decrypt once
 * parsing ends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrilaTra.Core;

/// <summary>
/// Converts only a fresh saved 1.1.33 account library and fully validated catalog/history into an
/// independent 1.1.34 profile. Every schema or data error aborts before this code reports
/// completion, leaving the old profile and its backup unchanged.
/// </summary>
public static partial class LegacyProfileMigration
{
    /// <summary>
    /// Entropy passed to Windows data protection when unwrapping enveloped account and catalog
    /// files. BookmarkEntropy below plays the same role for encrypted library sidecars in
    /// CopySidecars.
    /// </summary>
    static readonly byte[] OldEntropy = Encoding.UTF8.GetBytes("ClassicWindowsIptvPlayer local data v2");
    static readonly byte[] BookmarkEntropy = Encoding.UTF8.GetBytes("GALRETO 1 favorite bookmarks");
    /// <summary>
    /// Top-level directories whose contents Included admits into the snapshot and CopySidecars
    /// carries into the new profile.
    /// </summary>
    static readonly string[] SideDirectories =
    [
        "galreto-favorites", "galreto-favorite-shelves", "galreto-history", "galreto-protected-history",
        "galreto-history-art", "galreto-live-folders", "galreto-refresh", "galreto-playlists",
        "galreto-sections-v1", "galreto-feeds"
    ];
    /// <summary>
    /// Fixed file names allowed at the snapshot root, compared case-insensitively.
    /// </summary>
    static readonly HashSet<string> Singles = new(StringComparer.OrdinalIgnoreCase)
    {
        "galreto-settings.json", "galreto-playlist-access.json", "galreto-provider-bindings.json",
        "galreto-relay-device.txt", "galreto-transfer-key.bin", "galreto-relay.on", "galreto-vpn-country.txt",
        "galreto-vpn-autoconnect.on", "galreto-playlist-1.applied", "galreto-restore.pending"
    };

    /// <summary>
    /// Besides the fixed names, this accepts per-device access files whose suffix is exactly twelve
    /// hex digits, such as galreto-device-access-0a1b2c3d4e5f.bin.
    /// </summary>
    static bool IsSideFile(string name) => Singles.Contains(name) ||
        System.Text.RegularExpressions.Regex.IsMatch(name, @"\Agalreto-device-access-[a-fA-F0-9]{12}\.bin\z");

    /// <summary>
    /// Filter passed to CopyTree and used on top-level names in Import. A single-part path always
    /// passes, so a top-level directory can be entered. Deeper entries are then judged by directory
    /// and file name.
    /// </summary>
    static bool Included(string relative)
    {
        var parts = relative.Split(Path.DirectorySeparatorChar);
        // Under accounts, only the state file names and the applied marker are kept, and only one
        // level deep.
        if (parts[0] == "accounts")
            return parts.Length == 1 || (parts.Length == 2 &&
                (StateName(parts[1]) || parts[1] == "galreto-playlist-1.applied"));

        // Cache keeps only direct children such as channels.json.gz, channels-abc.json.gz or
        // recordings-abc.json.gz.bak; deeper paths are rejected.
        if (parts[0] == "cache")
            return parts.Length == 1 || (parts.Length == 2 &&
                System.Text.RegularExpressions.Regex.IsMatch(
                    parts[1],
                    @"\A(?:channels(?:-[\w.-]+)?|recordings-[\w.-]+|guide-[\w.-]+)\.json\.gz(?:\.bak|\.migration\.bak)?\z"));

        // Side directories keep files at any depth when the last extension, lower-cased, is empty
        // or one of the listed kinds.
        if (SideDirectories.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            return parts.Length == 1 || (Path.GetExtension(parts[^1]).ToLowerInvariant() is
                "" or ".bin" or ".json" or ".jsonl" or ".img");
        // Any other name is accepted only at the root, and only as a state file or a side file.
        return parts.Length == 1 && (StateName(parts[0]) || IsSideFile(parts[0]));
    }

    static bool StateName(string name) =>
        name is "accounts.json" or "accounts.json.bak" or "accounts.json.migration.bak";

    /// <summary>
    /// A path counts as present when either it or its ".bak" sibling exists, so a surviving backup
    /// alone still selects that location.
    /// </summary>
    static bool HasState(string path) => File.Exists(path) || File.Exists(path + ".bak");

    // The snapshot preserves the legacy storage layout even though ConfigStore now canonicalises the
    // account file under the account/ generation directory after a successful transaction.
    static string StateFile(string root)
    {
        // The accounts subdirectory wins whenever it holds the file or its backup; otherwise the
        // root location is returned even if absent.
        var account = Path.Combine(root, "accounts", "accounts.json");
        var legacy = Path.Combine(root, "accounts.json");
        return HasState(account) ? account : legacy;
    }

    static byte[] ReadFile(string path, int limit)
    {
        // The length is checked before reading, so an oversized file is rejected without being
        // loaded into memory.
        if (new FileInfo(path).Length > limit) throw new InvalidDataException(
            "The profile data exceeds the supported size.");
        return File.ReadAllBytes(path);
    }

    static byte[] ReadEnvelope(string path, int limit)
    {
        // One bounded read serves both envelope detection and parsing; opening and reading the file
        // twice could evaluate attacker-replaced bytes after the version decision.
        var bytes = ReadFile(path, limit);
        // Bytes without the seven-byte prefix are returned unchanged as plain content. Otherwise
        // the remainder is read as ASCII base64, decoded and unprotected with the old entropy.
        if (!bytes.AsSpan().StartsWith("CIPTV2\n"u8)) return bytes;
        return WindowsDataProtection.Unprotect(Convert.FromBase64String(
            Encoding.ASCII.GetString(bytes.AsSpan(7))), OldEntropy);
    }

    /// <summary>
    /// The callback is handed to ReadRecoverable unchanged; Import uses it to report
    /// "imported-from-backup".
    /// </summary>
    public static AppState ReadState(string path, Action? recovered = null) => ReadRecoverable(path, p =>
    {
        var plaintext = ReadEnvelope(p, 64 * 1024 * 1024);
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            var root = doc.RootElement;
            // The raw shape is checked before deserialising, so a malformed file fails with a
            // clear message instead of a partly filled AppState.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("SchemaVersion", out var schema) ||
                !schema.TryGetInt32(out var version) ||
                !root.TryGetProperty("Accounts", out var accounts) ||
                accounts.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("AccountLibraries", out var libraries) ||
                libraries.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(
                    "The saved 1.1.33 account library is invalid or has an unsupported schema.");
            // A wrong version raises NotSupportedException rather than InvalidDataException, which
            // keeps the two failure kinds distinct for callers.
            if (version != 2)
                throw new NotSupportedException("Unsupported previous profile schema. Both generations were retained.");
            foreach (var row in accounts.EnumerateArray())
            {
                // Ids are limited to 1–128 letters, digits, underscores or hyphens. Import later
                // builds cache file names like channels-{Id}.json.gz from them.
                if (!row.TryGetProperty("Id", out var id) || id.ValueKind != JsonValueKind.String ||
                    !System.Text.RegularExpressions.Regex.IsMatch(id.GetString()!, @"\A[A-Za-z0-9_-]{1,128}\z") ||
                    !row.TryGetProperty("Settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("A saved playlist is incomplete.");
            }
            var state = doc.RootElement.Deserialize<AppState>(ConfigStore.Json) ??
                throw new InvalidDataException("Missing account data.");
            // Ids are deduplicated case-insensitively, so "Main" and "main" collapse to one entry
            // and the count check below fails.
            var accountIds = state.Accounts.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // With accounts present, the selected id must match one of them exactly. Every library
            // must also have all six collections non-null.
            if (accountIds.Count != state.Accounts.Count ||
                (state.Accounts.Count > 0 && !state.Accounts.Any(a => a.Id == state.SelectedAccountId)) ||
                state.AccountLibraries.Values.Any(l => l is null || l.Recent is null ||
                    l.ViewingProgress is null || l.FavoriteIds is null || l.FavoriteFolders is null ||
                    l.ChannelOrganization is null || l.GroupOrganization is null))
                throw new InvalidDataException("Inconsistent 1.1.33 account identities or library.");

            // 1.1.33's managed-player preference is not portable shell state. Keep the playlist
            // and its other preferences.
            state.SchemaVersion = 1;
            foreach (var account in state.Accounts) account.Settings.PreferredPlayerPath = "";
            // Select runs only with accounts present; an empty library has no selection to apply.
            if (state.Accounts.Count > 0)
                state.Select(state.SelectedAccountId);
            return state;
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }, recovered);

    /// <summary>
    /// The compressed input is capped at 192 MiB, and the decompressed output is checked before
    /// each 64 KiB chunk is appended. Callers zero the returned array.
    /// </summary>
    static byte[] ReadCompressed(string path)
    {
        var compressed = ReadEnvelope(path, 192 * 1024 * 1024);
        try
        {
            using var input = new MemoryStream(compressed, false);
            using var gzip = new System.IO.Compression.GZipStream(
                input, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = gzip.Read(buffer)) != 0)
            {
                // With 256 MiB minus 10 KiB already written, a 64 KiB chunk exceeds the cap and
                // the read aborts before that chunk is stored.
                if (output.Length + count > 256L * 1024 * 1024)
                    throw new InvalidDataException("Oversized legacy catalog.");
                output.Write(buffer, 0, count);
            }
            return output.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(compressed); }
    }

    public static List<Channel> ReadChannels(string path) => ReadRecoverable(path, p =>
    {
        var plaintext = ReadCompressed(p);
        try
        {
            // A document containing only null deserialises to null and is reported as a missing
            // catalog.
            return JsonSerializer.Deserialize<List<Channel>>(plaintext, ConfigStore.Json) ??
                throw new InvalidDataException("Missing catalog.");
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }, null);

    static RecordingIndex ReadRecordings(string path) => ReadRecoverable(path, p =>
    {
        var plaintext = ReadCompressed(p);
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            // Version and Entries are required; GetProperty throws when either is absent, which
            // aborts the import.
            if (doc.RootElement.GetProperty("Version").GetInt32() != 1)
                throw new InvalidDataException("Unsupported recording index.");

            // Historical capture rows move from a separate 1.1.33 store into the playback-history
            // shelf. Legacy numeric outcomes map to their stable names; nothing here starts, probes,
            // or retries a stream.
            var capturedOutcomes = new[] {
                "Interrupted", "Completed", "Stopped", "Failed", "DiskFull", "Discarded"
            };
            var index = new RecordingIndex();
            foreach (var row in doc.RootElement.GetProperty("Entries").EnumerateArray())
            {
                // Any JSON kind is turned into text, so a numeric outcome 3 becomes "3", and a
                // missing key gives "".
                string Text(string key) => row.TryGetProperty(key, out var v) ? v.ToString() : "";
                var rawOutcome = Text("Outcome");
                // Numeric outcomes index the table: 3 maps to "Stopped", while -1 or 9 map to
                // "Unknown". Non-numeric text passes through unchanged.
                if (int.TryParse(rawOutcome, out var number))
                    rawOutcome = number >= 0 && number < capturedOutcomes.Length
                        ? capturedOutcomes[number]
                        : "Unknown";
                if (rawOutcome == "Recording")
                    rawOutcome = "Interrupted"; // legacy value → stable spelling
                // RequestedStartUtc is mandatory and must parse as a date. Every imported row is
                // marked inactive, with Outcome and Status both set to the mapped value.
                index.Entries.Add(new RecordingEntry
                {
                    Id = Text("Id"), ChannelName = Text("ChannelName"), FilePath = Text("FilePath"),
                    DisplayName = Text("DisplayName"),
                    RequestedStartUtc = row.GetProperty("RequestedStartUtc").GetDateTimeOffset(),
                    Outcome = rawOutcome, Status = rawOutcome, IsActive = false
                });
            }
            return index;
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }, null);

    /// <summary>
    /// The root must be an object with no top-level null values. PinHash and PinSalt must either
    /// both be empty or absent, or decode to 32 and 16 bytes. If only one is present, the empty one
    /// decodes to zero bytes and fails.
    /// </summary>
    static void ValidateSettings(string path)
    {
        using var doc = JsonDocument.Parse(ReadFile(path, 8 * 1024 * 1024));
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            doc.RootElement.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null))
            throw new InvalidDataException("Invalid 1.1.33 settings.");
        string Pin(string key) => doc.RootElement.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        var hash = Pin("PinHash"); var salt = Pin("PinSalt");
        if (hash.Length + salt.Length > 0 &&
            (Convert.FromBase64String(hash).Length != 32 || Convert.FromBase64String(salt).Length != 16))
            throw new InvalidDataException("Invalid 1.1.33 PIN.");
    }

    /// <summary>
    /// Walks every snapshot file and copies only root side files, the relocated applied marker and
    /// the contents of side directories into the stage. Validation is applied first, and any
    /// exception aborts the surrounding transaction.
    /// </summary>
    static void CopySidecars(string snapshot, string stage)
    {
        foreach (var source in Directory.EnumerateFiles(snapshot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(snapshot, source);
            var top = relative.Split(Path.DirectorySeparatorChar)[0];
            var name = Path.GetFileName(source);
            // The applied marker under accounts moves to the stage root, so it is compared with
            // any root copy there.
            if (relative == Path.Combine("accounts", "galreto-playlist-1.applied"))
                relative = "galreto-playlist-1.applied";
            else if (!IsSideFile(relative) && !SideDirectories.Contains(top)) continue;

            if (name == "galreto-settings.json") ValidateSettings(source);
            // After trimming, the device identity must be six upper-case hex pairs separated by
            // colons.
            if (name == "galreto-relay-device.txt" && !System.Text.RegularExpressions.Regex.IsMatch(
                    File.ReadAllText(source).Trim(), @"\A(?:[0-9A-F]{2}:){5}[0-9A-F]{2}\z"))
                throw new InvalidDataException("Invalid saved device identity.");
            // These library files and the device access files must decrypt with the bookmark
            // entropy and parse as JSON. Protected history must have an array root; the others
            // need an object.
            if (top is "galreto-favorite-shelves" or "galreto-favorites" or "galreto-history" or
                "galreto-protected-history" || name.StartsWith("galreto-device-access-"))
            {
                var decrypted = WindowsDataProtection.Unprotect(ReadFile(source, 96 * 1024 * 1024),
                    BookmarkEntropy);
                try
                {
                    using var doc = JsonDocument.Parse(decrypted);
                    var expected = top == "galreto-protected-history" ?
                        JsonValueKind.Array : JsonValueKind.Object;
                    if (doc.RootElement.ValueKind != expected)
                        throw new InvalidDataException("Invalid saved library sidecar.");
                }
                finally { CryptographicOperations.ZeroMemory(decrypted); }
            }

            // If both storage generations contain the same fixed-name resource, it is safe only when
            // both records are byte-identical. Otherwise one profile would silently choose without
            // the user's consent; leave the new account file absent and retain both profiles.
            var destination = Path.Combine(stage, relative);
            // The parent directory is created first because relative may point into a side
            // directory not yet present in the stage.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (File.Exists(destination))
            {
                using var existing = File.OpenRead(destination);
                using var incoming = File.OpenRead(source);
                // Both files are hashed in full; equal digests skip the copy, so a fixed-name file
                // present in both generations is kept once.
                if (!SHA256.HashData(existing).SequenceEqual(SHA256.HashData(incoming)))
                    throw new InvalidDataException(
                        "New and old profiles contain conflicting saved data. Both profiles were retained.");
                continue;
            }
            File.Copy(source, destination);
        }
    }

    /// <summary>
    /// Returns a status word: already-imported, no-previous-profile, existing-independent-profile,
    /// imported or imported-from-backup. Failures surface as exceptions.
    /// </summary>
    public static string Import(string source, string target)
    {
        source = ProfileTransaction.Normalize(source);
        target = ProfileTransaction.Normalize(target);
        var parent = Path.GetDirectoryName(source);
        // Source and target must share a parent directory and differ, compared case-insensitively
        // after normalisation.
        if (!string.Equals(parent, Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Migration requires separate sibling profile directories.");
        // Recover an interrupted identical migration or roll back conflicting generations before
        // deciding whether the explicit migration marker is trustworthy.
        ProfileTransaction.Recover(target);
        var markerFile = Path.Combine(target, "galreto-migrated-1.1.33.txt");
        if (File.Exists(markerFile))
        {
            // A recovery helper may promote or revert only complete states. A marker left beside an
            // incomplete 1.1.34 generation must not be interpreted as a finished import.
            if (!HasState(Path.Combine(target, "galreto-profile-v1.bin")))
                throw new InvalidDataException(
                    "The migrated account file is missing. Restore the retained backup.");
            return "already-imported";
        }
        if (!Directory.Exists(source)) return "no-previous-profile";
        ProfileTransaction.RejectLink(source);
        // A target that already loads with at least one account is left untouched.
        if (Directory.Exists(target) && HasState(Path.Combine(target, "galreto-profile-v1.bin")) &&
            new ConfigStore(target).Load().Accounts.Count > 0)
            return "existing-independent-profile";
        // Only top-level names are tested here, so a source holding nothing Included accepts is
        // treated as absent.
        if (!Directory.EnumerateFileSystemEntries(source).Any(entry => Included(Path.GetFileName(entry))))
            return "no-previous-profile";

        // 1.1.33 has no per-account writer lock, leader lease, or process metadata. Its version-pinned
        // process-family mutex is the only fail-closed barrier available to this exclusive import.
        var key = Path.TrimEndingDirectorySeparator(source).ToUpperInvariant();
        var mutexName = "Local\\MelvetorIptvRuntime-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        using var mutex = new System.Threading.Mutex(false, mutexName);
        var shared = false;
        // WaitOne(0) does not block. An AbandonedMutexException still grants ownership, so it
        // counts as acquired.
        try { shared = mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { shared = true; }
        if (!shared) throw new IOException("Close version 1.1.33 before migrating its profile.");
        try
        {
            var snapshot = ProfileTransaction.BackupPath(target, "1.1.33");
            // Everything below reads only from this snapshot, so the source directory is never
            // written.
            ProfileTransaction.CopyTree(source, snapshot, Included, "");
            var stateFile = StateFile(snapshot);
            var restoredStateBackup = HasState(stateFile);
            var recovered = false;
            if (!restoredStateBackup)
            {
                // A valid empty 1.1.33 library retains no state sidecar. Any saved data other than
                // trusted-device or router-pairing material without account state is damage, not an
                // empty library; the old profile and backup remain for diagnostics/reinstall.
                if (Directory.EnumerateFiles(snapshot, "*", SearchOption.AllDirectories)
                    .Any(f => Path.GetFileName(f) is not
                        ("galreto-relay-device.txt" or "galreto-transfer-key.bin") &&
                        !Path.GetFileName(f).StartsWith("galreto-device-access-")))
                    throw new InvalidDataException(
                        "The saved account file is missing. The previous profile was backed up and retained.");
                // An empty snapshot means nothing was saved. Device-only files continue with a
                // fresh AppState, so they are still imported.
                if (!Directory.EnumerateFiles(snapshot, "*", SearchOption.AllDirectories).Any())
                    return "no-previous-profile";
            }
            var state = restoredStateBackup ? ReadState(stateFile, () => recovered = true) : new AppState();
            ProfileTransaction.Update(target, stage =>
            {
                CopySidecars(snapshot, stage);
                var store = new ConfigStore(stage);
                foreach (var account in state.Accounts)
                {
                    // Each account looks for its own catalog. Only the selected account falls back
                    // to the unsuffixed channels.json.gz.
                    var catalog = Path.Combine(snapshot, "cache", $"channels-{account.Id}.json.gz");
                    if (account.Id == state.SelectedAccountId && !HasState(catalog))
                        catalog = Path.Combine(snapshot, "cache", "channels.json.gz");
                    if (HasState(catalog))
                    {
                        var channels = ReadChannels(catalog);
                        store.SaveChannelCache(account.Id, channels);
                        // The saved catalog is re-read, and a different channel count aborts the
                        // transaction.
                        if (store.LoadChannelCache(account.Id, null).Count != channels.Count)
                            throw new InvalidDataException("Catalog verification failed.");
                    }
                    var historyFile = Path.Combine(snapshot, "cache", $"recordings-{account.Id}.json.gz");
                    if (HasState(historyFile)) store.SaveRecordingIndex(account.Id, ReadRecordings(historyFile));
                }
                store.Save(state);
                // Reloading from the stage confirms that the account count and selection survived
                // serialisation.
                var verified = store.Load();
                if (verified.Accounts.Count != state.Accounts.Count ||
                    verified.SelectedAccountId != state.SelectedAccountId) throw new InvalidDataException(
                        "Profile verification failed.");
                // The marker is written inside the stage, so it commits together with the data,
                // and it records the snapshot folder name.
                File.WriteAllText(Path.Combine(stage, "galreto-migrated-1.1.33.txt"), Path.GetFileName(snapshot));
            });
            return recovered ? "imported-from-backup" : "imported";
        }
        finally { mutex.ReleaseMutex(); }
    }
}
