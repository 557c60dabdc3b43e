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
}
