namespace PrilaTra.Core;

/// <summary>One row of an account's viewing history, newest first.</summary>
public sealed class RecentItem
{
    public string ItemKey { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public MediaKind MediaKind { get; set; }
    public string SeriesId { get; set; } = "";
    public DateTime PlayedAtUtc { get; set; }
}

public sealed class FavoriteFolder
{
    /// <summary>
    /// Each new folder gets its own id: a GUID in "N" format, 32 hex digits with no dashes. Callers
    /// never have to supply one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<string> ChannelIds { get; set; } = new();
}

public sealed class RecordingEntry
{
    public string Id { get; set; } = "";
    public string ChannelName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset RequestedStartUtc { get; set; }
    public string Outcome { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsActive { get; set; }
}
