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
    internal string Tab { get; init; } = "";
    internal bool Ep { get; init; }
    internal bool Scoped { get; set; }
    internal long StructureGeneration { get; set; }
    /// <summary>HLS rows one wall page holds; 0 when the catalog has none.</summary>
    internal int HlsRowsPerPage { get; init; }
    /// <summary>The folder whose media is open, if any.</summary>
    internal string? Active { get; set; }
}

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
