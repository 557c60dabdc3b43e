using System.Windows.Controls;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The heavy catalog refresh started by CatalogPage.Refresh, which captures the folder list offset, the
    /// list offset, the open folder and whether the folder list had focus, so the reload lands
    /// where the user was.
    /// </summary>
    private sealed class CatalogReload
    {
        public CatalogPage catalog;
        public string before;
        public CatalogScrollViewer leftViewer;
        public double? leftOffset;
        public double? listOffset;
        public bool folderFocused;

        internal async void Run()
        {
            try
            {
                await catalog.LoadCatalog(true, false);
            }
            // Leaving the page cancels the reload, and then there is no place left to restore.
            catch (OperationCanceledException) when (catalog.ct.IsCancellationRequested)
            {
                return;
            }
            if (catalog.ct.IsCancellationRequested)
                return;
            // Waits for the rebuilt lists to be laid out; before that the offsets would be clamped
            // to the old extents.
            await catalog.left.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            if (leftOffset is double folders)
                leftViewer?.ScrollToVerticalOffset(folders);
            // The list offset belongs to the folder it was taken in; a reload that fell back to
            // another folder starts that list at the top.
            if (listOffset is double list && catalog.pos.Group == before)
                (catalog.channels?.Scroll ?? catalog.listScroll)?.ScrollToVerticalOffset(list);
            if (folderFocused && !catalog.left.IsKeyboardFocusWithin)
                (catalog.left.ItemContainerGenerator.ContainerFromItem(catalog.left.SelectedItem) as ListBoxItem)?.Focus();
        }
    }
}
