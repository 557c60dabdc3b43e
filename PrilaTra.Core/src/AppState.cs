/*
 * Persisted application state: a list of account profiles, the id of the selected one, a working
 * copy of that profile's settings, and per-account libraries keyed by account id, plus player and
 * display preferences. Select sets the selected id, replaces Account with a clone of the chosen
 * profile's settings and makes sure a library exists for it. Library and SelectedLibrary create
 * missing libraries on read, so a lookup can add an entry. JSON properties with no matching member
 * are collected in AdditionalSettings and written back out on the next save.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
namespace PrilaTra.Core;

public sealed class AccountProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Playlist";
    public AccountSettings Settings { get; set; } = new();
    public bool BackgroundPlaylistRefresh { get; set; } = true;
    public bool PanelManaged { get; set; }
    public DateTime? LastPlaylistUpdatedUtc { get; set; }
    public bool HasLoggedIn { get; set; }

    /// <summary>
    /// MemberwiseClone copies every property by value or reference, then Settings is replaced by
    /// its own Clone, so the copy does not hold the same settings object as the original.
    /// </summary>
    public AccountProfile Clone()
    {
        var copy = (AccountProfile)MemberwiseClone();
        copy.Settings = Settings.Clone();
        return copy;
    }
}

public sealed class AppState
{
    public int SchemaVersion { get; set; } = 1;
    public List<AccountProfile> Accounts { get; set; } = new();
    public string SelectedAccountId { get; set; } = "";
    public AccountSettings Account { get; set; } = new();
    public Dictionary<string, AccountLibrary> AccountLibraries { get; set; } = new(StringComparer.Ordinal);
    public int PlaybackBufferMs { get; set; } = 1_500;
    public int ReconnectAttempts { get; set; } = 3;
    public int VolumeLevel { get; set; } = 100;
    public bool Muted { get; set; }
    public double VideoBrightness { get; set; } = 1;
    public double VideoContrast { get; set; } = 1;
    public double VideoGamma { get; set; } = 1;
    public double VideoSaturation { get; set; } = 1;
    public int VideoHue { get; set; }
    public string RecordingFolder { get; set; } = "";
    public string InstallId { get; set; } = "";
    public bool TimeshiftEnabled { get; set; }
    public int TimeshiftSeconds { get; set; } = 30;
    public bool DarkMode { get; set; } = true;
    public bool EpgEnabled { get; set; } = true;
    public string PreferredAudioLanguage { get; set; } = "";
    public string PreferredSubtitleLanguage { get; set; } = "";
    /// <summary>Settings not mapped to a property survive a settings round trip unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalSettings { get; set; }
    public int BuiltInAccountsVersion { get; set; }

    /// <summary>
    /// Reading this adds an empty library for the selected id if there is none; JsonIgnore keeps it
    /// out of the saved JSON, since the same data is already in AccountLibraries.
    /// </summary>
    [JsonIgnore] public AccountLibrary SelectedLibrary => Library(SelectedAccountId);
    /// <summary>
    /// Returns the stored library, or stores and returns a new one; ids are compared ordinally, so
    /// ids that differ only in case get separate libraries.
    /// </summary>
    public AccountLibrary Library(string id)
    {
        if (!AccountLibraries.TryGetValue(id, out var library)) AccountLibraries[id] = library = new();
        return library;
    }

    /// <summary>
    /// Single throws when no profile or more than one profile has this id, and it runs before any
    /// assignment, so a failed call leaves the state unchanged.
    /// </summary>
    public void Select(string id)
    {
        var account = Accounts.Single(a => a.Id == id);
        // Account gets a clone, so later edits to Account do not touch the profile's Settings
        // object; Library(id) is called only to create the library entry.
        SelectedAccountId = id; Account = account.Settings.Clone(); Library(id);
    }
}

public sealed class AccountLibrary
{
    /// <summary>
    /// Channel and group keys match case-insensitively, unlike ViewingProgress below, which matches
    /// ordinally.
    /// </summary>
    public Dictionary<string, OrganizationEntry> ChannelOrganization { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, OrganizationEntry> GroupOrganization { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<RecentItem> Recent { get; set; } = new();
    public Dictionary<string, ViewingMark> ViewingProgress { get; set; } = new(StringComparer.Ordinal);
    public List<string> FavoriteIds { get; set; } = new();
    public List<FavoriteFolder> FavoriteFolders { get; set; } = new();
    public Dictionary<string, string> GuideMappings { get; set; } = new();
    public int GuideOffsetMinutes { get; set; }
}

public sealed class OrganizationEntry { public string Name { get; set; } = ""; public bool Hidden { get; set; } public int Order { get; set; } }

public sealed class ViewingMark
{
    public string ItemKey { get; set; } = "";
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public bool Watched { get; set; }
    public bool Dismissed { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
