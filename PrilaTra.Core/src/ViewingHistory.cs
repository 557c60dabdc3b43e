using System.Security.Cryptography;
using System.Text;

namespace PrilaTra.Core;

public static class ItemIdentity
{
    /// <summary>
    /// Lowercase SHA-256 hex over kind, name and address: the same text the playlist's own ids
    /// take their first 16 characters from, so a row keeps its key across reloads.
    /// </summary>
    public static string For(Channel item) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.MediaKind + "|" + item.Name + "|" + item.Url))).ToLowerInvariant();
}

/// <summary>
/// Resume positions and the recent list of an account library, both keyed by ItemIdentity.
/// </summary>
public static class ViewingHistory
{
    const int RecentLimit = 100;

    /// <summary>A title counts as watched once 95 % of a known length has played.</summary>
    public static bool IsComplete(long positionMs, long durationMs) => durationMs > 0 && positionMs >= durationMs * 0.95;

    public static void RecordPosition(AccountLibrary library, Channel item, long positionMs, long durationMs, DateTime nowUtc)
    {
        var key = ItemIdentity.For(item);
        library.ViewingProgress[key] = new ViewingMark
        {
            ItemKey = key, PositionMs = Math.Max(0, positionMs), DurationMs = Math.Max(0, durationMs),
            Watched = IsComplete(positionMs, durationMs), UpdatedAtUtc = nowUtc
        };
        library.Recent.RemoveAll(r => r.ItemKey == key);
        library.Recent.Insert(0, new RecentItem
        {
            ItemKey = key, ChannelId = item.Id, Name = item.Name, Url = item.Url, MediaKind = item.MediaKind,
            SeriesId = item.SeriesId, PlayedAtUtc = nowUtc
        });
        if (library.Recent.Count > RecentLimit) library.Recent.RemoveRange(RecentLimit, library.Recent.Count - RecentLimit);
    }

    /// <summary>Clears the saved position, so the title resumes from the start.</summary>
    public static void StartOver(AccountLibrary? library, Channel item, DateTime nowUtc)
    {
        if (library is null || !library.ViewingProgress.TryGetValue(ItemIdentity.For(item), out var mark)) return;
        mark.PositionMs = 0; mark.Watched = false; mark.UpdatedAtUtc = nowUtc;
    }

    /// <summary>
    /// The first episode after current in season and episode order that is not yet watched; null
    /// when there is none.
    /// </summary>
    public static Channel? NextEpisode(AccountLibrary? library, IReadOnlyList<Channel> episodes, Channel current)
    {
        var ordered = episodes.OrderBy(e => e.SeasonNumber).ThenBy(e => e.EpisodeNumber).ToList();
        var at = ordered.IndexOf(current);
        if (at < 0) return null;
        return ordered.Skip(at + 1).FirstOrDefault(e =>
            library is null || !library.ViewingProgress.TryGetValue(ItemIdentity.For(e), out var mark) || !mark.Watched);
    }
}
