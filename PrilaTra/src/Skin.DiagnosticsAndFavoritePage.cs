/*
 * Runs a connection check for one playlist from the diagnostics panel, and fills the favorites
 * wall from every shown profile. RunCheck picks a target from one of two places: a portal, a
 * playlist URL or a login API URL when there is no relay core, or an account supplied by the
 * protected relay route. It reads the local catalog within 4 seconds, then hands
 * PlaylistDiagnostics.Run a set of callbacks under a 32-second linked cancellation.
 * DiagnosticRoute lets those callbacks detect a route change during the check. FavoriteWall
 * gathers visible favorites, posts unlock notices for locked ones, then restores focus from a
 * cursor kept per tab in owner.favoriteItemCursor.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using PrilaTra.Core;
namespace PrilaTra;
sealed partial class Skin
{
    sealed partial class DiagnosticsPanel
    {
        /// <summary>
        /// Reuses a media sample only if one was recorded for this scope and URI less than 30
        /// seconds ago; an older or missing observation returns null, so the sample is measured
        /// again.
        /// </summary>
        internal PlaylistDiagnostics.Sample CachedSample(Uri uri)
        {
            SourceObservation observation;
            return owner.mediaResults.TryGetValue(SourceKey(scope, uri, ""), out observation) && DateTimeOffset.Now - observation.At < TimeSpan.FromSeconds(30)
                ? observation.Sample
                : null;
        }
        /// <summary>
        /// True while the wait deadline recorded for this playlist, set through SetWait during a
        /// run, still lies in the future.
        /// </summary>
        internal bool ProviderWaitPending() => DiagWait(id) > DateTimeOffset.UtcNow;
        /// <summary>
        /// Starts a check from a click, a load or a refresh; RunCheck itself returns at once while one
        /// is running or the page has closed.
        /// </summary>
        internal async void StartCheck() => await RunCheck();
        internal void CheckOnRefresh() => StartCheck();
        internal void CheckOnClick(object a, RoutedEventArgs b) => StartCheck();
        internal void CheckOnLoad(object a, RoutedEventArgs b)
        {
            // An automatic check on load runs only when no cached result is shown, the fixture
            // flag is off, the page is open and NextRun is due, so reopening the page does not
            // probe again early.
            if (!cached && !owner.VpnFixture && !page.IsCancellationRequested && NextRun() <= DateTimeOffset.UtcNow) StartCheck();
        }
        public async Task RunCheck()
        {
            // busy is set further down with no await in between, so a second start on the UI
            // thread returns here instead of running a parallel check.
            if (busy || page.IsCancellationRequested) return;
            // The scope is refreshed on every run because DiagnosticRoute.Unchanged later compares
            // the live scope against this stored value.
            scope = owner.DiagnosticScope(id);
            if (NextRun() > DateTimeOffset.UtcNow) return;
            // Core and gateway are snapshotted; Unchanged compares RelayHost.Core to this snapshot
            // by reference, so swapping the core mid-check cancels media use.
            core = RelayHost.Core;
            gate = RelayHost.Gateway;
            busy = true;
            LocalRetry(owner.nextPlaylist, scope);
            UpdateRetry();
            CancellationTokenSource linked = null;
            try
            {
                // The starting readout is kept so that a later change in its Since value marks the
                // route as changed.
                DiagnosticRoute route = new() { panel = this, initial = core?.Read() };
                mode.Text = "PLAYLIST   " + owner.NameOf(id) + "     •     CONNECTION   " + RouteName(core).ToUpperInvariant();
                PlaylistCheckResult start = new()
                {
                    Route = RouteName(core), Network = network, Catalog = "Reading saved items…"
                };
                Show(start);
                Uri target = null; bool login = false; CancellationToken auth = default;
                Func<CancellationToken, Task<int>> countProbe = null;
                string blocked = null;
                // Without a relay core, the request goes direct: to the portal server, to an
                // absolute playlist URL, or to a login URL. If the playlist text is not an
                // absolute URI, target stays null.
                if (core == null)
                {
                    if (StalkerPortal.IsMarker(m3) && owner.PortalDirectory(id, cfg).HasValue)
                    {
                        Uri.TryCreate(server, UriKind.Absolute, out target);
                        StalkerGateway adapter = portals[id].Gateway;
                        // For a portal, the check also counts live categories as the length of the
                        // returned JSON root array.
                        countProbe = async token =>
                        {
                            using JsonDocument document = JsonDocument.Parse(await adapter.Read("get_live_categories", null, token));
                            return document.RootElement.GetArrayLength();
                        };
                    }
                    else if (m3 != "") Uri.TryCreate(m3, UriKind.Absolute, out target);
                    else if (LiveLogin.From("", server, user, pass) is { } account)
                    {
                        // Credentials are escaped so characters such as & or = cannot split the
                        // query; the path is resolved relative to account.Server by standard Uri
                        // rules.
                        target = new Uri(account.Server, "player_api.php?username=" + Uri.EscapeDataString(account.User) + "&password=" + Uri.EscapeDataString(account.Pass));
                        login = true;
                    }
                }
                else if (route.initial?.Connected != true || gate == null) blocked = "The protected route is paused. No provider connection was attempted.";
                else
                {
                    // An IOException here means the relay has no session for this playlist; it
                    // becomes a blocked reason rather than a failed check.
                    try { (target, login, auth) = await core.DiagnosticAccountAsync(id, page); }
                    catch (IOException) { blocked = "This playlist has no registered session on the protected route. No direct request was attempted."; }
                }
                // The linked token cancels when the page closes, when the relay's auth token
                // cancels, or after 32 seconds, whichever comes first.
                linked = CancellationTokenSource.CreateLinkedTokenSource(page, auth);
                linked.CancelAfter(TimeSpan.FromSeconds(32));
                var catalog = "No readable local catalog"; Uri selected = null; Uri bypass = null;
                try
                {
                    (catalog, selected, bypass) = await owner.DiagnosticCatalog(id, linked.Token).WaitAsync(TimeSpan.FromSeconds(4), linked.Token);
                }
                catch (Exception ex) when (!linked.IsCancellationRequested)
                {
                    catalog = ex is TimeoutException ? "Local catalog read timed out" : "Local catalog could not be read";
                }
                // The relay's web client is used when present, otherwise the direct one. The
                // second client is direct without a core and local with one. Show is passed in so
                // partial results appear while the check runs.
                var result = await PlaylistDiagnostics.Run(new CheckTarget(target, login, core != null, RouteName(core), catalog, network, selected, bypass,
                    core?.Web ?? PlaylistDiagnostics.Direct, core == null ? PlaylistDiagnostics.Direct : PlaylistDiagnostics.Local,
                    route.MediaAllowed,
                    Playback, route.Unchanged, blocked,
                    secs => SetWait(id, secs),
                    Remember,
                    CachedSample,
                    null, ProviderWaitPending, countProbe, false), Show, linked.Token);
                // A closed page discards the result without caching or showing it.
                if (page.IsCancellationRequested) return;
                // Before storing, one existing key is removed once 16 results are held, so the
                // cache never grows past 16 scopes.
                if (owner.lastCheck.Count >= 16) owner.lastCheck.Remove(owner.lastCheck.Keys.First());
                owner.lastCheck[scope] = result;
                Show(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation that did not come from closing the page means a route change or the
                // 32-second limit. The last shown result, or the idle one, is marked incomplete in
                // cell 5.
                if (!page.IsCancellationRequested)
                {
                    PlaylistCheckResult last = latest ?? idle;
                    last.Summary = "The route changed or the check timed out. No direct fallback or route switch was attempted.";
                    last.Cells[5] = new DiagnosticCell("Incomplete", last.Summary);
                    Show(last);
                }
            }
            catch (Exception)
            {
                // Any other failure is reported the same way, without inferring a result from
                // partial data.
                if (!page.IsCancellationRequested)
                {
                    PlaylistCheckResult last = latest ?? idle;
                    last.Summary = "This check could not finish. No unmeasured result is inferred.";
                    last.Cells[5] = new DiagnosticCell("Incomplete", last.Summary);
                    Show(last);
                }
            }
            finally { linked?.Dispose(); busy = false; UpdateRetry(); }
        }
    }
    /// <summary>
    /// Carries the panel and its starting readout so that its methods can serve as delegates for
    /// PlaylistDiagnostics.Run.
    /// </summary>
    sealed class DiagnosticRoute
    {
        public RelayCore.Readout initial;
        public DiagnosticsPanel panel;
        /// <summary>
        /// The route counts as unchanged when the scope matches and the same core instance is
        /// installed. A relay core must also still be connected with the same Since value; for
        /// example, a reconnect alters Since and makes this false.
        /// </summary>
        internal bool Unchanged() => panel.owner.DiagnosticScope(panel.id) == panel.scope
            && ReferenceEquals(RelayHost.Core, panel.core)
            && (panel.core == null || (panel.core.Read().Since == initial?.Since && panel.core.Connected));
        /// <summary>
        /// Media may be fetched only for a URI that PlaylistDiagnostics.Safe accepts. On the relay,
        /// the route must also be unchanged and the gateway must report no playback block; a null
        /// gateway yields null here and so counts as no block.
        /// </summary>
        internal bool MediaAllowed(Uri u) => PlaylistDiagnostics.Safe(u)
                        && (panel.core == null || (Unchanged() && panel.gate?.PlaybackBlock(panel.id, u.AbsoluteUri) == null));
    }
    /// <summary>
    /// Counts live categories as the length of the JSON root array; GetArrayLength throws if the
    /// root is not an array.
    /// </summary>
    sealed class PortalCategoryProbe
    {
        public StalkerGateway adapter;
        public async Task<int> CountCategories(CancellationToken token)
        {
            using JsonDocument document = JsonDocument.Parse(await adapter.Read("get_live_categories", null, token));
            return document.RootElement.GetArrayLength();
        }
    }
    sealed class ReportBounds
    {
        public string terminalName;
        public FrameworkElement surface;
        /// <summary>
        /// A text box is the terminal one when its automation name equals terminalName.
        /// </summary>
        internal bool IsTerminal(TextBox t) => AutomationProperties.GetName(t) == terminalName;
        /// <summary>
        /// Maps the element's render rectangle into surface coordinates; TransformToAncestor throws
        /// when surface is not an ancestor of the element.
        /// </summary>
        internal Rect BoundsOf(FrameworkElement e) => e.TransformToAncestor(surface).TransformBounds(new Rect(e.RenderSize));
    }
    sealed class FavoriteWall
    {
        public Skin owner;
        public string kind;
        /// <summary>
        /// Set while an entry is opening, so repeated activations are ignored until the open
        /// finishes.
        /// </summary>
        public bool opening;
        public CancellationToken ct;
        public Place page;
        public List<FavoriteWallEntry> entries;
        public StackPanel notices;
        public Button @add;
        public ResultsGrid grid;
        public int slot;
        public TextBlock state;
        public Grid root;
        public Func<object, bool> profileFilter;
        internal void AddFavorite() => owner.Enter(new Place("favorite-add-profiles", "", kind));
        internal async void OpenEntry(SearchListItem result)
        {
            if (opening || ct.IsCancellationRequested || result.Link is not FavoriteWallEntry entry) return;
            opening = true;
            // The cursor is saved before opening so focus can return to this entry; FindIndex
            // gives -1 when the identity is not in the list.
            owner.favoriteItemCursor[page.Tab] = (entry.Identity, entries.FindIndex(x => x.Identity == entry.Identity));
            // Cancellation is swallowed only when this wall's token caused it. Other errors go to
            // the notices panel unless the page has since closed.
            try { await owner.OpenFavoriteEntry(entry, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { if (!ct.IsCancellationRequested) owner.FavoriteRouteError(notices, ex); }
            finally { opening = false; }
        }
        internal void FocusAdd() => @add.Focus();
        /// <summary>
        /// Items that are not wall entries get no context menu.
        /// </summary>
        internal ContextMenu EntryMenu(SearchListItem result) => result.Link is not FavoriteWallEntry e ? null
            : owner.BookmarkActions(e.Owner, e.Saved, owner.ShowHome);
        internal void RememberCursor(SearchListItem result, Button button)
        {
            if (result.Link is FavoriteWallEntry e)
                owner.favoriteItemCursor[page.Tab] = (e.Identity, entries.FindIndex(x => x.Identity == e.Identity));
        }
        internal void RestoreFocus()
        {
            if (ct.IsCancellationRequested) return;
            // A tab with no saved cursor yields the default tuple. RestoreIndex then decides, from
            // the current identities, whether any grid index can be focused.
            var cursor = owner.favoriteItemCursor.GetValueOrDefault(page.Tab);
            int restored = PrilaTra.Core.UiParityPolicy.RestoreIndex(entries.Select(e => e.Identity).ToArray(), cursor.Item, cursor.Cursor);
            // A negative index falls back to the Add button.
            if (restored >= 0) grid.FocusAt(restored); else @add.Focus();
        }
        internal async Task LoadEntries()
        {
            try
            {
                // When the whole folder is locked, only an unlock choice is shown and no profile
                // is read.
                if (!owner.FavoriteDisplayAccess(kind, slot, false))
                {
                    state.Text = "This folder is locked.";
                    notices.Children.Add(owner.Choice("Unlock folder", UnlockFolder, "PIN"));
                    return;
                }
                // The filter delegate is created once and cached; ToArray snapshots the profiles
                // before the loop awaits.
                foreach (object p in owner.Profiles(false, false).Where(profileFilter ??= ProfileShown).ToArray())
                {
                    ct.ThrowIfCancellationRequested();
                    string id = Txt(p, "Id");
                    if (!owner.FavoriteSectionAllowed(id, kind)) continue;
                    // A PIN-locked playlist that has not been unlocked in this session gets an
                    // unlock notice and contributes no entries.
                    if (owner.options.PinHash != "" && owner.options.Locked.Contains(id) && !owner.unlocked.Contains(id))
                    { notices.Children.Add(owner.Choice("Unlock playlist · " + owner.NameOf(id), () => { if (owner.FavoriteSectionAllowed(id, kind) && owner.Access(id)) owner.ShowHome(); }, "PIN")); continue; }
                    try
                    {
                        // Legacy rows are merged from the original rows first; the saved rows are
                        // awaited and merged only if the shelf still reports pending legacy items.
                        owner.MergeLegacy(id, owner.OriginalRows(id));
                        var shelf = owner.Shelf(id);
                        if (shelf.PendingLegacy.Count > 0)
                        {
                            IEnumerable r = await owner.SavedRows(id, ct);
                            ct.ThrowIfCancellationRequested();
                            if (r != null) owner.MergeLegacy(id, r);
                        }
                        FavoriteSlot ownerFolder = shelf.Folder(kind, slot);
                        // A hidden folder is skipped without any notice.
                        if (ownerFolder.Hidden) continue;
                        // A locked folder without a stored grant yields a per-playlist unlock
                        // notice instead of entries.
                        if (owner.FolderLocked(id, ownerFolder) && !owner.favoriteGrants.Contains(owner.FolderPrivacyKey(id, kind, slot)))
                        { notices.Children.Add(owner.Choice("Unlock folder · " + owner.NameOf(id), () => { if (owner.FavoriteSectionAllowed(id, kind) && owner.FavoriteAccess(id, ownerFolder, false)) owner.ShowHome(); }, "PIN")); continue; }
                        HashSet<string> protectedKeys = new();
                        foreach (SavedFavorite f in shelf.In(kind, slot))
                        {
                            if (!owner.FavoriteGroupAllowed(id, f.Kind, f.Group)) continue;
                            Tile t = owner.FavoritePicture(id, f);
                            // Favorites hidden by content protection are left out. The keys they
                            // need are collected so that one notice per playlist can unlock them
                            // all.
                            if (!owner.ContentVisible(id, t.Item, f.Group)) { protectedKeys.UnionWith(owner.Needed(id, t.Item, f.Group)); continue; }
                            entries.Add(new FavoriteWallEntry(id, ownerFolder, f, t));
                        }
                        // After a PIN is accepted, the collected keys are granted and the home
                        // view is rebuilt, so the wall loads again with these favorites.
                        if (protectedKeys.Count > 0)
                            notices.Children.Add(owner.Choice("Unlock protected favorites · " + owner.NameOf(id), () =>
                            { if (!ct.IsCancellationRequested && owner.FavoriteSectionAllowed(id, kind) && owner.Access(id) && owner.AskPin()) { owner.GrantParentKeys(protectedKeys); owner.ShowHome(); } }, "PIN"));
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { owner.FavoriteRouteError(notices, ex); }
                }
                ct.ThrowIfCancellationRequested();
                grid.Show(entries.Select(ToItem).ToArray(), false, false);
                state.Text = entries.Count == 0 ? "This folder has no visible favorites. Use Add to choose a title." : entries.Count + " saved titles";
                // When the root is already loaded, focus is restored later at Input priority.
                // Otherwise it is restored on Loaded, and this handler stays attached for every
                // later Loaded.
                if (root.IsLoaded) root.Dispatcher.BeginInvoke(DispatcherPriority.Input, RestoreFocus);
                else root.Loaded += (_, _) => RestoreFocus();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        }
        internal void UnlockFolder()
        {
            // The home view is rebuilt only if access to the folder is now granted.
            if (owner.FavoriteDisplayAccess(kind, slot, false)) owner.ShowHome();
        }
        /// <summary>
        /// An empty page id shows every profile; otherwise only the matching one.
        /// </summary>
        internal bool ProfileShown(object p) => page.Id == "" || Txt(p, "Id") == page.Id;
        internal SearchListItem ToItem(FavoriteWallEntry e) => new(e, e.Saved.Title + " · " + owner.NameOf(e.Owner));
        internal void RestoreFocusOnLoad(object a, RoutedEventArgs b) => RestoreFocus();
    }
    sealed class EntryMatch
    {
        public FavoriteWallEntry @entry;
        /// <summary>
        /// Entries match by identity, not by reference.
        /// </summary>
        internal bool Matches(FavoriteWallEntry x) => x.Identity == @entry.Identity;
    }
    sealed class WallProfile
    {
        public string id;
        public FavoriteWall wall;
        internal void UnlockPlaylist()
        { if (wall.owner.FavoriteSectionAllowed(id, wall.kind) && wall.owner.Access(id)) wall.owner.ShowHome(); }
    }
    sealed class WallFolder
    {
        public FavoriteSlot ownerFolder;
        public HashSet<string> protectedKeys;
        public WallProfile profile;
        internal void UnlockFolder() { if (profile.wall.owner.FavoriteSectionAllowed(profile.id, profile.wall.kind) && profile.wall.owner.FavoriteAccess(profile.id, ownerFolder, false)) profile.wall.owner.ShowHome(); }
        /// <summary>
        /// The checks run in order: cancellation, section, playlist access, then PIN. Because they
        /// short-circuit, the PIN is asked only after the earlier checks pass, and keys are granted
        /// only after all of them do.
        /// </summary>
        internal void UnlockProtected()
        { if (profile.wall.ct.IsCancellationRequested || !profile.wall.owner.FavoriteSectionAllowed(profile.id, profile.wall.kind) || !profile.wall.owner.Access(profile.id) || !profile.wall.owner.AskPin()) return; profile.wall.owner.GrantParentKeys(protectedKeys); profile.wall.owner.ShowHome(); }
    }
    sealed partial class FavoriteFolderEditor
    {
        public Skin owner;
        public Place page;
        public TextBox name;
        public FavoriteSlot folder;
        public string kind;
        public int index;
        public StackPanel p;
        public Action flipHidden;
        internal void SaveName()
        {
            string value = name.Text.Trim();
            // The length is checked after trimming, so a name of only spaces has length 0 and is
            // rejected; a 33-character name is rejected as well.
            if (value.Length is < 1 or > 32) { owner.Message("Use a folder name of 1–32 characters."); return; }
            owner.ChangeSetting(() => folder.Name = value);
        }
        internal void ClearFolder() => owner.ClearFavoriteDisplayFolder(kind, index);
        /// <summary>
        /// The flip delegate is created once and cached, and ChangeSetting applies it.
        /// </summary>
        internal void ToggleHidden() => owner.ChangeSetting(flipHidden ??= FlipHidden);
        internal void FlipHidden() => folder.Hidden = !folder.Hidden;
    }
}
