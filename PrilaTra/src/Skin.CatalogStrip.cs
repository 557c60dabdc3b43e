using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The page strip CatalogPage.renderPage builds: its host panel and page count, the buttons it adds,
    /// and the previous and next steps, which wrap like the strip's arrow keys.
    /// </summary>
    private sealed class PageStrip
    {
        public CatalogPage catalog;
        public Panel host;
        public int total;

        internal Button AddButton(string label, Action click)
        {
            Button button = catalog.owner.CatalogButton(label, click);
            host.Children.Add(button);
            return button;
        }

        /// <summary>Shows the page, remembers it as the candidate and redraws the strip around it.</summary>
        internal void go(int page)
        {
            catalog.pageCandidate = page;
            catalog.showPage(page, false);
            catalog.renderTool();
        }

        internal void Previous() => go(CatalogQuery.Wrap(catalog.pos.Page - 1, total));

        internal void Next() => go(CatalogQuery.Wrap(catalog.pos.Page + 1, total));
    }

    /// <summary>One numbered button of the page strip.</summary>
    private sealed class PageButton
    {
        public PageStrip pages;
        public int n;

        internal void Go() => pages.go(n);
    }

    /// <summary>The direct page entry offered beside long strips; the box takes one-based numbers.</summary>
    private sealed class PageEntry
    {
        public PageStrip pages;
        public TextBox box;

        internal void Go()
        {
            // Numbers outside 1 … total are left in the box for the user to correct.
            if (int.TryParse(box.Text.Trim(), out int number) && number >= 1 && number <= pages.total) pages.go(number - 1);
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            Go();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The wall's folder filter as CatalogPage.showFolderFilter opens it: the folder it filters, the read
    /// of that folder's titles, and the unload handler that hands focus back to the Filter button
    /// once the filter surface closes.
    /// </summary>
    private sealed class FolderFilter
    {
        public CatalogPage catalog;
        public string group;

        internal Task<FilterFolderRows> ReadTitles(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Titles come from the index already loaded for the page; before it loads the folder
            // offers nothing to filter.
            IReadOnlyList<Tile> titles = catalog.loaded?.FolderRows(group) ?? Array.Empty<Tile>();
            SectionDirectory api = catalog.online?.Item1;
            return Task.FromResult(new FilterFolderRows(titles, null, api, api == null ? null : More));

            // The provider's lists of the folder fill in the facts the rows lack and confirm each
            // title's id; the confirmed titles queue for the details that are still missing.
            async Task<FilterMetadataQueue> More(CancellationToken token)
            {
                Dictionary<Tile, string> verified = new();
                await CatalogTitleFacts.PrepareFolder(titles, group, catalog.kind == "series", api, catalog.folderVisibility(), token, catalog.catalogAddress, (tile, id) => verified[tile] = id);
                return await Task.Run(() => FilterMetadataQueue.Open(BoxSource.ResolveRoot(), catalog.p.Id, catalog.kind, group, verified, () => DateTimeOffset.UtcNow, token), token);
            }
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).Unloaded -= OnUnloaded;
            if (!catalog.ct.IsCancellationRequested) catalog.filterBtn.Focus();
        }
    }
}
