/*
 * Reads and changes a channel's viewing progress by reflection on types in the channel's own
 * assembly. An entry is looked up in the library's ViewingProgress dictionary by the id
 * ItemIdentity.For returns. Position weighs that entry against a separate protected mark, and
 * StartOver and Next pass straight to ViewingHistory.
 */
using System.Reflection;
namespace PrilaTra;
// Viewing history lives in the core assembly and is reached by reflection.
static class VodProgress
{
    /// <summary>
    /// Throws if the assembly has no ViewingHistory type.
    /// </summary>
    static Type History(object channel) => channel.GetType().Assembly.GetType("PrilaTra.Core.ViewingHistory", true)!;
    /// <summary>
    /// Returns null for a null item or a missing property.
    /// </summary>
    static object? Property(object? item, string key) => item?.GetType().GetProperty(key)?.GetValue(item);
    static object? NativeMark(object? library, object channel)
    {
        var type = channel.GetType();
        var id = (string)type.Assembly.GetType("PrilaTra.Core.ItemIdentity", true)!
            .GetMethod("For", [type])!.Invoke(null, [channel])!;
        return (Property(library, "ViewingProgress") as System.Collections.IDictionary)?[id];
    }
    internal static bool Watched(object? library, object channel) => NativeMark(library, channel) is { } m &&
        Property(m, "Watched") is bool watched && watched;
    internal static long Position(object? library, object channel, ProtectedRecent? protectedMark)
    {
        var native = NativeMark(library, channel);
        // The protected mark wins when there is no entry or when it is newer than the entry's
        // UpdatedAtUtc. A missing timestamp counts as DateTime.MinValue.
        if (protectedMark is not null && (native is null ||
            protectedMark.PlayedAtUtc > (Property(native, "UpdatedAtUtc") as DateTime?).GetValueOrDefault()))
        {
            long marked = protectedMark.PositionMs, span = protectedMark.DurationMs;
            if (marked < 1000 || span <= 0) return 0;
            return History(channel).GetMethod("IsComplete", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [marked, span]) is true
                ? 0 : marked;
        }
        // A missing entry or position converts to 0. Positions under one second, or entries marked
        // watched, also give 0.
        long value = Convert.ToInt64(Property(native, "PositionMs"));
        return value >= 1000 && Property(native, "Watched") is not true ? value : 0;
    }
    internal static void StartOver(object? library, object channel) => History(channel).GetMethod("StartOver")!
        .Invoke(null, [library, channel, DateTime.UtcNow]);
    internal static object? Next(object? library, object channel, object[] siblings)
    {
        // NextEpisode expects a list typed by the channel's own type.
        var list = Array.CreateInstance(channel.GetType(), siblings.Length); Array.Copy(siblings, list, siblings.Length);
        return History(channel).GetMethod("NextEpisode")!.Invoke(null, [library, list, channel]);
    }
    internal static string Clock(long ms)
    {
        long s = ms / 1000;
        // 65000 ms gives 01:05, and 3725000 ms gives 1:02:05.
        return s < 3600 ? $"{s / 60:00}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }
}
