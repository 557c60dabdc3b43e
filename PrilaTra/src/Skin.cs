/*
 * Holds the shell's per-window and process-wide state, and works out where each account's catalog
 * rows come from. ProviderFor builds a section directory for an account and caches it under a
 * credential hash tied to the current catalog session, with a guard that runs before every pull.
 * RecoverPlain reads an account's playlist on a background job and keeps these reads keyed by
 * account and URL. It reuses, waits on or replaces each read according to its age, requested
 * strength and refusal back-off. Other readers take those jobs' rows, notes and failures, falling
 * back to rows held by the window or its store. A cached entry counts only while its session is
 * the same object as the relay core's current catalog session, so a new session invalidates every
 * entry without clearing it.
 */
using System.Collections;
using System.Diagnostics.Metrics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PrilaTra.Core;
using LibVLCSharp.Shared;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace PrilaTra;

/// <summary>Owns shell visuals, player transport, popup dialogs, and rail navigation.</summary>
internal sealed partial class Skin
{
    /// <summary>
    /// Flag passed to keybd_event so the synthesized event is a key release rather than a press.
    /// </summary>
    const uint KeyUpFlag = 0x0002;
    const string emptyInventoryId = "galreto-no-configured-playlists";
    /// <summary>
    /// The source that the linkedKinds cache was built for; Originals clears that cache as soon as
    /// a different source object arrives.
    /// </summary>
    IEnumerable? linkedSource;
    /// <summary>
    /// Serializes appends and rotation of the folder trace file across threads in this process.
    /// </summary>
    static readonly object traceLock = new();
    /// <summary>
    /// Random per-process id written into every trace line, so lines from one run can be grouped.
    /// </summary>
    static readonly string traceRun = Guid.NewGuid().ToString("n");
    /// <summary>
    /// Title, detail text and link for each row of legal material.
    /// </summary>
    static readonly (string Title, string Detail, string Link)[] legalLinks =
    [
        ("Terms of Use", "Rules for paid access and acceptable use", "https://legal.example/terms"),
        ("Privacy Policy", "How galreto Player uses a network address", "https://legal.example/privacy"),
        ("Open-source notices", "Libraries that make playback capable", "https://legal.example/licenses"),
        ("Report a problem", "Send a line to the GALRETO legal team", "https://legal.example/report"),
    ];

    // ── Custom shell visuals ─────────────────────────────────
    System.Action<string>? catalogCommitted;
    (Grid Overlay, Action Open, Action Close) catalogOverlay;
    bool refreshSection;
    object? indexSource;
    Index? index;
    bool fromPlayer;
    Button? playerBack;
    Func<bool>? dismissCatalogTool;
    bool maintenanceRunning;
    bool manualRequested;
    bool manualNotification;
    static bool resumeManual;
    string? syncAccount;
    CancellationTokenSource? currentCatalogWork;
    int foregroundReaders;
    CancellationTokenSource? automaticSection;
    CancellationTokenSource? backgroundCatalogWork;
    string? searchLayoutCode;
    TextBox? composingSearchBox;
    ResourceDictionary? wallStyles;
    string pendingFolder = "";
    static string? handoffFolder;

    /// <summary>
    /// Fullscreen bookkeeping: the restore* fields hold the window's state, style, resize mode,
    /// sizing and bounds to return to, and their initial values describe a normal bordered,
    /// resizable 1280 × 720 window.
    /// </summary>
    bool shellFullscreen;
    bool pendingScreenFit;
    bool restoreLaunchBounds;
    static bool preferredFullscreen;   // this session's choice
    WindowState restoreState = WindowState.Normal;
    WindowStyle restoreStyle = WindowStyle.SingleBorderWindow;
    ResizeMode restoreResize = ResizeMode.CanResize;
    SizeToContent restoreSize = SizeToContent.Manual;
    Rect restoreBounds = new(100, 100, 1280, 720);
    HwndSource? shellSource;
    bool queuedViewport;

