/*
 * Builds a playlist tab's catalog page as a WPF grid: a folder list on the left, a content column
 * on the right with a toolbar, a drawer, a card area and a status line, and on live tabs a third
 * column for the live pane. Catalog lays out one of three forms: a paged poster wall for movies
 * and series, a live channel list, or a scrolling card grid for the other tabs. It stores the
 * shared state in a CatalogPage object and attaches keyboard, pointer and selection handlers that
 * read and write that state through closures. When the page loads, a pool-thread task tries to
 * paint a resident catalog store early; otherwise it logs and may seed a warm read. The page's
 * first load starts last, and cancelling the token keeps the page's catalog resident.
 * CatalogButton, CatalogSelect and CatalogInput build the toolbar's controls.
 */
using System.IO;
using System.Text.Json;
using LibVLCSharp.Shared;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Returns the page's root grid. The token ct marks the page's lifetime: delayed work checks
    /// it, and its registrations near the end clear the sync callback and keep the catalog
    /// resident. Locals declared here are captured by the handlers and local functions below, so
    /// they act as the page's per-instance state next to the fields of CatalogPage.
    /// </summary>
    private Grid Catalog(Place p, System.Threading.CancellationToken ct)
    {
        // Identity and route are computed once and captured for the cached file request and the
        // warm-read seed further down.
        string identity = SyncIdentity(p.Id), route = StatusRoute(p.Id).Route;
        // The page keeps its state in CatalogPage, the closure its locals describe, and calls CatalogPage's methods.
        var c = new CatalogPage { owner = this, p = p, ct = ct, identity = identity, route = route, tool = "" };
        // Starts timing from the moment the page is built, not from when it becomes visible.
        c.opened = System.Diagnostics.Stopwatch.StartNew();
        c.firstPaintQueued = false;
        c.openedFrom = "library";
        string kind = c.kind = p.Tab;
        // Tabs other than the six named ones get "Episodes"; for example "favorites" maps to
        // "Favorite" and "recent" maps to "Recently Played".
        string label = kind == "live" ? "Live TV" : kind == "replays" ? "Replays" : kind == "movies" ? "Movies" : kind == "series" ? "Series" : kind == "favorites" ? "Favorite" : kind == "recent" ? "Recently Played" : "Episodes";
        // ep is set to false here, so every ep test in this method takes its non-episode branch:
        // the "Playlist" crumb, the "FOLDERS" title and the "Folders" accessible name.
        var ep = c.ep = false;
        // Page builds the root with the crumb and title and returns, through area, the grid that
        // the columns below divide.
        var root = c.root = Page(NameOf(p.Id) + "  /  " + (ep ? "Series" : "Playlist"), label, out var area);
        c.area = area;
        var pos = c.pos = Position(p);
        // The pattern "is \"movies\" or \"series\"" binds before &&, so wall means a movies or
        // series tab and live means the live tab; at most one of them is true.
        bool wall = c.wall = kind is "movies" or "series" && !ep, live = c.live = kind is "live" && !ep;
        // Live keeps its header row but paints the page black and tightens the header's margin.
        if (live) { root.Background = Brush("#000000"); ((FrameworkElement)root.Children[0]).Margin = new(8, 4, 0, 4); }
        if (wall)
        {
            // The wall drops the header completely: the first child is collapsed and its row is
            // sized to zero, so the posters start at the top.
            root.Background = Brush("#000000"); root.Children[0].Visibility = Visibility.Collapsed; root.RowDefinitions[0].Height = new(0);
        }
        // The folder and content columns split the width 24:76. On a 1000 px area with no live
        // column, that gives 240 px and 760 px.
        area.ColumnDefinitions.Add(new() { Width = new(24, GridUnitType.Star) });
        area.ColumnDefinitions.Add(new() { Width = new(76, GridUnitType.Star) });
        LivePane? livePane = null;
        if (live)
        {
            // The third column starts as a default star column, and c.sizeColumns then resizes it
            // from the window width on every resize of the area. The pane is also stored in
            // browserVideo.
            area.ColumnDefinitions.Add(new());
            browserVideo = livePane = c.livePane = new(this, ct);
            Grid.SetColumn(livePane.View, 2);
            area.Children.Add(livePane.View);
            c.sizeColumns(window.ActualWidth);
            area.SizeChanged += (_, _) => c.sizeColumns(window.ActualWidth);
        }
        // No column is set on this panel, so it sits in column 0, the folder column. The wall and
        // live forms drop its right margin so it meets the content edge.
        var right = new DockPanel { Margin = wall || live ? new(0) : new(0, 0, 10, 0) };
        area.Children.Add(right);
        // On the wall the title reads, for example, "MOVIES   /   FOLDERS".
        var folderTitle = c.folderTitle = Text(ep ? "SEASONS" : wall ? label.ToUpperInvariant() + "   /   FOLDERS" : "FOLDERS", 12, "#DB99B3", true);
        DockPanel.SetDock(folderTitle, Dock.Top);
        right.Children.Add(folderTitle);
        // The folder list fills the dock panel below the title, and its selection drives the
        // handlers attached further down.
        var left = c.left = new ListBox
        {
            Style = WallStyle("CatalogFolderList"),
            ItemContainerStyle = WallStyle("FolderLine"),
            Background = Brush(wall || live ? "#000000" : "#090910"),
            BorderThickness = new(0),
            Foreground = Brush("#F8EBE9")
        };
        AutomationProperties.SetName(left, ep ? "Seasons" : "Folders");
        ScrollViewer.SetHorizontalScrollBarVisibility(left, ScrollBarVisibility.Disabled);
        // The wall and live forms hide the vertical scroll bar; scrolling still works by keys and
        // wheel.
        if (wall || live) ScrollViewer.SetVerticalScrollBarVisibility(left, ScrollBarVisibility.Hidden);
        // Recycling virtualization with pixel scrolling reuses item containers, so handlers must
        // read the item and not rely on a container staying with one folder.
        VirtualizingPanel.SetIsVirtualizing(left, true);
        VirtualizingPanel.SetScrollUnit(left, ScrollUnit.Pixel);
        VirtualizingPanel.SetVirtualizationMode(left, VirtualizationMode.Recycling);
        right.Children.Add(left);

        // Column 1 holds four rows: the toolbar (auto), the drawer (auto), the card host (star)
        // and the status line (auto).
        var content = new Grid();
        Grid.SetColumn(content, 1);
        area.Children.Add(content);
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            content.RowDefinitions.Add(new() { Height = height });
        if (live)
        {
            content.Margin = new(0); AutomationProperties.SetName(content, "Channels");
        }
        // Only the live, movies, series and replays tabs ask for a provider; on every other tab
        // online is null, and that also affects registered further down.
        var online = c.online = kind is "live" or "movies" or "series" or "replays" && !ep ? ProviderFor(p.Id) : null;
        // Poster details exist only on the wall and take the provider tuple's first item when one
        // is present.
        var info = c.info = wall ? new PosterInfo(kind, ct, online?.Item1, Exact, () => PosterPointer) : null;
        // On the wall the buttons stack vertically at the top right of a narrow column beside the
        // posters; on the other tabs they wrap along the toolbar row.
        Panel row = wall
            ? new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 2, 2, 0) }
            : new WrapPanel { HorizontalAlignment = live ? HorizontalAlignment.Left : HorizontalAlignment.Right };
        // On the wall the toolbar row holds the poster details instead of the buttons; the button
        // stack is moved into the card host's side column later.
        if (wall) { content.Children.Add(info!.View); content.SizeChanged += c.onInfoSizeChanged; }
        else content.Children.Add(row);
        c.folderNote = "";
        var tool = "";
        var searchBtn = c.searchBtn = CatalogButton("Search");
        var filterBtn = c.filterBtn = CatalogButton("Filter");
        var pageBtn = c.pageBtn = CatalogButton("Page");
        SelectorSpotlight.SetHaloExcluded(searchBtn, true);
        SelectorSpotlight.SetHaloExcluded(filterBtn, true);
        // A live pane takes only the search button; the filter and page buttons are never added to
        // the tree on a live page.
        if (livePane is null) { row.Children.Add(searchBtn); row.Children.Add(filterBtn); row.Children.Add(pageBtn); }
        else livePane.InstallActions(searchBtn);
        // The drawer starts collapsed in row 1, and its content scrolls within a height of 140 px.
        var drawerHost = c.drawerHost = new HorizontalRailBorder { Visibility = Visibility.Collapsed, Padding = new(5, 6, 5, 6), Background = Brush("#131019"), BorderBrush = Brush("#623749"), Margin = new(0, 2, 0, 3) };
        Grid.SetRow(drawerHost, 1);
        content.Children.Add(drawerHost);
        var drawer = c.drawer = new WrapPanel();
        drawerHost.Child = new ScrollViewer { Content = drawer, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var gridHost = c.gridHost = new Grid { ClipToBounds = true };
        Grid.SetRow(gridHost, 2);
        content.Children.Add(gridHost);
        StackPanel? pageStrip = null;
        // The strip's candidate page starts at the remembered page, so committing without moving
        // changes nothing.
        c.pageCandidate = pos.Page;
        if (wall)
        {
            // On the wall the drawer is reused for a horizontal page strip instead of the wrap
            // panel. The drawer is removed from content before it is added to the card host,
            // because a WPF element can have only one parent. It then floats at the top right over
            // the posters at z-index 20.
            pageStrip = c.pageStrip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.LeftToRight
            };
            drawerHost.Child = new ScrollViewer{Content=pageStrip,HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
            content.Children.Remove(drawerHost); Grid.SetRow(drawerHost, 0); gridHost.Children.Add(drawerHost);
            Panel.SetZIndex(drawerHost, 20); drawerHost.Background = Brush("#000000"); drawerHost.BorderBrush = null;
            drawerHost.Padding = new(2); drawerHost.VerticalAlignment = VerticalAlignment.Top; drawerHost.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetName(drawerHost, "Page strip");
            // Each resize of the drawer places it again through c.placeDrawer.
            drawerHost.SizeChanged += (_, _) => c.placeDrawer();
            // This runs on every layout pass of the page button, so the strip stays centred on the
            // candidate page while sizes settle.
            pageBtn.LayoutUpdated += (_, _) => pageStrip.CenterOnSelectedIndex(c.pageCandidate, pageBtn.ActualHeight);
        }
        // Six columns by two rows gives the wall's twelve posters a page, the same 12 used when
        // the store is kept resident.
        var cards = c.cards = new UniformGrid { Columns = 6, Rows = 2 };
        CatalogScrollViewer? listScroll = null;
        LiveChannelList? channels = null;
        if (wall)
        {
            // The wall's card host gets a star column for the posters and a fixed 50 px column for
            // the button stack.
            gridHost.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            gridHost.ColumnDefinitions.Add(new() { Width = new(50) });
            gridHost.Children.Add(cards);
            Grid.SetColumn(row, 1);
            gridHost.Children.Add(row);
        }
        else if (livePane is not null)
        {
            // The live form shows a channel list built over the pane and the folder list, and it
            // paints rows with PaintChannel.
            channels = c.channels = new(this, livePane, left, ct, PaintChannel);
            gridHost.Children.Add(channels);
        }
        else
        {
            // Zero rows lets the UniformGrid add rows as cards arrive; with six columns, 20 cards
            // make 4 rows, the last one holding 2.
            cards.Rows = 0;
            cards.VerticalAlignment = VerticalAlignment.Top;
            listScroll = c.listScroll = new() { Content = cards, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
            gridHost.Children.Add(listScroll);
        }
        // The empty panel is centred over the card area and carries the loading text on the wall.
        var empty = c.empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        gridHost.Children.Add(empty);
        // On the wall the status line starts blank and the loading message goes into the centred
        // empty panel instead.
        var status = c.status = Text(wall ? "" : "Loading catalog…", 13, "#E6C6D1", false);
        if (wall)
        {
            AutomationProperties.SetName(status, "Catalog page");
            empty.Children.Add(Text("Loading catalog…", 15, "#F3EDEE", false));
        }
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetRow(status, 3);
        content.Children.Add(status);
        // The live form moves the built parts into its own arrangement around the pane.
        if (livePane is not null) ArrangeLive(area, right, content, folderTitle, left, gridHost, channels!, drawerHost, status, livePane);
        c.counterCount = -1;
        c.folderPositions = new FolderPosition([]);
        LoadedCatalog? loaded = null; ResidencyIdentity? found = null;
        c.render = 0;
        c.art = null; c.work = null;
        c.init = true;
        c.loading = true; c.opening = false;
        // Focus is restored only when the remembered position names an item.
        c.restoreFocus = pos.FocusItem is not null;
        if (livePane is not null)
        {
            // The pane calls back into the page when a tile is picked or changed, and when it asks
            // for a group's row to take focus.
            livePane.SelectedTile = PlayLive;
            livePane.ChangedTile = channels!.Changed;
            livePane.FocusRow = channels.FocusGroup;
        }
        c.liveFolderNames = new List<string>();
        // Pin lists are keyed by folder name, ignoring case.
        c.livePinIds = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        c.folderRead = null;
        c.forceRead = false;
        c.scopedExport = false;
        bool stayed = false, restoringChildFocus = false;
        long indexNoticeUntil = 0; Key indexNoticeTrigger = Key.None;
        LoadedCatalog? renderStore = null; UiDeliveryBurst? sideEntryBurst = null;
        // The page's first load and its failure, the focused element and card, the running wall
        // command, the page command last committed, a queued repaint and the folder a pick reads.
        Task? firstLoad = null; Exception? error = null;
        UIElement? server = null; Button? selected = null; string? wallCommand = null;
        int? observedPageCommand = null; Repaint? repaint = null; (FolderChoice? folder, long at) progress = default;
        // A source is registered once the playlist was read this session or the account has a
        // provider; the pass names the read the page's rows come from.
        var registered = online is not null || CurrentRead(p.Id) is not null;
        // CatalogPass.For returns the pass number that the early store check and the seed compare
        // against.
        var pass = CatalogPass.For(kind, online is not null);
        var visible = false;
        // The shared revision counter is bumped for this page; delayed work saves a copy and stops
        // once another page has bumped it again.
        revision++;
        // Opening a folder and picking one run the same routine.
        c.openFolder = c.pickFolder;
        root.Loaded += (_, _) => visible = root.IsVisible;
        root.IsVisibleChanged += (_, _) => visible = root.IsVisible;
        // server remembers the last focused element under the page; it serves as the anchor when
        // Left moves into the nearest poster column.
        root.GotKeyboardFocus += (_, e) => server = e.NewFocus as UIElement;
        // selected tracks the card that owns focus, which the poster wheel handler moves from.
        cards.GotKeyboardFocus += (_, e) => selected = Like<Button>(e.NewFocus);
        // progress records the folder chosen and when; its label is used when the folder's title
        // is written.
        left.SelectionChanged += (_, _) => progress = (left.SelectedItem as FolderChoice, Environment.TickCount64);
        // CatalogPage's handlers do what no handler of the page does: picking and captioning folders, the
        // folder and page keys, the page strip's keys and the return from a search.
        left.SelectionChanged += c.onFolderSelectionChanged;
        left.PreviewKeyDown += c.OnFolderKey;
        left.KeyUp += c.onFolderKeyUp;
        left.Loaded += c.onFolderLoaded;
        left.MouseMove += c.onFolderMouseMove;
        left.MouseLeave += c.onFolderMouseLeave;
        left.PreviewMouseLeftButtonUp += c.onFolderMouseUp;
        left.GotKeyboardFocus += c.onFolderFocusChanged;
        left.LostKeyboardFocus += c.onFolderFocusChanged;
        left.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(c.onFolderScrollChanged));
        root.PreviewKeyDown += c.OnPageKey;
        root.Loaded += c.onSearchReturn;
        pageBtn.KeyDown += c.onPageButtonKeyDown;
        if (pageStrip is not null) pageStrip.KeyDown += c.onPageStripKeyDown;
        // The body runs on a pool thread, so it reaches the visual tree only through
        // Dispatcher.Invoke. The handler attached inside it fires whenever the page's visibility
        // changes.
        root.Loaded += (_, _) => Task.Run(async () =>
        {
            root.IsVisibleChanged += (_, _) =>
            {
                // When the page is hidden, or a wall's first load has failed, the loading flags
                // are cleared and the command chrome is restored. With the link showing, the
                // toolbar and strip are hidden and the strip's page is committed.
                if (!root.IsVisible || (wall && error is not null))
                {
                    c.opening = c.loading = stayed = c.forceRead = false;
                    c.renderTool();
                    HardenCommandChrome(root);
                    if (link.Visibility == Visibility.Visible) { searchBtn.Visibility = Visibility.Collapsed; filterBtn.Visibility = Visibility.Collapsed; pageBtn.Visibility = Visibility.Collapsed; drawerHost.Visibility = Visibility.Collapsed; CommitPageCandidate(); left.Focus(); c.showPage(c.pageCandidate, false); }
                    else if (wall && ShowingWallRoot()) { drawerHost.Opacity = Math.Max(.68, drawerHost.Opacity); c.renderPage(); }
                }
            };
            // A resident store counts only if it was saved for the same tab and the same episode
            // mode; otherwise found is cleared and the page falls through to the warm-read path.
            found = ToDataWithRevision(p.Id, out bool real);
            if (found is null || found.Catalog.Tab != kind || found.Catalog.Ep != ep) found = null;
            if (found is not null)
            {
                // A real store is marked unscoped and is used only when ReadyTrusted accepts it.
                if (real)
                {
                    found.Catalog.Scoped = false;
                    loaded = ReadyTrusted(found) ? found.Catalog : null;
                }
                else if (wall || kind is "live") loaded = found.Catalog;
                else if (kind is "replays" or "movies" or "series" && !ep && pass is 355 or 143)
                    loaded = found.Catalog;
                else if (p.Tab is "replays" or "movies" or "series" or "recent" && !ep && pass is 355 or 143 or 176) loaded = found.Catalog;
                // The structure generation is saved now; each later step compares it so that a
                // store rebuilt in the meantime is not painted or fetched over.
                if (loaded is not null)
                {
                    var cachedGeneration = loaded.StructureGeneration;
                    renderStore = loaded;
                    TryRevealNextCatalogPage(direct: false);
                    var trusted = found.IsTrustedBy(loaded);
                    if (trusted)
                    {
                        // The sample is taken at the remembered group and folder distance, the
                        // same point the directory is filled at.
                        var cached = SampledOpen(loaded, kind, pos.GroupId, pos.FolderDistance);
                        // Each step is a separate synchronous Invoke, so the steps run in order on
                        // the interface thread while this task waits for each one.
                        Dispatcher.Invoke(() => root.ApplyTemplate());
                        Dispatcher.Invoke(() => HydrateDerivedDirectory(root, loaded, kind, pos.GroupId, pos.FolderDistance));
                        Dispatcher.Invoke(() =>
                        {
                            if (ct.IsCancellationRequested || loaded.StructureGeneration != cachedGeneration) return;
                            // A list pattern matches only that exact seven-stage sequence in that
                            // order, so a wall sample missing its movie or holding any other
                            // closure paints nothing.
                            if (wall && (cached.Movie is null || cached.Closure is not ["tv","opencard","componentcard","picsandposter","backCopy","backspineicon","content"])) return;
                            // RenderResult itself does nothing once the first load has finished,
                            // so a late store cannot overwrite fresh results.
                            RenderResult(found!.Catalog);
                            if (wall) { PerformWallPresentationPromotion(cached, "MovieStore installation"); TryRevealNextCatalogPage(direct: false); }
                            else if (pos.GroupId is not null) PerformGroupEntry();
                        });
                        var hydratedGeneration = loaded.StructureGeneration;
                        // The directory is filled again when the store has no variants or when
                        // merging them reports a change.
                        if (found.Variants.IsEmpty || HydrateDerivedVariants(found))
                            HydrateDerivedDirectory(root, loaded, kind, pos.GroupId, pos.FolderDistance);
                        // The cached leaf fetch runs only when the stored page is full, meaning at
                        // least one page's worth of variants, and WriteDemand grants a demand.
                        if (!ct.IsCancellationRequested && loaded.HlsRowsPerPage > 0 && found.Variants.Count >= loaded.HlsRowsPerPage && WriteDemand(catalogBuildDemand, "cache_hydrated_hls_wall") is { } demand)
                        {
                            var rev = revision; var sw = System.Diagnostics.Stopwatch.StartNew();
                            // Task.Delay throws when ct is cancelled, which ends this task. After
                            // each wait the saved revision, the token and the generation are
                            // checked again, so the leaf race starts about 7.2 s after the
                            // hydration.
                            await Task.Delay(2200, ct); if (rev != revision || ct.IsCancellationRequested || loaded.StructureGeneration != hydratedGeneration) return;
                            var bytes = CatalogFileBytes(identity, route, p.Id, ScopedDigest(p.Id), kind, pos.Page, pos.GroupId, pos.FolderPath, null);
                            Log($@"{{""event"":""contextual_catalog_leaf_requested"",""source"":""restored_{kind}_final_store"",""lane"":""foreground"",""page"":{bytes.PageCommandMs},""blocked"":true,""progress"":true,""rev"":{rev},""bytes"":{bytes.Bytes}}}");
                            await Task.Delay(5000, ct); if (rev != revision || ct.IsCancellationRequested || loaded.StructureGeneration != hydratedGeneration) return;
                            Log($@"{{""event"":""cache_hydrated_hls_leaves_requested"",""rev"":{rev},""ms"":{sw.ElapsedMilliseconds}}}");
                            var race = await Task.WhenAll(Provider.ArchivedLeafRace(p.Id, Provider.CatchupOrdinalPass, ct), Provider.ArchivedLeafRace(p.Id, 176, ct));
                            // The first non-null body in race order wins, then race[0] and
                            // race[1]; blob is null only when both bodies are null.
                            var blob = race.FirstOrDefault(x => x.Body is not null)?.Body ?? race[0].Body ?? race[1].Body;
                            // The witness receives both bodies ordered by pass. A missing blob or
                            // a refused witness ends with the "unavailable" log line and no
                            // activation.
                            if (blob is null || !await Provider.TryActivateCatchupIdentityWitness(p.Id, race.OrderBy(x => x.Pass).Select(x => x.Body).ToArray(), ct)) Log($@"{{""event"":""cache_hydrated_hls_leaves_unavailable"",""rev"":{rev},""ms"":{sw.ElapsedMilliseconds}}}");
                            else
                            {
                                // The adaptive budget reset is named by tab: one name for live,
                                // one for replays and one for the others.
                                Provider.ResetAdaptiveBudget(kind is "live" ? "retained_hls_tree_60" : kind is "replays" ? "neighbour_catchup_hls_tree_60" : "vod_leaf_tree_60");
                                await WaitForAdaptiveIdle(p.Id, kind is "replays" ? Provider.CatchupOrdinalPass : 660, 60);
                                Log($@"{{""event"":""cache_hydrated_hls_leaves_body"",""rev"":{rev},""ms"":{sw.ElapsedMilliseconds},""outcome"":""complete"",""blockedMs"":{sw.ElapsedMilliseconds},""bytes"":{blob.Length},""endMs"":63,{AdaptiveMark(p.Id, kind is "replays" ? Provider.CatchupOrdinalPass : 660)}}}");
                            var cacheBodyMs = sw.ElapsedMilliseconds;
                            var gate = System.Diagnostics.Stopwatch.StartNew();
                            // Activation fetches the catalog again for the remembered page, group
                            // and folder path under its own demand; the outcome is logged as JSON.
                            var outcome = await FetchAndActivateCatalog(p.Id, ScopedDigest(p.Id), kind, pos.Page, pos.GroupId, pos.FolderPath, true, ct, WriteDemand(catalogBuildDemand, "cache_hydrated_hls_wall_apply"));
                            Log($@"{{""event"":""cache_hydrated_hls_leaves_activation"",""rev"":{rev},""bodyMs"":{cacheBodyMs},""outcome"":{JsonSerializer.Serialize(outcome)},""activationMs"":{gate.ElapsedMilliseconds},""total_activationMs"":{sw.ElapsedMilliseconds}}}");
                            }
                        }
                        // A trusted store ends the task here, so the warm-read logging and seed
                        // below run only when no store was trusted.
                        return;
                    }
                    // The redacted id is escaped for JSON, backslashes first: a"b becomes a\"b. If
                    // quotes were escaped first, the backslash they add would be doubled into
                    // a\\"b.
                    if (wall) Log($@"{{""event"":""hls_movie_store_untrusted_discarded"",""portal"":""{Redact(p.Id).Replace(@"\",@"\\").Replace("\"","\\\"")}"",""cachedGeneration"":{cachedGeneration}}}");
                }
            }
            // With no read and no provider, the page waits for its first load and, if that left it
            // empty, fetches again.
            if (!registered)
            {
                StartVisibleCatalogRefetch();
                return;
            }
            // Only the four provider tabs continue to logging and seeding.
            if (p.Tab is not ("movies" or "series" or "live" or "replays")) return;
            Log($@"{{""event"":""warm_catalog_skipped"",""portal"":""{Redact(p.Id).Replace(@"\",@"\\").Replace("\"","\\\"")}"",""reason"":""no_resident_{kind}_{(ep ? "episode_folder" : "page")}""}}");
            // Because && binds tighter than ||, this reads as (tab is movies/series/replays and
            // the first Border is collapsed with height at most 1) or the page is not visible.
            // The page's children are read on the interface thread; a page without a Border seeds.
            if (p.Tab is "movies" or "series" or "replays" && Dispatcher.Invoke(() => root.Children.OfType<Border>().FirstOrDefault() is { Visibility: Visibility.Collapsed } and var pl && pl.ActualHeight <= 1) || !visible) return;
            Log($@"{{""event"":""warm_catalog_queued"",""portal"":""{Redact(p.Id).Replace(@"\",@"\\").Replace("\"","\\\"")}"",""page"":{pass},""tab"":""{kind}"",""ep"":{Json(ep)}}}");
            // The seed carries the revision and identity captured for this page, so it belongs to
            // this opening of the page.
            Seed("TreeRoot", kind + (ep ? "/episode-folder" : ""), p.Id, pass, kind, revision, identity, ct);
        }, ct);
        // Search toggles the tool. With the link showing, it opens a note with a Done button
        // instead of the search, and Done closes the drawer and returns focus to Search.
        searchBtn.Click += (_, _) =>
        {
            tool = tool == "Search" ? "" : "Search";
            if (tool == "Search" && link.Visibility == Visibility.Visible) { drawerHost.Visibility = Visibility.Visible; drawer.Children.Clear(); drawer.Children.Add(Text("Press Search to return to the home ribbon.", 12, "#BBB0C8")); drawer.Children.Add(CatalogButton("Done", () => { tool = ""; drawerHost.Visibility = Visibility.Collapsed; searchBtn.Focus(); })); return; }
            if (tool == "Search") c.showSearch(); else c.closeTool();
        };
        if (!live)
        {
            // Both toggles set tool first, so the handlers they call see the new state. On the
            // wall, Page toggles the drawer that holds the page strip.
            filterBtn.Click += (_, _) => { tool = tool == "Filter" ? "" : "Filter"; c.onFilterClick(filterBtn, new()); };
            pageBtn.Click += (_, _) => { tool = tool == "Page" ? "" : "Page"; if (wall || live) { drawerHost.Visibility = tool != "" ? Visibility.Visible : Visibility.Collapsed; if (tool == "Page") c.showTool("page"); else c.closeTool(); } else c.onPageClick(pageBtn, new()); };
        }
        // With the strip open on the wall, a content width under 700 px hides the drawer; for
        // example, at 650 px it collapses. Otherwise the drawer is placed again if it shows, and
        // the cards are laid out again.
        gridHost.SizeChanged += (_, _) =>
        {
            if (tool == "Page" && (wall || live)) { drawerHost.Visibility = content.ActualWidth < 700 && !live ? Visibility.Collapsed : Visibility.Visible; c.renderTool(); }
            else { if (drawerHost.Visibility == Visibility.Visible && (wall || live)) c.placeDrawer(); c.layoutCards(); }
        };
        if (wall)
        {
            // The wall's three buttons form a vertical chain that the arrow keys walk; i is copied
            // for each pass so every handler keeps its own index.
            var orbs = new[] { searchBtn, filterBtn, pageBtn };
            for (var n = 0; n < orbs.Length; n++)
            {
                var i = n;
                orbs[n].PreviewKeyDown += (_, e) =>
                {
                    // Down or Right on the last button and Up or Left on the first fall through;
                    // Space raises a click on each button.
                    if (e.Key is Key.Down or Key.Right && i < 2) { orbs[i + 1].Focus(); e.Handled = true; }
                    else if (e.Key is Key.Up or Key.Left && i > 0) { orbs[i - 1].Focus(); e.Handled = true; }
                    else if (e.Key == Key.Space) { orbs[i].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); e.Handled = true; }
                };
            }
        }
        // Returns false when no tool is open. When focus has left the folder list, the buttons and
        // the strip, it commits the strip's page first. It then closes the drawer and reports
        // whether focus had left.
        dismissCatalogTool = () =>
        {
            if (tool is not ("Search" or "Filter" or "Page")) return false;
            var leaving = !(left.IsKeyboardFocusWithin
                || searchBtn.IsKeyboardFocusWithin
                || filterBtn.IsKeyboardFocusWithin
                || pageBtn.IsKeyboardFocusWithin
                || pageStrip?.IsKeyboardFocusWithin == true);
            if (leaving) CommitCatalogState();
            tool = "";
            if (wall || live) { drawerHost.Visibility = Visibility.Collapsed; return leaving; }
            drawerHost.Visibility = Visibility.Collapsed; c.closeTool(); return leaving;
        };
        // A wheel is built for every page, but Init runs only on the wall and live forms.
        var wheel = c.wheel = new PosterWheel();
        if (wall)
        {
            var posters = new Border { Background = Brush("#000000") };
            // Wrapping the cards in a black border lets the mouse wheel be caught over the
            // posters; index 0 keeps the border below the overlays.
            gridHost.Children.Remove(cards); posters.Child = cards; gridHost.Children.Insert(0, posters);
            // Wheel up moves focus one card back, wrapping around: with 12 cards and the first
            // selected, (0 - 1 + 12) % 12 gives 11. The event is always handled, and the step is
            // skipped while the wall root shows, a page command runs, an error stands or no cards
            // exist.
            posters.PreviewMouseWheel += (_, e) => { e.Handled = true; if (ShowingWallRoot() || wallCommand is not null || error is not null || cards.Children.Count == 0) return; var step = e.Delta > 0 ? -1 : 1; for (var i = 0; i < cards.Children.Count; i++) if (Like<Button>(cards.Children[i]) == selected) ((Button)cards.Children[(i + step + cards.Children.Count) % cards.Children.Count]).Focus(); };
        }
        else if (listScroll is not null)
        {
            // The list reports its lower edge only while no resident store has been loaded.
            listScroll.AtEdge = direction => direction > 0 && loaded is null;
        }
        if (wall && pageStrip is not null)
        {
            // Space on the page button clicks the strip; Enter, Escape, Left, Right and Down
            // commit the candidate page first.
            pageBtn.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space) { pageStrip.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); e.Handled = true; } else if (e.Key is Key.Enter or Key.Escape or Key.Left or Key.Right or Key.Down) CommitCatalogState(); };
            // collapse holds for Space or Escape or when the skip mode from the observed page
            // command says so. Escape closes the strip unless the link shows, and then it only
            // swallows the key. Left or Right with collapse leaves the strip for Filter or Search;
            // Right also keeps the store resident and finishes the wall.
            pageStrip.PreviewKeyDown += (_, e) => { var pages = observedPageCommand ?? Provider.ObservedPageCommand; var skip = UiCatalogState.WallSkipMode(pages); var collapse = e.Key is Key.Space or Key.Escape || UiCatalogState.CollapseDurably(skip) || skip is 2 or 6 or 7 or 9; if ((e.Key == Key.Space || e.Key is Key.Escape or Key.Left or Key.Right or Key.Down) && collapse) CommitCatalogState(); if (e.Key == Key.Space) { pageBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); e.Handled = true; } else if (e.Key == Key.Escape) { if (link.Visibility == Visibility.Visible) { e.Handled = true; return; } tool = ""; drawerHost.Visibility = Visibility.Collapsed; left.Focus(); c.closeTool(); e.Handled = true; } else if (e.Key is Key.Left or Key.Right && collapse && tool == "Page" && link.Visibility != Visibility.Visible) { if (e.Key == Key.Right) { PromoteFinalCatalogStore("page_strip_open", true, CancellationToken.None); FinishWallUp("page strip Right gesture", true); } tool = ""; drawerHost.Visibility = Visibility.Collapsed; (e.Key == Key.Left ? filterBtn : searchBtn).Focus(); c.closeTool(); e.Handled = true; } };
        }
        if (live)
        {
            // On a live page Left moves focus into the channel list's anchor, or into the nearest
            // poster when the wall root shows; a key already inside that target is left alone.
            left.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space) { e.Handled = false; } if (e.Key == Key.Escape) { left.Focus(); } if (e.Key == Key.Left) { var on = ShowingWallRoot(); var into = on ? ClosestInFolderColumn(cards, server) : channels?.LeftAnchor(); if (into?.IsKeyboardFocusWithin == true) return; if (into?.Focus() == true) e.Handled = true; } };
            left.ContextMenu = home.NewSelectorMenu();
            // The menu opens only over an item; opening it gives the list focus first.
            left.ContextMenuOpening += (_, e) => { if (Like<ListBoxItem>(e.OriginalSource) == null) { e.Handled = true; return; } if (!left.IsKeyboardFocusWithin) left.Focus(); };
            left.ContextMenuOpening += c.onFolderContextMenu;
        }
        left.SelectionChanged += (_, _) =>
        {
            var candidate = FolderPick(left.SelectedItem as string, "toolbar_or_pointer");
            if (candidate is not null && kind is "live" or "movies" or "series" or "replays")
            {
                if (kind is not "live" && kind is not "movies" or "series" or "replays" && left.SelectedIndex != pos.FolderIndex)
                    folderTitle!.Text = kind is not "live" ? "FOLDER – LABEL +3" : "ro…";
                else folderTitle!.Text = pos.FolderTitle;
            }
            if (kind is "live" or "movies" or "series" or "replays")
            {
                // A running repaint survives a new pick only while no folder read is leased;
                // otherwise it is cancelled so its deferred focus cannot land on the old folder.
                if (repaint is not null && !repaint.IsCompleted)
                {
                    if (candidate is not null && c.folderRead is null) return;
                    repaint.Cancel(); repaint = null;
                }
                // The pick is dropped while the wheel is not built or is busy, or while the list's
                // Background formats as that ARGB string.
                if (candidate is null || restoringChildFocus || !wheel.IsConstructed || wheel.Busy || wheel.PointerBusy || $"{wheel.Background}" == "#FF252633") return;
                // Picking the folder that is already active is ignored on every tab but live.
                if (kind is not "live" && candidate == loaded?.Active) { Log(@"{""event"":""folder_click_ignored"",""reason"":""active_folder_media_open""}"); return; }
                // The folder read is leased from the wheel before the position changes, and it
                // marks the pick as in progress for the repaint check above.
                c.folderRead = wheel.MoveRead.Lease();
                // The new folder clears the wall's remembered movie and closure, so the next
                // hydration cannot restore a title from the old folder.
                pos.FolderIndex = left.SelectedIndex; pos.FolderPath = candidate; pos.FolderTitle = $"{candidate} – {progress.folder?.Label}"; pos.WallMovie = null; pos.WallClosure = null;
                wheel.BeginPlay("local-TV hold"); wheel.ResetPointerIntent("local_tv_hold"); wheel.RollControlTo(wheel); c.forceRead = true; c.scopedExport = true;
            }
            restoringChildFocus = false;
            c.renderTool();
        };
        if (wall || live)
        {
            left.Loaded += (_, _) => wheel.Init();
            left.MouseMove += (_, e) =>
            {
                if ($"{left.Background}" != "#FF252633" || !PointerInArea(e.GetPosition(left), new(0, -16, left.ActualWidth, left.ActualHeight + 16))) { wheel.ClearPrediction("selector_mouse_move_outside"); return; }
                var pointer = GuidePointer(e.GetPosition(left)); var line = pointer.Index; var delta = pointer.Delta;
                wheel.Mouse(line is > 0 and < 16 ? Math.Sign(delta) : 0);
            };
            left.MouseLeave += (_, e) => { if ($"{left.Background}" == "#FF252633" && GuidePointer(e.GetPosition(left)).Index <= 0) wheel.HideGuide(); else wheel.ClearPrediction("selector_mouse_leave"); };
            left.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, _) => { if ($"{left.Background}" == "#FF252633") wheel.ShowAnimated(true); }), true);
            left.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => { if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 && left.IsKeyboardFocusWithin && $"{left.Background}" == "#FF252633" && wheel.IsConstructed && !wheel.Busy) wheel.ShowAnimated(true); }));
            root.PreviewKeyDown += (_, e) => { if (e.Key is Key.Up or Key.Down or Key.Left or Key.Home or Key.End) { RecordBeat(); wheel.ShowAnimated(true); } else if (e.Key is Key.PageUp or Key.PageDown or Key.Tab) wheel.ClearPrediction("selector_page_or_tab"); };
        }
        // A press outside any item is swallowed, so empty space in the list neither selects nor
        // takes focus.
        left.PreviewMouseLeftButtonDown += (s, e) => { if (Like<ListBoxItem>(e.OriginalSource) == null) e.Handled = true; else { RecordBeat(); wheel.ShowAnimated(true); } };
        left.PreviewKeyDown += (_, e) =>
        {
            if ($"{left.Background}" != "#FF252633") return;
            // Paging keys open a 1400 ms notice window. For other keys, fresh means a pair is
            // pending or the last beat came within 125 ms; the subtraction is unchecked so a
            // wrapped tick count cannot throw.
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown) { indexNoticeUntil = Environment.TickCount64 + 1400; indexNoticeTrigger = e.Key; }
            else if (e.Key is not (Key.Left or Key.Space)) { var fresh = pairIdentity is not null || moveBeatTick != 0 && unchecked(Environment.TickCount64 - moveBeatTick) < 125; if ((accepted is not null || activated is "down" && guideShowing) && Handoff("" + e.Key, !fresh)) { RecordBeat(); if (Accept("Catalog guide key")) { e.Handled = e.Key == Key.Space; c.ShowResults(); } else { e.Handled = TakeKey("Catalog key", e.Key == Key.Space); RearmColor(accepted is null); } } else if (e.Key != Key.Escape) e.Handled = TakeKey("Catalog key", e.Key == Key.Space); }
        };
        if (live || wall)
        {
            root.KeyDown += (_, e) =>
            {
                // Text boxes and combo boxes keep their keys; otherwise unhandled Enter, Space,
                // Left and Right stop at the root.
                if (Keyboard.FocusedElement is TextBox or ComboBox) return;
                if (!e.Handled && e.Key is Key.Enter or Key.Space or Key.Left or Key.Right) e.Handled = true;
            };
        }
        root.PreviewKeyDown += (_, e) =>
        {
            // Back and BrowserBack leave the catalog; every key except Left ends here.
            if (e.Key != Key.Left) { if (e.Key is Key.Back or Key.BrowserBack) { RecordBeat(); c.LeaveCatalog(); } return; }
            var into = ShowingWallRoot() ? ClosestInFolderColumn(cards, server)
                : channels?.LeftAnchor();
            // Left with focus already in the target passes on unhandled, after resetting the up
            // burst.
            if (into?.IsKeyboardFocusWithin == true)
            {
                ResetCatalogUpBurst(wall ? UpBurstCauses.WallPill : UpBurstCauses.Back);
                e.Handled = false;
            }
            else if (into?.Focus() == true)
            {
                RecordBeat();
                ResetCatalogUpBurst(wall ? UpBurstCauses.WallPill : UpBurstCauses.Back);
                wheel.EnterContent();
                // A burst is started when focus enters the content from the side; posters are
                // prefetched only when the wheel is not user-activated and nothing is activated.
                sideEntryBurst = new UiDeliveryBurst(4, 700, BurstCauses.EntrySide);
                var lane = UiCatalogState.SuppressPrefetch(1) ? "deferred" : "posters";
                if (!wheel.IsUserActivated && activated is not { })
                    PrefetchChapterComponents(TakeCatalogPlaybackStage(lane), true);
                e.Handled = true;
            }
            else e.Handled = TakeKey("Side");
        };
        if (kind is "live" or "movies" or "series" or "replays")
            refreshCatalogHere = c.Refresh;
        c.publishing = false;
        c.commitPending = false;
        if (kind is "live" or "movies" or "series" or "replays")
        {
            if (livePane is not null) livePane.Returned = c.CommitIfPending;
            Action<string> callback = c.OnAccountSynced;
            catalogCommitted = callback;
            // The callback is cleared on cancellation only if it is still this page's, so a newer
            // page's callback is kept.
            ct.Register(() => { if (catalogCommitted == callback) catalogCommitted = null; });
        }
        // The catalog a page leaves behind stays resident, so coming back restores it.
        ct.Register(() => PromoteFinalCatalogStore("page_left", true, CancellationToken.None));
        // The first load starts after every handler is attached; Settle turns any failure into
        // error.
        firstLoad = Settle(c.LoadCatalog(false, false));
        return root;

        // A failure of the page's first load, other than the page closing, is kept as its error.
        async Task Settle(Task load)
        {
            try { await load; error = null; }
            catch (Exception x)
            {
                // A load failing because the page closed leaves error unchanged.
                if (ct.IsCancellationRequested) return;
                error = x;
                Log($@"{{""event"":""catalog_load_failed"",""tab"":""{kind}"",""reason"":{JsonSerializer.Serialize(SectionDirectory.Summary(x))}}}");
            }
        }

        // The wall's root shows while it holds posters and focus is not on one of them yet.
        bool ShowingWallRoot() => wall && cards.Children.Count > 0 && !cards.IsKeyboardFocusWithin;

        // A restored store fills the folder list while the page's first load has not answered; the
        // folder it was sampled at is the one selected.
        void HydrateDerivedDirectory(Grid page, LoadedCatalog store, string section, string? group, int distance) => page.Dispatcher.Invoke(() =>
        {
            // Nothing is filled once the first load has finished, when the store has no index, or
            // when it was saved for another tab.
            if (ct.IsCancellationRequested || firstLoad is { IsCompleted: true } || store.Index is null || store.Tab != section) return;
            c.loaded = store.Index;
            // The remembered group is taken only when the sample lies in the group itself, at
            // distance 0.
            if (group is not null && distance == 0) pos.Group = group;
            c.FillFolders();
        });

        // Paints the restored store while the page's first load has not answered.
        void RenderResult(LoadedCatalog store)
        {
            if (firstLoad is { IsCompleted: true } || store.Index is null) return;
            c.loaded = store.Index;
            // The found rows are copied, so later changes to the page's list do not touch the
            // resident store.
            c.found = [.. store.Found];
            c.ShowResults();
        }

        // On a wall with pages after the one shown, an open strip is drawn around it again so the
        // next page is in reach; a direct reveal shows that page.
        void TryRevealNextCatalogPage(bool direct) => Dispatcher.Invoke(() =>
        {
            // The next page must exist: with 3 pages, page 1 passes since 2 < 3, while page 2
            // stops since 3 >= 3.
            if (!wall || ct.IsCancellationRequested || c.found is not { Count: > 0 } || pos.Page + 1 >= c.pageCount()) return;
            if (direct) c.showPage(pos.Page + 1);
            else if (c.tool == "page") c.renderPage();
        });

        // The restored title takes focus once the painted wall has been laid out.
        void PerformWallPresentationPromotion(WallSample cached, string reason)
        {
            pos.WallMovie = cached.Movie; pos.WallClosure = cached.Closure;
            // Loaded priority runs the focus after layout, when the cards exist. Keeping it as
            // repaint lets a folder pick cancel it.
            repaint = new(Dispatcher.BeginInvoke(new Action(() => cards.Children.OfType<Button>().FirstOrDefault(card => card.Tag is Tile t && Equals(t.Item, cached.Movie))?.Focus()), System.Windows.Threading.DispatcherPriority.Loaded));
            Log($@"{{""event"":""wall_presentation_promoted"",""reason"":""{reason}""}}");
        }

        // Entering a restored group puts focus on its remembered row, or on its first.
        void PerformGroupEntry()
        {
            var tile = c.found?.FirstOrDefault(t => Equals(t.Item, pos.FocusItem));
            // On a live page the channel list focuses the tile, even when no remembered tile
            // matched.
            if (channels is not null) { c.focusChannel(tile!); return; }
            var buttons = cards.Children.OfType<Button>();
            (buttons.FirstOrDefault(card => tile is not null && ReferenceEquals(card.Tag, tile)) ?? buttons.FirstOrDefault())?.Focus();
        }

        // A source with no read registered is fetched again, visibly, when the page's first load
        // left it empty.
        void StartVisibleCatalogRefetch() => Dispatcher.InvokeAsync(async () =>
        {
            // Settle catches every exception, so awaiting the first load here does not throw.
            if (firstLoad is not null) await firstLoad;
            if (ct.IsCancellationRequested || c.loaded is not null || c.found is not null) return;
            Log($@"{{""event"":""visible_catalog_refetch"",""tab"":""{kind}""}}");
            c.RefreshCatalog();
        });

        // The page command about to be committed: how many pages the strip's candidate lies from
        // the page shown.
        void CommitPageCandidate() => observedPageCommand = Provider.ObservedPageCommand = Math.Abs(c.pageCandidate - pos.Page);

        // Commits the strip's candidate page; wheel steps wait until that page has been laid out.
        void CommitCatalogState()
        {
            CommitPageCandidate();
            if (c.pageCandidate == pos.Page) return;
            // While wallCommand is set, the poster wheel does nothing; it is cleared at Loaded
            // priority, after the new page has been laid out.
            wallCommand = "page";
            c.showPage(c.pageCandidate);
            Dispatcher.BeginInvoke(new Action(() => wallCommand = null), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Keeps the page's catalog resident for the playlist, with the title in focus and, on a
        // wall that held posters, the steps it had reached.
        void PromoteFinalCatalogStore(string reason, bool final, CancellationToken token)
        {
            if (token.IsCancellationRequested || c.loaded is null || c.found is null) return;
            // Only the wall's shown page goes in: page 2 takes rows 24 to 35.
            var shown = wall ? c.found.Skip(pos.Page * 12).Take(12).ToList() : c.found;
            // The store is saved as sampled at the group itself, so distance is reset to 0.
            pos.GroupId = pos.Group; pos.FolderDistance = 0;
            Reside(p.Id, new LoadedCatalog
            {
                Account = p.Id, Tab = kind, Ep = ep, Index = c.loaded, Found = [.. c.found], Group = pos.Group, Page = pos.Page,
                Digest = ScopedDigest(p.Id), Revision = final ? revision : 0, HlsRowsPerPage = wall ? 12 : 0, Active = pos.Group,
                Movie = pos.FocusItem, Closure = wall && shown.Count > 0 ? LoadedCatalog.WallStages : []
            }, shown.Select(t => Index.Get(t.Item, "Url")?.ToString() ?? "").Where(url => url != ""));
            Log($@"{{""event"":""catalog_store_promoted"",""reason"":""{reason}"",""tab"":""{kind}"",""rows"":{c.found.Count}}}");
        }
    }
    /// <summary>
    /// Builds a button styled from the home window's resources; the accessible name repeats the
    /// title, and a click runs action when one is given.
    /// </summary>
    private Button CatalogButton(string title, Action? action = null)
    {
        var button = new Button { Content = title, Style = (Style)home.FindResource("CatalogAction"), HorizontalContentAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetName(button, title);
        if (action != null) button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Adds a captioned, 128 px combo to host and returns it. The starting index is clamped: 9 with
    /// 4 labels selects 3. labels must not be empty, since Math.Clamp then gets a maximum of -1
    /// below its minimum of 0 and throws. A cleared selection (-1) is not passed to change.
    /// </summary>
    private ComboBox CatalogSelect(Panel host, string name, IReadOnlyList<string> labels, int selected, Action<int> change)
    {
        var panel = new StackPanel { Margin = new(3, 0, 4, 2) };
        panel.Children.Add(Text(name, 11, "#D9BFCB", false));
        var combo = new ComboBox { Style = (Style)home.FindResource("CatalogSelect"), Width = 128, ItemsSource = labels, SelectedIndex = Math.Clamp(selected, 0, labels.Count - 1) };
        AutomationProperties.SetName(combo, name);
        panel.Children.Add(combo);
        host.Children.Add(panel);
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) change(combo.SelectedIndex); };
        return combo;
    }

    /// <summary>
    /// Builds a styled text box of the given width holding value, named for accessibility; the
    /// caller places it.
    /// </summary>
    private TextBox CatalogInput(string name, string value, double width)
    {
        var input = new TextBox { Text = value, Width = width, MinHeight = 31, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush("#15111B"), Foreground = Brush("#F8EDF1"), CaretBrush = Brush("#F7DAE6"), BorderBrush = Brush("#974663"), Padding = new(7, 2, 7, 2), Margin = new(3) };
        AutomationProperties.SetName(input, name);
        return input;
    }
}
