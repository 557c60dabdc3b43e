namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// A pending Recently Played pick (account, entry key, tab) as OpenPendingRecentAsync matches
    /// it against the selected playlist's history.
    /// </summary>
    private sealed class RecentRequest
    {
        public Skin owner;
        public (string, string, int)? request;

        // Only the picked playlist's history takes part; the request is known to be for the
        // selected playlist by the time these run.
        internal bool IsPickedAccount(HistoryEntry e) => e.Account == request.Value.Item1;

        // The entry is found by key in each array the lookup passes through, because every
        // filter shifts the indexes.
        internal bool IsPickedInPage(HistoryEntry e) => e.Key == request.Value.Item2;

        internal bool IsPickedInHistory(HistoryEntry e) => e.Key == request.Value.Item2;

        internal bool IsPickedInEntries(HistoryEntry e) => e.Key == request.Value.Item2;

        internal bool IsPickedInResolved(HistoryEntry e) => e.Key == request.Value.Item2;

        internal bool IsPickedInPlayable(HistoryEntry e) => e.Key == request.Value.Item2;
    }

    /// <summary>
    /// The channels resolved for the history entries, by entry key, and the play order built from
    /// them.
    /// </summary>
    private sealed class RecentLookup
    {
        public RecentRequest request;
        public Dictionary<string, object> existing;

        // Opening a protected entry plays only entries that resolved to a channel, so the play
        // order never steps onto a saved stamp without a stream.
        internal bool IsResolved(HistoryEntry e) => existing.ContainsKey(e.Key);

        // A protected stamp carries no stream of its own; without a match it cannot play.
        internal bool IsPlayable(HistoryEntry e) => e.Item is not ProtectedRecent || existing.ContainsKey(e.Key);

        // An entry the lookup did not resolve (always so behind the relay core) is played from
        // the channel its history row describes.
        internal Tile ToTile(HistoryEntry e)
        {
            object item = existing.TryGetValue(e.Key, out object found) ? found : request.owner.HistoryChannel(e);
            return new Tile(item, e.Title, Txt(item, "Group"), Txt(item, "Logo"), "", e.Title);
        }
    }
}
