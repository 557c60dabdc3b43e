/*
 * Keeps the page state of a partial Skin class and moves the user between pages held in a trail of
 * Place values. The constructor wires the home surface's callbacks. HandleDesktopCommand and
 * ExitToFilter turn window commands and home keys into Place entries. DrawPage rebuilds the view
 * for trail.Now and hands it to home.Surface. RefreshHere throttles footer taps and picks a
 * refresh that fits the current page. Small reflection helpers read properties, fields and methods
 * by name from objects, including the window's store used by SaveNative.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;using System.ComponentModel;using System.Collections.Specialized;using System.Threading;using System.Diagnostics;
using System.Windows.Threading;

namespace PrilaTra;

sealed partial class Skin
{
    readonly Dictionary<string, ChannelLinks> linkedKinds = new();
    readonly Dictionary<string, (RelayCore.Session Value, (SectionDirectory Catalog, LiveLogin Login) Data)> catalogs = new();
    readonly Dictionary<string, PlaylistRead> plainReads = new();
    readonly List<NetworkSample> networkSamples = new();
    readonly List<PlaybackReading> playedEvidence = new();
    readonly Dictionary<Place, CursorState> positions = new();
    readonly ExportSectionCache exportSections = new();
    readonly Dictionary<string, PlainSnapshot.SectionRows> diskSections = new();
    string diskScope = "";
    string indexKind = "";
    string indexId = "";
    readonly CancellationTokenSource maintenanceLife = new();
    readonly DispatcherTimer maintenanceTimer = new(DispatcherPriority.Background);
    /// <summary>
    /// Keys are compared ordinally, so keys that differ only in case or culture stay separate
    /// entries.
    /// </summary>
    readonly Dictionary<string, CatalogCoverage> coverage = new(StringComparer.Ordinal);
    readonly CatalogIdleBudget catalogBudget = new();
    readonly Dictionary<string, VodSelection> vodSelections = new();
    readonly DispatcherTimer accessExpiryTimer = new(DispatcherPriority.Background);
    readonly Dictionary<string, PlaylistCheckResult> lastCheck = new();
    /// <summary>
    /// The Guid in "N" format (32 hex digits, no hyphens) gives each Skin instance its own temp
    /// path name.
    /// </summary>
    readonly string captionTemp = Path.Combine(Path.GetTempPath(), "GalretoText-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, (string Item, int Cursor)> favoriteItemCursor = new();
    readonly Dictionary<string, int> favoriteFolderCursor = new();
    readonly Dictionary<string, FavoriteShelf> shelves = [];
    readonly HashSet<string> favoriteGrants = [];
    /// <summary>
    /// Weak references let the listed playlists be collected even while their keys stay in this
    /// dictionary.
    /// </summary>
    readonly Dictionary<string, WeakReference<System.Collections.IEnumerable>> reconciledPlaylists = [];
    string matchLeague = "PL";
    readonly Dictionary<string, Listing> details = new();
    readonly CatalogIdleBudget playbackPressure = new();
    readonly Dictionary<string, string> playedArt = new();
    readonly Dictionary<string, (DateTime Expires, List<ProtectedRecent> Rows)> protectedBooks = [];
    readonly HashSet<string> folderGrants = [], channelGrants = [];
    string parentVisit = "";
    readonly MediaStyleHook styleHook = new();
    string toolsTab = "tracks", toolsSig = "";
    readonly Dictionary<string, Action> toolCommands = [];
    int playIndex = -1;
    readonly DispatcherTimer trackClock = new() { Interval = TimeSpan.FromMilliseconds(450) };
    string soundKey = "", playerMessage = "", sessionSoundKey = "", keyedAccount = "";
    string itemKey = "", pictureScope = "content";
    readonly Dictionary<int, (string Account, string Key, int Index)> recentCursor = new();
    string directVpnNote = "";
    readonly Dictionary<(Place Place, string Name), SearchSurfaceMemory> searchMemory = [];
    readonly Dictionary<Place, SearchReturnPoint> searchDetailReturns = [];
    readonly HashSet<string> reload = new();
    readonly Trail trail = new();
    Options options = new();
    readonly HashSet<string> unlocked = new();
    /// <summary>
    /// Starting at -10000 makes the first tap pass both throttles: TickCount64 minus -10000 is at
    /// least 10000, above both 650 and 4000.
    /// </summary>
    long lastFooterTap = -10000, lastHomeHeroRefresh = -10000;
    readonly Dictionary<string, long> heavyRefresh = new(StringComparer.Ordinal);
    readonly Dictionary<UIElement, Visibility> hidden = new();
    Dictionary<string, HistoryEntry> recentTargets = new();
    /// <summary>
    /// Stopped by the Closing desktop command along with the other background work.
    /// </summary>
    readonly DispatcherTimer snapshotRefresh = new() { Interval = TimeSpan.FromSeconds(2) };
    string snapshot = "";
    readonly Dictionary<string, SourceObservation> mediaResults = [];
    readonly Dictionary<string, DateTimeOffset> nextSource = [], nextPlaylist = [];

    /// <summary>
    /// The window's Content must be a Grid, or the cast below throws InvalidCastException.
    /// </summary>
    internal Skin(Window w, bool isLogin)
    {
        window = w;
        login = isLogin;
        root = (Grid)w.Content;
        margin = root.Margin;
        home = new();
        home.AccountRoute = StatusRoute;
        home.Action = Route;
        // The tapped item is stored in details under the same key that becomes the detail Place's
        // id, and pendingRecent is cleared before entering that page.
        home.HeroOpen = (section, item) =>
        {
            pendingRecent = null;
            var detailKey = "boxoffice:" + section.Key + ":home/" + item.TitleId;
            details[detailKey] = item;
            Enter(new("detail", detailKey));
        };
    }

    /// <summary>
    /// Reads a public property by name via reflection; a null object or a missing property yields
    /// null.
    /// </summary>
    static object? Prop(object? o, string n) => o?.GetType().GetProperty(n)?.GetValue(o);
    /// <summary>
    /// Only non-public instance fields are searched; a null object or a missing field yields null.
    /// </summary>
    static object? Field(object? o, string n) =>
        o?.GetType().GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(o);
    static string Txt(object? o, string n) => Prop(o, n)?.ToString() ?? "";
    /// <summary>
    /// A null or non-enumerable value gives an empty sequence, not an exception.
    /// </summary>
    static IEnumerable<object> Items(object? a) => a is System.Collections.IEnumerable e ? e.Cast<object>() : [];
    object? State => Host.Profile;

    /// <summary>
    /// Commands with no case here are ignored.
    /// </summary>
    void HandleDesktopCommand(DesktopCommand command)
    {
        switch (command)
        {
            case DesktopCommand.CapturePlaybackPreferences:
                CapturePlaybackPreferences();
                return;
            case DesktopCommand.Closing:
                // On close, device access, catalog maintenance, the snapshot timer and tools are
                // stopped, and any in-flight page load is cancelled through its token.
                StopDeviceAccess();
                StopCatalogMaintenance();
                snapshotRefresh.Stop();
                StopTools(false);
                pageRequest?.Cancel();
                return;
            case DesktopCommand.Accounts:
                if (fromPlayer) LeavePlayer();
                Route("accounts", "");
                return;
            case DesktopCommand.Back:
                // Back first leaves the player if it was opened from one. Otherwise it steps back
                // in history from home, or returns to home from any other page.
                if (fromPlayer) { LeavePlayer(); return; }
                if (onHome) { GoBack(); return; }
                BackToHome();
                return;
            case DesktopCommand.FavoriteFolders:
                var playing = PlayingItem;
                // The favorite picker opens only when something is playing and ContentAccess
                // allows it for the selected account and the item's Group.
                if (playing is not null && ContentAccess(Selected, playing, Txt(playing, "Group"))) OpenFavoritePicker(playing, null);
                return;
        }
    }

    /// <summary>
    /// Maps a home key to the page to enter for the Selected account. Keys with no branch end at
    /// ShowHome.
    /// </summary>
    void ExitToFilter(string key, string card)
    {
        if (!login && key == "guide") { OpenGuide(Selected); return; }
        // Recordings need Access and, when a PIN hash is set, a successful AskPin. An empty
        // PinHash skips the prompt.
        if (!login && key == "recordings") { if (Access(Selected) && (options.PinHash.Length == 0 || AskPin())) Enter(new Place("recordings", Selected)); return; }
        if (!login && key == "recent-play") { ResumeHistorySelection(); return; }
        if (!login && key is "live" or "card" or "movies" or "series" or "recent" or "replays" or "favorites")
        {
            // Remove returns true only when Selected was marked, so the mark is used once. The
            // retry runs here only for card, recent and favorites.
            if (reload.Remove(Selected) && key is not "live" and not "movies" and not "series" and not "replays") MenuClick("Retry provider / update playlist");
            // The card key opens the catalog on its recent tab.
            var catalogHere = new Place("catalog", Selected, key == "card" ? "recent" : key);
            var saved = Position(catalogHere);
            if (key == "favorites")
            {
                // pendingFolder is taken and cleared before it is parsed, so a stale folder can't
                // carry over to a later visit.
                var folder = pendingFolder;
                pendingFolder = null;
                // An unparsable folder falls back to the favorites tab of collections.
                if (!FavoriteShelf.Parse(folder, out var scope, out var ordinal)) { Enter(new("collections", "", "favorites")); return; }
                if (!Access(Selected) || !FavoriteAccess(Selected, Shelf(Selected).Folder(scope, ordinal), false)) { ShowHome(); return; }
                Enter(new("favorite-items", Selected, folder));
                return;
            }
            // A pending search replaces the saved query and resets page, group and rule for that
            // catalog. It is then cleared so it is applied only once.
            if (pendingSearch is not null) { saved.Query = pendingSearch; saved.Page = 0; saved.Group = ""; saved.Rule = new("", 0, false, false, false, "Default", 0); pendingSearch = null; }
            Enter(catalogHere);
            return;
        }
        // The branches from here are reached in login mode, or for keys not handled above.
        if (key == "library" && !login) { Enter(new("playlist", Selected)); return; }
        if (reload.Remove(Selected) && !login) MenuClick("Retry provider / update playlist");
        // Outside login mode, replays was already handled above, so this line only runs during
        // login.
        if (key == "replays") { Enter(new("catalog", Selected, "replays")); return; }
        if (key == "check") { Enter(new("check", Selected)); return; }
        ShowHome();
    }

    /// <summary>
    /// Called whenever the page changes. It must run before the new page's builder, because it
    /// clears the refresh and dismiss hooks that the builder may set again.
    /// </summary>
    void DrawPage()
    {
        dismissCatalogTool = null;
        refreshCatalogHere = null;
        refreshVpnHere = null;
        // Cancelling and disposing the previous source signals work still running for the last
        // page to stop. The new token is passed to every page builder that loads data.
        pageRequest?.Cancel();
        pageRequest?.Dispose();
        pageRequest = new();
        var request = pageRequest.Token;
        home.ApplyOptions(options);
        var p = trail.Now;
        ParentPageTransition(p);
        // favoriteGrants is emptied once the trail holds no favorites page (collections on its
        // favorites tab, the favorite items, library or folder pages, or settings-favorites) and
        // the current page isn't favorite-folders.
        if (!trail.Items.Any(x => x is not null && (x.Page == "collections" && x.Tab == "favorites") || x.Page is "favorite-items" or "favorite-library" or "favorite-folder" or "settings-favorites") && p.Page != "favorite-folders") favoriteGrants.Clear();
        // Home is drawn by the surface itself, with no view.
        if (p.Page == "home") { home.Surface(null, false, false, false); return; }
        // The replays page is redrawn as the catalog's replays tab. Any unknown page name falls
        // back to Hub.
        UIElement view = p.Page switch { "manage-playlists" => ManagePlaylistsPage(), "recordings" => RecordingsPage(p.Id), "backup" => BackupPage(), "collections" => Collections(p), "favorite-library" => FavoriteLibraryPage(p, request), "favorite-folder" => FavoriteFolderPage(p, request), "favorite-add-profiles" => FavoriteAddProfiles(p, request), "favorite-profiles" => FavoriteLibraryPage(p, request), "favorite-folders" => FavoriteFolders(p), "favorite-items" => FavoriteFolderPage(p, request), "folder-setup" => FolderSetup(p, request), "setup-choice" => SetupChoice(p.Tab), "playdefaults" => Defaults(), "catalog" or "episodes" => Catalog(p, request), "movie-detail" or "series-detail" => VodDetail(p, request), "replays" => Catalog(new("catalog", p.Id, "replays"), request), "replay-guide" => ReplayGuide(p, request), "playlist" => Hub(p.Id), "settings" => Settings(p.Tab), "device-access" => DeviceAccessPage(request), "account-transfer" => TransferView(request), "settings-favorites" => FavoriteEditor(p), "channel-locks" => ChannelLocks(p, request), "accountform" => AccountForm(p.Id), "check" => Hub(p.Id, true), "matchday" or "boxoffice" => FeedPage(p, request), "vpn" => Vpn(), "detail" => Detail(p), _ => Hub(p.Id)
        };
        // The deck layout is used for VOD detail pages and for the catalog's live, movies and
        // series tabs.
        var deck = p is { Page: "movie-detail" or "series-detail" } || p is { Page: "catalog", Tab: "live" or "movies" or "series" };
        // Pages under settings are wrapped in the stage of the most recent settings entry in the
        // trail, using that entry's tab.
        if (UnderSettings && p.Page != "settings") view = InSettingsStage(trail.Items.Last(x => x.Page == "settings").Tab, view);
        home.Surface(view, UnderSettings || p.Page is "boxoffice" or "matchday" or "detail" or "movie-detail" or "series-detail" or "check" or "collections", p.Page == "playlist" || deck, deck);
    }

    /// <summary>
    /// The window's non-public _store field is required; if it is missing, Call receives null and
    /// throws.
    /// </summary>
    void SaveNative() => Call(Field(window, "_store")!, "Save", State);
    /// <summary>
    /// Methods are matched by name and argument count only. Single throws when no method or more
    /// than one method matches.
    /// </summary>
    static object? Call(object obj, string method, params object?[] args) =>
        obj.GetType().GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length).Invoke(obj, args);

    void RefreshHere()
    {
        // Taps are ignored off home or within 650 ms of the last accepted one. A tap at 1000 ms is
        // accepted, one at 1400 ms is ignored, and one at 1700 ms is accepted, because ignored
        // taps don't move lastFooterTap.
        if (!onHome || Environment.TickCount64 - lastFooterTap < 650) return;
        lastFooterTap = Environment.TickCount64;
        // Catalog maintenance runs on every accepted tap, before any page-specific refresh gets
        // the chance to return.
        ManualCatalogMaintenance();
        if (RefreshSourceSurface()) return;
        var p = trail.Now;
        if (p.Page is "catalog" or "episodes")
        {
            // The catalog hook returns true only when it started a refresh itself. Otherwise the
            // code falls through to the general redraw below.
            if (refreshCatalogHere?.Invoke() == true) { home.FooterNote(L("Refreshing this list…", "در حال به\u200Cروزرسانی فهرست…")); return; }
        }
        if (refreshVpnHere is not null) { refreshVpnHere(); home.FooterNote(L("Refreshing connection status…", "در حال بررسی وضعیت اتصال…")); return; }
        // On home, statuses refresh every time, but the hero resumes at most once per 4000 ms.
        if (p.Page is "home" or "playlist") { if (p.Page == "home") { RefreshHome(true); home.UpdateVisibleStatuses(); if (Environment.TickCount64 - lastHomeHeroRefresh >= 4000) { lastHomeHeroRefresh = Environment.TickCount64; home.ResumeHero(true); } } home.FooterNote(L("Updating playlists…", "در حال به\u200Cروزرسانی پلی\u200Cلیست\u200Cها…")); return; }
        // Settings tabs for accounts, categories and favorites are redrawn only when the deck has
        // no editable TextBox or PasswordBox, so text being typed is not lost.
        if (UnderSettings) { home.RefreshIndicators(); UpdateRelayBadge(); if (p.Page == "settings" && (p.Tab is "accounts" or "categories" or "favorite") && !Logical(home.Deck).Any(v => v is PasswordBox or TextBox { IsReadOnly: false })) ShowHome(); home.FooterNote(L("Settings status refreshed", "وضعیت تنظیمات به\u200Cروز شد")); return; }
        // These flags make the next build of the page reload its data rather than reuse what it
        // already has. ShowHome then triggers that rebuild.
        if (p.Page is "boxoffice" or "matchday") forceFeed = true;
        if (p.Page == "detail") forceCinemaFacts = true;
        if (p.Page is "movie-detail" or "series-detail") forceTitleFacts = true;
        if (p.Page == "catalog")
        {
            // The catalog's section is reloaded and its index is dropped, so both are rebuilt on
            // the redraw.
            refreshSection = true;
            index = null;
        }
        ShowHome();
        home.FooterNote(L("Refreshing this view…", "در حال به\u200Cروزرسانی صفحه…"));
    }
}
