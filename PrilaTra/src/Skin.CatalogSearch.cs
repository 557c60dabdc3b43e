using System;
using System.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Opens search over a catalog page: this folder's loaded index, or every folder of the
    /// playlist once submitted. The folder, index and loading state are read through the
    /// delegates each time, so the search follows the page while it stays open.
    /// </summary>
    void ShowCatalogSearch(Place origin, Func<string> selectedGroup, Func<Index> current, Func<bool> stillLoading, LivePane preview, CancellationToken page)
    {
        SearchSource source = new()
        {
            owner = this,
            origin = origin,
            selectedGroup = selectedGroup,
            current = current,
            stillLoading = stillLoading,
            preview = preview,
            page = page,
            memory = SearchMemoryFor(origin, selectedGroup())
        };
        SearchSurface(NameOf(origin.Id) + "   /   " + SectionLabel(origin.Tab),
            L("Search this folder", "جستجو در همین پوشه"), L("Search all folders", "جستجو در همهٔ پوشه\u200Cها"),
            source.GroupCaption,
            // Typing filters every folder only once their inventory has been read; until then a
            // whole search waits for a submit.
            () => source.inventory != null,
            source.ReadAsync, source.OpenLink, source.ClearInventory, source.memory);
    }

    /// <summary>
    /// Search from the catalog page now shown, over its open folder and the index loaded for it;
    /// the search closes with the page. An index not loaded yet leaves the folder unavailable
    /// rather than waiting.
    /// </summary>
    void Search()
    {
        Place origin = trail.Now;
        ShowCatalogSearch(origin, () => Position(origin).Group, () => index, () => false, browserVideo, pageRequest?.Token ?? CancellationToken.None);
    }
}
