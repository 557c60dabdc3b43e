/*
 * Two async routines share the Skin window's navigation trail, search surface and selected-account
 * state. ProveSearchAsync drives the search overlay for one title and kind. It types queries,
 * checks layout, focus, scrolling and keyboard-layout cycling, opens a result, then presses Back
 * twice, throwing an Exception at the first failed expectation. OpenPendingRecentAsync takes the
 * stored pendingRecent request, rebuilds the history page for the selected account, resolves those
 * entries and plays the picked one. It reports each dead end through Message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrilaTra;
internal sealed partial class Skin
{
 private async Task ProveSearchAsync(string title, string kind)
 {
  var scope = new SearchProbe();
  scope.title = title;
  scope.kind = kind;
  // The origin place, page and group are captured before search opens, so that later checks can
  // prove Search, Clear and Back never moved the source catalog.
  Place origin = trail.Now;
  CursorState cursor = Position(origin);
  int page = cursor.Page;
  string group = cursor.Group;
  Click(NamedButton("Search"));
  var fields = SearchFields();
  TextBox query = fields.Item1;
  scope.list = fields.Item2;
  // A broad query must return at least 18 hits, enough rows for the column, focus and scroll
  // checks that follow.
  query.Text = scope.kind == "Movie" ? "Extra movie" : "Extra show";
  await ExpectSearchHit(scope.list, scope.MatchesTitle);
  window.UpdateLayout();
  CatalogScrollViewer scroll = scope.list.Scroll;
  if (scope.list.Columns != 4 || scope.list.Matches.Count < 18 || scroll == null || scroll.PanningMode != PanningMode.VerticalOnly)
  {
   throw new Exception("Search results must use four columns and touch scrolling");
  }
  if (!scope.list.FocusAt(7) || !(Keyboard.FocusedElement is Button focusedButton) || !(focusedButton.Tag is SearchListItem focused))
  {
   throw new Exception("Cannot focus a search result.");
  }
  IReadOnlyList<SearchListItem> before = scope.list.Matches;
  Grid surface = sourceSurface;
  string typed = query.Text;
  // A commit for another account id must leave Matches as the very same list instance, and
  // ReferenceEquals detects any rebuild.
  catalogCommitted?.Invoke("unrelated-account");
  if (!ReferenceEquals(before, scope.list.Matches))
  {
   throw new Exception("Foreign account commit changed search.");
  }
  // A commit for the origin account must rebuild the results; the loop polls up to 200 times at 35
  // ms, about 7 seconds, for a new Matches list.
  catalogCommitted?.Invoke(origin.Id);
  for (int attempt = 0; attempt < 200 && ReferenceEquals(before, scope.list.Matches); attempt++)
  {
   window.UpdateLayout();
   await Task.Delay(35);
  }
  // After the rebuild, the search surface, the typed text and the label of the focused result must
  // all survive.
  if (ReferenceEquals(before, scope.list.Matches) || !ReferenceEquals(sourceSurface, surface) || query.Text != typed
   || !(Keyboard.FocusedElement is Button refocused) || !(refocused.Tag is SearchListItem current) || current.Label != focused.Label)
  {
   throw new Exception("Catalog commit lost the active query, search surface or focused result.");
  }
  if (!scope.list.FocusAt(12) || !scope.list.FocusAt(0))
  {
   throw new Exception("Keyboard could not reach another search row");
  }
  Button[] posters = WalkVisual(scope.list).OfType<Button>().Where(b => b.Tag is SearchListItem).ToArray();
  // Counting distinct horizontal offsets of the poster buttons checks that four columns actually
  // render, not just that Columns says four.
  if (posters.Select<Button, double>(scope.OffsetX).Distinct().Count() != 4)
  {
   throw new Exception("Search results did not render four actual poster columns");
  }
  Rect editor = query.TransformToAncestor(sourceSurface).TransformBounds(new Rect(query.RenderSize));
  Rect results = scope.list.TransformToAncestor(sourceSurface).TransformBounds(new Rect(scope.list.RenderSize));
  // A tolerance of one unit absorbs rounding; the editor's right edge must not pass the left edge
  // of the results.
  if (editor.Right > results.Left + 1d)
  {
   throw new Exception("Search editor and results overlap.");
  }
  CatalogScrollViewer wall = scope.list.Scroll;
  wall.ScrollToTop();
  window.UpdateLayout();
  // A wheel delta of -120 is one notch downward, and it can only move the wall when the content is
  // taller than the viewport.
  if (wall.ScrollableHeight <= 0d || !WheelOn(posters[0], -120))
  {
   throw new Exception("Result wall did not scroll under the pointer");
  }
  window.UpdateLayout();
  if (wall.VerticalOffset <= 0d)
  {
   throw new Exception("Wheel left the result grid in place");
  }
  ProofImage("search-results-" + scope.kind, false);
  query.Text = scope.title;
  SearchListItem hit = await ExpectSearchHit(scope.list, scope.MatchesSection);
  Click(NamedButton("Clear"));
  // Clear must empty both the query and the matches and leave the captured page and group
  // unchanged.
  if (query.Text != "" || scope.list.Matches.Count != 0 || cursor.Page != page || cursor.Group != group)
  {
   throw new Exception("Clearing search moved the source catalog");
  }
  Button layoutKey = CheckSearchKeyboard(query);
  SearchLayout previous = (SearchLayout)layoutKey.Tag;
  // The cycle is bounded by the number of layouts, so a missing "FA" layout ends the loop; the
  // check after it reports that failure.
  for (int step = 0; step < SearchLayouts.All.Length && ((SearchLayout)layoutKey.Tag).Code != "FA"; step++)
  {
   Click(layoutKey);
  }
  if (((SearchLayout)layoutKey.Tag).Code != "FA")
  {
   throw new Exception("Language cycle did not reach Persian.");
  }
  Click(NamedButton("ژ"));
  if (query.Text != "ژ" || query.FlowDirection != FlowDirection.RightToLeft || !InputMethod.GetIsInputMethodEnabled(query))
  {
   throw new Exception("Persian keyboard or native IME unavailable");
  }
  // The same bound applies when cycling back to the starting layout.
  for (int step = 0; step < SearchLayouts.All.Length && ((SearchLayout)layoutKey.Tag).Code != previous.Code; step++)
  {
   Click(layoutKey);
  }
  if (((SearchLayout)layoutKey.Tag).Code != previous.Code)
  {
   throw new Exception("Language cycle did not restore the previous keyboard.");
  }
  // For a series, the query S02E02 must resolve to season 2, episode 2, which is verified after
  // navigation.
  query.Text = scope.kind == "Movie" ? scope.title : "S02E02";
  hit = await ExpectSearchHit(scope.list, scope.MatchesEpisode);
  ChooseSearchResult(scope.list, hit);
  if (trail.Now.Page != (scope.kind == "Movie" ? "movie-detail" : "series-detail") || activeTune != null)
  {
   throw new Exception("Search selection did not open title details");
  }
  if (scope.kind == "Series")
  {
   // Polls up to 160 times at 40 ms while the detail page fills in its episode button.
   for (int attempt = 0; attempt < 160; attempt++)
   {
    if (NamedButton("Play episode").Tag is Tile episode && episode.Season == 2 && episode.Episode == 2)
    {
     break;
    }
    await Task.Delay(40);
   }
   if (!(NamedButton("Play episode").Tag is Tile chosen) || chosen.Season != 2 || chosen.Episode != 2)
   {
    throw new Exception("Search selected a different episode");
   }
  }
  string restoredQuery = query.Text;
  // The label is stored so that MatchesLabel can find the same hit once the overlay is restored.
  scope.expectedLabel = hit.Label;
  Click(home.FooterBack);
  if (trail.Now != origin || Position(origin).Page != page || Position(origin).Group != group)
  {
   throw new Exception("Back from a result lost the current folder or page");
  }
  // Waits up to 200 polls of 25 ms for the search overlay to come back after Back from the detail
  // page.
  for (int attempt = 0; attempt < 200 && sourceSurface == null; attempt++)
  {
   window.UpdateLayout();
   await Task.Delay(25);
  }
  var restored = SearchFields();
  await ExpectSearchHit(restored.Item2, scope.MatchesLabel);
  if (restored.Item1.Text != restoredQuery)
  {
   throw new Exception("Back from detail erased the search query");
  }
  Click(home.FooterBack);
  if (sourceSurface != null)
  {
   throw new Exception("Search Back did not close the restored overlay");
  }
 }

 /// <summary>
 /// pendingRecent is cleared before any check, so a request for another or inaccessible account is
 /// dropped, not retried.
 /// </summary>
 private async Task OpenPendingRecentAsync()
 {
  var scope = new RecentRequest();
  scope.owner = this;
  scope.request = pendingRecent;
  pendingRecent = null;
  if (!scope.request.HasValue || scope.request.Value.Item1 != Selected || !Access(Selected))
  {
   return;
  }
  recentTab = scope.request.Value.Item3;
  if (!onHome)
  {
   ShowHome();
  }
  // The page request's token, when one exists, lets a newer navigation cancel the lookups below.
  CancellationToken token = pageRequest?.Token ?? CancellationToken.None;
  HistoryEntry[] ordered = HistoryEntries().Where(scope.IsPickedAccount).OrderByDescending(e => e.At).ToArray();
  HistoryEntry[] entries = HistoryWallModel.Page(ordered, recentTab);
  // If the picked entry is not on the current tab's page, the newest matching entry from the full
  // history is prepended, so it can still play.
  if (!entries.Any(scope.IsPickedInPage))
  {
   HistoryEntry wanted = ordered.FirstOrDefault(scope.IsPickedInHistory);
   if (wanted != null)
   {
    entries = [wanted, .. entries];
   }
  }
  int index = Array.FindIndex(entries, scope.IsPickedInEntries);
  if (index < 0)
  {
   Message("This entry is no longer in the selected playlist’s history.");
   return;
  }
  try
  {
   var lookup = new RecentLookup();
   lookup.request = scope;
   // Each run takes a new browseSerial; if another browse starts meanwhile, the serials differ and
   // this run returns without acting.
   int serial = ++browseSerial;
   // When RelayHost.Core is set, channel resolution is skipped and the dictionary starts empty, so
   // only protected entries get filled in.
   if (RelayHost.Core != null)
   {
    lookup.existing = new Dictionary<string, object>();
   }
   else
   {
    lookup.existing = await ResolveHistoryChannels(Selected, entries, token);
   }
   if (entries.Any(e => e.Item is ProtectedRecent))
   {
    Dictionary<string, object> found = await ProtectedCatalog(Selected, entries.Where(e => e.Item is ProtectedRecent).ToArray(), token, entries[index].Item is ProtectedRecent);
    // A protected match overwrites any entry with the same key from the channel lookup.
    foreach (var (key, value) in found)
    {
     lookup.existing[key] = value;
    }
   }
   token.ThrowIfCancellationRequested();
   if (serial != browseSerial || Selected != scope.request.Value.Item1)
   {
    return;
   }
   // For a protected pick, a missing key means there is no unique match; otherwise unresolved
   // entries are dropped and the index is found again.
   if (entries[index].Item is ProtectedRecent)
   {
    if (!lookup.existing.ContainsKey(entries[index].Key))
    {
     Message("The current playlist has no unique match for this saved item.");
     return;
    }
    entries = entries.Where(lookup.IsResolved).ToArray();
    index = Array.FindIndex(entries, scope.IsPickedInResolved);
   }
   // Each filter can shift positions, so the index is recomputed afterwards, and tiles stay
   // aligned with entries by position.
   entries = entries.Where(lookup.IsPlayable).ToArray();
   index = Array.FindIndex(entries, scope.IsPickedInPlayable);
   Tile[] tiles = entries.Select<HistoryEntry, Tile>(lookup.ToTile).ToArray();
   if (string.IsNullOrWhiteSpace(Txt(tiles[index].Item, "Url")))
   {
    Message("This playlist no longer has a stream for this entry.");
    return;
   }
   // Waits up to 100 × 100 ms for the window's _tuner field; a cancelled delay throws and is
   // swallowed by the first catch.
   for (int wait = 0; Field(window, "_tuner") == null && wait < 100; wait++)
   {
    await Task.Delay(100, token);
   }
   // This is rechecked after the wait because the token, the browse serial or the selected account
   // may have changed meanwhile.
   if (token.IsCancellationRequested || serial != browseSerial || Selected != scope.request.Value.Item1)
   {
    return;
   }
   if (Field(window, "_tuner") == null)
   {
    Message("The player is not ready. The history entry is still saved.");
    return;
   }
   // playOrder keeps the whole filtered tile list, and playIndex points at the picked tile.
   playOrder = tiles;
   playIndex = index;
   PlayResolvedTile(tiles[index], entries[index].Item as ProtectedRecent);
  }
  catch (OperationCanceledException) when (token.IsCancellationRequested)
  {
  }
  catch (Exception ex)
  {
   // Only the type name of the innermost exception is logged; cancellations from other tokens also
   // land here.
   Hook.Log("HISTORY_PLAY_FAILED " + ex.GetBaseException().GetType().Name);
   Message("This history item could not be opened.");
  }
 }
}
