namespace PrilaTra;

/// <summary>Watch history across the visible playlists, the home cards built from it, and their art.</summary>
internal sealed partial class Skin
{
    /// <summary>Every history row of the playlists the library shows, native and protected alike.</summary>
    IEnumerable<HistoryEntry> HistoryEntries() => Profiles().SelectMany(a => RouteHistory(Txt(a, "Id")));

    /// <summary>
    /// A home card resumes its entry the way the recent wall does: the pick is remembered with its
    /// tab, then the entry's playlist is browsed.
    /// </summary>
    void OpenHomeHistory(string id)
    {
        if (!recentTargets.TryGetValue(id, out var e)) return;
        pendingRecent = (e.Account, e.Key, NativeHistory.Tab(e.Kind));
        Browse("recent-play", e.Account, "");
    }

    static bool SameHistoryAccount(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>
    /// The provider title a movie or series entry is looked up as: its stream id when the address
    /// carries one, else its name (the show's name for an episode) in its folder. Live rows have
    /// channel logos instead, so they have no target.
    /// </summary>
    static ArtTarget? HistoryArtTarget(HistoryEntry e) => e.Kind switch
    {
        "Movie" => new ArtTarget(LiveReturn.NumericId(Txt(e.Item, "Url")), e.Title, Txt(e.Item, "Group")),
        "Series" or "Episode" => new ArtTarget(e.Parent, Index.AlbumName(e.Title), Txt(e.Item, "Group")),
        _ => null,
    };

    /// <summary>
    /// "Remove from Recently Played": the entry leaves the playlist's history and protected history
    /// (HistoryWallModel.Forget) and its history marks go; the page is then drawn without it. A
    /// protected run changes the original profile, whose history it shows.
    /// </summary>
    void RemoveHistory(HistoryEntry e)
    {
        try
        {
            var saved = ReadProtected(e.Account).ToList();
            int before = saved.Count;
            string[] removed;
            if (RelayHost.OriginalState == null)
            {
                removed = HistoryWallModel.Forget(State, saved, e);
                if (removed.Length > 0) SaveNative();
            }
            else removed = RelayHost.ChangeOriginal(original => HistoryWallModel.Forget(original, saved, e));
            if (saved.Count != before) WriteProtected(e.Account, saved);
            foreach (var key in removed) ForgetHistoryChannel(e.Account, key);
        }
        catch (Exception error) { Hook.Log("HISTORY_REMOVE " + error.GetBaseException().GetType().Name); }
        ShowHome();
    }

    /// <summary>A playlist row as the native channel type; a row of another type gives null.</summary>
    static object? FromObject(object row, Type type) => type.IsInstanceOfType(row) ? row : null;
}
