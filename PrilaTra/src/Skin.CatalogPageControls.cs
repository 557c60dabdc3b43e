/*
 * Holds the state of one catalog page (a folder list, a card grid and a drawer for sort/filter or
 * page tools) and handles its WPF events. Layout handlers size the side columns and keep the
 * drawer level with the page button. Folder handlers pick, pin and caption folders, while tool
 * handlers open and close the drawer, apply CatalogRule changes and move between pages. Much of
 * the shared state is pos (group, rule, page, half-row and focused item) together with tool, found
 * and loaded. A change of rule, folder or page resets the page and focus before the results are
 * rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra;

internal sealed partial class Skin
{
	private sealed partial class CatalogPage
	{
		public Grid area;
		/// <summary>
		/// Item2.Server feeds catalogAddress; when this is null the server passed on is null.
		/// </summary>
		public (SectionDirectory, LiveLogin)? online;
		public Place p;
		public Skin owner;
		public string kind;
		public PosterInfo info;
		/// <summary>
		/// Wall mode uses a fixed 6×2 card grid and wall actions. Its filter button opens the
		/// folder filter instead of the drawer, and only its active page button is focusable.
		/// </summary>
		public bool wall;
		public Button pageBtn;
		public Grid gridHost;
		public HorizontalRailBorder drawerHost;
		public LivePane livePane;
		public CursorState pos;
		public List<Tile> found;
		public LiveChannelList channels;
		/// <summary>
		/// Empty when the drawer is closed, otherwise "filter" or "page"; updateTools, closeTool
		/// and showTool all key off this value.
		/// </summary>
		public string tool;
		public Index loaded;
		public bool opening;
		public bool loading;
		public CancellationToken ct;
		public bool live;
		public UniformGrid cards;
		public StackPanel pageStrip;
		public Button searchBtn;
		public Button filterBtn;
		public WrapPanel drawer;
		/// <summary>
		/// Page highlighted in the page strip; on the wall it drives the active button, elsewhere
		/// pos.Page does.
		/// </summary>
		public int pageCandidate;
		public bool restoreFocus;
		public PosterWheel wheel;
		public CatalogScrollViewer listScroll;
		public TextBlock status;
		public ListBox left;
		public List<string> liveFolderNames;
		/// <summary>
		/// Set while code itself changes left.SelectedItem, so the selection handlers do not treat
		/// that change as a user pick.
		/// </summary>
		public bool init;
		public List<ProviderFolder> directory;
		/// <summary>
		/// counterSource and counterCount cache which item list folderPositions was built from, so
		/// it is rebuilt only when the source reference or item count changes.
		/// </summary>
		public IEnumerable counterSource;
		public int counterCount;
		public FolderPosition folderPositions;
		public TextBlock folderTitle;
		public string enterLiveGroup;
		public string enterPosterGroup;
		public CancellationTokenSource folderRead;
		public string identity;
		public string route;
		public bool commitPending;
		public bool publishing;
		public CancellationTokenSource work;
		public Dictionary<string, string[]> livePinIds;
		public CancellationTokenSource art;
		public StackPanel empty;
		public Index exportFallback;
		public string folderNote;
		public bool forceRead;
		public int render;
		public List<ProviderTitle> archives;
		public bool scopedExport;
		public bool ep;
		public string openedFrom;
		public bool firstPaintQueued;
		public Grid root;
		public Stopwatch opened;
		public Func<FolderChoice, bool> openFolder;

		/// <summary>
		/// Both side columns get the same width, floored to whole device pixels. For example, width
		/// 1000 at DPI scale 1.25 gives 1000×0.1875×1.25 = 234.375, floored to 234, which is 187.2
		/// DIPs. Widths under 900 use 0.23 instead. Zero or negative widths are ignored.
		/// </summary>
		internal void sizeColumns(double width)
		{
			if (width <= 0) return;
			double scale = VisualTreeHelper.GetDpi(area).DpiScaleX;
			GridLength side = new(Math.Floor(width * (width < 900 ? 0.23 : 0.1875) * scale) / scale);
			area.ColumnDefinitions[0].Width = area.ColumnDefinitions[1].Width = side;
			area.ColumnDefinitions[2].Width = new(1, GridUnitType.Star);
		}

		internal void onAreaSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged) sizeColumns(e.NewSize.Width);
		}

		internal string catalogAddress(string s) => Home.CatalogAddress(s, online?.Item2.Server, p.Id);

		/// <summary>
		/// The returned predicate fixes the first argument of the owner's filter to "Series" for
		/// series and "Movie" for any other kind.
		/// </summary>
		internal Func<string, bool> folderVisibility()
		{
			Func<string, string, bool> visible = owner.VisibilityFilter(p.Id, false);
			return g => visible(kind == "series" ? "Series" : "Movie", g);
		}

		internal void onInfoSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.HeightChanged) info.Resize(e.NewSize.Height);
		}

		internal Button actionButton(string k)
		{
			if (!wall) return owner.CatalogButton(k, null);
			return owner.WallAction(k);
		}

		/// <summary>
		/// Centres the drawer on the page button's vertical midpoint and clamps it inside gridHost.
		/// With a grid 600 high, a drawer 200 high and the anchor at 550, 450 is clamped to 400. A
		/// drawer taller than the grid ends at 0. It does nothing until all three elements are
		/// loaded or visible.
		/// </summary>
		internal void placeDrawer()
		{
			if (!pageBtn.IsLoaded || !gridHost.IsLoaded || !drawerHost.IsVisible) return;
			Point anchor = pageBtn.TranslatePoint(new Point(0, pageBtn.ActualHeight / 2), gridHost);
			drawerHost.Margin = new(0, Math.Max(0, Math.Min(gridHost.ActualHeight - drawerHost.ActualHeight, anchor.Y - drawerHost.ActualHeight / 2)), 2, 0);
		}

		internal void onDrawerSizeChanged(object sender, SizeChangedEventArgs e) => placeDrawer();

		internal void onDrawerLayoutUpdated(object sender, EventArgs e) => placeDrawer();

		/// <summary>
		/// The index is -1 when found is null or holds no row matching the tile.
		/// </summary>
		internal void rememberPlayback(Tile t)
		{
			pos.FocusItem = t.Item;
			owner.playOrder = found;
			owner.playIndex = found?.FindIndex(row => SameLive(row, t)) ?? -1;
		}

		internal void focusChannel(Tile t)
		{
			// A null tile or one not in found focuses the first channel.
			int index = t == null ? -1 : found?.FindIndex(row => SameLive(row, t)) ?? -1;
			channels.FocusAt(Math.Max(0, index));
		}

		internal void showSearch()
		{
			info?.Pause();
			if (tool != "") closeTool();
			// Getters are passed instead of values so the search reads the current group, index
			// and busy state later. The busy test is (opening and nothing loaded) or loading.
			owner.ShowCatalogSearch(p, () => pos.Group, () => loaded, () => opening && loaded == null || loading, livePane, ct);
		}

		internal void onSearchReturn(object sender, RoutedEventArgs e)
		{
			// Reopens search only while the page is not cancelled and the owner has a pending
			// return for this place and group.
			if (!ct.IsCancellationRequested && owner.TakeSearchReturn(p, pos.Group)) showSearch();
		}

		internal void onSearchClick(object sender, RoutedEventArgs e) => showSearch();

		internal void onFilterClick(object sender, RoutedEventArgs e)
		{
			if (wall)
			{
				showFolderFilter();
				return;
			}
			showTool("filter");
		}

		internal void onPageClick(object sender, RoutedEventArgs e) => showTool("page");

		internal void layoutCards()
		{
			// The wall shows exactly 12 cards; live uses one column; other lists take their column
			// count from the width, with Rows 0 letting UniformGrid add rows as needed.
			cards.Columns = wall ? 6 : live ? 1 : CatalogQuery.ListColumns(gridHost.ActualWidth);
			cards.Rows = wall ? 2 : 0;
		}

		internal void onCardsHostSizeChanged(object sender, SizeChangedEventArgs e) => layoutCards();

		internal void showFolderFilter()
		{
			// The scope object keeps this page and the group at open time; its OnUnloaded runs
			// when the owner's source surface unloads.
			Skin.FolderFilter scope = new();
			scope.catalog = this;
			if (tool != "") closeTool();
			info?.Pause();
			scope.group = pos.Group;
			owner.ShowFolderFilter(p, scope.group, groupCaption(), pos.Rule, scope.ReadTitles, rule => apply(rule), openTile);
			owner.sourceSurface.Unloaded += scope.OnUnloaded;
		}

		internal void openTile(Tile tile)
		{
			// Episodes come from loaded.Shows only for tiles with a series key. The focus item is
			// stored before opening, and OpenVod runs only when the favourite source did not take
			// the tile.
			List<Tile> episodes = tile.SeriesKey != "" && loaded.Shows.TryGetValue(tile.SeriesKey, out List<Tile> show) ? show : null;
			pos.FocusItem = tile.Item;
			if (!owner.TryFavoriteSource(p.Id, tile)) owner.OpenVod(p.Id, kind == "series", tile, episodes, found, null);
		}

		internal string groupCaption()
		{
			if (pos.Group != "") return pos.Group;
			return "All";
		}

		internal void updateTools()
		{
			// A Tag of "active" marks a button's state; the filter button counts as active while
			// its drawer is open or a rule is active.
			searchBtn.Tag = pos.Query != "" ? "active" : null;
			filterBtn.Tag = tool == "filter" || pos.Rule.Active ? "active" : null;
			pageBtn.Tag = tool == "page" ? "active" : null;
		}

		internal bool closeTool()
		{
			// Returns false when no drawer is open. The name is kept before clearing so focus goes
			// back to the button that opened the drawer.
			if (tool == "") return false;
			string closing = tool;
			tool = "";
			drawer.Children.Clear(); pageStrip?.Children.Clear(); drawerHost.Visibility = Visibility.Collapsed; updateTools();
			(closing == "filter" ? filterBtn : pageBtn).Focus();
			return true;
		}

		internal void showTool(string which)
		{
			// Choosing the open tool again closes it. Opening the page tool seeds pageCandidate
			// from the current page.
			if (tool == which) { closeTool(); return; }
			tool = which;
			if (which == "page") pageCandidate = pos.Page;
			drawerHost.Visibility = Visibility.Visible; renderTool();
			if (wall && which == "page") (pageStrip?.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "active")))?.Focus();
		}

		internal void apply(CatalogRule r)
		{
			// A rule equal to the current one changes nothing; any other rule starts again from
			// the first page with no remembered focus and reindexes.
			if (pos.Rule == r) return;
			livePane?.Reset();
			pos.Rule = r; pos.FocusItem = null; pos.Page = pos.HalfRow = 0; restoreFocus = false; updateTools();
			IndexPlaylist(false);
		}

		internal void renderTool()
		{
			drawer.Children.Clear(); updateTools();
			if (tool == "") return;
			if (tool == "page") { renderPage(); return; }
			// The filter drawer shows a loading line until the index exists.
			if (loaded == null) { drawer.Children.Add(Text("Loading folders…", 13, "#F3EDEE", false)); return; }
			string[] sorts = { "Default", "A–Z", "Z–A" };
			// Array.IndexOf gives -1 when the current sort is not one of the three names.
			owner.CatalogSelect(drawer, "Sort", sorts, Array.IndexOf<string>(sorts, pos.Rule.Sort), i => apply(pos.Rule with { Sort = sorts[i] }));
			// Toggle buttons call apply and then renderTool so their active Tag reflects the new
			// rule.
			Button favourite = owner.CatalogButton("With artwork", () => { apply(pos.Rule with { Logo = !pos.Rule.Logo }); renderTool(); }); favourite.Tag = pos.Rule.Logo ? "active" : null; drawer.Children.Add(favourite);
			if (kind == "live")
			{
				Button catchup = owner.CatalogButton("Catch-up", () => { apply(pos.Rule with { Catchup = !pos.Rule.Catchup }); renderTool(); }); catchup.Tag = pos.Rule.Catchup ? "active" : null; drawer.Children.Add(catchup);
			}
			drawer.Children.Add(owner.CatalogButton("Reset filters", () => { apply(new CatalogRule("", 0, false, false, false, "Default", 0)); renderTool(); }));
		}

		/// <summary>
		/// No results count as zero items.
		/// </summary>
		internal int pageCount() => CatalogQuery.Pages(found?.Count ?? 0, CatalogQuery.PageSize);

		internal void showPage(int page, bool returnToPageButton = false)
		{
			if (loading || found == null || found.Count == 0) return;
			// Clamps into range; with 3 pages a request for page 5 shows the last page, index 2.
			int target = Math.Clamp(page, 0, pageCount() - 1);
			pos.HalfRow = 0;
			pos.Page = target;
			pos.FocusItem = null;
			restoreFocus = false;
			ShowResults();
			if (returnToPageButton) pageBtn.Focus();
		}

		internal bool wheelPage(int delta)
		{
			// Returns false so the wheel can fall through while loading, without results or when
			// the wheel declines to move. Otherwise it returns true even if the page stayed the
			// same.
			if (loading || found == null || !wheel.TryMove(pos.Page, pageCount(), delta, out int page)) return false;
			if (page != pos.Page)
			{
				showPage(page, false);
				if (delta > 0)
				{
					// Layout is updated first so ScrollToBottom sees the new page's extent.
					listScroll.UpdateLayout();
					listScroll.ScrollToBottom();
				}
			}
			return true;
		}

		internal void renderPage()
		{
			Skin.PageStrip pages = new();
			pages.catalog = this;
			// Pages render into pageStrip when it exists, otherwise into the drawer.
			pages.host = pageStrip ?? (Panel)drawer;
			pages.host.Children.Clear();
			if (loading || found == null || found.Count == 0)
			{
				pages.host.Children.Add(Text(loading ? "Calculating pages…" : "No pages", 13, "#F3EDEE", false));
				return;
			}
			pages.total = pageCount();
			pageCandidate = Math.Clamp(pageCandidate, 0, pages.total - 1);
			Button previous = pages.AddButton("‹", pages.Previous);
			previous.ToolTip = "Previous page"; AutomationProperties.SetName(previous, "Previous page"); previous.IsEnabled = pages.total > 1;
			int active = wall ? pageCandidate : pos.Page;
			// CatalogQuery.Strip gives the zero-based pages to show around the active one; the
			// buttons are labelled one-based.
			int[] strip = CatalogQuery.Strip(active, pages.total);
			for (int i = 0; i < strip.Length; i++)
			{
				Skin.PageButton number = new();
				number.pages = pages;
				number.n = strip[i];
				Button btn = pages.AddButton((number.n + 1).ToString(), number.Go);
				btn.Tag = number.n == active ? "active" : null;
				if (wall)
				{
					btn.Focusable = number.n == active;
					btn.MinWidth = number.n == active ? 42 : 36; btn.MinHeight = 36; btn.Margin = new(2, 0, 2, 0);
				}
			}
			Button next = pages.AddButton("›", pages.Next);
			next.ToolTip = "Next page"; AutomationProperties.SetName(next, "Next page"); next.IsEnabled = pages.total > 1;
			// The typed page entry appears only off the wall and when there are more than 4 pages.
			if (!wall && pages.total > 4)
			{
				Skin.PageEntry entry = new();
				entry.pages = pages;
				entry.box = owner.CatalogInput("Page number", "", 62);
				entry.box.ToolTip = $"1 – {pages.total}";
				pages.host.Children.Add(entry.box);
				pages.AddButton("Go", entry.Go);
				entry.box.KeyDown += entry.OnKeyDown;
			}
		}

		internal void focusActivePage()
		{
			pageStrip.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "active"))?.Focus();
		}

		internal void onPageButtonKeyDown(object sender, KeyEventArgs e)
		{
			// Left arrow on the page button moves focus into the open strip's active page.
			if (tool == "page" && e.Key == System.Windows.Input.Key.Left)
			{
				focusActivePage();
				e.Handled = true;
			}
		}

		internal void onPageStripKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
			{
				// Left and Right wrap around through CatalogQuery.Wrap starting from pos.Page,
				// then refocus the active button after the results refresh.
				pageCandidate = CatalogQuery.Wrap(pos.Page + (e.Key == System.Windows.Input.Key.Right ? 1 : -1), pageCount());
				showPage(pageCandidate, false);
				focusActivePage();
				e.Handled = true;
				return;
			}
			if (e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
			{
				closeTool();
				// In the wall's six-column grid, 5 and 11 are the last cards of the first and
				// second rows. Math.Min keeps the index within a shorter grid.
				int index = e.Key == System.Windows.Input.Key.Up ? 5 : 11;
				cards.Children.OfType<Button>().ElementAtOrDefault(Math.Min(index, cards.Children.Count - 1))?.Focus();
				e.Handled = true;
			}
		}

		internal void onFolderKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Left && Keyboard.Modifiers == ModifierKeys.None && left.SelectedItem is FolderChoice folder)
			{
				e.Handled = true;
				// Key repeats are swallowed without toggling again, so holding Left flips the pin
				// only once.
				if (!e.IsRepeat) togglePin(folder);
			}
		}

		internal void onFolderContextMenu(object sender, ContextMenuEventArgs e)
		{
			DependencyObject hit = left.InputHitTest(Mouse.GetPosition(left)) as DependencyObject;
			// A negative CursorLeft means the menu was opened from the keyboard, so the selected
			// folder is used. Otherwise the folder comes from the item under the mouse.
			FolderChoice folder = e.CursorLeft < 0 ? left.SelectedItem as FolderChoice
				: hit != null ? (ItemsControl.ContainerFromElement(left, hit) as ListBoxItem)?.Content as FolderChoice : null;
			// Empty keys and clicks off any folder get no menu.
			if (folder == null || folder.Key == "")
			{
				e.Handled = true;
				return;
			}
			ContextMenu menu = left.ContextMenu;
			menu.Items.Clear();
			// owner.L chooses between the two captions.
			MenuItem item = new() { Header = IsPinned(folder.Key) ? owner.L("Unpin folder", "برداشتن سنجاق پوشه") : owner.L("Pin folder", "سنجاق کردن پوشه") };
			item.Click += (_, _) => togglePin(folder);
			menu.Items.Add(item);
		}

		internal void togglePin(FolderChoice folder)
		{
			// Only folders listed in liveFolderNames, matched ignoring case, can be pinned.
			if (ct.IsCancellationRequested || folder.Key == "" || !liveFolderNames.Contains(folder.Key, StringComparer.OrdinalIgnoreCase)) return;
			string[] ids = LivePinKeys(folder.Key);
			// One folder can map to several pin ids. If any of them is pinned, all are removed, so
			// a partly pinned folder becomes unpinned.
			bool pinned = ids.Any(owner.options.PinnedLiveFolders.Contains);
			foreach (string id in ids)
			{
				if (pinned) owner.options.PinnedLiveFolders.Remove(id);
				else owner.options.PinnedLiveFolders.Add(id);
			}
			owner.options.Save();
			bool focused = left.IsKeyboardFocusWithin;
			ShowFolders(liveFolderNames);
			// The rebuilt list loses the selection; it is restored only when the keyboard was
			// inside the list.
			if (!focused) return;
			FolderChoice again = left.Items.OfType<FolderChoice>().FirstOrDefault(f => f.Key == folder.Key);
			if (again == null) return;
			// init stops the reselection from picking the folder again; UpdateLayout creates the
			// item container so it can take focus.
			init = true;
			try
			{
				left.SelectedItem = again;
				left.ScrollIntoView(again);
				left.UpdateLayout();
				(left.ItemContainerGenerator.ContainerFromItem(again) as ListBoxItem)?.Focus();
			}
			finally { init = false; }
		}

		internal bool pickFolder(FolderChoice f)
		{
			// Returns false while code is changing the selection; it returns true when the folder
			// is already current, without reloading.
			if (init) return false;
			if (pos.Group == f.Key) return true;
			// When access is refused, the selection goes back to the current group or to the first
			// item, and false is returned.
			if (f.Key != "" && !owner.FolderAccess(p.Id, kind, f.Key)) { FolderChoice previous = left.Items.OfType<FolderChoice>().FirstOrDefault(x => x.Key == pos.Group) ?? left.Items.OfType<FolderChoice>().FirstOrDefault(); init = true; left.SelectedItem = previous; init = false; return false; }
			livePane?.Reset();
			info?.Show(null, null, false);
			// Genre, year, threshold and the active flag are cleared, while the sort and the other
			// rule fields are kept.
			pos.Picked = true; pos.Group = f.Key; pos.Rule = pos.Rule with { Genre = "", Year = 0, Active = false, Threshold = 0 }; pos.Page = pos.HalfRow = 0; pos.FocusItem = null; restoreFocus = false;
			// Folder titles are read from the directory when one exists; otherwise the playlist is
			// reindexed.
			if (directory != null) ReadFolderTitles(false); else IndexPlaylist(false);
			if (tool == "filter") renderTool();
			return true;
		}

		internal void updateFilterCounter()
		{
			// The caption is kept only for wall and live pages.
			if (!wall && !live) return;
			if (!ReferenceEquals(counterSource, left.ItemsSource) || counterCount != left.Items.Count)
			{
				counterSource = left.ItemsSource;
				counterCount = left.Items.Count;
				folderPositions = new(left.Items.OfType<FolderChoice>().Select(folder => folder.Key));
			}
			// In keyboard mode the focused element inside the list counts as hovered; otherwise
			// the element under the mouse does.
			DependencyObject surface = Home.GetKeyboardMode(left) ? left.IsKeyboardFocusWithin ? Keyboard.FocusedElement as DependencyObject : null
				: left.IsMouseOver ? left.InputHitTest(Mouse.GetPosition(left)) as DependencyObject : null;
			FolderChoice hovered = surface == null ? null : (ItemsControl.ContainerFromElement(left, surface) as ListBoxItem)?.Content as FolderChoice;
			string name = folderPositions.Caption((left.SelectedItem as FolderChoice)?.Key, hovered?.Key, owner.L("FOLDERS", "پوشه\u200Cها"), owner.L("ALL", "همه"));
			// Skips the update when the caption is unchanged; the help text mirrors it for UI
			// automation.
			if (folderTitle.Text == name) return;
			folderTitle.Text = name;
			AutomationProperties.SetHelpText(left, name);
		}

		internal void onFolderSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			updateFilterCounter();
			if (!init && left.SelectedItem is FolderChoice f) pickFolder(f);
		}

		internal void onFolderLoaded(object sender, RoutedEventArgs e) => updateFilterCounter();

		internal void onFolderMouseMove(object sender, MouseEventArgs e) => updateFilterCounter();

		internal void onFolderMouseLeave(object sender, MouseEventArgs e) => updateFilterCounter();

		internal void onFolderFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => updateFilterCounter();

		internal void onFolderScrollChanged(object sender, ScrollChangedEventArgs e) => updateFilterCounter();

		internal void onFolderKeyUp(object sender, KeyEventArgs e) => updateFilterCounter();

		// Opening the visible row makes clicking, focusing then opening one action.
		internal void onFolderMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Nothing happens when the selected folder is already the current group.
			if (init || !(left.SelectedItem is FolderChoice f) || f.Key == pos.Group) return;
			// The release must land on the selected folder's own row; a refused pick marks the
			// event handled.
			if (e.OriginalSource is DependencyObject s && ItemsControl.ContainerFromElement(left, s) is ListBoxItem container
				&& Equals(container.Content, f) && !pickFolder(f)) e.Handled = true;
		}
	}
}
