/*
 * Resolves protected history rows against several catalog sources, reads and clears protected
 * resume bookmarks, rebuilds the native catalog into the Live layout, and runs UI self-checks that
 * throw when the layout or behavior is wrong. ProtectedCatalog fills a map keyed by record key and
 * marks each matched row Resolved. Later passes read that flag to decide whether to run at all,
 * and which rows they regroup. ProtectedBookmark and ResetProtectedBookmark share
 * ReadProtected/WriteProtected for the Selected playlist. ArrangeLive moves existing controls into
 * a four-row grid styled from a lazily loaded theme. The Check methods drive real controls through
 * Click and FocusAt, then compare geometry, tuner fields and window handles before and after.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
	// Refreshes protected history rows from saved, exported and provider catalogs.
	private async Task<Dictionary<string, object>> ProtectedCatalog(string id, HistoryEntry[] rows, CancellationToken ct, bool open = false)
	{
	    var result = new Dictionary<string, object>();
	    // If a core exists but has no gateway, or the core is not connected, nothing can be
	    // resolved and the empty map is returned. With no core at all, gate stays null and remote
	    // URLs go through RouteHistoryView.DirectRemote instead.
	    var gate = RelayHost.Gateway; if (RelayHost.Core != null && (gate == null || !RelayHost.Core.Connected)) return result;
	    // Only rows whose Item is a ProtectedRecent take part. These same objects have Resolved
	    // set as passes match them, and later steps read that flag.
	    var want = rows.Select(static e => e.Item).OfType<ProtectedRecent>().ToArray(); if (want.Length == 0) return result;
	    // The predicate takes a kind and a folder name. It is handed to ProtectedRecent.Match and
	    // reused in the whole-catalog filter for moved titles.
	    var visibility = VisibilityFilter(id, false);
	    var export = Txt(Prop(Account(id), "Settings"), "M3uUrl");
	    // An export counts only when M3uUrl is non-empty and StalkerPortal.IsMarker does not flag
	    // it.
	    bool hasExport = export is { Length: > 0 } && !StalkerPortal.IsMarker(export);
	    // Matches a freshly recovered plain playlist with complete set to true. Errors are
	    // swallowed unless cancellation was requested, or hardStops is set and
	    // SectionDirectory.HardRefusal accepts the error; those escape to the caller.
	    async Task LoadPlain(bool hardStops)
	    {
		try { if (await RecoverPlain(id, ct, false) is { } fresh) await UpdatePage(fresh, want, true); }
		catch (Exception exception) when (!ct.IsCancellationRequested && !(hardStops && SectionDirectory.HardRefusal(exception))) { }
	    }
	    // Matches one catalog source against the wanted rows off the UI thread. A later pass
	    // overwrites an earlier match, since passes run from the cheapest to the freshest source.
	    async Task UpdatePage(IEnumerable source, ProtectedRecent[] wanted, bool complete)
	    {
		// The resolver uses the gateway's HistoryRemote when a gateway exists, otherwise
		// DirectRemote. Matching runs on the thread pool so large catalogs do not block the
		// dispatcher.
		var found = await Task.Run(() => ProtectedRecent.Match(source, wanted, id, url => gate != null ? gate.HistoryRemote(id, url) : RouteHistoryView.DirectRemote(url), visibility, ct, complete), ct);
		// Only found rows are written and flagged. Resolved is never cleared, so a row matched by
		// an earlier pass stays resolved even if a later source lacks it.
		foreach (var row in wanted) if (found.TryGetValue(row.Key, out var item)) { result[row.Key] = item; row.Resolved = true; }
	    }
	    // When opening with an export, the plain playlist is tried first and hard refusals
	    // propagate. Otherwise saved rows, if any exist, seed the map with complete set to false.
	    if (open && hasExport) await LoadPlain(true);
	    else if (await SavedRows(id, ct) is { } cached) await UpdatePage(cached, want, false);
	    // The background export pass runs only if something is still unmatched. For example, with
	    // three wanted rows and two matched from saved rows, LoadPlain(false) runs for the third.
	    if (!open && hasExport && want.Any(static e => !e.Resolved)) await LoadPlain(false);
	    // Provider passes happen only on open and when ProviderFor yields a provider; every other
	    // call ends here.
	    if (!open || ProviderFor(id) is not { } provider) return result;
	    // Only already-resolved rows are regrouped, so each (kind, folder, series) group costs one
	    // folder or series lookup instead of one per row.
	    foreach (var group in want.Where(static e => e.Resolved).GroupBy(static e => (e.Kind, e.Group, e.SeriesId)))
	    {
		// Series and episode rows use the playlist service through reflection and never reach the
		// folder logic below. An empty SeriesId or a missing service skips the group.
		if (group.Key.Kind is "Series" or "Episode")
		{
		    if (group.Key.SeriesId != "" && Field(window, "_playlistService") is { } playlist)
		    {
			// The cloned account blanks M3uUrl and takes server, user and password from the
			// provider's second item, so the episode fetch goes to the provider rather than the
			// exported playlist.
			var request = Call(Prop(State, "Account"), "Clone"); SetValue(request, "M3uUrl", ""); SetValue(request, "ServerUrl", provider.Item2.Server.AbsoluteUri); SetValue(request, "Username", provider.Item2.User); SetValue(request, "Password", provider.Item2.Pass);
			// The returned Task is awaited with WaitAsync so cancellation stops the wait. Its
			// Result is then read reflectively, because its generic type is not known here.
			var job = (Task)Call(playlist, "FetchSeriesEpisodesAsync", request, group.Key.SeriesId, ct); await job.WaitAsync(ct);
			if (Prop(job, "Result") is IEnumerable titles) await UpdatePage(titles, group.ToArray(), false);
		    }
		    continue;
		}
		// Every kind other than "Movie" is fetched as "live".
		var kind = group.Key.Kind == "Movie" ? "movies" : "live";
		var folders = await provider.Item1.Folders(kind, false, ct);
		// Folder names compare case-insensitively under the current culture, and the first match
		// wins when names repeat.
		var folder = folders.FirstOrDefault(f => string.Equals(f.Name, group.Key.Group, StringComparison.CurrentCultureIgnoreCase));
		if (folder != null)
		{
		    var titles = await provider.Item1.Titles(kind, folder.Id, false, ct);
		    await UpdatePage(titles.Select(static title => (object)title), group.ToArray(), false);
		}
		var moved = group.Where(static e => e.Resolved).ToArray(); if (moved.Length == 0) continue;
		var movedIds = moved.Select(static e => e.RemoteId).ToHashSet(StringComparer.Ordinal);
		// Folders are fetched again to build an id-to-name map. ToDictionary throws if two folders
		// share an id.
		var categories = (await provider.Item1.Folders(kind, false, ct)).ToDictionary(static f => f.Id, static f => f.Name, StringComparer.Ordinal);
		// A null folder id requests the whole catalog, so a title that changed folders can still
		// be found by its remote id.
		var catalog = await provider.Item1.Titles(kind, null, false, ct);
		// A title qualifies only if its category maps to a folder name that the visibility
		// predicate allows for this group's kind. Matches are passed as anonymous name/folderId
		// objects.
		await UpdatePage(catalog.Where(t => t.Category is { } folderId && categories.TryGetValue(folderId, out var folderName) && visibility(group.Key.Kind, folderName) && movedIds.Contains(t.Id)).Select(t => new { name = t.Name, folderId = t.Category }), moved, false);
	    }
	    return result;
	}
        // Latest protected resume record for a tile, including the original state's history.
        private ProtectedRecent ProtectedBookmark(Tile row)
        {
            // A null identity means the tile holds no protected item, so there is no bookmark.
            var gate = RelayHost.Gateway; var identity = ProtectedRecent.From(Selected, row.Item, url => gate != null ? gate.HistoryRemote(Selected, url) : RouteHistoryView.DirectRemote(url));
            if (identity == null) return null; var latest = ReadProtected(Selected).FirstOrDefault(record => record.Key == identity.Key);
            // When a gateway and the original state exist, native history of the original state
            // can override the stored record. For example, a stored record played at 10:00 loses
            // to a native row for the same key played at 10:05.
            if (gate != null && RelayHost.OriginalState is { } original) foreach (var old in NativeHistory.Rows(original, Selected)) { var candidate = RouteHistoryView.HistoryStamp(old, original); if (candidate?.Key == identity.Key && (latest == null || candidate.PlayedAtUtc > latest.PlayedAtUtc)) latest = candidate; }
            return latest;
        }
        // Clears the stored resume position of a protected record.
        private void ResetProtectedBookmark(ProtectedRecent stamp)
        {
            // A null stamp or a position already at zero needs no write.
            if (stamp == null || stamp.PositionMs == 0) return;
            // An empty read together with ProtectedUnread stops here, so nothing is written back
            // over the store in that state.
            var records = ReadProtected(Selected); if (records.Count == 0 && ProtectedUnread(Selected)) return;
            // The copy gets position zero and the current time, so Merge treats it as the newest
            // record for its key.
            WriteProtected(Selected, ProtectedRecent.Merge(records, stamp with { PositionMs = 0, PlayedAtUtc = DateTime.UtcNow }));
        }
        // Status route for a playlist, with the account login as fallback.
        private PlaylistStatusRoute StatusRoute(string id) => PlaylistStatusRoute.Resolve(id, RelayHost.Core, RelayHost.Gateway, () => { var settings = Prop(Account(id), "Settings"); return LiveLogin.From(Txt(settings, "M3uUrl"), Txt(settings, "ServerUrl"), Txt(settings, "Username"), Txt(settings, "Password")); });
        /// Live surface styles come from the LiveTheme resource file, loaded once.
        private System.Windows.Style LiveStyle(string key) => (System.Windows.Style)(liveTheme ??= new System.Windows.ResourceDictionary { Source = new System.Uri("/PrilaTra.Skin;component/LiveTheme.xaml", System.UriKind.Relative) })[key];

        /// Reorganizes the ordinary native catalog into the clean Live surface.
        private void ArrangeLive(System.Windows.Controls.Grid area, System.Windows.Controls.DockPanel nav, System.Windows.Controls.Grid right, System.Windows.Controls.TextBlock folderTitle, System.Windows.Controls.ListBox folders, System.Windows.Controls.Grid gridHost, LiveChannelList list, System.Windows.Controls.Border drawer, System.Windows.Controls.TextBlock status, LivePane pane)
        {
            area.UseLayoutRounding = true;
            // Row heights: a fixed 27 px title row, an auto drawer row, a star row for folders and
            // channels, and an auto status row.
            foreach (var height in new[] { new System.Windows.GridLength(27), System.Windows.GridLength.Auto, new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), System.Windows.GridLength.Auto }) area.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = height });
            // The video pane spans all four rows, so it covers the rebuilt layout.
            System.Windows.Controls.Grid.SetRowSpan(pane.View, 4);
            // Elements are detached from their old parents first, because WPF refuses to attach an
            // element that still has a logical parent.
            nav.Children.Remove(folders); nav.Children.Remove(folderTitle); area.Children.Remove(nav);
            right.Children.Remove(gridHost); right.Children.Remove(drawer); right.Children.Remove(status);
            area.Children.Remove(right);
            void Cat(System.Windows.FrameworkElement part, int row, int col, int span = 1) => Attach(part, row, col, area, span);
            folderTitle.Text = L("FOLDERS", "پوشه‌ها"); var channelsTitle = Text(L("CHANNELS", "کانال‌ها"), 12, "#DB99B3", true);
            foreach (var label in new[] { folderTitle, channelsTitle }) { label.VerticalAlignment = System.Windows.VerticalAlignment.Center; label.TextWrapping = System.Windows.TextWrapping.NoWrap; }
            Cat(folderTitle, 0, 0); Cat(channelsTitle, 0, 1);
            folderTitle.Padding = channelsTitle.Padding = new System.Windows.Thickness(8, 0, 0, 0);
            // Titles sit in row 0. The drawer and status span both columns in rows 1 and 3, and
            // folders and channels sit side by side in row 2.
            Cat(drawer, 1, 0, 2); Cat(folders, 2, 0); Cat(gridHost, 2, 1); Cat(status, 3, 0, 2);
            status.Padding = new System.Windows.Thickness(8, 2, 4, 2); status.TextWrapping = System.Windows.TextWrapping.NoWrap; status.ToolTip = null;
            folders.Style = LiveStyle("LiveFolderList"); folders.ItemContainerStyle = LiveStyle("LiveFolder"); folders.Padding = new System.Windows.Thickness(0);
            list.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = LiveStyle("LiveScroll");
            var black = Brush("#000000"); area.Background = gridHost.Background = folders.Background = black; list.Padding = new System.Windows.Thickness(0); list.BorderThickness = new System.Windows.Thickness(0);
        }
        // Whether the tile is in the native favorites.
        private bool LiveFavorite(Tile t) => HasFavorite(t.Item);
        /// Proves the Live frame against real template parts: every rail is black and
        /// touches the next one, while a long channel name moves once.
        private async Task CheckLiveList(System.Windows.Controls.Button first)
        {
            // Single throws unless exactly one folder list and one channel list exist, so it
            // doubles as an assertion.
            window.UpdateLayout(); var folder = Logical(home.Deck).OfType<System.Windows.Controls.ListBox>().Single(f => AutomationProperties.GetName(f) == "Folders");
            var channels = Logical(home.Deck).OfType<LiveChannelList>().Single(); var list = channels.Scroll;
            await CheckFolderHover(folder, "Live");
            var firstIndex = channels.ItemContainerGenerator.IndexFromContainer(first);
            var folderFirst = (System.Windows.Controls.ListBoxItem)folder.ItemContainerGenerator.ContainerFromIndex(0);
            var folderBox = Span(folder); var listBox = Span(list);
            var firstRow = (System.Windows.Controls.Button)channels.ItemContainerGenerator.ContainerFromIndex(0);
            // Every comparison goes through Near. The rails must share vertical extents and width,
            // their first rows must match in size and top, the folder list must start at x 0, and
            // the channels must begin where the folders end.
            if (!Near(folderBox.Item1, listBox.Item1) || !Near(folderBox.Item2, listBox.Item2) || !Near(folder.ActualWidth, list.ActualWidth) || !Near(folderFirst.ActualWidth, firstRow.ActualWidth) || !Near(folderFirst.ActualHeight, firstRow.ActualHeight) || !Near(Span(folderFirst).Item1, Span(firstRow).Item1) || !Near(Left(folder), 0) || !Near(Left(folder) + folder.ActualWidth, Left(channels))) throw new System.Exception("Live rails are not equal, touching and flush left");
            if (Logical(home.Deck).OfType<System.Windows.Controls.Button>().Any(b => AutomationProperties.GetName(b) == "Page" || AutomationProperties.GetName(b) == "Filter")) throw new System.Exception("Live still exposes obsolete tools");
            // Each checked row's template part "face" must be a Border with a pure black
            // SolidColorBrush and zero border thickness.
            foreach (var edge in new System.Windows.Controls.Control[] { folderFirst, firstRow })
                if (!(edge.Template.FindName("face", edge) is System.Windows.Controls.Border face) || face.Background is not System.Windows.Media.SolidColorBrush brush || brush.Color.R != 0 || brush.Color.G != 0 || brush.Color.B != 0 || face.BorderThickness != new System.Windows.Thickness(0)) throw new System.Exception("Each Live row must have a plain black face without an outline");
            if (WalkVisual(home.Deck).OfType<System.Windows.Controls.Border>().Any(b => b.Name == "LiveFolderDivider")) throw new System.Exception("The folder edge still has a divider.");
            // The bottom of the channel viewport may sit at most 1 px below the top of the footer.
            if (listBox.Item2 > Span(home.Footer).Item1 + 1) throw new System.Exception("Footer overlaps the channel viewport");
            // A long title moves once right-to-left, without scrolling or tuning.
            var longLastIndex = channels.Items.OfType<NumberedChannel>().ToList().FindIndex(t => t.Tile.Name == "ZZZ Live Channel International • Extended Definition • Montréal • برنامه و اخبار بین\u200Cالمللی • Final Edition");
            channels.FocusAt(longLastIndex); var longRow = (System.Windows.Controls.Button)channels.ItemContainerGenerator.ContainerFromIndex(longLastIndex);
            var marquee = WalkVisual(longRow).OfType<LiveMarquee>().Single();
            var label = WalkVisual(marquee).OfType<System.Windows.Controls.TextBlock>().Single();
            var transform = (System.Windows.Media.TranslateTransform)label.RenderTransform;
            // The scroll offset and row top are captured after a short settle. After a further
            // 1450 ms, the label must have translated left by more than 1 px while both values
            // stay put and no tune starts.
            await Task.Delay(120); var scroll = list.VerticalOffset; var rowEdge = Span(longRow);
            await Task.Delay(1450);
            if (transform.X >= -1 || !Near(list.VerticalOffset, scroll) || !Near(rowEdge.Item1, Span(longRow).Item1) || activeTune != null) throw new System.Exception("Long channel focus did not reveal text right-to-left without scrolling/tuning");
            channels.FocusAt(firstIndex);
            ProofImage("live-list-geometry");
            var oldGroup = folder.SelectedItem; var beforeOffset = list.VerticalOffset;
            Click(NamedButton("Search"));
            // The first search stays in the current folder. "Pattern Live Two" lives in Sport, so
            // it must yield no results until "Search all folders" is enabled.
            var (search, results) = SearchFields();
            search.Text = "Wheel station 1200";
            await ExpectSearchHit(results, result => result.Link is SearchHit hit && hit.Title == "Wheel station 1200" && hit.Tile.Group == "Live TV");
            search.Text = "Pattern Live Two";
            // Polls up to 50 times at 40 ms, roughly 2 s, for the "No matches" text before the
            // result count is checked.
            for (var i = 0; i < 50 && !Logical(sourceSurface).OfType<System.Windows.Controls.TextBlock>().Any(x => x.Text.StartsWith("No matches")); i++) await Task.Delay(40);
            if (results.Items.Count != 0) throw new System.Exception("Current folder exposed a channel in a different folder");
            Click(NamedButton("Search all folders")); Click(NamedButton("Run search"));
            await ExpectSearchHit(results, result => result.Link is SearchHit hit && hit.Title == "Pattern Live Two" && hit.Tile.Group == "Sport");
            ProofImage("search-live-playlist");
            Click(NamedButton("Clear"));
            Click(home.FooterBack);
            // After Clear and Back, the previously selected folder, the list offset and the
            // absence of a tune must all be restored.
            if (!ReferenceEquals(folder.SelectedItem, oldGroup) || !Near(list.VerticalOffset, beforeOffset) || activeTune != null) throw new System.Exception("Searching changed the folder, tuned a channel or moved the Live list");
            channels.FocusAt(firstIndex);
            ProofImage("live-list-geometry");
        }
        /// Checks volume input over each live target, and over the video handle as well.
        private async Task CheckVolumeWheel(bool fullscreen)
        {
            // The baseline app volume and native player volume are passed unchanged to every
            // CheckVolumeOn call.
            var volume = Convert.ToInt32(Prop(State, "VolumeLevel")); var native = Prop(NativePlayer, "Volume");
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            var surface = (System.Windows.FrameworkElement)window.FindName("VideoViewHost");
            // Fullscreen tests only the video surface; windowed mode also tests the header and the
            // channel list.
            var targets = fullscreen ? new System.Windows.FrameworkElement[] { surface } : new System.Windows.FrameworkElement[] { home.Header, Logical(home.Deck).OfType<LiveChannelList>().Single(), surface };
            foreach (var target in targets)
            {
                await CheckVolumeOn(hwnd, target, volume, native);
                // The video surface is tested a second time through the video view's own window
                // handle.
                if (ReferenceEquals(target, surface)) await CheckVolumeOn((IntPtr)Prop(Field(window, "_videoView"), "Handle"), surface, volume, native);
            }
        }
        // Favorite, analysis and report actions on a live channel stay inline and keep the active media.
        private async Task CheckLiveActiveActions(System.Windows.Controls.Button selected)
        {
            var t = (Tile)selected.Tag; selected.Focus();
            // The active media object is captured to compare its identity after each action.
            var media = Field(Field(window, "_tuner"), "_activeMedia"); var heart = NamedButton("Favorite");
            Click(heart); Click(NamedButton("New Folder 1"));
            if (!LiveFavorite(t)) throw new System.Exception("Live favorite was not saved");
            Click(heart); Click(NamedButton("Remove from favorites"));
            if (LiveFavorite(t) || media != Field(Field(window, "_tuner"), "_activeMedia")) throw new System.Exception("Live favorite changed tuner ownership or did not remove bookmark");
            // The generation and live request count are captured only for the failure message.
            var firstGeneration = Txt(Field(Field(window, "_tuner"), "_activeRequest"), "Generation"); var firstGets = pattern?.LiveGets;
            foreach (var name in new[] { "AI Analysis", "Report" })
            {
                // A snapshot of the route, the detail page, the drawable handle and the owned
                // window count taken before the action is what "inline" and "unchanged" are
                // checked against.
                var route = trail.Now; var detail = home.Deck.Children[0]; var drawable = Prop(NativePlayer, "Hwnd"); var openWindows = window.OwnedWindows.Count;
                Click(NamedButton(name)); window.UpdateLayout();
                // Inline means no new owned window appeared and the source surface is visible.
                if (sourceSurface == null || window.OwnedWindows.Count != openWindows || !sourceSurface.IsVisible) throw new System.Exception("Live action did not open inline");
                var slot = Logical(sourceSurface).OfType<System.Windows.Controls.Grid>().Single(g => AutomationProperties.GetName(g) == "Diagnostics video viewport");
                var host = (System.Windows.FrameworkElement)window.FindName("VideoViewHost"); var elapsed = Stopwatch.StartNew();
                while (true)
                {
                    // Yielding at ContextIdle lets pending layout and render work finish before
                    // the boxes are measured.
                    await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    var tuner = Field(window, "_tuner"); var sameMedia = media == Field(tuner, "_activeMedia");
                    var current = Prop(NativePlayer, "Hwnd"); var sameWindow = Equals(drawable, current);
                    if (!sameMedia || !sameWindow) throw new System.Exception($"{name}: diagnostics replaced live media or drawable. sameMedia={sameMedia}, generation={firstGeneration}->{Txt(Field(tuner, "_activeRequest"), "Generation")}, HWND={drawable}->{current}, live requests={firstGets}->{pattern?.LiveGets}");
                    var slotBox = Box(slot); var hostBox = Box(host);
                    // The wait succeeds once the diagnostics viewport is loaded, larger than 1 px,
                    // and within 2 px of the video host on left, top, width and height.
                    if (slot.IsLoaded && slotBox.Width > 1 && slotBox.Height > 1 && Math.Abs(slotBox.Left - hostBox.Left) <= 2 && Math.Abs(slotBox.Top - hostBox.Top) <= 2 && Math.Abs(slotBox.Width - hostBox.Width) <= 2 && Math.Abs(slotBox.Height - hostBox.Height) <= 2) break;
                    // Media and drawable are rechecked on every pass, and the wait fails after
                    // 3500 ms.
                    if (elapsed.ElapsedMilliseconds >= 3500) throw new System.Exception($"{name}: video overlaps the diagnostic form or report. Slot={slotBox}; host={hostBox}; loaded={slot.IsLoaded}");
                    await Task.Delay(30);
                }
                if (name == "AI Analysis")
                {
                    CheckReportGeometry(sourceSurface, "Source diagnostic report");
                    var notes = Logical(sourceSurface).OfType<System.Windows.Controls.TextBox>().Single(b => b.IsReadOnly);
                    if (!AutomationProperties.GetHelpText(notes).Contains("Evidence: current player session") || !AutomationProperties.GetHelpText(notes).Contains(t.Name)) throw new System.Exception("Missing selected session evidence");
                }
                else
                {
                    var checks = Logical(sourceSurface).OfType<System.Windows.Controls.CheckBox>().ToArray();
                    // The report form must offer exactly six reason checkboxes.
                    if (checks.Length != 6) throw new System.Exception("Missing live report reasons");
                    var notes = Logical(sourceSurface).OfType<System.Windows.Controls.TextBox>().Single();
                    // Refresh is pressed with a filled draft. The notes, the last checkbox and the
                    // enabled save button must survive it.
                    notes.Text = "sample notes"; checks.Last().IsChecked = true; Click(home.FooterRefresh);
                    if (notes.Text != "sample notes" || checks.Last().IsChecked != true || !NamedButton("Save report…").IsEnabled) throw new System.Exception("Refresh lost report draft");
                }
                ProofImage(name == "Report" ? "report-live-inline" : "analysis-live-inline");
                Click(home.FooterBack); window.UpdateLayout();
                // Back must remove the source surface and leave the detail page, the route, the
                // media and the drawable handle as they were before the action.
                if (sourceSurface != null || !ReferenceEquals(home.Deck.Children[0], detail) || trail.Now != route || media != Field(Field(window, "_tuner"), "_activeMedia") || !Equals(drawable, Prop(NativePlayer, "Hwnd"))) throw new System.Exception("Live action replaced the selection or active media");
            }
        }
    }
}
