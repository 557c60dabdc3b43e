namespace PrilaTra;

/// <summary>
/// One playlist row on the home screen. Type is "XTREAM", "M3U" or "STALKER"; only XTREAM rows
/// get a live status check. A record, so Home.Fill can tell by value whether the list changed.
/// </summary>
internal sealed record Profile(string Id, string Name, string Type, bool Selected);

/// <summary>
/// A recently played card on the home screen. Kind is "Live", "Movie" or a series kind; Art, when
/// set, is the picture address and wins over the resolver Home.Fill is given.
/// </summary>
internal sealed record Card(string Id, string Name, string Kind, string? Art);

/// <summary>The page of playlist rows the home screen shows, six rows a page.</summary>
internal readonly record struct HomePaging(int Page, int Pages, int Start)
{
    internal const int Size = 6;

    /// <summary>
    /// Clamps the requested page into range, so a page left past the end by deleted playlists
    /// falls back to the last one. An empty list still has one page.
    /// </summary>
    internal static HomePaging For(int count, int page)
    {
        int pages = CatalogQuery.Pages(count, Size);
        int at = Math.Clamp(page, 0, pages - 1);
        return new HomePaging(at, pages, at * Size);
    }
}
