/*
 * Holds UI self-checks that drive the running WPF window and throw an exception with a message
 * when a condition fails, plus two helpers that build wall orb buttons and open a VOD detail page.
 * CheckLiveWheel checks folder pinning and wheel scrolling on the live channel list.
 * CatalogUiChecks walks a movie or series wall through layout, focus, row-by-row wheel paging, the
 * page strip, detail, search and filter. Both share the class's window, home, trail and activeTune
 * state and call UpdateLayout after each simulated input before reading positions. OpenVod stores
 * a VodSelection under a fresh request key and then enters a detail Place carrying that key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        /// <summary>
        /// Needs a selected live folder. Pinning is checked first, then the channel pane's
        /// virtualization, precision wheel handling and both scroll boundaries.
        /// </summary>
        void CheckLiveWheel()
        {
            // Single throws unless exactly one ListBox in the deck has the automation name
            // "Folders".
            window.UpdateLayout(); ListBox folders = Logical(home.Deck).OfType<ListBox>().Single(x => AutomationProperties.GetName(x) == "Folders");
            CheckFolderWheel(folders, 170); if (folders.SelectedItem is not FolderChoice initial || initial.Key == "") throw new Exception("Live pin fixture has no selected folder");
            // Snapshot of the key order, compared after the unpin to prove the list returns
            // exactly to its prior state.
            string[] folderOrder = folders.Items.OfType<FolderChoice>().Select(f => f.Key).ToArray();
            // Raises Left as a PreviewKeyDown routed event straight on the list, then updates
            // layout so Items and the selection reflect the toggle before they are read.
            void ToggleSelectedPin() { folders.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(folders), Environment.TickCount, System.Windows.Input.Key.Left) { RoutedEvent = Keyboard.PreviewKeyDownEvent }); window.UpdateLayout(); }
            int pinned = Options.Read().PinnedLiveFolders.Count; ToggleSelectedPin();
            // After pinning, the pinned set must grow, and the folder must move to index 1, the
            // first slot after index 0. It must stay selected and start no playback, which means
            // activeTune is still null.
            if (Options.Read().PinnedLiveFolders.Count <= pinned || ((FolderChoice)folders.Items[1]).Key != initial.Key || ((FolderChoice)folders.SelectedItem).Key != initial.Key || activeTune != null) throw new Exception("Left did not pin the live folder without starting playback");
            ToggleSelectedPin(); if (Options.Read().PinnedLiveFolders.Count != pinned || !folders.Items.OfType<FolderChoice>().Select(f => f.Key).SequenceEqual(folderOrder)) throw new Exception("Unpin did not restore the prior live folder ordering");
            LiveChannelList channels;
            // IndexFromContainer gives each realized tile button its current item index and
            // returns -1 for a detached container, which is skipped. The ChannelNumber text must
            // be that index plus one in "00" format: index 0 gives "01", index 11 gives "12", and
            // index 999 gives "1000" because the format pads but never truncates.
            void AssertOrdinals() { foreach (Button b in WalkVisual(channels).OfType<Button>().Where(b => b.Tag is Tile)) { int ordinal = channels.ItemContainerGenerator.IndexFromContainer(b); if (ordinal >= 0 && !WalkVisual(b).OfType<TextBlock>().Any(t => t.Name == "ChannelNumber" && t.Text == (ordinal + 1).ToString("00"))) throw new Exception("A recycled channel row lost its folder ordinal"); } }
            channels = Logical(home.Deck).OfType<LiveChannelList>().Single();
            // Capping MaxHeight at 170 forces a small viewport so virtualization and scrolling can
            // be observed. The finally block restores the old height.
            CatalogScrollViewer scroll = channels.Scroll; double oldHeight = channels.MaxHeight; channels.MaxHeight = 170; window.UpdateLayout(); object folder = folders.SelectedItem;
            // The folder lane's offset is recorded so that scrolling channels can be shown to
            // leave the folders still.
            CatalogScrollViewer folderScroll = WalkVisual(folders).OfType<CatalogScrollViewer>().Single(); double folderOffset = folderScroll.VerticalOffset;
            try
            {
                if (scroll.PanningMode != PanningMode.VerticalOnly || folderScroll.PanningMode != PanningMode.VerticalOnly) throw new Exception("Both lanes must accept vertical panning");
                scroll.ScrollToTop(); window.UpdateLayout(); Button first = (Button)channels.ItemContainerGenerator.ContainerFromIndex(0);
                // At least 1000 items but no more than 32 realized tile buttons shows that one
                // virtualized list holds every channel.
                if (channels.Items.Count < 1000 || WalkVisual(channels).OfType<Button>().Count(b => b.Tag is Tile) > 32) throw new Exception("All channels must share one list with only a viewport of realized rows");
                AssertOrdinals();
                // WheelOn reports whether the wheel was handled. An upward notch at the top must
                // stay unhandled.
                if (WheelOn(first, 120)) throw new Exception("Live wheel swallowed the upper boundary");
                // Four -15 deltas add up to -60, half of a 120 notch, and each one must be
                // handled. Only the if statement is the loop body, so UpdateLayout runs once,
                // after all four.
                for (int i = 0; i < 4; i++) if (!WheelOn(first, -15)) throw new Exception("High-resolution input was lost"); window.UpdateLayout();
                // When WheelScrollLines is negative, a notch scrolls a page, so half a viewport is
                // expected. Otherwise a line is taken as 32 px: with 3 lines a notch is 96 px and
                // the expected offset is 48.
                double expected = .5 * (SystemParameters.WheelScrollLines < 0 ? scroll.ViewportHeight : SystemParameters.WheelScrollLines * 32);
                // The offset may differ from the expected value by at most 1 px, and the committed
                // trail page must stay 0.
                if (Math.Abs(scroll.VerticalOffset - expected) > 1 || Position(trail.Now).Page != 0) throw new Exception("A burst of precision wheel events did not move half a notch in the channel pane");
                scroll.ScrollToVerticalOffset(462); window.UpdateLayout(); double previous = scroll.VerticalOffset;
                // Container 11 is channel 12, which is realized at offset 462. A full downward
                // notch on it must be handled.
                if (!WheelOn((Button)channels.ItemContainerGenerator.ContainerFromIndex(11), -120)) throw new Exception("Channel 12 did not scroll"); window.UpdateLayout();
                // The offset must grow, and container 13 must become realized, so scrolling goes
                // on past any former page edge.
                if (scroll.VerticalOffset <= previous || channels.ItemContainerGenerator.ContainerFromIndex(13) == null) throw new Exception("Continuous scroll stopped at the old page boundary");
                scroll.ScrollToBottom(); window.UpdateLayout();
                // At the bottom a downward notch must be unhandled. The folder selection must not
                // change and nothing may be tuned. The last container must be realized and carry
                // the Tile of the final NumberedChannel.
                if (WheelOn(scroll, -120) || folders.SelectedItem != folder || activeTune != null || channels.ItemContainerGenerator.ContainerFromIndex(channels.Items.Count - 1) is not Button last || last.Tag != ((NumberedChannel)channels.Items[channels.Items.Count - 1]).Tile) throw new Exception("Final channel missing, wrapped, selected or tuned");
                AssertOrdinals(); if (Math.Abs(folderScroll.VerticalOffset - folderOffset) > .1) throw new Exception("Scrolling channels moved folders");
                scroll.ScrollToTop(); window.UpdateLayout(); AssertOrdinals();
                if (WheelOn(scroll, 120) || Position(trail.Now).Page != 0) throw new Exception("Live rail did not return to the beginning");
            }
            finally { channels.MaxHeight = oldHeight; scroll.ScrollToTop(); window.UpdateLayout(); }
        }
        /// <summary>
        /// kind is "Movie" for the movie wall. Any other value uses the series fixture names and
        /// counts.
        /// </summary>
        async Task CatalogUiChecks(string kind)
        {
            ListBox list = Logical(home.Deck).OfType<ListBox>().Single(x => AutomationProperties.GetName(x) == "Folders");
            string folder = kind == "Movie" ? "Movies" : "Series", last = kind == "Movie" ? "Extra movie 24" : "Extra show 24";
            // Each page holds 12 cards in two rows of six, and the wheel moves one row of six. For
            // movies the last page has 2 cards, so the wall holds 26. Row offsets 6, 12, 18 and 24
            // then show 12, 12, 8 and 2 cards, and 8 is partialPageCount. For series the counts
            // are 7 and 1.
            int lastPageCount = kind == "Movie" ? 2 : 1, partialPageCount = 6 + lastPageCount;
            list.SelectedItem = list.Items.OfType<FolderChoice>().Single(choice => choice.Key == folder);
            await WaitVodFixture(12); await CheckFolderHover(list, kind);
            PresentationSource source = PresentationSource.FromVisual(list);
            if (TextOf("CatalogPageLabel") != "Page 1 / 3") throw new Exception("Wrong initial catalog page label.");
            list.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, System.Windows.Input.Key.Down){RoutedEvent=Keyboard.PreviewKeyDownEvent});
            // Down only moves the list cursor. The committed group in the trail position must
            // still be the original folder.
            if (Position(trail.Now).Group != folder || list.SelectedItem is not FolderChoice selected || selected.Key == folder) throw new Exception("Moving the folder cursor must not commit a different folder.");
            string header = AutomationProperties.GetHelpText(list), prefix = "FOLDERS   ";
            // Index 0 reads ALL, and the total leaves out that entry. With 9 items and the cursor
            // at 2, the header is "FOLDERS   2 / 8".
            if (header != prefix + (list.SelectedIndex == 0 ? "ALL" : list.SelectedIndex.ToString()) + " / " + (list.Items.Count - 1)) throw new Exception("Folder header does not follow the uncommitted cursor.");
            list.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, System.Windows.Input.Key.Up){RoutedEvent=Keyboard.PreviewKeyDownEvent});
            Button[] cards = Cards(); Rect[] rects = cards.Select(RectOf).ToArray();
            Rect visible = home.Deck.TransformToAncestor(home).TransformBounds(new Rect(home.Deck.RenderSize));
            // Each poster must lie within the deck's visible bounds, with half a pixel of
            // tolerance.
            if (rects.Any(r => r.Left < visible.Left - .5 || r.Top < visible.Top - .5 || r.Right > visible.Right + .5 || r.Bottom > visible.Bottom + .5)) throw new Exception("Poster clipped");
            Grid row = (Grid)home.Deck.Children[0]; Rect footer = home.Footer.TransformToAncestor(home).TransformBounds(new Rect(home.Footer.RenderSize));
            if (row.Background is not SolidColorBrush black || black.Color.R != 0 || black.Color.G != 0 || black.Color.B != 0 || visible.Left > 1 || Math.Abs(visible.Right - home.ActualWidth) > 1 || visible.Bottom > footer.Top + 1) throw new Exception("VOD wall must reach both window edges and stop above the footer on a black canvas");
            // Counting distinct rounded X and Y positions gives the grid's shape, which must be
            // six columns by two rows.
            double[] columns = rects.Select(r => Math.Round(r.X, 1)).Distinct().ToArray(), rows = rects.Select(r => Math.Round(r.Y, 1)).Distinct().ToArray();
            if (columns.Length != 6 || rows.Length != 2) throw new Exception("Expected two rows of six posters.");
            Button[] orbs = new[]{"Search","Filter","Page"}.Select(NamedButton).ToArray();
            Rect[] orbRects = orbs.Select(RectOf).ToArray();
            // The orbs must sit in a band 11 to 31 px right of the visible wall and inside its
            // height. They must also be stacked without overlap in the order Search, Filter, Page.
            if (orbRects.Any(r => r.Left < visible.Right + 11 - .5 || r.Right > visible.Right + 31 + .5 || r.Top < visible.Top - .5 || r.Bottom > visible.Bottom + .5) || orbRects[1].Y <= orbRects[0].Bottom || orbRects[2].Y <= orbRects[1].Bottom) throw new Exception("Search/Filter/Page must be vertically aligned to the right of all posters.");
            home.KeyboardMode = true; cards[1].Focus(); window.UpdateLayout();
            // The focused poster must grow to a 1.05 scale on baseZoom's RenderTransform. A render
            // transform does not change layout, so the neighbouring posters keep their places.
            if (cards[1].Template.FindName("baseZoom", cards[1]) is Grid zoom && zoom.RenderTransform is ScaleTransform scale && Math.Abs(scale.ScaleX - 1.05) <= .002) { }
            else throw new Exception("Focused poster did not grow without reflow.");
            string detailsName = AutomationProperties.GetName(cards[1]);
            if (Logical(home.Deck).OfType<TextBlock>().Single(t => AutomationProperties.GetName(t) == "Focused poster title").Text != detailsName) throw new Exception("Focusing a poster did not update its details.");
            CheckFolderWheel(list, 170);
            // With six columns, card 6 is the first poster of the second row. It must lead the
            // wall after one downward notch.
            string first = ((Tile)cards[0].Tag).Name, secondRow = ((Tile)cards[6].Tag).Name;
            Wheel(120); Wheel(-120, true); await WaitVodFixture(12);
            if (((Tile)Cards()[0].Tag).Name != secondRow) throw new Exception("Wheel skipped rather than scrolling exactly one row");
            Wheel(-120, true); await WaitVodFixture(12);
            Wheel(-120, true); await WaitVodFixture(partialPageCount);
            Wheel(-120, true); await WaitVodFixture(lastPageCount);
            // On the last page a further downward notch must leave the first card unchanged.
            string lastFirst = ((Tile)Cards()[0].Tag).Name; Wheel(-120); if (((Tile)Cards()[0].Tag).Name != lastFirst) throw new Exception("Wheel wrapped at final page");
            // Four upward notches retrace offsets 18, 12, 6 and 0, so the view returns to the
            // first card.
            Wheel(120, true); await WaitVodFixture(partialPageCount);
            Wheel(120, true); await WaitVodFixture(12);
            Wheel(120, true); await WaitVodFixture(12);
            Wheel(120, true); await WaitVodFixture(12);
            // A wheel over the Page orb must not be handled, so the poster surface is the only
            // wheel target.
            if (((Tile)Cards()[0].Tag).Name != first || WheelOn(orbs[2], -120)) throw new Exception("Wheel leaked outside the poster surface");
            Click(NamedButton("Page")); window.UpdateLayout();
            Button three = NamedButton("3"), pageButton = NamedButton("Page");
            Rect threeRect = three.TransformToAncestor(home).TransformBounds(new Rect(three.RenderSize)), pageRect = pageButton.TransformToAncestor(home).TransformBounds(new Rect(pageButton.RenderSize));
            // Buttons 1 to 3 must share one row, end left of Page, and have vertical centres
            // within 3 px of Page's centre.
            if (new[]{"1","2","3"}.Select(NamedButton).Select(b => Math.Round(RectOf(b).Y,1)).Distinct().Count() != 1 || threeRect.Right > pageRect.Left || Math.Abs(threeRect.Y + threeRect.Height / 2d - (pageRect.Y + pageRect.Height / 2d)) > 3) throw new Exception("Horizontal page strip did not align with Page");
            Border pageStrip = Logical(home.Deck).OfType<Border>().Single(x => (string)x.GetValue(AutomationProperties.NameProperty)=="Page strip");
            PresentationSource stripSource = PresentationSource.FromVisual(pageStrip);
            // Right only moves the strip's highlight to "2". The committed wall page must not
            // change.
            int committedPage = Position(trail.Now).Page; PageStripKey(Key.Right);
            if (Position(trail.Now).Page != committedPage || !Equals(NamedButton("2").Tag, "active")) throw new Exception("Browsing the page strip must not change the committed poster page.");
            three = NamedButton("3"); Click(three); await WaitVodFixture(lastPageCount);
            if (TextOf("CatalogPageLabel") != "Page 3 / 3") throw new Exception("Wrong last-page catalog label.");
            ProofImage("paged-" + kind); Click(NamedButton("Page"));
            string lastPageName = ((Tile)Cards()[0].Tag).Name; Click(Cards()[0]);
            if (trail.Now.Page != (kind == "Movie" ? "movie-detail" : "series-detail") || activeTune != null) throw new Exception("Opening a last-page poster must show detail without playback");
            Click(NamedButton("Back")); await WaitVodFixture(lastPageCount);
            // Position pages are zero-based, so 2 is the third page that was open before the
            // detail view.
            if (((Tile)Cards()[0].Tag).Name != lastPageName || Position(trail.Now).Page != 2) throw new Exception("Detail Back lost the wall page or selection");
            await ProveSearchAsync(last, kind); await WaitVodFixture(lastPageCount);
            if (((Tile)Cards()[0].Tag).Name != lastPageName) throw new Exception("Search Back lost the last page");
            // Waits for up to 120 polls of 35 ms, about 4.2 s, until the filter surface enables
            // GENRE.
            Click(NamedButton("Filter")); int attempts=0; while (attempts++<120 && !NamedButton("GENRE").IsEnabled) await Task.Delay(35);
            if (sourceSurface == null || Position(trail.Now).Page != 2) throw new Exception("Filter must open its own surface without moving the wall");
            Click(NamedButton("RATING")); Click(NamedButton("All ratings")); Click(NamedButton("GENRE")); Click(NamedButton("Fixture genre")); Click(NamedButton("Done"));
            // Choices made in the filter surface stay a draft until APPLY, so the wall's rule must
            // still be inactive.
            if (Position(trail.Now).Rule.Active) throw new Exception("Draft filter changed the wall before Apply");
            Click(NamedButton("APPLY")); ResultsGrid results = Logical(sourceSurface).OfType<ResultsGrid>().Single(); attempts=0;
            // Polls up to 120 times, updating layout each time, until the results grid holds
            // exactly one match.
            while (attempts++<120 && results.Matches.Count != 1)
            {
                window.UpdateLayout(); await Task.Delay(35);
            }
            // A tile with an empty SeriesKey is compared by its Name. Any other tile is compared
            // by its Show.
            Tile filteredTile = results.Matches.SingleOrDefault()?.Link as Tile; if (filteredTile == null || (filteredTile.SeriesKey == "" ? filteredTile.Name : filteredTile.Show) != last) throw new Exception("Whole-folder filter missed the last-page title");
            // After going back, the wall must show exactly one card, named last.
            ProofImage("filter-" + kind); Click(home.FooterBack); await WaitVodFixture(1,last);
            if (TextOf("CatalogPageLabel") != "Page 1 / 1") throw new Exception("Wall page count stale after filter.");
            Image posterArt = Logical(Cards()[0]).OfType<Image>().FirstOrDefault();
            if (posterArt == null) throw new Exception("Visible fixture poster has no image slot");
            attempts=0;
            while (attempts++<100 && posterArt.Source == null) await Task.Delay(35);
            if (posterArt.Source is not BitmapImage fixtureArt || fixtureArt.PixelWidth <= 0) throw new Exception("Visible fixture poster did not decode into its WPF Image");
            // clear filter back to 12
            Click(NamedButton("Filter")); attempts=0; while (attempts++<120 && !NamedButton("GENRE").IsEnabled) await Task.Delay(35);
            Click(NamedButton("GENRE")); Click(NamedButton("All genres")); Click(NamedButton("Done")); Click(NamedButton("APPLY"));
            // Waits until the applied rule's genre is empty before returning to the wall.
            attempts=0; while (attempts++<120 && Position(trail.Now).Rule.Genre!="") await Task.Delay(35);
            Click(home.FooterBack); await WaitVodFixture(12); if (Position(trail.Now).Rule.Genre != "" || TextOf("CatalogPageLabel") != "Page 1 / 3") throw new Exception("Clearing the selected genre did not restore all three pages.");
        }
        /// <summary>
        /// Loads the theme dictionary on first use and caches it in wallStyles. A missing key
        /// yields null, and a value that is not a Style makes the cast throw.
        /// </summary>
        Style WallStyle(string key) => (Style)(wallStyles ??= new ResourceDictionary { Source = new Uri("/PrilaTra.Skin;component/CatalogWallTheme.xaml", UriKind.Relative) })[key];
        /// <summary>
        /// Any name other than Search or Filter gets the page icon and tooltip. The automation name
        /// matches the strings the checks pass to NamedButton.
        /// </summary>
        Button WallAction(string name)
        {
            string data = name == "Search" ? "M15 15L22 22 M17 10A7 7 0 1 1 3 10A7 7 0 1 1 17 10Z" :
                name == "Filter" ? "M2 4H22L15 13V20L10 22V13Z" : "M4 3H15L20 8V21H4Z M15 3V8H20 M8 12H16 M8 16H15";
            Button button = new()
            {
                Style = WallStyle("Orb"),
                Content = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = Brush("#F5CD84"), StrokeThickness = 1.7, Stretch = Stretch.Uniform, Width = 18, Height = 18 }
            };
            button.ToolTip = name == "Search" ? "Search this folder or the entire playlist" : name == "Filter" ? "Filter this folder" : "Choose a page";
            AutomationProperties.SetName(button, name); return button;
        }
        void OpenVod(string account, bool series, Tile tile, List<Tile> episodes, IReadOnlyList<Tile> order, Tile selectedEpisode = null)
        {
            // Returns without any effect unless the account is the selected one, its visibility
            // filter shows the tile's group for this kind, and content access allows the item.
            if (account != Selected || !VisibilityFilter(account, true).Invoke(series ? "Series" : "Movie", tile.Group) || !ContentAccess(account, tile.Item, tile.Group)) return;
            // Drops selections whose key no trail entry carries as its Tab, so the map only holds
            // entries that are still reachable.
            foreach (string stale in vodSelections.Keys.Where(k => !trail.Items.Any(p => p.Tab == k)).ToArray()) vodSelections.Remove(stale);
            // Format "N" gives 32 hex digits with no hyphens, which makes a fresh key for every
            // opening.
            string request = Guid.NewGuid().ToString("N");
            // Only movies keep the neighbour order. An episode is resolved through EpisodeFor only
            // when one is passed in.
            VodSelection selection = new() { Account = account, Title = tile, Series = series, Order = series ? null : order, Episode = selectedEpisode == null ? null : EpisodeFor(account, EvidenceAccountScope(account), selectedEpisode), Season = selectedEpisode?.Season };
            // A series gets a local shelf when episodes are given or the tile is not a
            // placeholder. With no episodes, the title tile alone makes a one-item shelf.
            if (series && (episodes is { Count: > 0 } || !tile.Placeholder))
            {
                selection.LocalShelf = true;
                selection.Shelf = EpisodeShelf.Create(episodes is { Count: > 0 } ? episodes : [tile]);
            }
            // The selection is stored before Enter so that the detail page can find it by the
            // request key carried in the Place.
            vodSelections[request] = selection;
            Place detail = new(series ? "series-detail" : "movie-detail", account, request);
            RememberSearchDetail(detail, tile); Enter(detail);
        }
    }
}
