/*
 * Loads and saves user settings as one JSON file, and both directions share a single lock. Read
 * returns defaults when no file exists. Otherwise it deserializes the file, and a file below
 * settings version 35 is backed up once, has several display choices reset and is saved straight
 * away. Save writes through a temporary file. The PIN is kept only as a random salt plus a PBKDF2
 * hash, and ClearPin also empties every lock list.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrilaTra.Core;

namespace PrilaTra;
internal sealed class Options
{
    public int DesktopUiVersion { get; set; }
    public bool Compact { get; set; }
    public bool Clock24 { get; set; }
    public bool Lite { get; set; }
    public bool ShowSamples { get; set; }
    private static readonly object settingsGate = new();
    /// <summary>
    /// The folder is the first non-null of RelayHost.Original, the GALRETO_DATA_ROOT environment
    /// variable and the local application data folder.
    /// </summary>
    public static string FilePath() => Path.Combine(
        RelayHost.Original ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") ??
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "galreto-settings.json");
    public static Options Read()
    {
        // The lock is reentrant, so the Save call in the migration below runs while this thread
        // still holds it.
        lock (settingsGate)
        {
        string path = FilePath();
        if (!File.Exists(path)) return new() { DesktopUiVersion = 35 };
        // A file holding JSON null is reported as unreadable rather than replaced with defaults;
        // malformed JSON throws from the serializer itself.
        var o = JsonSerializer.Deserialize<Options>(File.ReadAllText(path)) ??
            throw new InvalidDataException("Unreadable settings");
        if (o.DesktopUiVersion < 35)
        {
            string backup = path + ".pre-1.1.35";
            // The backup is only ever written once; a copy failure is swallowed only when the
            // backup exists afterwards, otherwise the IOException propagates.
            try { if (!File.Exists(backup)) File.Copy(path, backup, false); }
            catch (IOException) when (File.Exists(backup)) { }
            if (o.DisplayOrder == "Provider") o.DisplayOrder = "Newest";
            o.MenuLanguage = "English";
            o.Compact = false;
            o.ShowSamples = false;
            // Stamping version 35 before saving makes the next Read skip this migration.
            o.DesktopUiVersion = 35;
            o.Save();
        }
        return o;
        }
    }
    public void Save()
    {
        lock (settingsGate)
        {
        string path = FilePath();
        string temporary = path + "." + Guid.NewGuid().ToString("N");
        // If writing or moving fails, the finally block deletes the leftover temporary file and
        // the exception still propagates.
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            // The existing settings file is replaced only after the new content has been written
            // in full.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    private static byte[] Derive(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, 120000, HashAlgorithmName.SHA256, 32);
    /// <summary>
    /// Returns false while no PIN is set; otherwise it re-derives with the stored salt and compares
    /// the hash bytes with FixedTimeEquals.
    /// </summary>
    public bool CheckPin(string pin) => PinHash.Length != 0 &&
        CryptographicOperations.FixedTimeEquals(Derive(pin, Convert.FromBase64String(PinSalt)), Convert.FromBase64String(PinHash));
    public void SetPin(string pin)
    {
        // Exactly four ASCII digits are accepted: "0427" passes, while "427", "04a7" or full-width
        // digits throw.
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit)) throw new ArgumentException("Use a four-digit PIN.");
        // A new 16-byte salt on every call means setting the same PIN twice stores two different
        // hashes.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        PinSalt = Convert.ToBase64String(salt);
        PinHash = Convert.ToBase64String(Derive(pin, salt));
    }
    public void ClearPin()
    {
        // An empty PinHash makes CheckPin return false until SetPin runs again.
        PinSalt = PinHash = "";
        Locked.Clear();
        LockedFolders.Clear();
        ParentFolderIds.Clear();
        LockedFav.Clear();
        LockedChannels.Clear();
        foreach (var f in FavoriteFolders.Values) f.Locked = false;
    }
    public static bool IsSample(string name, string address)
        => PlaylistPresentationPolicy.IsRetiredSample(name, address);
    /// <summary>
    /// When a JSON key is missing, System.Text.Json leaves these initializer values in place.
    /// </summary>
    public SubtitleAppearance Subtitle { get; set; } = new(100, "YELLOW", "TRANSPARENT", 0);
    public Dictionary<string, ChannelSound> SoundMemory { get; set; } = new();
    public Dictionary<string, FavoriteSlot> FavoriteFolders { get; set; } = new();
    public Dictionary<string, string> VideoSizes { get; set; } = new();
    public HashSet<string> PinnedLiveFolders { get; set; } = new();
    public string ScreenFit { get; set; } = "Auto";
    public string DisplayOrder { get; set; } = "Newest";
    public HashSet<string> HiddenProfiles { get; set; } = new();
    public string MenuLanguage { get; set; } = "English";
    public Dictionary<string, List<string>> InvisibleGroups { get; set; } = new();
    public Dictionary<string, List<string>> FolderOrder { get; set; } = new();
    public string PinSalt { get; set; } = "";
    public string PinHash { get; set; } = "";
    public Dictionary<string, List<string>> Hidden { get; set; } = new();
    public HashSet<string> HiddenFav { get; set; } = new();
    public HashSet<string> LockedFav { get; set; } = new();
    public HashSet<string> LockedFolders { get; set; } = new();
    public Dictionary<string, string> ParentFolderIds { get; set; } = new();
    public HashSet<string> LockedChannels { get; set; } = new();
    public HashSet<string> Locked { get; set; } = new();
}
