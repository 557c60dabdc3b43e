/*
 * Runs UI acceptance checks for section navigation and the search surface, and loads artwork into
 * search result cells. CheckNavigationAcceptance takes the live, movies and series sections in
 * turn through folder list wheel, hover, keyboard, hidden-folder refresh and paging checks. It
 * reports each stage through the passed callback and throws on the first failure. ResultArt fills
 * cell images in stages: favourites per owner account, history entries, catalogue logos, then
 * provider posters for cells still empty. The search helpers find the query box and results grid
 * by automation name, poll for an accepted hit, press Enter on a card, and verify the on-screen
 * keyboard layout and language cycling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        /// <summary>
        /// Each fixture name is awaited through tileButton before that section's folder list is
        /// read. Every completed stage sends one message to passed, so callers see progress up to
        /// the stage that throws.
        /// </summary>
        private async Task CheckNavigationAcceptance(Func<string, Task<Button>> tileButton, Action<string> passed)
        {
            foreach (var proof in new[] { new { section = "live", command = "LIVE TV", fixture = "Pattern Live" }, new { section = "movies", command = "MOVIES", fixture = "Pattern Movie" }, new { section = "series", command = "SERIES", fixture = "Pattern S01E01" } })
            {

                // The live section clicks no command button and runs in whichever section is
                // showing. Movies and series switch section first.
                if (proof.section != "live") Click(NamedButton(proof.command));
                await tileButton(proof.fixture);
                var list = Logical(home.Deck).OfType<ListBox>().Single(x => AutomationProperties.GetName(x) == "Folders");
                var initial = (FolderChoice)list.SelectedItem;
                // This is the index of the last folder row, not a count. For example, 31 items
                // give visible = 30, which is the smallest value the fixture check below accepts.
                int visible = list.Items.Count - 1;
                // The section's folder checks run through its closures: keys go to the list, and
                // the waits and the folder header check put the section name in their failures.
                var folders = new FolderListProbe { list = list, visible = visible, waiter = new SectionWaiter { section = proof.section, owner = this } };
                Task Wait(Func<bool> condition, string failure) => folders.waiter.WaitUntil(condition, failure);
                void Tap(Key key) => folders.SendKey(key);
                void WaitFolderRow(int index) => folders.CheckFolderHeader(index);
                void ActivateOnlyFolder(string name) => list.SelectedItem = list.Items.OfType<FolderChoice>().Single(f => f.Key == name);
                // The wall's page label, e.g. "Page 1 / 3".
                string alt() => ResultState();
                var dpi = VisualTreeHelper.GetDpi(window);
                if (visible < 30) throw new Exception(proof.section + ": loopback fixture did not load.");
                // The wheel and hover checks run in window mode and then fullscreen. The screen is
                // toggled only when its state differs, and the check after UpdateLayout confirms
                // the toggle took effect.
                foreach (var fullscreenTarget in new[] { false, true })
                {
                    if (shellFullscreen != fullscreenTarget) ToggleDesktopScreen();
                    window.UpdateLayout();
                    if (shellFullscreen != fullscreenTarget) throw new Exception(proof.section + ": shell presentation did not change.");
                    CheckFolderWheel(list, 170);
                    await CheckFolderHover(list, proof.section + (fullscreenTarget ? "-fullscreen" : "-window"));
                }
                // The selected container must be realised before it can take focus, so it is
                // scrolled into view and laid out first.
                home.KeyboardMode = true;
                list.ScrollIntoView(list.SelectedItem);
                list.UpdateLayout();
                ((ListBoxItem)list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem)).Focus();
                // Up is pressed until row 0 is reached. The visible+1 limit ends the loop even if
                // the selection never moves.
                for (int i = 0; i <= visible && list.SelectedIndex != 0; i++) Tap(Key.Up);
                WaitFolderRow(0);
                // Up from the first row is expected to wrap to the last row, which the header
                // check at index visible confirms.
                Tap(Key.Up);
                WaitFolderRow(visible);
                var lastItem = list.ItemContainerGenerator.ContainerFromIndex(visible) as ListBoxItem;
                // Moving the keyboard cursor must not commit a category, so the committed group
                // must still equal the folder that was selected on entry.
                if (Position(trail.Now).Group != initial.Key || lastItem == null || !lastItem.IsKeyboardFocused) throw new Exception(proof.section + ": last folder inaccessible or cursor moved the committed category.");
                ProofImage("folder-last-" + proof.section, false);
                var folderGroup = GroupKey(Selected, proof.section);
                // Hiding "Folder 30" for this section's group and refreshing should leave one item
                // fewer. For example, 31 items become 30, which equals visible.
                options.InvisibleGroups[folderGroup] = new List<string> { "Folder 30" };
                Click(home.FooterRefresh);
                await Wait(() => list.Items.Count == visible, "refresh retained a hidden folder");
                // A Down then an Up after the refresh check that the header still follows the
                // selection in the shortened list.
                Tap(Key.Down);
                WaitFolderRow(list.SelectedIndex);
                Tap(Key.Up);
                WaitFolderRow(list.SelectedIndex);
                passed($"{proof.section}: actual folder scrollbar hidden with wheel scrolling, last keyboard row, hover/ALL, hidden refresh, window/fullscreen at {dpi.PixelsPerInchX:0} DPI.");
                // Only movies and series are checked for paging. Their main folder is expected to
                // span three pages.
                if (proof.section != "live")
                {
                    var folder = proof.section == "movies" ? "Movies" : "Series";
                    ActivateOnlyFolder(folder);
                    await Wait(() => alt() == "Page 1 / 3", "wrong initial page");
                    Tap(Key.PageDown);
                    await Wait(() => alt() == "Page 2 / 3", "PageDown");
                    Tap(Key.PageUp);
                    await Wait(() => alt() == "Page 1 / 3", "PageUp");
                    // The Page button opens the page strip and "3" picks the last page. Page is
                    // clicked again before the proof image is taken.
                    Click(NamedButton("Page")); Click(NamedButton("3"));
                    await Wait(() => alt() == "Page 3 / 3", "page strip did not reach last page");
                    Click(NamedButton("Page")); ProofImage("page-last-" + proof.section, false);
                    // Folder 01 fits on one page, so switching to it must reset the label to "Page
                    // 1 / 1".
                    ActivateOnlyFolder("Folder 01");
                    await Wait(() => alt() == "Page 1 / 1", "folder change did not reset the page");
                    // The RATING button enabling is taken as the sign that the filter has loaded.
                    // A ≥ 9 threshold is expected to empty the folder, so the label must read
                    // "Page 0 / 0".
                    Click(NamedButton("Filter")); await Wait(() => NamedButton("RATING").IsEnabled, "filter did not finish loading");
                    Click(NamedButton("RATING")); Click(NamedButton("≥ 9")); Click(NamedButton("APPLY"));
                    await Wait(() => Position(trail.Now).Rule.Threshold == 9, "filter did not apply");
                    Click(home.FooterBack);
                    await Wait(() => alt() == "Page 0 / 0", "empty filtered folder did not show zero pages");
                    ProofImage("page-empty-" + proof.section, false);
                    // Clearing search and filters restores one page for Folder 01. Returning to
                    // the main folder must then show three pages again.
                    Click(NamedButton("Clear search & filters"));
                    await Wait(() => alt() == "Page 1 / 1", "clearing filters did not restore page count");
                    ActivateOnlyFolder(folder);
                    await Wait(() => alt() == "Page 1 / 3", "return to the original folder did not restore its page count");
                    passed(proof.section + ": page-only footer on page keys, page strip, folder change, empty and cleared filter.");
                    if (proof.section == "series")
                    {
                        // Only the series section opens its fixture tile and runs the episode
                        // analysis check, then goes Back.
                        Click(await tileButton(proof.fixture));
                        await CheckSelectedEpisodeAnalysis();
                        Click(home.FooterBack);
                        passed("Series Analysis: selected S02E03 URI and report, late response rejected, no playback on selection, Back restores focus.");
                    }
                }
                // Back from a section must land on the playlist page before the next section
                // starts.
                Click(home.FooterBack);
                if (trail.Now.Page != "playlist") throw new Exception(proof.section + ": global Back did not return to playlist.");
            }
            // One more Back follows the last section, then the favourites and settings navigation
            // checks run.
            Click(home.FooterBack);
            await CheckFavoriteNavigation();
            passed("Favorites: saved category, Add, provider and persisted record routing.");
            await CheckSettingsAndFavoritesNavigation(passed);
        }

        /// <summary>
        /// Cancellation ends the call silently. Any other failure is logged by its base exception
        /// type name, unless cancellation was also requested.
        /// </summary>
        private async Task ResultArt(string account,List<(SearchListItem Item,Image Image)> cells,CancellationToken ct)
        {
            try
            {
                // Because the pause observes ct, a cancellation during it ends the call before any
                // lookup starts.
                await Task.Delay(110,ct);
                var favorites=cells.Where(c=>c.Item.Link is FavoriteWallEntry).ToArray();
                // Favourite cells are grouped by owner and loaded through a recursive call under
                // that owner's account, with each entry unwrapped to its tile.
                foreach(var group in favorites.GroupBy(c=>((FavoriteWallEntry)c.Item.Link).Owner))
                    await ResultArt(group.Key,group.Select(c=>(new SearchListItem(((FavoriteWallEntry)c.Item.Link).Tile,c.Item.Label),c.Image)).ToList(),ct);
                // When every cell is a favourite, nothing is left for this account.
                if(favorites.Length==cells.Count)return;
                // The cells' art is loaded through the closures that hold this account's scope.
                var art=new ArtSource{ct=ct,account=account};
                var history=cells.Select(c=>c.Item.Link).OfType<HistoryEntry>().ToArray();
                if(history.Length>0)
                {
                    // History cells get their art concurrently through one resolver built from all
                    // the history entries.
                    var resolveHistory=new HistoryArt{resolve=HistoryArtResolver(history),scope=art};
                    await Task.WhenAll(cells.Where(c=>c.Item.Link is HistoryEntry).Select(async c=>
                    {
                        await resolveHistory.LoadHistoryArtAsync((c.Item,c.Image));
                    }));
                }
                if(cells.All(c=>c.Item.Link is HistoryEntry))return;
                // The provider is stored on the shared art scope before the logo pass, so the logo
                // loads can see it.
                var source=art.source=ProviderFor(account);
                var targets=new List<(Tile Tile,Image Image,string Kind,ArtTarget Target)>();
                foreach(var cell in cells)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only search hits and plain tiles become targets. Favourite and history cells
                    // yield no tile and are skipped.
                    var tile=(cell.Item.Link as SearchHit)?.Tile??cell.Item.Link as Tile;
                    if(tile==null)continue;
                    var kind=cell.Item.Link is SearchHit hit?hit.Section:CatalogSearch.MediaSection(tile);
                    // Movies and series use a remote title id. Live tiles use a numeric id taken
                    // from the item's Url.
                    var id=kind=="movies"||kind=="series"?CatalogTitleFacts.RemoteId(tile,kind=="series"):LiveReturn.NumericId(Txt(tile.Item,"Url"));
                    // The target name is the tile name when SeriesKey is empty; otherwise it is
                    // the show name.
                    targets.Add((tile,cell.Image,kind,new ArtTarget(id,tile.SeriesKey==""?tile.Name:tile.Show,tile.Group)));
                }
                // Logos load for all targets before the provider check, so catalogue art still
                // arrives when the account has no provider.
                await Task.WhenAll(targets.Select(c=>art.LoadLogoAsync(c)));
                if(!source.HasValue)return;
                art.provider=source.Value;
                art.visible=VisibilityFilter(account,false);
                // Only cells still without an image after the catalogue pass reach the provider,
                // grouped so each media kind costs a single poster read.
                foreach(var section in targets.Where(c=>c.Image.Source==null).GroupBy(c=>c.Kind))
                {
                    ct.ThrowIfCancellationRequested();
                    var media=section.Key=="series"?"Series":section.Key=="movies"?"Movie":"Live";
                    var posters=new SectionPosters{section=section,media=media,scope=art};
                    // Posters for the whole group are read once on the thread pool. Each remaining
                    // cell is then loaded from those hits.
                    posters.hits=await Task.Run(posters.ReadPostersAsync,ct);
                    await Task.WhenAll(section.Select(c=>posters.LoadPosterAsync(c)));
                }
            }
            catch(OperationCanceledException){}
            catch(Exception failure){if(!ct.IsCancellationRequested)Hook.Log("RESULT_ART "+failure.GetBaseException().GetType().Name);}
        }

        private (TextBox Box,ResultsGrid List) SearchFields()
        {
            // Single throws if either control is missing or named more than once.
            if(sourceSurface == null) throw new Exception("Search surface did not open");
            return (Logical(sourceSurface).OfType<TextBox>().Single(b=>AutomationProperties.GetName(b)=="Catalog search query"),
                Logical(sourceSurface).OfType<ResultsGrid>().Single(b=>AutomationProperties.GetName(b)=="Search results"));
        }
        private async Task<SearchListItem> ExpectSearchHit(ResultsGrid list, Func<SearchListItem,bool> accept)
        {
            // Polls up to 200 times at 40 ms, about eight seconds plus layout time. Layout is
            // forced each attempt so new matches are realised.
            for(int attempt=0;attempt<200;attempt++)
            {
                window.UpdateLayout();
                var row = list.Matches.FirstOrDefault(accept);
                if(row != null) return row;
                await Task.Delay(40);
            }
            throw new Exception("Expected scoped search result did not appear");
        }
        private static void ChooseSearchResult(ResultsGrid list, SearchListItem row)
        {
            var rows = list.Matches.ToList();
            // The row is focused by its index, and the focused element must be a Button. A
            // PreviewKeyDown Enter is then raised on it, as if the key were pressed.
            if(!list.FocusAt(rows.IndexOf(row)) || !(Keyboard.FocusedElement is Button accepted))
                throw new Exception("Search card could not receive focus");
            accepted.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(accepted),Environment.TickCount,Key.Enter){RoutedEvent=Keyboard.PreviewKeyDownEvent});
        }
        private Button CheckSearchKeyboard(TextBox box)
        {
            var children = Logical(sourceSurface).OfType<FrameworkElement>().ToArray();
            var picker = children.OfType<Button>().Single(b=>AutomationProperties.GetAutomationId(b)=="SearchKeyboardLanguage");
            var characters = children.OfType<UniformGrid>().Single(g=>AutomationProperties.GetAutomationId(g)=="SearchKeyboardCharacters");
            var actions = children.OfType<Grid>().Single(g=>AutomationProperties.GetAutomationId(g)=="SearchKeyboardActions");
            bool tablet = Tablet.TabletDevices.Cast<TabletDevice>().Any(device=>device.Type==TabletDeviceType.Touch);
            // Non-touch machines must show 10 columns. Touch tablets may show 8 or 10.
            if((characters.Columns != 8 && characters.Columns != 10) || (!tablet && characters.Columns != 10)) throw new Exception("Search keyboard has an unexpected column count.");
            var keys = characters.Children.OfType<Button>().ToArray();
            window.UpdateLayout();
            double firstY = keys[0].TransformToAncestor(characters).Transform(new Point()).Y;
            // Keys whose top edge lies within 1 px of the first key's top edge count as the first
            // row, and that count must equal Columns.
            if(keys.Count(key=>Math.Abs(key.TransformToAncestor(characters).Transform(new Point()).Y-firstY)<1)
                !=characters.Columns) throw new Exception("Search keyboard did not render the requested number of columns.");
            var buttons = actions.Children.OfType<Button>().ToArray();
            // There must be exactly four action buttons, and the first must be twice each other's
            // width within 1.5 px. For example, 200 against 100 passes, but 203 against 100 fails.
            if(buttons.Length != 4 || buttons.Skip(1).Any(b=>Math.Abs(buttons[0].ActualWidth-2*b.ActualWidth)>1.5))
                throw new Exception("Space must render at twice the width of Delete, Clear and OK.");
            if(!ReferenceEquals(picker.Style,keys[0].Style)||picker.MinHeight!=keys[0].MinHeight||picker.Padding!=keys[0].Padding)
                throw new Exception("Language selection must use the same keyboard key presentation.");
            var first=(SearchLayout)picker.Tag;
            // Clicking the picker advances one layout and wraps around. For example, with three
            // layouts starting at index 1, the expected order is 2, 0, 1, ending back on the first
            // layout.
            int initialIndex=Array.IndexOf(SearchLayouts.All,first);
            box.Text="a";
            if(!picker.Focus()) throw new Exception("Keyboard language key could not receive focus.");
            for(int step=1;step<=SearchLayouts.All.Length;step++)
            {
                Click(picker);window.UpdateLayout();
                var expected=SearchLayouts.All[(initialIndex+step)%SearchLayouts.All.Length];
                // Each click must keep the query "a" unchanged and leave keyboard focus on the
                // picker.
                if(!ReferenceEquals(picker.Tag,expected)||box.Text!="a"||!picker.IsKeyboardFocused)
                    throw new Exception("Changing keyboard language lost focus, modified the query or skipped a language.");
            }
            // Clear empties the query set above, and the picker is returned to the caller.
            Click(NamedButton("Clear"));
            return picker;
        }
    }
}
