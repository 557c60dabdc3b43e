using System.Collections;
using System.Text.RegularExpressions;

namespace PrilaTra;

internal sealed record HistoryEntry(string Account, string Key, string Channel,
    string Parent, string Title, string Kind, DateTime At, double? Progress,
    object Item)
{
    internal string StableRemote { get; init; } = "";
    /// <summary>
    /// A non-empty StableRemote wins; otherwise Channel, then Key when Channel is null or empty.
    /// </summary>
    internal string Remote => StableRemote != "" ? StableRemote
        : string.IsNullOrEmpty(Channel) ? Key : Channel;
}

internal static class HistoryWallModel
{
    /// <summary>
    /// Matches titles framed by three or more of the same marker set on both sides, such as "===
    /// News ===".
    /// </summary>
    static readonly Regex separator = new("^([#=_~*|\\-]{3,})\\s*(.+?)\\s*([#=_~*|\\-]{3,})$",
        RegexOptions.CultureInvariant);

    internal static bool IsDivider(string title) => separator.IsMatch(title.Trim());

    internal static HistoryEntry[] Page(IEnumerable<HistoryEntry> rows, int tab)
    {
        // OrderByDescending is a stable sort, so rows with equal At keep their input order, and
        // each DistinctBy below keeps the newest row per key.
        var ordered = rows.OrderByDescending(e => e.At);
        IEnumerable<HistoryEntry> stream = tab switch
        {
            0 => ordered.Where(e => e.Kind == "Movie"),
            1 => ordered
                .Where(e => e.Kind is "Series" or "Episode")
                .DistinctBy(e => (e.Account, e.Parent != "" ? e.Parent : e.Remote)),
            _ => ordered
                .Where(e => e.Kind == "Live" && !IsDivider(e.Title))
                .DistinctBy(e => (e.Account, e.Remote)),
        };
        // Twelve is the per-tab cap; fewer matching rows give a shorter array, never padding.
        return stream.Take(12).ToArray();
    }

    /// <summary>
    /// Takes one entry out of the history it was read from, so that no other row of the same
    /// title stands in for it: the library's recent rows read under its key or stamped with it,
    /// and the account's saved protected rows under that key or those rows' stamps. Viewing
    /// progress stays, so playing the title again still offers to resume. Returns the keys of the
    /// library rows taken out, whose history marks go with them.
    /// </summary>
    internal static string[] Forget(object? state, List<ProtectedRecent> saved, HistoryEntry entry)
    {
        var native = state == null ? [] : NativeHistory.Rows(state, entry.Account)
            .Select(e => (Row: e, Stamp: RouteHistoryView.HistoryStamp(e, state)?.Key))
            .Where(x => x.Row.Key == entry.Key || x.Stamp == entry.Key).ToArray();
        var keys = native.Select(x => x.Stamp).OfType<string>().Append(entry.Key).ToHashSet(StringComparer.Ordinal);
        saved.RemoveAll(r => r.Account == entry.Account && keys.Contains(r.Key));
        if (Index.Get(NativeHistory.Library(state, entry.Account), "Recent") is IList recent)
            foreach (var x in native) recent.Remove(x.Row.Item);
        return native.Select(x => x.Row.Key).ToArray();
    }
}