    /// <summary>
    /// Static, so every Skin instance in the process shares one device access state, starting
    /// before the first device pull.
    /// </summary>
    static DeviceAccessState deviceAccess = DeviceAccessState.PendingFirstPull;
    static Task<DeviceConfig>? deviceRefresh;
    static string? deviceCacheMac;
    static DateTimeOffset nextDeviceCheck;
    bool accessAttached;
    bool wasAccessBlocked;
    bool returnAfterDeviceCheck;

    static readonly object diagGate = new();
    /// <summary>
    /// Keyed with ordinal comparison, so keys differing only by case are separate entries.
    /// </summary>
    static readonly Dictionary<string, DateTimeOffset> retryAfter = new(StringComparer.Ordinal);
    static readonly HashSet<string> loadedWait = new(StringComparer.Ordinal);
    Action? refreshChecking;

    int favoriteHubIndex;
    object? legacyState, legacyStore;
    int favoriteAddGeneration;
    (string Profile, string Stream)? favoriteAddSource;
    string lastCinema;
    DateTime matchDay;
    bool forceFeed;
    string? pendingSearch;
    static string? handoffSearch;

    CancellationTokenSource? filterMetadataRequest;
    ResourceDictionary liveTheme;
    LivePane? browserVideo;
    bool fullFromBrowser;

    Tile returningPreview; Exception? proofPinError;
    bool parentAdmin;
    Action? cancelPin;
    /// <summary>
    /// Static, so the PIN failure count and the next-allowed tick survive across Skin instances in
    /// the process.
    /// </summary>
    static int pinFails;
    static long pinNext;

    static LiveReturn? returning;
    static PatternHost? pattern;

    TuneObservation? activeTune;
    TextBlock? idleMessage;
    TextBlock? streamStatus;
    static readonly object tuneLogLock = new();
    static readonly string tuneTag;
    static readonly string tuneSession;

    // ── Player menus (audio, subs, rate, channels, episodes, MORE) ──
    Window? toolsWindow;
    StackPanel? toolsBody;
    Border? toolsSheet;
    TextBlock? toolsHeading;
    Button? moreSwitch;
    Visibility? transportBeforeTools;
    ResourceDictionary playerTheme;

    DockPanel? stockActions;
    Visibility stockBefore;
    UniformGrid? galretoActions;
    TextBlock timeLabel; Button pictureSwitch, optionsSwitch, playSwitch, back10, next10, prevItem, nextItem;

    /// <summary>
    /// Starts empty rather than null, so readers can enumerate it before anything is queued.
    /// </summary>
    IReadOnlyList<Tile> playOrder = Array.Empty<Tile>();
    object? observed;
    object? observedMedia;
    bool delaySet;
    bool audioSet;
    bool subtitleSet;
    DateTime playbackSeen;
    ChannelSound? sessionSound;
    object? keyedItem;
    object? keyedGateway;
    Grid? barShell;
    TextBlock? barTitle;
    Border recordingStrip;
    Visibility recordBefore;
    Border controlsFrame;

    VideoLayout? appliedLayout;
    object? sizedMedia;
    string sessionSize;

    // Icons of the playlist sections, in the order of Sections (live, movies, series, replays,
    // check, guide, recordings); the favourites hub reads the first three for Live, Movie and Series.
    static readonly string[] hubPaths = ["M3 7h18v12H3Z M8 3l4 4l4-4", "M4 4h16v16H4Z M8 4v16 M16 4v16 M4 9h4 M4 15h4 M16 9h4 M16 15h4",
        "M6 8h14v12H6Z M3 5h14 M3 5v12", "M4 12a8 8 0 1 0 2.3-5.7 M4 4v4h4 M12 8v4l3 2", "M3 12h4l2-5l4 10l2-5h6",
        "M3 5h18v14H3Z M3 9h18 M9 9v10 M15 9v10", "M12 4a8 8 0 1 0 0 16a8 8 0 1 0 0-16Z M12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6Z"];

