using System.Collections.Immutable;

namespace PrilaTra;

/// <summary>
/// The catalog a catalog page shows, as a cached page can hand it back: which tab and episode mode
/// it was built for, whether it was read scoped to one folder, the folder now open, and a
/// generation that changes whenever its structure is rebuilt, so work queued against an older
/// structure can tell it is stale.
/// </summary>
internal sealed class LoadedCatalog
{
    /// <summary>The presentation steps of a wall page, from the page itself to its content.</summary>
    internal static readonly string[] WallStages = ["tv", "opencard", "componentcard", "picsandposter", "backCopy", "backspineicon", "content"];

    internal string Account { get; init; } = "";
    internal string Tab { get; init; } = "";
    internal bool Ep { get; init; }
    internal bool Scoped { get; set; }
    internal long StructureGeneration { get; set; }
    /// <summary>Stream rows one wall page holds; 0 when the catalog is not a wall.</summary>
    internal int HlsRowsPerPage { get; init; }
    /// <summary>The folder whose media is open, if any.</summary>
    internal string? Active { get; set; }
    /// <summary>The index the page had built, and the rows of its folder and rule.</summary>
    internal Index? Index { get; init; }
    internal IReadOnlyList<Tile> Found { get; init; } = [];
    internal string Group { get; init; } = "";
    internal int Page { get; init; }
    /// <summary>The account's source digest the catalog was read under.</summary>
    internal string Digest { get; init; } = "";
    /// <summary>The navigation revision a page stored it at; 0 for a catalog seeded off the page.</summary>
    internal long Revision { get; init; }
    /// <summary>The title that had focus, and the wall steps the stored page had reached.</summary>
    internal object? Movie { get; init; }
    internal string[] Closure { get; init; } = [];

    /// <summary>
    /// A stored catalog is ready to be shown again only while it has an index and the account's
    /// source still has the digest it was read under; a newer read makes it stale.
    /// </summary>
    internal bool Ready(string digest) => Index is not null && Digest != "" && Digest == digest;

    /// <summary>
    /// The wall a restored page samples: the remembered title only at the stored folder itself
    /// (no group asked means that folder, at distance 0); any other folder gets no title.
    /// </summary>
    internal WallSample Sample(string kind, string? group, int distance)
    {
        bool here = kind == Tab && distance == 0 && string.Equals(group ?? Group, Group, StringComparison.OrdinalIgnoreCase);
        return new(here ? Movie : null, here ? Closure : []);
    }
}

/// <summary>The title a restored wall returns to and the steps its stored page had reached.</summary>
internal sealed record WallSample(object? Movie, string[] Closure);

/// <summary>
/// A cached catalog together with the stored variants that came with it. The identity vouches
/// only for the very catalog it was taken from, and only while that catalog's structure is the one
/// it saw.
/// </summary>
internal sealed class ResidencyIdentity(LoadedCatalog catalog, ImmutableList<string> variants)
{
    readonly long generation = catalog.StructureGeneration;
    internal LoadedCatalog Catalog => catalog;
    internal ImmutableList<string> Variants => variants;
    internal bool IsTrustedBy(LoadedCatalog loaded) => ReferenceEquals(loaded, catalog) && loaded.StructureGeneration == generation;

    /// <summary>The stored variants still stand when every one is among the source's addresses.</summary>
    internal bool HeldBy(IEnumerable<string> addresses)
    {
        var present = addresses.ToHashSet(StringComparer.Ordinal);
        return variants.All(present.Contains);
    }
}

/// <summary>Keyboard and prefetch rules of the catalog wall's page strip.</summary>
internal static class UiCatalogState
{
    /// <summary>The skip mode is the page command last observed; 0 means no skip.</summary>
    internal static int WallSkipMode(int pageCommand) => Math.Max(0, pageCommand);
    /// <summary>Any skip collapses the strip for good rather than until the next key.</summary>
    internal static bool CollapseDurably(int skipMode) => skipMode != 0;
    /// <summary>Prefetch is held back while any delivery is pending.</summary>
    internal static bool SuppressPrefetch(int pending) => pending > 0;
}

/// <summary>
/// The read a catalog page's rows come from: the whole playlist, the catch-up pass over the live
/// section, a provider's folders, or a provider's VOD titles.
/// </summary>
internal static class CatalogPass
{
    internal const int WholePlaylist = 355, Catchup = 143, ProviderFolder = 176, VodLeaves = 660;

    /// <summary>Replays read the catch-up pass; other tabs read their provider's folders, or the playlist without one.</summary>
    internal static int For(string kind, bool provider) =>
        kind == "replays" ? Catchup : provider ? ProviderFolder : WholePlaylist;
}

/// <summary>One archived copy of a section's rows, and the pass it was read under; no body when none is stored.</summary>
internal sealed record LeafRead(int Pass, object[]? Body);

/// <summary>What a page's stored catalog takes on disk, and how long finding that out took.</summary>
internal sealed record CatalogFileSize(long PageCommandMs, long Bytes);

/// <summary>A build demand written for background catalog work.</summary>
internal sealed record CatalogDemand(string Key, long At);

/// <summary>
/// The build demands background catalog work has written. A second demand for the same work
/// within the window is refused, so going back and forth over one page does not ask the provider
/// again each time.
/// </summary>
internal sealed class CatalogBuildDemand
{
    internal const long Window = 300_000;
    readonly Dictionary<string, long> written = new(StringComparer.Ordinal);

    internal CatalogDemand? Write(string key, long now)
    {
        lock (written)
        {
            if (written.TryGetValue(key, out var at) && now - at < Window) return null;
            written[key] = now;
            return new(key, now);
        }
    }
}

/// <summary>Where a pointer stands on the folder guide: its line, and its offset from that line's middle.</summary>
internal static class CatalogGuide
{
    /// <summary>The guide starts 16 px above the list; line 0 is that band, then one line per folder row.</summary>
    internal const double Band = 16;

    internal static (int Index, double Delta) Pointer(double y, double line)
    {
        if (y < 0) return (0, y + Band / 2);
        var index = (int)Math.Floor(y / line) + 1;
        return (index, y - (index - 0.5) * line);
    }
}
