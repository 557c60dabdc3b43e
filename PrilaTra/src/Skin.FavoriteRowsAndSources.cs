/*
 * Keeps each account's favourites shelf in step with where its items come from. Legacy favourites
 * from an older config store are imported into shelf slots, and saved rows are matched against
 * local catalog rows and provider directories; any rewritten rows are stored with SaveShelf. The
 * same code builds the favourites library page, checks whether a playlist may still supply
 * favourites, and turns catalog items into SavedFavorite records. FavoriteRows calls MergeLegacy
 * before it reads the shelf, so imported items are already present when matching starts. Shared
 * state includes options (HiddenFav, LockedFav, PinHash), the cached legacy store and state,
 * reconciledPlaylists, favoriteGrants and favoriteFolderCursor.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Automation;
using Media = System.Windows.Media;
using System.Text.Json;
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;
using PrilaTra.Core;
using System.Linq;

namespace PrilaTra
{
    sealed partial class Skin
    {
        /// <summary>
        /// Imports favourites from the legacy library into the account's shelf in two steps. First,
        /// every legacy folder claims a slot for each shelf kind it lacks. Then favourite ids not
        /// yet imported are queued in PendingLegacy and resolved from mark rows, history rows and
        /// finally a catalog. Each resolved or discarded id leaves the local pending set, so later
        /// sources only fill the gaps.
        /// </summary>
        void MergeLegacy(string id, IEnumerable catalog)
        {
            object state = State, account = Account(id);
            string root = null;
            // When a relay core and an original root exist, state and account come from that
            // original store and not from the live State.
            if (RelayHost.Core != null && RelayHost.Original is { } original)
            {
                root = original;
                // The ConfigStore type is looked up with throwOnError true, so a missing type
                // throws here. The store is created once and kept in legacyStore.
                legacyStore ??= Activator.CreateInstance(NativeChannel.Assembly.GetType("PrilaTra.Core.ConfigStore", true), new object[] { original });
                // legacyState is cached too, so later calls reuse the state loaded the first time.
                state = legacyState ??= Call(legacyStore, "Load");
                account = Items(Prop(state, "Accounts")).FirstOrDefault(x => Txt(x, "Id") == id);
                // An account absent from the original store means there is nothing to import, and
                // nothing is saved.
                if (account == null) return;
            }
            var legacy = NativeHistory.Library(state, id);
            var book = Shelf(id);
            var folders = Items(Prop(legacy, "FavoriteFolders")).ToArray();
            var changed = false;
            var relocked = false;
            foreach (var folder in folders)
            {
                var folderId = Txt(folder, "Id");
                var name = Txt(folder, "Name");
                var key = FavKey(id, folderId);
                foreach (var kind in FavoriteShelf.Kinds)
                    if (!book.OldFolders.ContainsKey(kind + "|" + folderId))
                    {
                        // The new slot takes the hidden and locked flags that options held under
                        // the old folder key.
                        var slot = book.LegacySlot(kind, folderId, name, options.HiddenFav.Contains(key), options.LockedFav.Contains(key));
                        // Relocking happens only while a PIN is set. Add returns true only for a
                        // new key, so an existing lock does not trigger Persist.
                        if (options.LockedFav.Contains(key) && options.PinHash != "") relocked |= options.LockedFav.Add(FolderPrivacyKey(id, kind, slot));
                        changed = true;
                    }
            }
            // Ids come from the top-level list first, then from each folder. An id met twice is
            // queued once, because the PendingLegacy check fails after the first insert.
            foreach (var raw in Items(Prop(legacy, "FavoriteIds")).Concat(folders.SelectMany(f => Items(Prop(f, "ChannelIds")))).Select(k => k.ToString()))
                if (!book.Imported.Contains(FavoriteShelf.Hash(raw)) && !book.PendingLegacy.ContainsKey(raw))
                {
                    book.PendingLegacy[raw] = LegacyFolderId(id, folders, raw);
                    changed = true;
                }
            // The copy is case-insensitive, and Remember removes from it. That lets the loops
            // below test whether any work is left.
            var pending = book.PendingLegacy.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (pending.Count > 0)
            {
                // Mark rows are stored as JSON and deserialised into the native channel type. A
                // null result is simply skipped.
                foreach (var row in MarkRead(MarkPath(account, root))) if (pending.Contains(row.Key))
                    { var channel = JsonSerializer.Deserialize(row.Value, NativeChannel); if (channel != null) Remember(row.Key, channel); }
                foreach (var row in NativeHistory.Rows(state, id)) if (pending.Contains(row.Key)) Remember(row.Key, HistoryChannel(row));
                // With an original root whose store holds a channel cache for this account, that
                // cache replaces the catalog passed in.
                if (pending.Count > 0 && root != null && legacyStore != null && ((bool?)Call(legacyStore, "HasChannelCacheForAccount", id)).GetValueOrDefault())
                    catalog = Call(legacyStore, "LoadChannelCache", id, null) as IEnumerable;
                if (catalog != null && pending.Count > 0)
                {
                    // ItemIdentity.For yields the same raw key used by the legacy lists, so
                    // catalog items can be matched to pending ids.
                    var idOf = NativeChannel.Assembly.GetType("PrilaTra.Core.ItemIdentity", true).GetMethod("For", new[] { NativeChannel });
                    // The scan stops as soon as every pending id is resolved, which avoids walking
                    // the rest of a large catalog.
                    foreach (object item in catalog) { Remember((string)idOf.Invoke(null, new object[] { item }), item); if (pending.Count == 0) break; }
                }
                void Remember(string raw, object item)
                {
                    if (!pending.Contains(raw)) return;
                    // A missing item, or one of a kind no shelf keeps, still leaves the pending
                    // list, so it is not retried on every load.
                    if (item == null || FavoriteShelf.Type(Txt(item, "MediaKind")) == "") { pending.Remove(raw); book.PendingLegacy.Remove(raw); changed = true; return; }
                    // The item is saved once, in the slot its old folder claimed.
                    changed |= ImportLegacyFavorite(id, book, pending, raw, item);
                }
            }
            // Persist writes options, where the new privacy keys live. SaveShelf writes the shelf
            // itself.
            if (relocked) Persist();
            if (changed) SaveShelf(id, book);
        }

        // ---- Favorites: Movies, Series, or Live shelf plus the same group rows and item grid as Search. ----------
        async Task<List<(SavedFavorite Row, SavedFavorite Saved, dynamic Media)>> FavoriteRows(string id, FavoriteSlot folder, CancellationToken ct, SavedFavorite displayed = null)
        {
            // Resolves one favourite folder into display rows. Each tuple is the row to show, the
            // shelf row after any rewrite, and the matched media item or null. Items come from a
            // local index, provider directories or, for rebound numeric rows, an item built from
            // the row itself.
            var route = StatusRoute(id);
            var originalConnection = LegacyShelfScope(id);
            var carrier = Txt(Prop(Account(id), "Settings"), "M3uUrl");
            var hasExport = carrier != "" && !StalkerPortal.IsMarker(carrier);
            // An account with a real M3U URL (not a portal marker) reads its current export.
            // Otherwise the original rows are used, or the saved rows are awaited when there are
            // none.
            var local = hasExport ? Successful(CurrentRead(id)) : OriginalRows(id) ?? await SavedRows(id, ct);
            ct.ThrowIfCancellationRequested();
            MergeLegacy(id, local);
            var book = Shelf(id);
            var entries = book.In(folder.Kind, folder.Slot);
            var provider = ProviderFor(id);
            var plain = PlainFavoriteSource(id);
            var index = new FavoriteCatalog();
            // An empty folder, or an account with remote resolution turned off, returns every row
            // unmatched with no item.
            if (entries.Count == 0 || !RemoteFolderResolution(id)) return entries.Select(r => (r, r, (object)null)).ToList();
            if (hasExport)
            {
                // After recovery the entries are read again, because the shelf may have changed. A
                // failure that is not a cancellation drops local, so the indexing step below is
                // skipped.
                try { local = await RecoverPlain(id, ct); entries = book.In(folder.Kind, folder.Slot); }
                catch (Exception) when (!ct.IsCancellationRequested) { local = null; }
            }
            // Confirmed directories only seed placement. Their items remain upstream observations until they match an exact local checkpoint.
            var resolvedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool resolvedAll = false;
            var interest = entries.Select(r => r.Title.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var wantedGuides = entries.Select(r => r.Guide).Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
            var gateway = RelayHost.Gateway;
            // routed is null without a gateway. Otherwise it compares normalised values ordinally
            // with the gateway origin.
            Func<string, bool> routed = gateway == null ? null : value => string.Equals(Source.Normal(value), Source.Normal(gateway.Origin), StringComparison.Ordinal);
            // The provider pass keeps its state in FavoriteResolution, the closure these locals describe.
            var resolution = new FavoriteResolution { Owner = this, Id = id, Route = route, OriginalConnection = originalConnection, Gateway = gateway, Ct = ct, Folder = folder, Plain = plain, Provider = provider, Interest = interest, HasExport = hasExport, WantedGuides = wantedGuides, Routed = routed, Index = index, Local = local, Api = provider.GetValueOrDefault(), ResolvedGroups = resolvedGroups };
            if (local != null) await Task.Run(() =>
            {
                // The previous limit is restored after indexing, so the raised limit applies to
                // this pass only.
                var oldLimit = index.Limit;
                // Plain sources need enough exact records for identifier-only renames; the bounded global index prevents recursive expansion.
                index.Limit = plain ? Math.Min(2_000_000, Math.Max(25_000, local.Cast<object>().Take(250_001).Count() * 2)) : displayed == null ? 500 : Math.Min(250_000, Math.Max(10_000, local.Cast<object>().Take(250_001).Count() + 1));
                foreach (dynamic item in local)
                {
                    ct.ThrowIfCancellationRequested();
                    var kind = FavoriteShelf.Type(item.MediaKind.ToString());
                    if (kind == "") continue;
                    var candidate = Bookmark(item, id, plain);
                    // Plain sources index every supported item. Others index only items whose name
                    // is a wanted title or whose guide id is wanted, and live items must also pass
                    // a comparison between LiveReturn.Hash of the title and Remote's hash code.
                    if (plain || interest.Contains(Txt(item, "Name")) || (wantedGuides.Contains(candidate.Guide) && (kind != "Live" || unchecked((int)LiveReturn.Hash(candidate.Title)) == candidate.Remote.GetHashCode()))) index.Add(new FavoriteCatalog.Entry(candidate, Txt(item, "Url"), item));
                }
                index.Limit = oldLimit;
            }, ct);
            if (provider is { } api)
            {
                // A provider pass runs only if some row still needs one. Rows already in a
                // resolved group, bare numeric live ids whose guide is not wanted, and rows in the
                // localised starred Favorites group are all skipped.
                if (entries.Any(row => resolvedAll || !resolvedGroups.Contains(row.Group) && !(row.Remote.Length > 0 && !row.SeriesCard && row.Extension.Length == 0 && row.Remote.All(char.IsAsciiDigit) && !wantedGuides.Contains(Source.Normal(row.Guide))) && !String.Equals(row.Group, "☆ " + L("Favorites", "علاقه\u200Cمندی\u200Cها"), StringComparison.Ordinal)))
                    try
                    {
                        var kind = KindTab(folder.Kind);
                        // One directory listing is fetched for the folder's tab and shared by
                        // every Charge call.
                        var folders = await api.Item1.Folders(kind, false, ct);
                        var needed = entries.Where(r => !resolvedAll && !resolvedGroups.Contains(r.Group) && !(r.Remote.Length > 0 && !r.SeriesCard && r.Extension.Length == 0 && r.Remote.All(char.IsAsciiDigit) && !wantedGuides.Contains(Source.Normal(r.Guide))) && !String.Equals(r.Group, "☆ " + L("Favorites", "علاقه\u200Cمندی\u200Cها"), StringComparison.Ordinal)).ToList();
                        // Native columns and EPG are directory adorners.  Select exact group names first; a category miss leaves that branch unresolved.
                        var native = NativeChannel;
                        // Only categories whose name exactly equals a needed row's group are
                        // fetched, in the provider's order.
                        foreach (var category in folders.Where(c => needed.Any(r => r.Group == c.Name)))
                            await Charge(category.Id, category.Name);
                        // Rows with an m3u8 extension need one more pass with no directory id and
                        // an empty name.
                        if (needed.Any(r => r.Extension.Equals("m3u8", StringComparison.OrdinalIgnoreCase))) await Charge(null, "");
                        async Task Charge(string directoryId, string directoryName)
                        {
                            // Each wanted title becomes a native row under the login, and a fetch
                            // marks its group (or, without a directory, every group) resolved.
                            await resolution.Resolve(kind, folders, native, directoryId, directoryName);
                            // resolvedAll only ever turns on, so once one fetch covers every
                            // group, later rows are treated as resolved.
                            resolvedAll |= resolution.ResolvedAll;
                        }
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        // A refusal is evidence.  Only an indeterminate failure may retain structured upstream observations.
                        if (SectionDirectory.HardRefusal(ex)) resolvedAll = true;
                    }
            }
            // Both checks repeat after the awaits, because cancellation or a settings change may
            // have happened meanwhile.
            ct.ThrowIfCancellationRequested();
            if (!RemoteFolderResolution(id)) return entries.Select(r => (r, r, (object)null)).ToList();
            // Matching uses only shelf items in this folder, and an item counts only when its
            // match is unique.
            var unique = index.UniqueMatches(book.Items.Where(resolution.InFolder), plain);
            var displayedMatch = displayed == null ? null : index.Match(displayed, plain);
            var rows = new List<(SavedFavorite, SavedFavorite, object)>();
            var changed = false;
            foreach (var row in entries)
            {
                // Unmatched rows are still returned, with an item only in the rebound case below.
                if (!unique.TryGetValue(row, out var match))
                {
                    object item = null;
                    if (row.Rebound && row.EndpointProof == originalConnection && provider is { } fallback)
                    {
                        // A rebound row whose group was fetched without a match loses its endpoint
                        // proof and rebound flag. The fetch contradicts the proof.
                        if (resolvedAll || resolvedGroups.Contains(row.Group))
                        {
                            var at = book.Items.IndexOf(row);
                            if (at >= 0) { book.Items[at] = row with { EndpointProof = "", Rebound = false }; changed = true; }
                        }
                        else if (row.Remote.Length > 0 && row.Remote.All(char.IsAsciiDigit) && (row.SeriesCard || row.Extension.Length > 0))
                            item = SectionDirectory.Native(NativeChannel, new ProviderTitle(row.Remote, "", row.Title, row.Extension, "", 0, "", 0, 0), KindTab(row.Kind), row.Group, fallback.Item2);
                    }
                    rows.Add((row, row, item));
                    continue;
                }
                // The match keeps the row's own slot, so a rewrite never moves a favourite to
                // another folder.
                var mark = match.Mark with { Slot = row.Slot };
                // A new key already held by another favourite of the same kind would duplicate it,
                // so the row is shown unchanged.
                if (mark.Key != row.Key && book.Find(row.Kind, mark.Key) != null)
                {
                    rows.Add((row, row, null));
                    continue;
                }
                var slot = book.Items.IndexOf(row);
                // A row no longer on the shelf is left out of the result.
                if (slot < 0) continue;
                // Record inequality means only rows whose stored fields actually differ are
                // rewritten and trigger a save.
                if (row != mark) { book.Items[slot] = mark; changed = true; }
                // When the caller's displayed row matches the same address and key, that very
                // instance is returned, so the caller can recognise it.
                rows.Add((displayed != null && displayedMatch != null && match.Address == displayedMatch.Address && mark.Key == displayedMatch.Mark.Key ? displayed : row, mark, match.Item));
            }
            if (changed) SaveShelf(id, book);
            return rows;
        }

        /// <summary>
        /// For plain playlists, rewrites saved favourites to match a newly published row set. A row
        /// set is handled once per account: a weak reference to the last one is kept, so the rows
        /// are not held alive.
        /// </summary>
        async Task ReconcilePublishedFavorites(string id, IEnumerable rows, CancellationToken ct)
        {
            if (!PlainFavoriteSource(id) || Account(id) == null || reconciledPlaylists.TryGetValue(id, out var seen) && seen.TryGetTarget(out var last) && ReferenceEquals(last, rows)) return;
            var scope = LegacyShelfScope(id);
            // Without either the shelf file or the scoped .bin file, there is nothing to
            // reconcile, and no shelf is created.
            if (!File.Exists(ShelfFile(id)) && !File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ShelfFile(id)), FavoriteShelf.Hash(id) + "-" + scope + ".bin"))) return;
            var book = Shelf(id);
            var saved = book.Items.ToArray();
            // An empty shelf still records the rows as seen, so the same set is not checked again.
            if (saved.Length == 0) { reconciledPlaylists[id] = new WeakReference<IEnumerable>(rows); return; }
            var titles = saved.Select(r => r.Title.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var guides = saved.Select(r => r.Guide).Where(v => v != "").ToHashSet();
            var matches = await Task.Run(() =>
            {
                var catalog = new FavoriteCatalog();
                foreach (object row in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    var type = FavoriteShelf.Type(Txt(row, "MediaKind"));
                    if (type == "") continue;
                    // Series names are reduced with AlbumName, the same form Bookmark stores as a
                    // series title, so titles compare like for like.
                    var item = Txt(row, "Name"); if (type == "Series") item = Index.AlbumName(item);
                    if (!titles.Contains(item.Trim()) && !guides.Contains(Txt(row, "EpgId"))) continue;
                    // The bookmark is built as plain with an explicit scope, which leaves its
                    // endpoint proof empty.
                    var candidate = Bookmark(row, id, true, null, scope);
                    catalog.Add(new FavoriteCatalog.Entry(candidate, Txt(row, "Url"), row, false));
                }
                return catalog.UniqueMatches(saved, true);
            }, ct);
            ct.ThrowIfCancellationRequested();
            // Results are dropped if the account was removed, the scope changed, or a newer read
            // replaced these rows during the background pass.
            if (Account(id) == null || scope != LegacyShelfScope(id) || !ReferenceEquals(rows, Successful(CurrentRead(id)))) return;
            var changed = false;
            foreach (var (row, f) in matches)
            {
                var mark = f.Mark with { Slot = row.Slot };
                var slot = book.Items.IndexOf(row);
                if (slot < 0 || row == mark) continue;
                // A rewrite that would take a key already held by another favourite of that kind
                // is skipped.
                if (mark.Key != row.Key && book.Find(mark.Kind, mark.Key) != null) continue;
                book.Items[slot] = mark; changed = true;
            }
            if (changed) SaveShelf(id, book);
            // Rows are marked seen only after a completed pass. An early return above leaves the
            // next call free to try again.
            reconciledPlaylists[id] = new WeakReference<IEnumerable>(rows);
        }

        // Maps the shelf's Movies / Series vocabulary onto a profile's Live TV /
        // Movies / Series tabs — one tab at a time, never a blend.
        static string KindTab(string kind) => kind == "Movie" ? "movies" : kind == "Series" ? "series" : "live";
        /// <summary>
        /// Any kind other than Movie or Series is captioned as Live TV, matching KindTab.
        /// </summary>
        string KindCaption(string kind) => kind == "Movie" ? L("Movies", "فیلم\u200Cها") : kind == "Series" ? L("Series", "سریال\u200Cها") : L("Live TV", "پخش زنده");

        /// <summary>
        /// A protected route that is not eligible is rebuilt from the account's stored settings,
        /// preferring the original state. Every other route is returned as it is.
        /// </summary>
        PlaylistStatusRoute CachedEvidenceRoute(string id, PlaylistStatusRoute current)
        {
            if (!current.Protected || current.Eligible) return current;
            var account = Items(Prop(RelayHost.OriginalState ?? State, "Accounts")).FirstOrDefault(a => Txt(a, "Id") == id);
            var settings = Prop(account, "Settings");
            return PlaylistStatusRoute.Resolve(id, null, null, () => LiveLogin.From(Txt(settings, "M3uUrl"), Txt(settings, "ServerUrl"), Txt(settings, "Username"), Txt(settings, "Password")));
        }

        /// <summary>
        /// Each check builds on the previous one: source, then section, then group, then the item
        /// itself.
        /// </summary>
        bool FavoriteSourceAllowed(string id) => Account(id) != null && FavoriteSourcePolicy.Allowed(options.HiddenProfiles.Contains(id), KnownRestricted(id));
        bool FavoriteSectionAllowed(string id, string kind) => FavoriteSourceAllowed(id) && SearchSection(id, KindTab(kind));
        bool FavoriteGroupAllowed(string id, string kind, string group) => FavoriteSectionAllowed(id, kind) && VisibilityFilter(id, true)(kind, group);
        /// <summary>
        /// A plain source has an M3U URL that is not a portal marker and from which no login can be
        /// parsed when server, user and password are empty.
        /// </summary>
        bool PlainFavoriteSource(string id) => Txt(Prop(Items(Prop(RelayHost.OriginalState ?? State, "Accounts")).FirstOrDefault(a => Txt(a, "Id") == id), "Settings"), "M3uUrl") is var u && u != "" && !StalkerPortal.IsMarker(u) && LiveLogin.From(u, "", "", "") == null;
        bool FavoriteItemVisible(string id, SavedFavorite row, object item) => FavoriteGroupAllowed(id, row.Kind, row.Group) && ContentVisible(id, item, row.Group);

        /// <summary>
        /// Builds the library page: a list of up to 16 folder slots on the left and a prompt on the
        /// right. The last slot used on each tab is remembered, so focus returns there.
        /// </summary>
        Grid FavoriteLibraryPage(Place page, CancellationToken ct)
        {
            var view = Page("FAVORITES", KindCaption(page.Tab), out var body);
            // The columns split the width 28 to 72. The list keeps at least 180 pixels.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28, GridUnitType.Star), MinWidth = 180 });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72, GridUnitType.Star) });
            var panel = new Grid { Margin = new Thickness(0, 0, 12, 0) };
            body.Children.Add(panel);
            var list = ListIn(panel);
            var tree = Text("Select a Favorite folder", 20, "#C8B8C0", false);
            tree.HorizontalAlignment = HorizontalAlignment.Center;
            tree.VerticalAlignment = VerticalAlignment.Center;
            tree.TextWrapping = TextWrapping.Wrap;
            tree.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(tree, 1);
            body.Children.Add(tree);
            var add = Choice("+ ADD", () => Enter(new Place("favorite-add-profiles", "", page.Tab)));
            AutomationProperties.SetName(add, "Add favorite");
            list.Children.Add(add);
            var buttons = new Dictionary<int, Button>();
            // A stored cursor outside 1–16 is clamped; a tab without one starts at slot 1.
            var selectedSlot = Math.Clamp(favoriteFolderCursor.GetValueOrDefault(page.Tab, 1), 1, 16);
            foreach (var slot in Enumerable.Range(1, 16))
            {
                var folder = FavoriteDisplayFolder(page.Tab, slot);
                if (folder.Hidden) continue;
                var button = Choice(folder.Name, () =>
                {
                    // Access is checked again at click time, since it may have changed after the
                    // page was built. Failing access leaves the cursor unchanged.
                    if (ct.IsCancellationRequested || !FavoriteDisplayAccess(page.Tab, slot)) return;
                    favoriteFolderCursor[page.Tab] = slot;
                    Enter(new Place("favorite-folder", "", FavoriteShelf.Token(page.Tab, slot)));
                }, FavoriteDisplayLocked(page.Tab, slot) ? "PIN" : null);
                button.Style = WallStyle("FolderAction");
                button.MinHeight = 44;
                // Keyboard focus also moves the cursor, so leaving the page keeps the last focused
                // slot.
                button.GotKeyboardFocus += (_, _) => favoriteFolderCursor[page.Tab] = slot;
                buttons[slot] = button;
                list.Children.Add(button);
            }
            // With every slot hidden, only the Add button and this hint remain.
            if (buttons.Count == 0) Hint(list, "All favorite folders are hidden. Change visibility in Settings > Favorite.");
            view.Loaded += (_, _) =>
            {
                if (ct.IsCancellationRequested) return;
                // Focus goes to the remembered slot, or the first visible one, or Add when all are
                // hidden.
                var target = buttons.TryGetValue(selectedSlot, out var saved) ? saved : buttons.Values.FirstOrDefault();
                (target ?? add).Focus();
                (target ?? add).BringIntoView();
            };
            return view;
        }

        Button SavedFavoriteButton(string owner, FavoriteSlot folder, SavedFavorite saved, Panel list, CancellationToken ct)
        {
            // Playing waits for the favourite to be resolved; an unavailable playlist and a
            // missing item show different messages, and a cancel shows nothing. The open runs in
            // SavedFavoriteOpen, the closure whose fields are these parameters.
            var button = Choice(saved.Title, new SavedFavoriteOpen { skin = this, owner = owner, saved = saved, folder = folder, ct = ct, list = list }.Open, NameOf(owner) + "   /   " + folder.Name)!;
            // The context menu actions return to the home view through ShowHome.
            button.ContextMenu = BookmarkActions(owner, saved, ShowHome);
            return button;
        }

        /// <summary>
        /// Reports whether a playlist may currently supply favourites of one kind. Live status is
        /// fetched only for an eligible, ready route, and anything else counts as Unknown.
        /// </summary>
        async Task<FavoriteAvailability> CheckFavoriteSource(string id, string kind, bool full, CancellationToken ct)
        {
            if (!FavoriteSectionAllowed(id, kind)) return FavoriteAvailability.Blocked;
            var route = StatusRoute(id);
            var scope = LegacyShelfScope(id);
            // The evidence route is taken before the await, so the later comparison uses the same
            // witness.
            var evidence = CachedEvidenceRoute(id, route);
            var status = route.Eligible && route.Ready ? await home.CheckSyncStatus(route, full, ct) : PlaylistStatus.Unknown;
            // A resolution in the same overlay must still settle this request;
            // only disabling or switching this playlist invalidates its witness.
            ct.ThrowIfCancellationRequested();
            // Once the check returns, the request is blocked if the section was disabled, the
            // route changed, or the export scope moved.
            if (!FavoriteSectionAllowed(id, kind) || !route.Matches(StatusRoute(id)) || scope != LegacyShelfScope(id)) return FavoriteAvailability.Blocked;
            return PlaylistStatus.FavoriteAccess(evidence.Eligible, status, home.KnownStatus(evidence), DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Every state without its own case, Blocked included, shows the unconfirmed text.
        /// </summary>
        string FavoriteSourceLabel(FavoriteAvailability state) => state switch
        {
            FavoriteAvailability.Active => L("Confirmed by provider", "تأییدشده توسط ارائه\u200Cدهنده"),
            FavoriteAvailability.Dated => L("Current status unconfirmed · recorded expiry is in the future", "وضعیت فعلی تأیید نشده · تاریخ انقضای ثبت\u200Cشده هنوز نرسیده"),
            FavoriteAvailability.NoAccountApi => L("This playlist supplies no subscription status", "این پلی\u200Cلیست وضعیت اشتراک ارائه نمی\u200Cکند"),
            _ => L("Status unconfirmed · select to check again before adding", "وضعیت تأیید نشده · برای بررسی دوباره پیش از افزودن انتخاب کنید")
        };

        /// <summary>
        /// With no gateway, or a null result from it, the URL is kept as it is.
        /// </summary>
        string FavoriteAddress(string id, string url) => RelayHost.Gateway?.FavoriteSourceAddress(id, url) ?? url;

        /// <summary>
        /// Checks account access, folder visibility (not enforced when editing) and display access,
        /// then the PIN. A granted PIN is remembered per folder privacy key in favoriteGrants, so
        /// it is asked once.
        /// </summary>
        bool FavoriteAccess(string id, FavoriteSlot f, bool edit = false)
        {
            if (!Access(id) || !edit && f.Hidden || !FavoriteDisplayAccess(f.Kind, f.Slot, edit)) return false;
            if (!FolderLocked(id, f)) return true;
            var key = FolderPrivacyKey(id, f.Kind, f.Slot);
            if (favoriteGrants.Contains(key)) return true;
            if (!AskPin()) return false;
            favoriteGrants.Add(key);
            return true;
        }
        /// <summary>
        /// Locks take effect only while a PIN hash is set.
        /// </summary>
        bool FolderLocked(string id, FavoriteSlot f) => options.PinHash != "" && options.LockedFav.Contains(FolderPrivacyKey(id, f.Kind, f.Slot));

        string BookmarkKey(string id, object c) => Bookmark(c, id).Key;

        /// <summary>
        /// Builds a shelf record from a catalog item. Unsupported kinds throw, so the callers above
        /// filter them out first.
        /// </summary>
        SavedFavorite Bookmark(object c, string account = null, bool? plainSource = null, LiveLogin routeLogin = null, string scope = null)
        {
            var kind = FavoriteShelf.Type(Txt(c, "MediaKind"));
            var url = Txt(c, "Url");
            var group = Txt(c, "Group");
            var name = Txt(c, "Name");
            var parent = Txt(c, "SeriesId");
            if (kind == "") throw new InvalidDataException("Unsupported favorite");
            // A series: URL gives the parent directly; for example, series:123 yields 123.
            // Otherwise a native parent is tried.
            if (kind == "Series" && url.StartsWith("series:", StringComparison.OrdinalIgnoreCase)) parent = url.Substring(7);
            else if (kind == "Series" && PlainCatalog.NativeParent(c, url) is { Length: > 0 } nativeParent) parent = nativeParent;
            var owner = account ?? Selected;
            var address = FavoriteAddress(owner, url);
            var plain = plainSource ?? PlainFavoriteSource(owner);
            var identity = FavoriteShelf.Identity(kind, address, parent, name, group, plain);
            var extension = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? System.IO.Path.GetExtension(uri.AbsolutePath).TrimStart('.') : "";
            // Series use their parent as the remote id; other kinds take the numeric id found in
            // the address.
            var remote = kind == "Series" ? parent : LiveReturn.NumericId(address);
            var proof = "";
            if (!plain)
            {
                // With an explicit scope, the supplied route login is used and the scope becomes
                // the proof. Otherwise the favourite login and the current scope are used.
                var login = scope == null ? FavoriteLogin(owner) : routeLogin;
                if (login != null && FavoriteCatalog.Canonical(kind, remote, url, login)) proof = scope ?? LegacyShelfScope(owner);
            }
            // Extensions longer than eight characters or with non-alphanumeric characters are
            // dropped. SeriesCard is true only for series that have a parent.
            return new SavedFavorite(kind, identity, kind == "Series" ? Index.AlbumName(name) : name, group)
            {
                Remote = remote,
                Parent = parent,
                SeriesCard = kind == "Series" && parent != "",
                Extension = extension.Length > 8 || !extension.All(char.IsAsciiLetterOrDigit) ? "" : extension,
                Art = FavoriteAddress(owner, Txt(c, "Logo")),
                Guide = Txt(c, "EpgId"),
                PathHash = FavoriteShelf.PathHash(address),
                EndpointProof = proof,
                ExportScope = scope ?? LegacyShelfScope(owner)
            };
        }
    }
}