    static readonly SemaphoreSlim providerSync;
    int recentTab;
    static (string, string, int)? pendingRecent;

    Action? dismissVpnLog;
    RelayHost.Candidate? pendingVpn;
    RelayAttemptReport? lastVpnAttempt;
    long vpnAttemptGeneration;

    ResourceDictionary settingsStyles;
    Tile? replayChannel;
    SearchReturnPoint? pendingSearchOpen;
    SearchReturnPoint? readySearchReturn;

    // The Settings switch's tabs, in rail order; account and legal material come last. The names
    // are the ones the self-test clicks (Skin.ShellRouteChecks.cs) and the empty Categories row names (Skin.SettingsFrameAndAccountForm.cs).
    static readonly (string Tab, string Name)[] settingTabs = [("setup", "Setup"), ("player", "Subtitle"), ("parental", "Parental Control"),
        ("categories", "Category"), ("favorite", "Favorite"), ("fast", "App Faster"), ("cache", "Clear Cache"), ("vpn", "VPN"), ("accounts", "Account & Legal")];

    // Stroke icons on a 24 × 24 canvas, by the keys SettingSymbol is given; "setup" is the fallback.
    static readonly Dictionary<string, string> SettingsPaths = new()
    {
        ["setup"] = "M12 8a4 4 0 1 0 0 8a4 4 0 1 0 0-8Z M12 2v3 M12 19v3 M2 12h3 M19 12h3 M5 5l2 2 M17 17l2 2 M5 19l2-2 M17 7l2-2",
        ["close"] = "M6 6L18 18 M18 6L6 18", ["globe"] = "M12 3a9 9 0 1 0 0 18a9 9 0 1 0 0-18Z M3 12h18 M12 3c3 3 3 15 0 18 M12 3c-3 3-3 15 0 18",
        ["play"] = "M8 5L19 12L8 19Z", ["player"] = "M8 5L19 12L8 19Z", ["speed"] = "M4 17a8 8 0 1 1 16 0 M12 17l4-6",
        ["shield"] = "M12 3L20 6v6c0 5-4 8-8 9c-4-1-8-4-8-9V6Z", ["parental"] = "M12 3L20 6v6c0 5-4 8-8 9c-4-1-8-4-8-9V6Z",
        ["categories"] = "M4 5h16 M4 12h16 M4 19h16", ["favorite"] = "M12 20l-7-7a4.5 4.5 0 0 1 7-5.5a4.5 4.5 0 0 1 7 5.5Z",
        ["cache"] = "M5 7h14 M9 7V4h6v3 M7 7l1 13h8l1-13", ["vpn"] = "M7 11V8a5 5 0 0 1 10 0v3 M5 11h14v10H5Z",
        ["accounts"] = "M12 4a4 4 0 1 0 0 8a4 4 0 1 0 0-8Z M4 21c1-5 15-5 16 0", ["add"] = "M12 5v14 M5 12h14",
        ["up"] = "M6 15l6-6l6 6", ["down"] = "M6 9l6 6l6-6", ["pin"] = "M12 21c0 0-6-6-6-11a6 6 0 0 1 12 0c0 5-6 11-6 11Z",
        ["unlink"] = "M9 15l-2 2a3 3 0 0 1-4-4l2-2 M15 9l2-2a3 3 0 0 1 4 4l-2 2 M4 4l16 16",
    };

    static readonly string[] FarsiTabs = { "Audio Preference", "Local Playback", "Live Channels",
        "Video Profiles", "Video Quality", "Picture in picture", "Channel List", "Local Player" };

    static Place[]? handoff;
    CancellationTokenSource? pageRequest;

    // The playlist hub's sections: the key Browse opens and the card's label.
    static readonly (string Key, string Value)[] Sections =
    [
        ("live", "LIVE TV"),
        ("movies", "MOVIES"),
        ("series", "SERIES"),
        ("replays", "REPLAYS"),
        ("check", "AI CHECK"),
        // ExitToFilter opens the guide window and the recordings page for these two keys.
        ("guide", "GUIDE"),
        ("recordings", "RECORDINGS"),
    ];

