/*
 * Defines the nested records and state holders that Skin's catalog and playback code pass around,
 * together with ResultsGrid, a virtualized items control for search or channel matches.
 * CursorState is a mutable record of the page's position, focus and folder selection.
 * CatalogPriority ties a counter on the owning Skin to a using scope. ResultsGrid keeps its column
 * count in step with its width once favorite-card mode is switched on, and redraws its current
 * matches when that count changes.
 */
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Media;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using PrilaTra.Core;
using PrilaTra;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed record PlaylistRead(
        DateTime At,
        Task<PlaylistRows> Job,
        IEnumerable? Previous,
        int Strength,
        BrowsePublication? Browse,
        RelayCore.Session Session);

    private sealed record NetworkSample(string Content, string Network, string Route,
        DateTimeOffset Time, PlaylistDiagnostics.Sample Sample);

    private sealed record PlaybackReading(string AccountScope, string Content, string Route,
        DateTimeOffset Time, int Decoded, int Displayed, bool Failed, SampledFreeze Freeze);

    private sealed class CursorState
    {
        public string Group = "";
        public string Query = "";
        public bool Picked;
        public int Page, HalfRow;
        public object? FocusItem;
        public string Folder = "";
        public CatalogRule Rule = new("", 0, false, false, false, "Default", 0);
        // Folder pick and restore state of the catalog page: the picked folder's key, list index
        // and title, the group and folder distance a cached render is sampled at, and the wall's
        // remembered movie and closure, which a new folder pick clears.
        public string? GroupId;
        public int FolderDistance;
        public string? FolderPath;
        public int FolderIndex = -1;
        public string FolderTitle = "";
        public object? WallMovie;
        public string[]? WallClosure;
    }

    private sealed record PagePicture(Tile Tile, ArtTarget Key, Image View, TextBlock? Badge,
        string Primary, Task? Drawn, bool NeedsFacts);

    private sealed record FolderChoice(string Key, string Label)
    {
        /// <summary>
        /// List and combo controls that show items through ToString display the label rather than
        /// the key.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class CatalogPriority(Skin owner) : IDisposable
    {
        /// <summary>
        /// Each Dispose lowers the owner's foregroundReaders by one, so an instance disposed twice
        /// lowers it twice.
        /// </summary>
        public void Dispose() => owner.foregroundReaders--;
    }

    private sealed partial class ResultsGrid : ItemsControl
    {
        /// <summary>
        /// Null means the column count stays as given to the constructor; once UseFavoriteCards
        /// sets it, width changes recompute the columns.
        /// </summary>
        private bool? favoriteLive;
        /// <summary>
        /// These callbacks start as null! and are expected to be assigned by whoever creates the
        /// grid before the grid invokes them.
        /// </summary>
        internal Action UpFromFirst = null!;
        internal Func<SearchListItem, System.Windows.Controls.ContextMenu> MenuFor = null!;
        internal Action<SearchListItem, Button> Highlight = null!;

        internal int Columns { get; private set; }
        internal IReadOnlyList<SearchListItem> Matches = [];
        private readonly Skin skin;
        private readonly CancellationToken life;
        private readonly Action<SearchListItem> open;
        private readonly string account;
        private readonly bool search;
        internal bool ActivationEnabled = true;

        internal ResultsGrid(Skin skin, string account, int cols, string name, CancellationToken life,
            Action<SearchListItem> open, bool search) : base()
        {
            this.skin = skin;
            this.account = account;
            Columns = cols;
            this.life = life;
            this.open = open;
            this.search = search;
            Style = skin.LiveStyle("LiveChannelList");
            Focusable = false;
            AutomationProperties.SetName(this, name);
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
            // A cache length of zero realizes only the visible rows, and recycling reuses their
            // containers while scrolling.
            VirtualizingPanel.SetCacheLength(this, new VirtualizationCacheLength(0));
            SizeChanged += (_, e) =>
            {
                // Height-only resizes and grids not in favorite mode are ignored, because only
                // width decides the favorite column count.
                if (favoriteLive is null || !e.WidthChanged) return;
                var next = UiParityPolicy.FavoriteColumns(e.NewSize.Width, favoriteLive.Value);
                // Skipping an unchanged count avoids rebuilding the rows on every small width
                // change.
                if (next == Columns) return;
                Columns = next;
                Show(Matches, true, true);
            };
            Loaded += (_, _) =>
            {
                // Applying the template first lets the Scroll lookup find the Scroller part before
                // the first layout pass.
                ApplyTemplate();
                if (Scroll is { } scrollViewer)
                    scrollViewer.PanningMode = PanningMode.VerticalOnly;
            };
        }

        internal void UseFavoriteCards(bool live)
        {
            favoriteLive = live;
            // Before the grid is laid out ActualWidth may still be zero, so the SizeChanged
            // handler corrects the count once a real width arrives.
            Columns = UiParityPolicy.FavoriteColumns(ActualWidth, live);
        }

        /// <summary>
        /// This is null when no template is set, or when its Scroller part is missing or is not a
        /// CatalogScrollViewer.
        /// </summary>
        internal CatalogScrollViewer? Scroll =>
            Template?.FindName("Scroller", this) as CatalogScrollViewer;
    }
}
