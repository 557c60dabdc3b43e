namespace PrilaTra.Core;

/// <summary>Layout and focus rules the favourites walls and search keep the same on every page.</summary>
public static class UiParityPolicy
{
    /// <summary>
    /// Poster walls show six across, four below 585 pixels, as the catalogue does; live logos are
    /// wider, so one column fewer.
    /// </summary>
    public static int FavoriteColumns(double width, bool live = false) =>
        (width < 585 ? 4 : 6) - (live ? 1 : 0);

    /// <summary>Posters are 2:3 and live logos 16:9, whatever the card width.</summary>
    public static double FavoriteCardHeight(double width, bool live) =>
        live ? width * 9 / 16 : width * 1.5;

    /// <summary>
    /// One key for a favourite or result. The unit separator keeps ("ab", "c") and ("a", "bc")
    /// apart.
    /// </summary>
    public static string FavoriteIdentity(string owner, string kind, string key) =>
        string.Join('\u001F', owner, kind, key);

    /// <summary>
    /// Where focus returns in a rebuilt list: the remembered entry when it is still there, else the
    /// remembered position clamped to the new last entry. -1 when nothing was remembered or the
    /// list is empty.
    /// </summary>
    public static int RestoreIndex(IReadOnlyList<string> identities, string? identity, int ordinal)
    {
        if (string.IsNullOrEmpty(identity) || identities.Count == 0) return -1;
        for (int i = 0; i < identities.Count; i++)
            if (identities[i] == identity) return i;
        return ordinal < 0 ? -1 : Math.Min(ordinal, identities.Count - 1);
    }

    /// <summary>
    /// The catalogue sections a whole-playlist search reads, the requested one first. Replays are
    /// archived live channels, so they read the live section. Favourites and recent mix every kind.
    /// Any other section reads nothing.
    /// </summary>
    public static string[] SearchSections(string requested) => requested switch
    {
        "replays" => ["live"],
        "live" or "movies" or "series" => new[] { requested }.Concat(media.Where(s => s != requested)).ToArray(),
        "favorites" or "recent" => [.. media],
        _ => [],
    };

    static readonly string[] media = ["live", "movies", "series"];
}