    static string? acceptedSwitch;
    int browseSerial;
    Func<bool>? refreshCatalogHere;
    Action? refreshVpnHere;

    bool forceTitleFacts, forceCinemaFacts;

    readonly Window window;
    readonly bool login;
    readonly Grid root;
    readonly Thickness margin;
    readonly Home home;
    MenuItem? homeMenu;
    Button? back;
    bool onHome;
    bool initialSettings;
    string? featuredProfileId;
    static string? pendingRoute;
    static string? selectOnDialog;
    static bool enteringFromLogin;
    object? lastHomeChannels;
    static int announced;

    Grid? sourceSurface;
    Action? sourceClose;
    Action? sourceRefresh;
    Func<bool>? sourceDismissChild;
    static readonly Dictionary<string, PortalSession> portals = new();
    (SectionDirectory, LiveLogin)? proofFolders;
    Action? closeVodPrompt;
    bool openingTile;

    /// <summary>
    /// Win32 imports for monitor and window geometry, message sending, cursor placement and
    /// synthesized keyboard and mouse input.
    /// </summary>
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint monitor, ref MonitorData info);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out ScreenRect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern uint GetMessagePos();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint SendMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint hwnd, out ScreenRect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint hwnd, ref WinPoint point);
    /// <summary>
    /// Binds SendMessageW by exact name, giving a second signature for the same entry point
    /// alongside SendMessage.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)] static extern nint SendWheelMessage(nint hwnd, uint msg, nint wp, nint lp);
    [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out TestPoint point);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(TestPoint point);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint x, uint y, uint data, nuint info);

    /// <summary>
    /// Returns the ChannelLinks for one media kind of a source, building it on first request; the
    /// cancellation token of the call that creates an entry is the one it keeps, and later calls
    /// with other tokens get the existing instance.
    /// </summary>
    ChannelLinks? Originals(IEnumerable? source, string media, CancellationToken ct)
    {
        // A null source returns null without touching or clearing the cache.
        if (source == null) return null;
        // Locking linkedKinds guards both the dictionary and linkedSource, so a source switch and
        // a lookup cannot interleave.
        lock (linkedKinds)
        {
            // Compared by reference: an equal but different collection still resets every cached
            // kind.
            if (!ReferenceEquals(linkedSource, source))
            {
                linkedSource = source;
                linkedKinds.Clear();
            }
            if (!linkedKinds.TryGetValue(media, out var links))
                linkedKinds[media] = links = new ChannelLinks(source, media, ct);
            return links;
        }
    }

    /// <summary>
    /// Runs RequireStreamStatus on the window's dispatcher; Unwrap makes the await wait for the
    /// guard's own task to finish, not just for the dispatcher to start it.
    /// </summary>
    async Task GuardCatalogPull(string id, string identity, CancellationToken ct)
    {
        Func<Task> guard = () => RequireStreamStatus(id, identity, ct);
        // RequireStreamStatus runs on the UI thread, dispatching to it from background pulls.
        if (window.Dispatcher.CheckAccess()) await guard();
        else await window.Dispatcher.InvokeAsync(guard, DispatcherPriority.Normal, ct).Task.Unwrap();
    }

    (SectionDirectory, LiveLogin)? ProviderFor(string account)
    {
        // Returns the account's provider, or null when no login can be formed. The smoke-test
        // shortcut applies only when preset folders exist, the smoke variable is "1" and the
        // account is the one fixed id.
        if (proofFolders is { } proof && Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") == "1" && account == "8f2c433fe7f445fb8962af6d04458576")
            return proof;
        // A portal directory built from the account's settings takes precedence over any playlist
        // or server login.
        if (PortalDirectory(account, Prop(Account(account), "Settings")) is { } portal) return portal;
        LiveLogin? live;
        // With a relay core the login comes from the gateway; otherwise it is built from the
        // M3uUrl, ServerUrl, Username and Password settings.
        if (RelayHost.Core != null)
            live = RelayHost.Gateway?.SectionLogin(account);
        else
        {
            var settings = Prop(Account(account), "Settings");
            live = LiveLogin.From(Txt(settings, "M3uUrl"), Txt(settings, "ServerUrl"), Txt(settings, "Username"), Txt(settings, "Password"));
        }
        // Without a login nothing is cached, so the next call tries again.
        if (live == null) return null;
        // Data root precedence: the relay's original root, then the data-root environment
        // variable, then the local application data folder.
        var dataRoot = RelayHost.Original ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Hashing account, server, user and password joined by "|" gives a new cache slot whenever
        // any credential changes, and the key carries no plain credentials.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account + "|" + live.Server?.ToString() + "|" + live.User + "|" + live.Pass)));
        var core = RelayHost.Core;
        var session = core?.CatalogSession;
        var routeLife = RelayHost.TrafficLifetime;
        // In direct mode core and session are both null, and ReferenceEquals(null, null) is true,
        // so direct entries always match; with a core, only an entry made under the same session
        // object is reused.
        if ((core == null || session != null) && catalogs.TryGetValue(key, out var cached) && ReferenceEquals(cached.Item1, session))
            return cached.Item2;
        // Resolved once here, so every pull through this provider checks status against the same
        // identity.
        var identity = StatusRoute(account).Identity;
        // The guard below runs before each pull: it waits on a pending connection if the core is
        // disconnected, fails if still disconnected, honours the route and session lifetimes, then
        // checks stream status on the UI thread.
        var provider = (SectionDirectory.Direct(dataRoot, account, live, RelayHost.Gateway?.CacheScope(account), async token =>
        {
            if (core != null && !core.Connected)
            {
                if (core.Pending is { } pending) await pending.WaitAsync(token);
                if (!core.Connected) throw new IOException("Protected route paused");
            }
            routeLife.ThrowIfCancellationRequested();
            session?.Lifetime.Token.ThrowIfCancellationRequested();
            await GuardCatalogPull(account, identity, token);
        }, session?.Lifetime.Token ?? routeLife), live);
        // Mirrors the lookup rule: with a core but no session, the provider is returned but not
        // cached.
        if (core == null || session != null)
            catalogs[key] = (session, provider);
        return provider;
    }

    /// <summary>
    /// 64 hex characters from SHA-256 of id and URL, so one account with a changed playlist URL
    /// gets a separate read entry.
    /// </summary>
    static string PlaylistKey(string id, string url) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "|" + url)));

    /// <summary>
    /// Returns the stored read for the account's current URL, or null when there is no URL, the
    /// core has no catalog session, or the read belongs to another session.
    /// </summary>
    PlaylistRead? CurrentRead(string id)
    {
        var url = Txt(Prop(Account(id), "Settings"), "M3uUrl");
        if (url == "") return null;
        var core = RelayHost.Core;
        var session = core?.CatalogSession;
        if (core != null && session == null) return null;
        var read = plainReads.GetValueOrDefault(PlaylistKey(id, url));
        return read == null || !ReferenceEquals(read.Session, session) ? null : read;
    }

    /// <summary>
    /// A finished job's items, otherwise the rows carried over from before the refresh; those also
    /// stand in while a job runs or after it fails.
    /// </summary>
    static IEnumerable? Successful(PlaylistRead? read) =>
        read?.Job.IsCompletedSuccessfully == true ? read.Job.Result.Items : read?.Previous;

    /// <summary>
    /// Gets an account's playlist rows, starting a new background read only when none can be
    /// reused. A weaker running read is awaited and then retried, a hard refusal inside its
    /// back-off is rethrown, and browse callers may get partial rows first. Ordinary failures fall
    /// back to the previous rows.
    /// </summary>
    async Task<IEnumerable?> RecoverPlain(string id, CancellationToken ct, bool force = false, bool additionsOnly = false, CancellationToken owner = default, bool browse = false)
    {
        var settings = Prop(Account(id), "Settings");
        var url = Txt(settings, "M3uUrl");
        // Accounts without a URL, or whose URL is a portal marker, have no plain playlist.
        if (url == "" || StalkerPortal.IsMarker(url)) return null;
        var core = RelayHost.Core;
        // Through a relay, the URL must begin with the gateway origin followed by "/", so a URL
        // that only shares the origin text is refused.
        if (core != null && (RelayHost.Gateway == null || !url.StartsWith(RelayHost.Gateway.Origin + "/", StringComparison.Ordinal)))
            throw new IOException("Protected route unavailable");
        var routeLifetime = RelayHost.TrafficLifetime;
        // Only waits for a pending connection when there is no session yet; an existing session is
        // used as is.
        if (core != null && core.CatalogSession == null && core.Pending is { } pending)
            await pending.WaitAsync(ct);
        var session = core?.CatalogSession;
        routeLifetime.ThrowIfCancellationRequested();
        if (core != null && session == null) throw new IOException("Protected route paused");
        PlaylistRead? entry = null;
        if (browse) PublishBrowseRows(id, entry);
        var key = PlaylistKey(id, url);
        var now = DateTime.UtcNow;
        plainReads.TryGetValue(key, out entry);
        if (entry != null && !ReferenceEquals(entry.Session, session)) entry = null;
        // Strength ranks requests: 0 for a normal read, 1 for a forced read of additions only, 2
        // for a full forced read.
        var strength = force ? additionsOnly ? 1 : 2 : 0;
        // A stronger request never rides on a weaker running read: it waits for that job, ignores
        // its outcome unless cancelled, and recurses, now finding the job completed.
        if (entry?.Job is { IsCompleted: false } && entry.Strength < strength)
        {
            try { await entry.Job.WaitAsync(ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            ct.ThrowIfCancellationRequested();
            return await RecoverPlain(id, ct, force, additionsOnly, owner, browse);
        }
        var failure = entry?.Job.Exception;
        // A hard refusal is rethrown without a new request until its back-off has passed since the
        // read began.
        if (failure != null && SectionDirectory.HardRefusal(failure) && now - entry!.At < SectionDirectory.Backoff(failure))
            throw failure.GetBaseException();
        // Example: an online successful read from 20 minutes ago is reused, while an offline or
        // failed one from 40 seconds ago is replaced; a clock that moved backwards (now before At)
        // also forces a new read.
        if (entry == null || entry.Job.IsCompleted && (force || now < entry.At || now - entry.At >
            (entry.Job.IsCompletedSuccessfully && entry.Job.Result.Offline == null ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(30))))
        {
            var routeLife = RelayHost.TrafficLifetime;
            var channel = NativeChannel;
            var identity = StatusRoute(id).Identity;
            var service = channel.Assembly.GetType("PrilaTra.Core.PlaylistService", true)!;
            // After a hard refusal the earlier rows are dropped rather than carried into the new
            // read.
            var denied = entry?.Job.Exception is { } refused && SectionDirectory.HardRefusal(refused);
            var previous = denied ? null : Successful(entry);
            // The last successful result's entity tag is handed to ReadPlaylist with the previous
            // rows.
            var validator = entry?.Job is { IsCompletedSuccessfully: true } done ? done.Result.EntityTag : null;
            var available = new BrowsePublication();
            if (previous != null) available.Offer(previous);
            // A disk snapshot is used only in direct mode; relay reads get none.
            var disk = core == null ? new PlainSnapshot(BoxSource.ResolveRoot(), key, channel) : null;
            // Evicts the oldest completed read once six are held and a new key arrives; if every
            // held read is still running, nothing is removed and the count grows past six.
            if (entry == null && plainReads.Count >= 6)
            {
                var oldest = plainReads.Where(p => p.Value.Job.IsCompleted).OrderBy(p => p.Value.At).FirstOrDefault();
                if (oldest.Key != null) plainReads.Remove(oldest.Key);
            }
            // The read runs on the thread pool with this caller's token, so cancelling the first
            // caller cancels the shared job.
            var job = Task.Run(() => ReadPlaylist(id, url, session, identity, service, denied, previous, validator, available, disk, force, additionsOnly, routeLife, ct));
            // Touching the exception marks a fault as observed even when no caller awaits the job.
            job.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            // At is the start time, so staleness and back-off both count from when the read began.
            plainReads[key] = entry = new PlaylistRead(now, job, previous, strength, available, session);
        }
        if (browse && !force)
        {
            // WhenAny returns on either the finished job or the first browse rows, and does not
            // throw if the job fails.
            if (!entry.Job.IsCompleted)
                await Task.WhenAny(entry.Job, entry.Browse.Ready.Task).WaitAsync(ct);
            PublishBrowseRows(id, entry);
            if (entry.Job.IsFaulted && SectionDirectory.HardRefusal(entry.Job.Exception!))
                throw entry.Job.Exception!.GetBaseException();
            // While the job still runs, partial rows are returned and a single reconciliation is
            // scheduled for when it ends.
            if (!entry.Job.IsCompleted && entry.Browse.Rows is { } browsed)
            {
                if (!entry.Browse.ReconciliationScheduled)
                {
                    entry.Browse.ReconciliationScheduled = true;
                    ReconcileBrowseRows(id, entry, owner);
                }
                return browsed;
            }
        }
        try
        {
            var rows = await entry.Job.WaitAsync(ct);
            FinishPlainRead(id, entry);
            entry.Browse.Rows = null;
            // Drops the held previous rows once fresh ones exist, but only if this entry is still
            // the stored one, so a newer read is never overwritten.
            if (entry.Previous != null && ReferenceEquals(plainReads.GetValueOrDefault(key), entry))
                plainReads[key] = entry with { Previous = null };
            if (browse) PublishBrowseRows(id, entry);
            // Favourites are reconciled only for changed online results: inline for normal reads,
            // scheduled once for browse reads.
            if (rows.Changed && rows.Offline == null)
            {
                if (!browse) await ReconcilePublishedFavorites(id, rows.Items, ct);
                else if (!entry.Browse.ReconciliationScheduled)
                {
                    entry.Browse.ReconciliationScheduled = true;
                    ReconcileBrowseRows(id, entry, owner);
                }
            }
            return rows.Items;
        }
        catch (Exception error) when (!ct.IsCancellationRequested && SectionDirectory.HardRefusal(error))
        {
            // Restamps the entry so the refusal's back-off counts from now and no old rows
            // survive, then rethrows.
            if (ReferenceEquals(plainReads.GetValueOrDefault(key), entry))
                plainReads[key] = entry with { At = DateTime.UtcNow, Previous = null };
            throw;
        }
        catch (Exception) when (!ct.IsCancellationRequested && entry.Previous != null)
        {
            FinishPlainRead(id, entry);
            if (browse) PublishBrowseRows(id, entry);
            return entry.Previous;
        }
    }

    /// <summary>
    /// True only when no rows and no hard refusal are held and an export is possible: the gateway
    /// decides through a relay, otherwise the URL must be a standard export without a disk
    /// snapshot.
    /// </summary>
    bool TryScopedExport(string id, string url)
    {
        var read = CurrentRead(id);
        if (Successful(read) != null || read?.Job.Exception is { } failure && SectionDirectory.HardRefusal(failure))
            return false;
        if (RelayHost.Core != null) return RelayHost.Gateway?.StandardCatalogExport(id) ?? false;
        if (!LiveLogin.StandardExport(url)) return false;
        return !new PlainSnapshot(BoxSource.ResolveRoot(), PlaylistKey(id, url), NativeChannel).Exists;
    }

    /// <summary>
    /// Rows a browse view may show right now: restricted or hidden accounts raise a 403 error, a
    /// hard refusal rethrows until its back-off ends and then yields null, and otherwise the
    /// current read's rows.
    /// </summary>
    IEnumerable? PublishedForBrowse(string id)
    {
        var read = CurrentRead(id);
        if (Account(id) == null || options.HiddenProfiles.Contains(id) || KnownRestricted(id))
            throw new HttpRequestException("Playlist account restricted", null, HttpStatusCode.Forbidden);
        var failure = read?.Job.Exception;
        if (failure != null && SectionDirectory.HardRefusal(failure))
        {
            if (DateTime.UtcNow - read!.At < SectionDirectory.Backoff(failure)) throw failure.GetBaseException();
            return null;
        }
        return Successful(read);
    }

    /// <summary>
    /// Falls back to the window's local rows when no read has produced rows.
    /// </summary>
    IEnumerable? OriginalRows(string id) => Successful(CurrentRead(id)) ?? LocalRows(id);

    /// <summary>
    /// Checks in order: a successful but offline result, a cancelled job, a failed job; each gives
    /// a saved-playlist note, otherwise the caller's note is returned.
    /// </summary>
    string PlaylistNote(string id, string note)
    {
        var job = CurrentRead(id)?.Job;
        if (job is { IsCompletedSuccessfully: true, Result.Offline: { } offline })
            return "Saved playlist · " + SectionDirectory.Summary(offline.GetBaseException());
        if (job is { IsCanceled: true }) return "Saved playlist · request timed out";
        if (job is { IsFaulted: true, Exception: { } failure })
            return "Saved playlist · " + SectionDirectory.Summary(failure.GetBaseException());
        return note;
    }

    IEnumerable? LocalRows(string account)
    {
        // Only the selected account has rows loaded in the window.
        if (account != Selected) return null;
        if (RelayHost.Gateway is { AllowsNativeRows: false }) return Successful(CurrentRead(account));
        // Reads the window's channel field by reflection and treats an empty collection as no
        // rows.
        return Field(window, "_channels") is ICollection { Count: > 0 } channels ? channels : null;
    }

    /// <summary>
    /// Prefers rows already in the window, then the gateway's read when native rows are barred,
    /// then the store's organized cache built on the thread pool.
    /// </summary>
    async Task<IEnumerable?> SavedRows(string account, CancellationToken ct)
    {
        var routeLife = RelayHost.TrafficLifetime;
        var core = RelayHost.Core;
        var session = core?.CatalogSession;
        var local = LocalRows(account);
        if (local != null) return local;
        if (RelayHost.Gateway is { AllowsNativeRows: false }) return Successful(CurrentRead(account));
        var store = Field(window, "_store");
        if (store == null) return null;
        var library = NativeHistory.Library(State, account);
        var rows = await Task.Run(() => OrganizedChannelCache(store, account, library, ct), ct);
        routeLife.ThrowIfCancellationRequested();
        // Rows are dropped if the catalog session changed during the await; in direct mode both
        // sessions are null, so the rows are kept.
        return ReferenceEquals(core?.CatalogSession, session) ? rows : null;
    }

    /// <summary>
    /// Writes a catalog stage line to the hook log and to a folder log file; the route reads DIRECT
    /// without a relay core.
    /// </summary>
    void FolderTrace(string section, string state, int count)
    {
        var line = "FOLDER_CATALOG version=1.1.48 session=" + traceRun + " section=" + section + " stage=" + state + " count=" + count + " route=" + (RelayHost.Core?.Status ?? "DIRECT");
        Hook.Log(line);
        try
        {
            lock (traceLock)
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs", "folders.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                // Past 512 KiB (524,288 bytes) the log is moved over any older copy, so at most
                // the current and one previous file remain.
                if (info.Exists && info.Length > 512 * 1024) File.Move(path, path + ".old", true);
                // Timestamps use the round-trip "o" format with the local offset.
                File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + " " + line + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Finds the channel type in the assembly of the state's account object; a missing type throws
    /// instead of returning null.
    /// </summary>
    Type NativeChannel => Prop(State, "Account").GetType().Assembly.GetType("PrilaTra.Core.Channel", true)!;
}
