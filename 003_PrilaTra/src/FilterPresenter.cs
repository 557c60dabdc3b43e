// The folder filter overlay and the filter panel offer the same facts, so they share one type.
global using FilterFacets = PrilaTra.CatalogFacets;

namespace PrilaTra;

sealed partial class Skin
{
    private static class FilterPresenter
    {
        /// <summary>Facets of the tiles behind the overlay's result items; other items carry no facts.</summary>
        internal static CatalogFacets Collect(List<SearchListItem> rows) =>
            CatalogQuery.Facets(rows.Select(r => r.Link).OfType<Tile>(), CancellationToken.None);
    }
}
