/*
 * Plays IPTV channels, films and catch-up programmes in a LibVLC video view hosted inside this WPF
 * window, and builds the whole layout in code. Each start, stop or close increments a generation
 * counter. Native player events read the generation that was started and are marshalled to the
 * dispatcher, where any event whose stamp no longer matches is dropped. Native Stop, Play and
 * disposal run one after another on a single continuation chain off the UI thread. A one-second
 * clock drives the seek bar, the go-live button, stall detection with budgeted reconnects,
 * periodic history saves and the now/next guide text. In fullscreen the transport bar moves into a
 * popup that hides after inactivity and is woken by keys or pointer movement.
 */
namespace PrilaTra.Desktop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using PrilaTra.Core;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Keys = System.Windows.Forms.Keys;
using DockStyle = System.Windows.Forms.DockStyle;

/// <summary>
/// The shell drives this window through IDesktopHost, the public methods and the ShellCommand
/// event. Almost every member expects the dispatcher thread. The exceptions are the native player
/// event handlers and the work queued with QueuePlayer.
/// </summary>
public sealed class MainWindow : Window, IDesktopHost {
    /// <summary>
    /// Wraps the channels that BuildHistoryFilterResult kept.
    /// </summary>
    internal sealed record HistoryResult(List<Channel> VisibleChannels);
    /// <summary>
    /// Token source of the one reconnect that is waiting. CancelPendingRecovery cancels and
    /// disposes it. The finally block of ScheduleLiveRecovery only disposes it when this field
    /// still points to that same instance.
    /// </summary>
    private CancellationTokenSource? pendingRecovery;
    /// <summary>
    /// userPaused and userBehindLive make LiveRecoveryEligible false. recoveryNeedsProgress stays
    /// true from the moment a reconnect is scheduled until fresh progress is seen, and that
    /// progress then clears the status text.
    /// </summary>
    private bool userPaused, userBehindLive, recoveryNeedsProgress;
    /// <summary>
    /// Used as a 0/1 flag through Volatile because the LibVLC Buffering event arrives on a native
    /// thread.
    /// </summary>
    private int liveBuffering;
    /// <summary>
    /// liveBufferEntered is the TickCount64 of the last report of an incomplete buffer.
    /// lastHealthSample is when CheckLiveHealth last sampled. Comparing the two catches buffering
    /// that started and finished between two samples.
    /// </summary>
    private long liveBufferEntered, lastHealthSample;
    /// <summary>
    /// Incremented on every cancel and every schedule. A delayed recovery compares the value it
    /// captured and gives up when they differ.
    /// </summary>
    private int recoveryEpoch;

    /// <summary>
    /// Runs on the LibVLC event thread. Events from a start that has been superseded, and
    /// non-finite cache values, are ignored. Below 99.5 percent the buffer counts as still filling.
    /// For example, Cache 40 sets the flag and stamps the time, and a later Cache 100 clears the
    /// flag but leaves the time. The next health sample still sees that buffering happened since
    /// the previous sample.
    /// </summary>
    private void ObserveLiveBuffering(object? sender, MediaPlayerBufferingEventArgs e) {
        if (Volatile.Read(ref startedGeneration) != Volatile.Read(ref generation) || !float.IsFinite(e.Cache)) return;
        if (e.Cache < 99.5f) {
            Interlocked.Exchange(ref liveBufferEntered, Environment.TickCount64);
            Volatile.Write(ref liveBuffering, 1);
            return;
        }
        Volatile.Write(ref liveBuffering, 0);
    }
    /// <summary>
    /// The epoch is bumped first, so a recovery already past its delay fails its epoch check. The
    /// field is cleared before Cancel, so the cancelled task's finally sees a different reference
    /// and leaves disposal to this method alone.
    /// </summary>
    private void CancelPendingRecovery() {
        recoveryEpoch++;
        var pending = pendingRecovery;
        pendingRecovery = null;
        if (pending is not null) { pending.Cancel(); pending.Dispose(); }
        retrying = false;
    }
    /// <summary>
    /// The stall detector and the buffering state are always reset. Only an explicit tune also
    /// resets the reconnect budget, the cache adaptation and the user flags. An automated restart
    /// therefore keeps counting attempts against the same budget.
    /// </summary>
    private void ResetLiveObservation(bool explicitTune) {
        CancelPendingRecovery();
        lastHealthSample = 0;
        liveHealth.Reset(Environment.TickCount64);
        Volatile.Write(ref liveBuffering, 0);
        Interlocked.Exchange(ref liveBufferEntered, 0);
        if (!explicitTune) return;
        liveBudget.Reset(); liveCache.Reset();
        userPaused = userBehindLive = recoveryNeedsProgress = false;
        PlaybackRecoveryStatus = "";
    }
    /// <summary>
    /// Recovery is suppressed whenever a stall could be caused by the user or the window. That
    /// covers pause, an active seek, catch-up, non-live media, a minimized or hidden surface, an
    /// open owned window and deliberate playback behind the live edge.
    /// </summary>
    private bool LiveRecoveryEligible() => !disposed && !userPaused && !_isSeeking && !_isSeekingLiveTimeshift &&
        _catchupPlayback is null && _playbackState.PlayingChannel?.MediaKind == MediaKind.Live &&
        WindowState != WindowState.Minimized && surface.IsVisible && !PlayerMenuOpen &&
        !userBehindLive;
    /// <summary>
    /// Treats the player as paused when either the user flag or the native state says so, which
    /// keeps the toggle in step with a pause coming from the engine.
    /// </summary>
    private void TogglePlaybackPause() {
        if (_playbackState.PlayingChannel is null) return;
        bool paused = userPaused || _mediaPlayer.State == VLCState.Paused;
        // Only on resume with timeshift: playback that is further behind the window end than the
        // tolerance counts as deliberate. For example, an end at 600000, a position of 590000 and
        // a tolerance of 2500 give 10000 > 2500, so userBehindLive becomes true and recovery stays
        // off.
        if (paused && timeshift is not null) userBehindLive = timeshift.Window.End - CurrentLiveMs > LiveEdgeTolerance;
        userPaused = !paused;
        // The time spent paused must not be read as a stall once playback resumes, so the pending
        // recovery is dropped and the detector is reset.
        CancelPendingRecovery();
        liveHealth.Reset(Environment.TickCount64);
        PlaybackRecoveryStatus = userPaused ? "Paused" : "";
        _mediaPlayer.SetPause(userPaused);
        status.Text = PlaybackRecoveryStatus;
    }
    /// <summary>
    /// Failures in the shell's handler are logged and swallowed, so a retune goes ahead anyway.
    /// </summary>
    private void CapturePlaybackPreferences() {
        try { ShellCommand?.Invoke(DesktopCommand.CapturePlaybackPreferences); }
        catch (Exception ex) { DesktopBootstrap.LogFailure("RECOVERY_PREFERENCES", ex); }
    }
    /// <summary>
    /// Called on every clock tick. When recovery is not allowed, or the started stream is not the
    /// current one, it drops any retry and restarts the detector's timeline. Stalls are then
    /// measured only from the moment recovery becomes allowed again.
    /// </summary>
    private void CheckLiveHealth() {
        long now = Environment.TickCount64;
        if (!LiveRecoveryEligible() || Volatile.Read(ref startedGeneration) != generation) {
            if (retrying) CancelPendingRecovery();
            liveHealth.Reset(now); lastHealthSample = now; return;
        }
        // Samples no more often than every 2000 ms, and never while a retry is waiting.
        if (retrying || now - lastHealthSample < 2000) return;
        long previous = lastHealthSample; lastHealthSample = now;

        MediaStats? stats = null;
        // Statistics are read under the session gate so the active media cannot be swapped or
        // disposed in the middle of the read. A request from another generation aborts the sample.
        lock (_tuner._gate) {
            if (_tuner._activeRequest?.Generation != generation) return;
            try {
                var activeMedia = _tuner._activeMedia;
                if (activeMedia is not null) stats = activeMedia.Statistics;
            } catch (ObjectDisposedException) { return; }
        }
        MediaStats? mediaStats = stats;
        // Casting through uint reads the native counter as unsigned 32-bit. For example, -1
        // becomes 4294967295 instead of a negative count.
        long? readBytes = mediaStats is null ? null : (long)(uint)mediaStats.Value.ReadBytes;
        // Negative frame counts are passed on as unknown (null), not as zero.
        int? decoded = mediaStats is { DecodedVideo: >= 0 } s1 ? s1.DecodedVideo : null;
        int? displayed = mediaStats is { DisplayedPictures: >= 0 } s3 ? s3.DisplayedPictures : null;
        // Buffering counts when the engine is in that state, when the flag is set, or when
        // buffering began after the previous sample.
        bool buffering = _mediaPlayer.State == VLCState.Buffering || Volatile.Read(ref liveBuffering) != 0 ||
            Volatile.Read(ref liveBufferEntered) > previous;

        // The last argument tells the detector whether any video output exists.
        var reading = new LiveHealthReading(now, _mediaPlayer.Time, readBytes, decoded, displayed, buffering, _mediaPlayer.VoutCount != 0u);
        // Any stall schedules a recovery for the current generation, with the stall's name as the
        // reason. That name later decides the progress check and the cache note.
        var stall = liveHealth.Observe(reading, true);
        if (stall != LiveStall.None) { ScheduleLiveRecovery(generation, stall.ToString()); return; }
        // After a recovery, the first fresh progress while playing clears the message and the
        // Retry button and writes a log entry.
        if (liveHealth.FreshProgress && recoveryNeedsProgress && _mediaPlayer.IsPlaying) {
            recoveryNeedsProgress = false; PlaybackRecoveryStatus = ""; status.Text = ""; retry.Visibility = Visibility.Collapsed;
            DesktopBootstrap.LogRecoveryEvent("progress-observed", generation, "None", 0, 0);
        }
    }
    /// <summary>
    /// Same gate as CheckLiveHealth. Returns null when there is no active media or it has already
    /// been disposed.
    /// </summary>
    private int? DisplayedFrames() {
        lock (_tuner._gate) {
            try { return _tuner._activeMedia?.Statistics.DisplayedPictures; } catch (ObjectDisposedException) { return null; }
        }
    }
    /// <summary>
    /// Runs on the dispatcher. In order it checks authorization, plans a delay from the budget,
    /// waits, checks every captured value again, skips the reopen if playback resumed by itself,
    /// reserves an attempt and restarts. The finally block clears the retry state only if this call
    /// still owns pendingRecovery.
    /// </summary>
    private async void ScheduleLiveRecovery(long stamp, string reason) {
        Dispatcher.VerifyAccess();
        if (stamp != generation || !LiveRecoveryEligible() || retrying) return;
        var item = _playbackState.PlayingChannel;
        // Authorization is checked before any budget is used. A refusal leaves a message and no
        // retry.
        if (CanOpenStream?.Invoke(item) != true) {
            recoveryNeedsProgress = false;
            PlaybackRecoveryStatus = "Playback is not authorized on this route."; status.Text = PlaybackRecoveryStatus; return;
        }
        recoveryNeedsProgress = true;
        // TryPlan gives the delay before the next attempt. When it refuses, recovery stops and
        // only the Retry button can start playback again.
        if (!liveBudget.TryPlan(Environment.TickCount64, _state.ReconnectAttempts, out var delay)) {
            PlaybackRecoveryStatus = "Live playback stopped. Use Retry to try again."; status.Text = PlaybackRecoveryStatus;
            retry.Visibility = Visibility.Visible; return;
        }
        // Linked to the window lifetime, so closing the window cancels the wait.
        var pending = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        pendingRecovery = pending; var token = pending.Token; int epoch = ++recoveryEpoch;
        // Account, player time and displayed frame count are captured now, so the state after the
        // delay can be compared with them.
        string account = _state.SelectedAccountId; long initialTime = _mediaPlayer.Time; int? initialFrames = DisplayedFrames();
        retrying = true;
        // Shows the next attempt over the configured limit clamped to 0..5. For example, one
        // attempt in the window with eight configured shows "2/5".
        PlaybackRecoveryStatus = $"Reconnecting live stream ({liveBudget.AttemptsInWindow + 1}/{Math.Clamp(_state.ReconnectAttempts, 0, 5)})…";
        status.Text = PlaybackRecoveryStatus; retry.Visibility = Visibility.Collapsed;
        DesktopBootstrap.LogRecoveryEvent("scheduled", stamp, reason, liveBudget.AttemptsInWindow + 1, (long)delay.TotalMilliseconds);
        try {
            await Task.Delay(delay, token); token.ThrowIfCancellationRequested();
            // A change to any of these values during the wait means the stall belonged to playback
            // that is gone, so the call returns quietly.
            if (epoch != recoveryEpoch || stamp != generation || account != _state.SelectedAccountId ||
                !ReferenceEquals(item, _playbackState.PlayingChannel) || !LiveRecoveryEligible()) return;
            // The route may have changed during the delay, so authorization is checked again.
            if (CanOpenStream?.Invoke(item) != true) {
                recoveryNeedsProgress = false;
                PlaybackRecoveryStatus = "Playback is not authorized on this route."; status.Text = PlaybackRecoveryStatus; return;
            }
            // Counts as progress if displayed frames grew (100 then 130, for example), or, when
            // the reason is not OutputStopped and there is no video output, if the player clock
            // advanced.
            int? freshFrames = DisplayedFrames();
            bool displayProgress = freshFrames is not null && initialFrames is not null && freshFrames > initialFrames;
            bool nativeProgress = reason != nameof(LiveStall.OutputStopped) && _mediaPlayer.VoutCount == 0 && _mediaPlayer.Time > initialTime;
            if (_mediaPlayer.IsPlaying && (displayProgress || nativeProgress)) {
                recoveryNeedsProgress = false; PlaybackRecoveryStatus = ""; status.Text = ""; retry.Visibility = Visibility.Collapsed;
                liveHealth.Reset(Environment.TickCount64);
                DesktopBootstrap.LogRecoveryEvent("resumed-before-retry", stamp, reason, 0, 0);
                return;
            }
            // The second budget check happens after the wait. If it refuses, the user gets the
            // Retry button.
            if (!liveBudget.TryReserve(Environment.TickCount64, _state.ReconnectAttempts, out _)) {
                PlaybackRecoveryStatus = "Live playback stopped. Use Retry to try again."; status.Text = PlaybackRecoveryStatus;
                retry.Visibility = Visibility.Visible; return;
            }
            // An input stall is recorded with the live cache policy, whose Effective value sets
            // the network caching of the next open.
            if (reason == nameof(LiveStall.InputStopped)) liveCache.NoteInputStall();
            DesktopBootstrap.LogRecoveryEvent("reopen", stamp, reason, 0, 0);
            // An automated restart passes resetRetries false, so the budget and the cache
            // adaptation carry over.
            Restart(automated: true);
        } catch (OperationCanceledException) { }
        catch (Exception ex) {
            DesktopBootstrap.LogFailure("LIVE_RECOVERY", ex);
            // A failure is only shown when its generation is still the current one.
            if (stamp == generation) { PlaybackRecoveryStatus = "Live recovery failed. Use Retry."; status.Text = PlaybackRecoveryStatus; retry.Visibility = Visibility.Visible; }
        } finally { if (ReferenceEquals(pendingRecovery, pending)) { pendingRecovery = null; retrying = false; pending.Dispose(); } }
    }
    public ConfigStore ProfileStore => _store;
    public bool IsRecording => _recordingService.ActiveCount > 0;
    public AppState Profile => _state;
    /// <summary>
    /// Route authorization supplied by the shell. Every caller checks "!= true", so a null delegate
    /// refuses playback.
    /// </summary>
    public Func<Channel?, bool>? CanOpenStream { get; set; }
    /// <summary>
    /// Commands sent to the shell: accounts, favorites, back, closing and preference capture.
    /// </summary>
    public event Action<DesktopCommand>? ShellCommand;
    private readonly LiveStallDetector liveHealth = new();
    private readonly LiveReconnectBudget liveBudget = new();
    private readonly LiveInputCache liveCache = new();
    /// <summary>
    /// Mirrored into the status text. An empty value clears it.
    /// </summary>
    public string PlaybackRecoveryStatus { get; private set; } = "";

    internal AppState _state;
    internal ConfigStore _store;
    /// <summary>
    /// Holds the active media and request under _gate. Clear returns the previous media, which is
    /// disposed only after the native Stop on the player chain.
    /// </summary>
    internal readonly PlaybackSession _tuner;
    internal readonly MediaPlayer _mediaPlayer;
    internal readonly RecordingService _recordingService;
    internal bool _isFullScreen, _isSeeking, _isSeekingLiveTimeshift;
    /// <summary>
    /// A successful catalog load assigns the same list to both fields.
    /// </summary>
    internal List<Channel> _channels = new(), _sourceChannels = new();
    internal Task? _libraryLoadTask;
    internal CancellationTokenSource? _libraryLoadCts, _seriesLoadCts, _sourceProbeCts, _epgCts, _filterCts;
    /// <summary>
    /// Bumped by ResetRoute. LoadChannelsAsync compares its captured revision before it publishes
    /// results.
    /// </summary>
    internal int _libraryLoadRequest, _libraryLoadGeneration, _seriesLoadGeneration;
    internal readonly PlaylistService _playlistService = new();
    internal readonly PlaybackState _playbackState = new();
    internal List<Channel>? _playingSeriesEpisodes;
    internal bool _skipNextProgressSave;
    internal long? _pendingResumeTimeMs;
    internal object? _offeredEndedRequest;
    internal readonly Dictionary<string, object> _preparedLibraries = new();
    internal readonly Dictionary<string, object> _accountBrowsePositions = new();
    internal ArchivePlayback? _catchupPlayback;
    internal EpgGuide? _epgGuide;
    internal Window? _multiViewWindow;
    internal readonly VideoView _videoView;
    private readonly LibVLC engine;
    /// <summary>
    /// Live timeshift buffer, created per tune when the settings and the address support it. A seek
    /// inside the window keeps the buffer and only replaces the reader.
    /// </summary>
    private LiveTimeshift? timeshift;
    private LiveTimeshift.Reader? timeshiftReader;
    /// <summary>
    /// Set once a reopen bypassed timeshift. It carries over automated restarts, and an explicit
    /// tune clears it unless the tune is itself direct.
    /// </summary>
    private bool nativeLiveInput;
    /// <summary>
    /// Tail of the native operation chain. Each QueuePlayer call continues from it, so native calls
    /// never overlap.
    /// </summary>
    private Task playerTail = Task.CompletedTask;
    /// <summary>
    /// Non-null once closing began. The Closing handler uses it to run the cleanup only once.
    /// </summary>
    private Task? shutdown;
    /// <summary>
    /// Parent of every linked token source. It is cancelled during close.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// generation moves on every start, stop and close. startedGeneration is written on the player
    /// chain just before Play. liveHistoryGeneration starts at -1, meaning no live snapshot has
    /// been queued yet.
    /// </summary>
    private long generation, startedGeneration, lastSaved, liveHistoryGeneration = -1;
    private Task? lastLiveHistorySave;
    private volatile bool disposed;
    /// <summary>
    /// updatingSeek marks programmatic slider changes so ValueChanged does not seek. retrying is
    /// true while a reconnect waits.
    /// </summary>
    private bool updatingSeek, retrying;
    /// <summary>
    /// Account id whose guide load is in guideLoad. EnsureGuide skips a second load for the same
    /// account.
    /// </summary>
    private string guideOwner = "";
    private readonly Grid native, playerGrid, idle;
    private readonly WindowsFormsHost surface;
    private readonly Border controls;
    private readonly TextBlock status, epgNow, epgNext;
    private readonly Slider seek;
    private readonly Button retry, record, stopRecording, goLive;
    private readonly Menu menu;
    private WindowState previousState;
    private WindowStyle previousStyle;
    private ResizeMode previousResize;
    private Task? guideLoad;
    private Popup? fullscreenControls;
    /// <summary>
    /// Runs only in fullscreen and drives the auto-hide of the transport bar.
    /// </summary>
    private readonly DispatcherTimer chromeClock = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// TickCount64 of the last input that revealed the controls. The hide policy measures idle time
    /// from it.
    /// </summary>
    private long chromeInput;
    private bool nativeCursorHidden;
    /// <summary>
    /// Last screen position of the pointer. A mouse event with an unchanged position does not count
    /// as activity.
    /// </summary>
    private System.Drawing.Point? chromePointer;
    /// <summary>
    /// Set by BeginPlaybackReturn. ShowControls does nothing while it is set, and
    /// AttachFullscreenTransport clears it.
    /// </summary>
    private bool leavingPlayer;
    /// <summary>
    /// Tracks a key press that only wakes the hidden fullscreen transport, so the key does not also
    /// trigger its command.
    /// </summary>
    private readonly TransportWakeGate transportWake = new();
    /// <summary>
    /// Command keys forwarded from the native view and still held. Repeats of these are dropped,
    /// and the matching KeyPress and KeyUp are swallowed.
    /// </summary>
    private readonly HashSet<Key> nativeCommandsDown = new();
    private Control? lastTransportFocus;
    /// <summary>
    /// Identifies the current wake. A deferred focus move from an older wake or a cancel sees a
    /// different value and is dropped.
    /// </summary>
    private int wakeEpoch;
    /// <summary>
    /// Loads the profile first, because the engine, the recording paths and the volume all read it.
    /// It checks the bundled runtime, creates the engine and player, builds the layout, then hooks
    /// player events and the clock. Closing is postponed until the native resources are released.
    /// </summary>
    public MainWindow() {
        Title = "PrilaTra · 1.1.48"; Width = 1280; Height = 760; MinWidth = 520; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SourceInitialized += (_, _) => DesktopBootstrap.FitStartupWindow(this);
        Background = Brushes.Black; Foreground = Brushes.White; NameScope.SetNameScope(this, new NameScope());
        _store = new ConfigStore(null); _state = _store.Load();
        string engineDirectory = Path.Combine(AppContext.BaseDirectory, "runtime", "vlc");
        // Both native libraries must be present before Core.Initialize. Without them the window
        // fails at once with a clear message.
        if (!File.Exists(Path.Combine(engineDirectory, "libvlc.dll")) ||
            !File.Exists(Path.Combine(engineDirectory, "libvlccore.dll")))
            throw new FileNotFoundException("The bundled video runtime is incomplete.");
        LibVLCSharp.Shared.Core.Initialize(engineDirectory);
        // "--stats" turns on the media statistics that CheckLiveHealth and DisplayedFrames read.
        engine = new LibVLC("--ignore-config", "--no-video-title-show", "--stats", "--no-osd");
        _mediaPlayer = new MediaPlayer(engine);
        _tuner = new PlaybackSession(_mediaPlayer);
        _recordingService = new RecordingService(engine, () => _store, () => _state.SelectedAccountId);
        _videoView = new VideoView { MediaPlayer = _mediaPlayer, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Black };
        // Native key and mouse handling is off, so input reaches the WinForms view's own handlers,
        // which forward keys to WPF.
        _mediaPlayer.EnableKeyInput = false; _mediaPlayer.EnableMouseInput = false;
        InitializeNativePlayerKeys();
        var root = new Grid(); root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        Content = root;
        menu = Named(new Menu { Background = Brushes.Black, Foreground = Brushes.White }, "AppMenu");
        var app = new MenuItem { Header = "PrilaTra" }; menu.Items.Add(app); root.Children.Add(menu);
        // Every menu action runs through Safe, so a failure is logged and shown in the status line
        // instead of escaping the click handler.
        void Item(string label, Action action) {
            var item = new System.Windows.Controls.MenuItem { Header = label };
            item.Click += (_, _) => Safe(action); app.Items.Add(item);
        }
        Item("Retry provider / update playlist", () => LoadChannelsAsync(force: true, useFavoritesOnly: false, refreshVisible: true));
        Item("Logout / Change account", () => ShellCommand?.Invoke(DesktopCommand.Accounts));
        native = new(); native.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); native.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Grid.SetRow(native, 1); root.Children.Add(native);
        Border sidebar = Named(new Border { Visibility = Visibility.Collapsed, Width = 220 }, "Sidebar");
        sidebar.Child = Named(new ListBox { Background = Brushes.Black, Foreground = Brushes.White }, "ChannelList"); native.Children.Add(sidebar);
        playerGrid = Named(new Grid(), "PlayerGrid"); playerGrid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        playerGrid.RowDefinitions.Add(new() { Height = GridLength.Auto }); Grid.SetColumn(playerGrid, 1); native.Children.Add(playerGrid);
        surface = Named(new WindowsFormsHost { Child = _videoView, Visibility = Visibility.Collapsed }, "VideoViewHost");
        playerGrid.Children.Add(surface);
        idle = Named(new Grid { Background = Brushes.Black }, "IdleBackground");
        var idleStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        idleStack.Children.Add(new Image { Width = 84, Height = 84 });
        idleStack.Children.Add(Named(new TextBlock { Text = "Choose a title to play", Foreground = Brushes.White, TextAlignment = TextAlignment.Center }, "IdleBackgroundText"));
        idle.Children.Add(idleStack); playerGrid.Children.Add(idle);
        controls = Named(new Border { Background = Brushes.Black, Padding = new(8) }, "ControlsBar"); Grid.SetRow(controls, 1); playerGrid.Children.Add(controls);
        var controlStack = new Grid(); controlStack.RowDefinitions.Add(new() { Height = GridLength.Auto }); controlStack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        controls.Child = controlStack;
        seek = new Slider { Minimum = 0, Maximum = 100, Margin = new(8), Height = 18, IsEnabled = false }; controlStack.Children.Add(seek);
        // Registered with handledEventsToo, so the press is seen even though the slider's thumb
        // handles it. A left press starts a seek and notes whether it is a timeshift seek, which
        // keeps recovery off until the seek is committed.
        seek.AddHandler(ButtonBase.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) => { if (e.ChangedButton == MouseButton.Left) { _isSeeking = true; _isSeekingLiveTimeshift = CanSeekLive; } }), true);
        // The left button release ends the drag and applies the new position.
        seek.AddHandler(UIElement.MouseUpEvent, new MouseButtonEventHandler((_, e) => {
            if (e.ChangedButton != MouseButton.Left || !_isSeeking) return; _isSeeking = false; _isSeekingLiveTimeshift = false; CommitSeek();
        }), true);
        // Losing capture with the button already up also ends the drag, so a seek is never left
        // open and recovery is not left off.
        seek.LostMouseCapture += (_, _) => {
            if (Mouse.LeftButton == MouseButtonState.Released && _isSeeking) { _isSeeking = false; _isSeekingLiveTimeshift = false; CommitSeek(); }
        };
        // Commits only keyboard-driven changes. Programmatic updates and drags are skipped because
        // they commit elsewhere.
        seek.ValueChanged += (_, _) => { if (!updatingSeek && !_isSeeking && seek.IsKeyboardFocusWithin) CommitSeek(); };
        var transport = new DockPanel(); Grid.SetRow(transport, 1); controlStack.Children.Add(transport);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; transport.Children.Add(buttons);
        // Creates a named, Safe-wrapped transport button and adds it to the button row.
        Button DefaultButton(string name, string caption, Action action, bool enabled = true) {
            var button = Named(new Button { Content = caption, Margin = new(3), Padding = new(10, 6, 10, 6), IsEnabled = enabled }, name);
            // FinishTransportWake falls back to this automation id when it picks which button gets
            // focus.
            if (name == "PlayPauseButton") AutomationProperties.SetAutomationId(button, "Player.PlayPause");
            button.Click += (_, _) => Safe(action);
            buttons.Children.Add(button); return button;
        }
        DefaultButton("StopButton", "Stop", StopPlayback);
        DefaultButton("PlayPauseButton", "Play / Pause", TogglePlaybackPause);
        DefaultButton("RestartButton", "Restart", () => Restart(false));
        // Hidden until a failure or an exhausted reconnect budget shows it.
        retry = DefaultButton("RetryPlaybackButton", "Retry", () => Restart(false)); retry.Visibility = Visibility.Collapsed;
        record = DefaultButton("RecordButton", "Record", StartRecording, false);
        stopRecording = DefaultButton("StopRecordingButton", "Stop recording", () => { _recordingService.StopAll(); UpdateRecordButtons(); }, false);
        DefaultButton("FavoriteButton", "Favorite", () => ShellCommand?.Invoke(DesktopCommand.FavoriteFolders), false);
        DefaultButton("GuideGridButton", "Guide", ShowGuide, enabled: false);
        // Tick decides whether Go live is visible.
        goLive = DefaultButton("GoLiveButton", "Go live", GoLive, enabled: false); goLive.Visibility = Visibility.Collapsed;
        DefaultButton("FolderBackButton", "Back", () => ShellCommand?.Invoke(DesktopCommand.Back)).Visibility = Visibility.Collapsed;
        status = Named(new TextBlock { Foreground = Brushes.White, Margin = new(8) }, "StatusText"); transport.Children.Add(status);
        Border accountLoading = Named(new Border { Visibility = Visibility.Collapsed, IsHitTestVisible = false }, "AccountLoadingOverlay");
        root.Children.Add(accountLoading);
        var recordingPanel = new DockPanel();
        TextBlock recordingStatus = Named(new TextBlock(), "RecordingStatusText");
        recordingPanel.Children.Add(recordingStatus);
        Border recordingBar = new() { Child = recordingPanel, Visibility = Visibility.Collapsed };
        controlStack.Children.Add(recordingBar);
        epgNow = Named(new TextBlock(), "EpgNowText"); epgNext = Named(new TextBlock(), "EpgNextText");
        InitializePlayerChrome();
        _mediaPlayer.Buffering += ObserveLiveBuffering;
        _mediaPlayer.EncounteredError += PlayerError; _mediaPlayer.EndReached += PlayerEnded; _mediaPlayer.Playing += PlayerStarted;
        clock.Tick += (_, _) => Tick(); clock.Start();
        // The first close is cancelled while CloseResources runs, then Close is issued again. That
        // second pass sees a finished shutdown and lets the window close. Close requests that
        // arrive during shutdown are cancelled and ignored.
        Closing += async (_, e) => {
            if (shutdown?.IsCompleted == true) return;
            e.Cancel = true;
            if (shutdown is not null) return;
            shutdown = CloseResources();
            try { await shutdown; }
            catch (Exception ex) { DesktopBootstrap.LogFailure("PLAYER_SHUTDOWN", ex); }
            // Queued with BeginInvoke, so the second Close happens outside this Closing handler.
            _ = Dispatcher.BeginInvoke(Close);
        };
        // SetVolume clamps the value and saves the profile only when the clamp changed it.
        SetVolume(_state.VolumeLevel); _mediaPlayer.Mute = _state.Muted;
    }
    /// <summary>
    /// Registers the element in the window's name scope, which is what lets FindName find
    /// ChannelList and the other elements later.
    /// </summary>
    private T Named<T>(T element, string name) where T : FrameworkElement { element.Name = name; RegisterName(name, element); return element; }
    /// <summary>
    /// Logs any exception from a UI action and shows a generic status message in its place.
    /// </summary>
    private void Safe(System.Action work) { 
        try { work(); } catch (Exception ex) { DesktopBootstrap.LogFailure("PLAYER_ACTION", ex); status.Text = "Action could not complete."; }
        
    }
    /// <summary>
    /// Returns false for an unknown id or while recording, and true without resetting anything when
    /// the id is already selected. If saving fails, playback has already been reset, the previous
    /// non-empty selection is restored and the exception is rethrown.
    /// </summary>
    public bool SwitchAccount(string id) {
        Dispatcher.VerifyAccess();
        if (_state.Accounts.All(x => x.Id != id)) return false;
        if (id == _state.SelectedAccountId) return true;
        if (_recordingService.ActiveCount > 0) { MessageBox.Show(this, "Stop recording before changing playlist.", "PrilaTra"); return false; }
        ResetRoute(); var previousSelection = _state.SelectedAccountId; _state.Select(id);
        try { _store.Save(_state); } catch { if (previousSelection.Length > 0) _state.Select(previousSelection); throw; }
        return true;
    }
    /// <summary>
    /// Reloads state from the given store and selects the preferred account only if it exists.
    /// Playback is not touched.
    /// </summary>
    public void BindProfile(ConfigStore store, string preferredAccount) {
        Dispatcher.VerifyAccess();
        var state = store.Load();
        if (state.Accounts.Any(row => row.Id == preferredAccount)) state.Select(preferredAccount);
        _store = store; _state = state;
    }
    /// <summary>
    /// Throws while recording. Cancelling the loaders and bumping all three counters makes late
    /// completions fail their revision checks, so results from the old account are dropped.
    /// </summary>
    public void ResetRoute() {
        Dispatcher.VerifyAccess();
        if (_recordingService.ActiveCount > 0) throw new InvalidOperationException("Stop the recording before changing connection.");
        _multiViewWindow?.Close(); StopPlayback();
        _libraryLoadCts?.Cancel(); _libraryLoadTask = null; _seriesLoadCts?.Cancel(); _sourceProbeCts?.Cancel(); _filterCts?.Cancel();
        _libraryLoadRequest++; _libraryLoadGeneration++; _seriesLoadGeneration++;
        ResetAccountView(); HideAccountLoading(); _preparedLibraries.Clear(); _accountBrowsePositions.Clear(); _playingSeriesEpisodes = null;
    }
    /// <summary>
    /// Only one load runs at a time, and a second call gets the running task. Store, account, a
    /// settings clone and the revision are captured, so the load is not affected by later changes
    /// to them.
    /// </summary>
    internal Task LoadChannelsAsync(bool force, bool useFavoritesOnly, bool refreshVisible) {
        if (_libraryLoadTask is { IsCompleted: false } active) return _libraryLoadTask;
        _libraryLoadCts?.Dispose(); _libraryLoadCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var ct = _libraryLoadCts.Token; var store = _store; var account = _state.SelectedAccountId;
        var settings = _state.Account.Clone(); int revision = ++_libraryLoadGeneration;
        // An Xtream login has no playlist address: its channels come from the server's own M3U
        // export, as the guide comes from the xmltv.php beside it. A server without a scheme is
        // read as http, as the login form takes it.
        var address = settings.M3uUrl; var host = settings.ServerUrl.Trim();
        if (host.Length > 0 && !host.Contains("://")) host = "http://" + host;
        // Trailing slashes are trimmed and one slash is added, so the relative query resolves
        // under the server's path. A base path of "/panel/" gives "/panel/get.php", for example.
        if (address.Length == 0 && host.Length > 0 && settings.Username.Length > 0 && Uri.TryCreate(host.TrimEnd('/') + "/", UriKind.Absolute, out var server))
            address = new Uri(server, $"get.php?username={Uri.EscapeDataString(settings.Username)}&password={Uri.EscapeDataString(settings.Password)}&type=m3u_plus&output=ts").AbsoluteUri;
        return _libraryLoadTask = LoadAsync(); async Task LoadAsync() {
            try {
                List<Channel> rows;
                // Without force, an existing cache for the account is read off the UI thread
                // instead of downloading.
                if (!force && store.HasChannelCacheForAccount(account))
                    rows = await System.Threading.Tasks.Task.Run(() => store.LoadChannelCache(account), ct);
                else if (address.Length > 0 && !address.StartsWith("http://127.0.0.1:1/", StringComparison.Ordinal)) {
                    rows = await _playlistService.LoadM3uAsync(address, ct); ct.ThrowIfCancellationRequested();
                    // The downloaded list is cached only if this load is still current for the
                    // same account.
                    if (revision == _libraryLoadGeneration && account == _state.SelectedAccountId)
                        await System.Threading.Tasks.Task.Run(() => { ct.ThrowIfCancellationRequested(); store.SaveChannelCache(account, rows); }, ct);
                } else rows = new List<Channel>();
                ct.ThrowIfCancellationRequested();
                // Results are published only when no newer load or account switch happened in the
                // meantime. Otherwise they are discarded.
                if (revision == _libraryLoadGeneration && account == _state.SelectedAccountId) {
                    _channels = _sourceChannels = rows;
                    if (FindName("ChannelList") is ListBox list) list.ItemsSource = rows;
                }
            } catch (OperationCanceledException) {}
            catch (Exception ex) {
                DesktopBootstrap.LogFailure("CATALOG_LOAD", ex);
                // The error appears only if the account that failed is still selected.
                if (account == _state.SelectedAccountId) status.Text = "Catalog could not be loaded. Existing saved data was retained.";
            }
        }
    }
    internal void ActivateVodOrLive(Channel item) => PlayChannel(item);
    /// <summary>
    /// Keeps the Channel rows whose identity key is among the library's recent items, in the order
    /// of the input rows. Other row types are skipped. Cancellation is checked on each row.
    /// </summary>
    internal static HistoryResult BuildHistoryFilterResult(AccountLibrary library, System.Collections.IEnumerable rows, string query, object? _, bool favorites, CancellationToken ct) {
        HashSet<string> recent = library.Recent.Select(x => x.ItemKey).ToHashSet(StringComparer.Ordinal);
        List<Channel> results = new();
        foreach (var item in rows.OfType<Channel>()) { ct.ThrowIfCancellationRequested(); if (recent.Contains(ItemIdentity.For(item))) results.Add(item); }
        return new(results);
    }
    /// <summary>
    /// A call from the UI counts as an explicit tune, so the reconnect budget and the user flags
    /// are reset.
    /// </summary>
    public void PlayChannel(Channel item, object? _ = null, long? resume = null) => StartPlayback(item, resume, resetRetries: true);
    /// <summary>
    /// Opens the channel as a new generation. It validates the request, saves the progress of the
    /// outgoing item, replaces the timeshift buffer or reader, builds media options, records the
    /// request and queues the native Stop and Play. behindLive is set only by timeshift seeks and
    /// keeps the existing buffer. directMedia forces the engine to read the address itself.
    /// </summary>
    private void StartPlayback(Channel item, long? resume, bool resetRetries, long? behindLive = null, bool directMedia = false) {
        Dispatcher.VerifyAccess();
        if (disposed) return;
        // With no selected account or no authorization for this route, it throws instead of
        // opening anything.
        if (_state.SelectedAccountId.Length == 0 || CanOpenStream?.Invoke(item) != true)
            throw new InvalidOperationException("This stream is not available for the selected account and route.");
        Uri? uri;
        // Only absolute http and https addresses reach the engine.
        if (!Uri.TryCreate(item.Url, UriKind.Absolute, out uri) ||
            uri.Scheme is not ("http" or "https")) throw new InvalidDataException("Unsupported media address.");
        // Retuning the item already playing on the same account captures its current preferences
        // first.
        if (_playbackState.PlayingChannel?.Id == item.Id && _playbackState._activeRequest is PlaybackRequest active &&
            active.AccountId == _state.SelectedAccountId)
            CapturePlaybackPreferences();

        ResetLiveObservation(resetRetries);
        // directMedia true sets the flag. An automated restart keeps the previous value, and a
        // user tune without directMedia clears it.
        nativeLiveInput = directMedia || (!resetRetries && nativeLiveInput);
        // The final save runs while the outgoing request is still recorded, so its position is
        // attributed to the right item.
        SavePlaybackProgress(true);
        CancelPendingCatchup();
        // The new generation makes events from the old start stale. The old media is disposed
        // later, on the player chain.
        var previous = _tuner.Clear(); long stamp = Interlocked.Increment(ref generation);
        retrying = false; retry.Visibility = Visibility.Collapsed;
        // Interrupting now unblocks the old reader's reads. Disposal waits until the native Stop
        // has run.
        var previousReader = timeshiftReader; previousReader?.Interrupt();
        if (behindLive is null) {
            timeshift?.Dispose(); timeshift = null;
            if (!nativeLiveInput && item.MediaKind == MediaKind.Live && _state.TimeshiftEnabled && LiveTimeshift.Supports(uri))
                timeshift = new(uri, _state.TimeshiftSeconds);
        }

        // Live caching comes from the adaptive policy. Other media clamp the profile value, so 200
        // becomes 300 and 20000 becomes 10000.
        int cache = item.MediaKind == MediaKind.Live ? liveCache.Effective(_state.PlaybackBufferMs, DesktopBootstrap.UsesLocalRelay(uri)) : Math.Clamp(_state.PlaybackBufferMs, 300, 10000);
        // The reader starts behindLive ms before the window's live edge, or at the edge when
        // behindLive is null.
        timeshiftReader = timeshift?.Cursor(behindLive ?? 0, cache);
        // A null behindLive makes the lifted comparison false, so a fresh tune is treated as at
        // the live edge.
        userBehindLive = behindLive > LiveEdgeTolerance;
        Media media = timeshiftReader is null
            ? new(engine, uri)
            : new(engine, timeshiftReader, ":demux=ts");
        // Network caching applies only when the engine reads the address itself, not when it reads
        // from the timeshift reader.
        if (timeshiftReader is null) media.AddOption($":network-caching={cache.ToString(CultureInfo.InvariantCulture)}");
        media.AddOption(":http-user-agent=PrilaTra/1.1.48");
        // Only non-live media resume. The value is in seconds with up to three decimals, so 90500
        // ms becomes "90.5".
        if (resume is > 0 && item.MediaKind != MediaKind.Live)
            media.AddOption($":start-time={(resume.Value / 1000d).ToString("0.###", CultureInfo.InvariantCulture)}");
        if (_state.PreferredAudioLanguage.Length > 0) media.AddOption($":audio-language={_state.PreferredAudioLanguage}");
        if (_state.PreferredSubtitleLanguage.Length > 0) media.AddOption($":sub-language={_state.PreferredSubtitleLanguage}");

        _pendingResumeTimeMs = resume;
        var request = new PlaybackRequest(item.Id, item.Name, _state.SelectedAccountId, stamp);
        // Recorded before the native Play, so health checks and saves see the new request as soon
        // as the stream starts.
        _playbackState._activeRequest = request; _playbackState.PlayingChannel = item;
        _tuner.Set(media, request);
        surface.Visibility = Visibility.Visible; idle.Visibility = Visibility.Collapsed;
        status.Text = "Opening selected stream…"; EnsureGuide();
        goLive.Visibility = Visibility.Collapsed; record.IsEnabled = true;
        // The video output is bound to the WinForms view's handle on every start.
        _mediaPlayer.Hwnd = _videoView.Handle;
        // Runs on the player chain. The old playback is stopped first, and the start is skipped if
        // a newer generation or a close came in between. startedGeneration is written before Play,
        // so events from this start carry its stamp. The previous media and reader are disposed
        // even when the start is skipped.
        _ = QueuePlayer(() => {
            try {
                _mediaPlayer.Stop();
                if (stamp != Volatile.Read(ref generation) || disposed) return;
                Volatile.Write(ref startedGeneration, stamp);
                if (!_mediaPlayer.Play(media)) OnUi(() => ShowFailure(stamp));
            } finally { previous?.Dispose(); previousReader?.Dispose(); }
        });
    }
    /// <summary>
    /// Must be called on the dispatcher because it replaces playerTail. Each job runs on the thread
    /// pool after the previous one, even if that one failed. Exceptions are logged and reported in
    /// the status line, and never break the chain.
    /// </summary>
    private Task QueuePlayer(Action work) {
        Dispatcher.VerifyAccess();
        return playerTail = playerTail.ContinueWith(_ => {
            try { work(); }
            catch (Exception ex) { DesktopBootstrap.LogFailure("VLC_SESSION", ex); OnUi(() => status.Text = "Video engine operation failed."); }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }
    /// <summary>
    /// Once shutdown has started it does nothing, and disposed is checked again when the action
    /// actually runs.
    /// </summary>
    private Task OnUi(Action action) => Dispatcher.HasShutdownStarted || disposed ? Task.CompletedTask : Dispatcher.InvokeAsync(() => { if (!disposed) action(); }).Task;
    /// <summary>
    /// Reapplies the volume when a start succeeds. A pause requested during opening is applied
    /// again, because the new media starts playing.
    /// </summary>
    private void PlayerStarted(object? sender, EventArgs args) {
        long stamp = Volatile.Read(ref startedGeneration);
        OnUi(() => { if (stamp != generation) return; status.Text = PlaybackRecoveryStatus; retry.Visibility = Visibility.Collapsed; SetVolume(_state.VolumeLevel); if (userPaused) _mediaPlayer.SetPause(true); });
    }
    /// <summary>
    /// Acts only if the player is still in the error state once the dispatcher gets to it.
    /// </summary>
    private void PlayerError(object? sender, EventArgs args) {
        long stamp = Volatile.Read(ref startedGeneration);
        OnUi(() => { if (stamp == generation && _mediaPlayer.State == VLCState.Error) ShowFailure(stamp); });
    }
    /// <summary>
    /// Saves the final position. An ended live stream is a failure, while finished on-demand media
    /// just stops.
    /// </summary>
    private void PlayerEnded(object? sender, EventArgs args) {
        long stamp = Volatile.Read(ref startedGeneration);
        OnUi(() => {
            if (stamp != generation || _mediaPlayer.State != VLCState.Ended) return;
            SavePlaybackProgress(true);
            if (_playbackState.PlayingChannel?.MediaKind == MediaKind.Live) ShowFailure(stamp);
        });
    }
    /// <summary>
    /// When the timeshift buffer reports the stream unsupported, the channel reopens directly,
    /// keeping the budget and setting nativeLiveInput. Otherwise the Retry button appears, and live
    /// channels also get an automatic reconnect.
    /// </summary>
    private void ShowFailure(long stamp) {
        if (stamp != generation || _playbackState.PlayingChannel is null) return;
        if (timeshift?.Unsupported == true && !userPaused && CanOpenStream?.Invoke(_playbackState.PlayingChannel) == true) {
            StartPlayback(_playbackState.PlayingChannel, null, false, null, true); return;
        }
        status.Text = "The selected stream could not continue."; retry.Visibility = Visibility.Visible;
        if (_playbackState.PlayingChannel.MediaKind == MediaKind.Live) ScheduleLiveRecovery(stamp, "NativeErrorOrEnd");
    }
    /// <summary>
    /// On-demand media resume from the current time, clamped at zero. Live channels reopen at the
    /// edge. Only a manual restart resets retries.
    /// </summary>
    private void Restart(bool automated) {
        var item = _playbackState.PlayingChannel; if (item is null) return;
        long? position = item.MediaKind == MediaKind.Live ? null : Math.Max(0, _mediaPlayer.Time);
        StartPlayback(item, position, !automated);
    }
    /// <summary>
    /// Recordings are stopped first. The finally block makes playback stop and the buttons update
    /// even if stopping a recording throws.
    /// </summary>
    public void StopLicensedPlayback() {
        Dispatcher.VerifyAccess();
        try { _recordingService.StopAll(); }
        finally { _multiViewWindow?.Close(); StopPlayback(); UpdateRecordButtons(); }
    }
    /// <summary>
    /// Recovery and wake state are reset first. The outgoing position is saved, the generation
    /// moves on, and the media and reader are released. Native Stop and disposal are queued on the
    /// player chain.
    /// </summary>
    public void StopPlayback() {
        Dispatcher.VerifyAccess();
        if (disposed) return;
        ResetLiveObservation(true);
        CancelTransportWake();
        // Only I/O and permission errors are logged here. Other exceptions stop the method before
        // any teardown.
        try { SavePlaybackProgress(true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DesktopBootstrap.LogFailure("HISTORY_SAVE", ex); }
        CancelPendingCatchup(); Interlocked.Increment(ref generation); var old = _tuner.Clear();
        var oldReader = timeshiftReader; oldReader?.Interrupt(); timeshiftReader = null;
        timeshift?.Dispose(); timeshift = null;
        _playbackState.PlayingChannel = null; _playbackState._activeRequest = null; retrying = false;
        record.IsEnabled = false; retry.Visibility = Visibility.Collapsed; seek.IsEnabled = false;
        surface.Visibility = Visibility.Collapsed; idle.Visibility = Visibility.Visible;
        _ = QueuePlayer(() => { try { _mediaPlayer.Stop(); } finally { old?.Dispose(); oldReader?.Dispose(); } });
    }
    /// <summary>
    /// A final save always writes, unless the one-shot skip flag or a request mismatch stops it,
    /// and it saves the profile synchronously. A periodic save queues a snapshot. Periodic saves
    /// stop once CancelSavePlaybackProgress marks the generation.
    /// </summary>
    internal void SavePlaybackProgress(bool final) {
        if (_skipNextProgressSave) { _skipNextProgressSave = false; return; }
        if (_playbackState.PlayingChannel is not { } item || _playbackState._activeRequest is not PlaybackRequest request || request.Generation != Volatile.Read(ref startedGeneration)) return;
        if (!final && request.Generation == progressSaveCancelled) return;
        // A live channel counts as pending once this generation has queued a snapshot that has not
        // faulted. After that, periodic saves for it stop.
        bool liveProgressPending = item.MediaKind == MediaKind.Live &&
            liveHistoryGeneration == request.Generation && lastLiveHistorySave is { IsFaulted: false };
        // On-demand media save at most every 15 s. A live channel saves at once the first time.
        // After a failed snapshot it retries no more than every 15 s.
        if (!final && (liveProgressPending || ((item.MediaKind != MediaKind.Live || liveHistoryGeneration == request.Generation) && Environment.TickCount64 - lastSaved < 15000))) return;
        long position = Math.Max(0, _mediaPlayer.Time), length = Math.Max(0, _mediaPlayer.Length);
        // A stream that never started has nothing worth recording.
        if (position == 0 && !_mediaPlayer.IsPlaying && length == 0) return;
        // Progress is only written while its account is still selected.
        if (request.AccountId != _state.SelectedAccountId) return;
        ViewingHistory.RecordPosition(_state.Library(request.AccountId), item, position, length, DateTime.UtcNow);
        if (final) _store.Save(_state);
        else {
            var save = _store.QueueSaveSnapshot(_state);
            // The snapshot task is kept, so the next periodic check can tell whether it faulted.
            if (item.MediaKind == MediaKind.Live) { liveHistoryGeneration = request.Generation; lastLiveHistorySave = save; }
            _ = ObserveHistorySave(save);
        }
        lastSaved = Environment.TickCount64;
    }
    /// <summary>
    /// Generation whose periodic saves are stopped. -1 means none.
    /// </summary>
    private long progressSaveCancelled = -1;
    /// <summary>
    /// The shell's resume prompt decides the bookmark, so the periodic saves of the request playing
    /// when it answers stop and none lands over that choice. A final save (the handoff's own, a
    /// retune's or a stop's) still records the position.
    /// </summary>
    internal void CancelSavePlaybackProgress() => progressSaveCancelled = _playbackState._activeRequest?.Generation ?? -1;
    /// <summary>
    /// Logs a failed snapshot, so the discarded task never leaves an unobserved exception.
    /// </summary>
    private static async Task ObserveHistorySave(Task save) {
        try { await save.ConfigureAwait(false); }
        catch (Exception ex) { DesktopBootstrap.LogFailure("HISTORY_SAVE", ex); }
    }
    /// <summary>
    /// The one-second clock. Any exception is logged and updatingSeek is cleared, so the slider
    /// never stays stuck in programmatic mode.
    /// </summary>
    private void Tick() {
        if (disposed) return;
        try {
            var item = _playbackState.PlayingChannel;
            bool timeshifting = timeshift is not null && timeshiftReader is not null;
            var window = timeshift?.Window ?? default;
            // Timeshift playback can seek when CanSeekLive allows it. Other media need a seekable
            // player with a known length.
            seek.IsEnabled = item is not null && (timeshifting ? CanSeekLive : _mediaPlayer.IsSeekable && _mediaPlayer.Length > 0);
            // The slider shows percent. A window of 0..600000 at CurrentLiveMs 450000 gives 75.
            // On-demand media at 30000 of 120000 gives 25.
            if (seek.IsEnabled && !_isSeeking) { updatingSeek = true; seek.Value = timeshifting ? Math.Clamp(100d * (CurrentLiveMs - window.Start) / Math.Max(1, window.End - window.Start), 0, 100) : Math.Clamp(_mediaPlayer.Time * 100.0 / _mediaPlayer.Length, 0, 100); updatingSeek = false; }
            // Go live shows during catch-up, or when playback trails the edge by more than the
            // tolerance (timeshift) or by more than 2500 ms (native seekable live).
            bool showLive = _catchupPlayback is not null || (CanSeekLive && ((timeshifting ? window.End - CurrentLiveMs : _mediaPlayer.Length - _mediaPlayer.Time) > (timeshifting ? LiveEdgeTolerance : 2500)));
            goLive.IsEnabled = showLive;
            goLive.Visibility = showLive ? Visibility.Visible : Visibility.Collapsed;
            CheckLiveHealth();
            SavePlaybackProgress(false); UpdateRecordButtons();
            if (item is not null && _epgGuide is not null) {
                // Programmes within 12 hours either side, sorted. "Now" is the latest one running,
                // "next" the first one not yet started.
                var current = _epgGuide.GetProgrammes(item, DateTimeOffset.Now.AddHours(-12), DateTimeOffset.Now.AddHours(12),
                    _state.SelectedLibrary.GuideMappings.GetValueOrDefault(item.Id), _state.SelectedLibrary.GuideOffsetMinutes).OrderBy(x => x.Start).ToArray();
                epgNow.Text = current.LastOrDefault(x => x.Start <= DateTimeOffset.Now && x.Stop > DateTimeOffset.Now)?.Title ?? "";
                epgNext.Text = current.FirstOrDefault(x => x.Start > DateTimeOffset.Now)?.Title ?? "";
            }
        } catch (Exception ex) { updatingSeek = false; DesktopBootstrap.LogFailure("PLAYER_TICK", ex); }

    }
    /// <summary>
    /// Target latency plus 2500 ms. A target of 3000 gives 5500.
    /// </summary>
    private long LiveEdgeTolerance => (timeshiftReader?.TargetLatencyMs ?? 0) + 2500;
    /// <summary>
    /// The reader's start offset plus the player clock. A start of 100000 at time 20000 gives
    /// 120000.
    /// </summary>
    private long CurrentLiveMs => (timeshiftReader?.StartMs ?? 0) + Math.Max(0, _mediaPlayer.Time);
    /// <summary>
    /// Timeshift needs more than one second of window. When timeshift is null the lifted
    /// subtraction yields null, the comparison is false, and it falls back to native seeking.
    /// </summary>
    public bool CanSeekLive => _playbackState.PlayingChannel?.MediaKind == MediaKind.Live &&
        (timeshift?.Window.End - timeshift?.Window.Start > 1000 ||
         (timeshift is null && _mediaPlayer.IsSeekable && _mediaPlayer.Length > 0));
    /// <summary>
    /// Moves by deltaMs inside the timeshift window by reopening at the new distance from the end.
    /// For example, window 0..600000, position 590000 and delta -30000 give 560000, reopened 40000
    /// behind. Without timeshift it sets the player time directly.
    /// </summary>
    public void SeekLive(long deltaMs) {
        if (!CanSeekLive || _playbackState.PlayingChannel is not { } item) return;
        CancelPendingRecovery(); liveHealth.Reset(Environment.TickCount64);
        if (timeshift is { } shift) {
            var window = shift.Window;
            var target = Math.Clamp(CurrentLiveMs + deltaMs, window.Start, window.End);
            StartPlayback(item, null, false, window.End - target);
        } else {
            long target = Math.Clamp(_mediaPlayer.Time + deltaMs, 0, _mediaPlayer.Length);
            userBehindLive = _mediaPlayer.Length - target > 2500; _mediaPlayer.Time = target;
        }
    }
    /// <summary>
    /// Any commit drops a pending recovery. With timeshift, slider 75 over a 600000 ms window
    /// reopens 150000 behind the end.
    /// </summary>
    private void CommitSeek() {
        if (!seek.IsEnabled) return;
        CancelPendingRecovery(); liveHealth.Reset(Environment.TickCount64);
        if (timeshift is { } shift && _playbackState.PlayingChannel is { } item) {
            var window = shift.Window;
            StartPlayback(item, null, false, (long)((100 - seek.Value) / 100 * (window.End - window.Start)));
            return;
        }
        if (_mediaPlayer.IsSeekable && _mediaPlayer.Length > 0) {
            // On-demand example: 25 percent of 120000 is 30000. For live, more than 2500 ms before
            // the end counts as deliberately behind.
            long position = (long)(seek.Value / 100 * _mediaPlayer.Length);
            if (_playbackState.PlayingChannel?.MediaKind == MediaKind.Live)
                userBehindLive = _mediaPlayer.Length - position > 2500;
            _mediaPlayer.Time = position;
        }
    }
    /// <summary>
    /// Catch-up returns to its source channel as an explicit tune. Timeshift reopens at the edge.
    /// Native seekable live jumps to 500 ms before the end.
    /// </summary>
    private void GoLive() {
        userBehindLive = false; CancelPendingRecovery(); liveHealth.Reset(Environment.TickCount64);
        if (_catchupPlayback?.Source is { } source) {
            PlayChannel(source);
            return;
        }
        if (!CanSeekLive || _playbackState.PlayingChannel is not { } item) return;
        if (timeshift is not null) StartPlayback(item, null, false, 0);
        else _mediaPlayer.Time = Math.Max(0, _mediaPlayer.Length - 500);
    }
    /// <summary>
    /// Stored in the range 300..10000 ms and saved at once. It only takes effect on the next open.
    /// </summary>
    internal void SetBuffer(int ms) { _state.PlaybackBufferMs = Math.Clamp(ms, 300, 10000); _store.Save(_state); }
    /// <summary>
    /// Clamps to 0..150 and saves the profile only when the stored value changed.
    /// </summary>
    internal void SetVolume(int volume) {
        int clamped = Math.Clamp(volume, 0, 150), previous = _state.VolumeLevel; _state.VolumeLevel = clamped;
        _mediaPlayer.Volume = clamped; if (previous != clamped) _store.Save(_state);
    }
    /// <summary>
    /// Saves the window state, style and resize mode for the exit. A maximized window is restored
    /// first, so the later maximize takes effect with the borderless style in place.
    /// </summary>
    internal void EnterFullScreen() {
        if (_isFullScreen) return;
        _isFullScreen = true;
        previousState = WindowState; previousStyle = WindowStyle; previousResize = ResizeMode;
        if (previousState == WindowState.Maximized) WindowState = WindowState.Normal;
        menu.Visibility = Visibility.Collapsed;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        native.Visibility = Visibility.Visible;
        AttachFullscreenTransport();
    }
    /// <summary>
    /// Goes through Normal before restoring the style, then returns to the saved state.
    /// </summary>
    internal void ExitFullScreen() {
        if (!_isFullScreen) return;
        _isFullScreen = false;
        RestoreInlineTransport();
        WindowState = WindowState.Normal;
        WindowStyle = previousStyle;
        ResizeMode = previousResize;
        WindowState = previousState;
        menu.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Drops catalog, guide and catch-up state, and disables the guide button until a new guide
    /// loads.
    /// </summary>
    internal void ResetAccountView() {
        _channels = new(); _sourceChannels = new(); _epgCts?.Cancel(); guideOwner = ""; guideLoad = null; _epgGuide = null;
        if (FindName("GuideGridButton") is Button guide) guide.IsEnabled = false;
        _catchupPlayback = null;
        if (FindName("ChannelList") is ListBox list) list.ItemsSource = null;
    }
    internal void HideAccountLoading() { if (FindName("AccountLoadingOverlay") is FrameworkElement o) o.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Confirms that this window owns the surface, the view is still hosted, and the player renders
    /// into its handle.
    /// </summary>
    internal bool VerifyVideoSurfaceOwner(Window owner) =>
        ReferenceEquals(owner, this) && ReferenceEquals(surface.Child, _videoView) &&
        _videoView.IsHandleCreated && _mediaPlayer.Hwnd == _videoView.Handle;
    /// <summary>
    /// With active recordings, a No answer leaves everything as it is. A Yes stops all recordings
    /// before running the action.
    /// </summary>
    public void QueueAfterRecordingStops(Action action) {
        if (_recordingService.ActiveCount > 0 && MessageBox.Show(this, "Stop recording before changing the stream?", "PrilaTra", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _recordingService.StopAll(); UpdateRecordButtons(); action();
    }
    /// <summary>
    /// Cancels _seriesLoadCts and forgets the catch-up programme. StartPlayback calls this on every
    /// tune.
    /// </summary>
    internal void CancelPendingCatchup() { _seriesLoadCts?.Cancel(); _catchupPlayback = null; }
    /// <summary>
    /// Rejects programmes that have not started or have no positive length. The path after "/live/"
    /// must have exactly three segments and the file name must be digits. For example,
    /// ".../live/a/b/123.ts" gives a, b and id 123. It builds the archive path from those segments,
    /// the duration and the UTC start, then plays it as on-demand media.
    /// </summary>
    public Task StartCatchupAsync(Channel source, EpgProgramme programme) {
        if (programme.Stop <= programme.Start || programme.Start >= DateTimeOffset.UtcNow) throw new InvalidDataException("No replay window.");
        if (!Uri.TryCreate(source.Url, UriKind.Absolute, out var uri)) throw new InvalidDataException("No source.");
        int live = uri.AbsolutePath.IndexOf("/live/", StringComparison.OrdinalIgnoreCase);
        if (live < 0) throw new InvalidDataException("This source has no supported replay path.");
        var parts = uri.AbsolutePath[(live + 6)..].Split('/'); if (parts.Length != 3) throw new InvalidDataException("Invalid replay source.");
        string id = Path.GetFileNameWithoutExtension(parts[2]);
        if (!id.All(char.IsAsciiDigit)) throw new InvalidDataException("Invalid replay identifier.");
        // Rounded up to whole minutes with a minimum of 1, so 30 min 10 s gives 31.
        int duration = Math.Max(1, (int)Math.Ceiling((programme.Stop - programme.Start).TotalMinutes));
        string path = uri.AbsolutePath[..live] + $"/timeshift/{parts[0]}/{parts[1]}/{duration}/{programme.Start.UtcDateTime.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture)}/{id}.ts";
        // Query and fragment of the live address are dropped from the archive address.
        var archiveUri = new UriBuilder(uri) { Path = path, Query = "", Fragment = "" };
        var media = new Channel {
            Id = $"{source.Id}-{programme.Start.ToUnixTimeSeconds()}", Name = $"{source.Name} — {programme.Title}",
            Url = archiveUri.Uri.AbsoluteUri, Group = source.Group, MediaKind = MediaKind.Vod, Logo = source.Logo
        };
        // PlayChannel runs first because StartPlayback clears _catchupPlayback. Setting it
        // afterwards keeps Go live pointing at the source channel.
        PlayChannel(media); _catchupPlayback = new(source, programme); goLive.IsEnabled = true; goLive.Visibility = Visibility.Visible;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Records the playing item to a file the user picks. An unauthorized item or a cancelled
    /// dialog does nothing.
    /// </summary>
    private void StartRecording() {
        var item = _playbackState.PlayingChannel; if (item is null || CanOpenStream?.Invoke(item) != true) return;
        var save = new SaveFileDialog { Title = "Save recording", Filter = "Transport stream (*.ts)|*.ts", DefaultExt = ".ts", AddExtension = true, FileName = $"GALRETO-{DateTime.Now:yyyyMMdd-HHmmss}.ts" };
        if (save.ShowDialog(this) != true) return;
        _recordingService.Start(item, save.FileName); UpdateRecordButtons();
    }
    /// <summary>
    /// Only one recording at a time: Record is disabled while any is active.
    /// </summary>
    private void UpdateRecordButtons() {
        if (FindName("FavoriteButton") is Button favorite) favorite.IsEnabled = _playbackState.PlayingChannel is not null;
        stopRecording.IsEnabled = _recordingService.ActiveCount > 0;
        record.IsEnabled = _playbackState.PlayingChannel is not null && _recordingService.ActiveCount == 0;
    }
    /// <summary>
    /// Does nothing if the guide is off or a load for this account already exists. A failed load
    /// clears guideLoad so the next call tries again. A new load cancels and replaces the previous
    /// token.
    /// </summary>
    private void EnsureGuide() {
        if (!_state.EpgEnabled || (_state.SelectedAccountId == guideOwner && guideLoad is not null)) return;
        _epgCts?.Cancel(); _epgCts?.Dispose(); _epgCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); var token = _epgCts.Token; var owner = _state.SelectedAccountId; guideOwner = owner;
        var address = _state.Account.EpgUrl;
        // Without a guide address or a playlist address, the guide address is built from the
        // server URL and the account credentials.
        // A server without a scheme is read as http, as the playlist load reads it.
        var host = _state.Account.ServerUrl.Trim(); if (host.Length > 0 && !host.Contains("://")) host = "http://" + host;
        // The server URL is used only when the account has neither a guide address nor a playlist
        // address.
        if (address.Length == 0 && _state.Account.M3uUrl.Length == 0 && Uri.TryCreate(host.TrimEnd('/') + "/", UriKind.Absolute, out var server))
            address = new Uri(server, $"xmltv.php?username={Uri.EscapeDataString(_state.Account.Username)}&password={Uri.EscapeDataString(_state.Account.Password)}").AbsoluteUri;
        if (address.Length == 0) return;
        guideLoad = LoadGuideAsync();
        async Task LoadGuideAsync() {
            // The guide is published only if the account has not changed while it was parsing.
            try { var guide = await System.Threading.Tasks.Task.Run(() => EpgGuide.Load(address, token), token); token.ThrowIfCancellationRequested(); if (owner != _state.SelectedAccountId) return; _epgGuide = guide; if (FindName("GuideGridButton") is Button button) button.IsEnabled = true; }
            catch (OperationCanceledException) { } catch (Exception ex) { if (owner == _state.SelectedAccountId) guideLoad = null; DesktopBootstrap.LogFailure("GUIDE_LOAD", ex); }
        }
    }
    /// <summary>
    /// Waits for any pending load. The load catches its own errors, so awaiting it does not throw.
    /// Returns true only if the account is unchanged and a guide exists.
    /// </summary>
    public async Task<bool> PrepareGuideAsync() {
        string owner = _state.SelectedAccountId;
        if (owner.Length == 0 || !_state.EpgEnabled) return false;
        EnsureGuide();
        var pending = guideLoad;
        if (pending is not null) await pending;
        return owner == _state.SelectedAccountId && _epgGuide is not null;
    }
    /// <summary>
    /// With a channel playing, lists its programmes from 1 hour back to 24 hours ahead. Otherwise
    /// it lists upcoming programmes for the next 12 hours. At most 2000 rows, shown in a modal
    /// window.
    /// </summary>
    private void ShowGuide() {
        if (_epgGuide is null) return;
        var list = new ListBox { Background = Brushes.Black, Foreground = Brushes.White }; ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Hidden); ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        IEnumerable<EpgProgramme> visibleRows;
        var now = DateTimeOffset.Now;
        var item = _playbackState.PlayingChannel;
        if (item is not null) {
            var library = _state.SelectedLibrary;
            visibleRows = _epgGuide.GetProgrammes(item, now.AddHours(-1), now.AddHours(24),
                library.GuideMappings.GetValueOrDefault(item.Id), library.GuideOffsetMinutes);
        } else {
            visibleRows = _epgGuide.Upcoming(now, now.AddHours(12), _state.SelectedLibrary.GuideOffsetMinutes);
        }
        foreach (var p in visibleRows.OrderBy(p => p.Start).Take(2000)) list.Items.Add(p.Start.ToLocalTime().ToString("HH:mm") + "   " + p.ChannelId + "   " + p.Title);
        if (list.Items.Count == 0) list.Items.Add("No programmes in the selected guide period.");
        Window window = new() { Owner = this, Title = "GALRETO programme guide", Width = 650, Height = 480, Content = list, WindowStartupLocation = WindowStartupLocation.CenterOwner }; window.ShowDialog();
    }
    /// <summary>
    /// Notifies the shell and makes a final save, then marks the window disposed and moves the
    /// generation on so queued events drop. It cancels the tokens, unhooks player events and
    /// detaches the view. The native stop and all disposal run last on the player chain, and
    /// Closing awaits the returned task.
    /// </summary>
    private Task CloseResources() {
        try { ShellCommand?.Invoke(DesktopCommand.Closing); }
        catch (Exception ex) { DesktopBootstrap.LogFailure("SHELL_CLOSING", ex); }
        try { SavePlaybackProgress(true); } catch (Exception ex) { DesktopBootstrap.LogFailure("PROFILE_SAVE", ex); }
        CancelPendingRecovery(); ReleasePlayerChrome(); disposed = true; Interlocked.Increment(ref generation); lifetime.Cancel(); clock.Stop(); _libraryLoadCts?.Cancel(); _epgCts?.Cancel();
        _mediaPlayer.Buffering -= ObserveLiveBuffering;
        _mediaPlayer.EncounteredError -= PlayerError; _mediaPlayer.EndReached -= PlayerEnded; _mediaPlayer.Playing -= PlayerStarted;
        timeshiftReader?.Interrupt();
        timeshift?.Dispose();
        // The view is detached from the player before the player is disposed.
        _videoView.MediaPlayer = null;
        return QueuePlayer(() => {
            try { _recordingService.Dispose(); _mediaPlayer.Stop(); }
            finally { _tuner.Dispose(); timeshiftReader?.Dispose(); _mediaPlayer.Dispose(); engine.Dispose(); lifetime.Dispose(); }
        });
    }
    private void InitializePlayerChrome() {
        // The placement callback pins the popup to the bottom of the player grid. A video 1080
        // high with a 90 high bar gives an offset of 990, clamped at 0.
        fullscreenControls = Named(new Popup {
            PlacementTarget = playerGrid,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = (bar, video, _) => new[] {
                new CustomPopupPlacement(new(0, Math.Max(0, video.Height - bar.Height)), PopupPrimaryAxis.Horizontal)
            },
            AllowsTransparency = true, StaysOpen = true, PopupAnimation = PopupAnimation.Fade
        }, "FullScreenControlsPopup");
        InitializeTransportKeyboard();
        chromeClock.Tick += (_, _) => UpdatePlayerChrome();
        _videoView.MouseMove += (_, _) => ObservePlayerPointer();
        _videoView.MouseDown += (_, _) => { CancelTransportWake(); ShowControls(); };
        _videoView.MouseLeave += (_, _) => SetCursorHidden(false);
        MouseLeave += (_, _) => SetCursorHidden(false);
        PreviewMouseMove += (_, _) => ObservePlayerPointer();
        // A key belonging to a pending wake only reveals the controls. Any other key also does
        // that in fullscreen.
        PreviewKeyDown += (_, e) => { if (ConsumePendingTransportKey(e)) return; if (_isFullScreen) ShowControls(); };
        controls.PreviewMouseMove += (_, _) => ObservePlayerPointer();
        // Repeats of command keys only reveal the controls. In fullscreen, Back, Escape, O, F11
        // and BrowserBack pressed on a transport control are re-raised on the window as preview
        // and then key-down. Space is not re-raised, so it still activates the focused button.
        controls.PreviewKeyDown += (_, e) => {
            if (ConsumePendingTransportKey(e)) return;
            if (e.IsRepeat && e.Key is (Key.Back or Key.Enter or Key.Escape or Key.Space or Key.O or Key.F11 or Key.BrowserBack)) {
                e.Handled = true; ShowControls(); return;
            }
            ShowControls();
            if (!_isFullScreen || e.Key is not (Key.Back or Key.Escape or Key.O or Key.F11 or Key.BrowserBack)) return;
            var source = PresentationSource.FromVisual(this); if (source is null) return;
            e.Handled = true;
            var preview = new KeyEventArgs(Keyboard.PrimaryDevice, source, e.Timestamp, e.Key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            RaiseEvent(preview); if (!preview.Handled) { preview.RoutedEvent = Keyboard.KeyDownEvent; RaiseEvent(preview); }
        };
        controls.PreviewMouseDown += (_, _) => { CancelTransportWake(); ShowControls(); };
        // The popup is positioned again after any size or location change.
        playerGrid.SizeChanged += (_, _) => PlaceFullscreenTransport();
        controls.SizeChanged += (_, _) => PlaceFullscreenTransport();
        SizeChanged += (_, _) => PlaceFullscreenTransport();
        LocationChanged += (_, _) => PlaceFullscreenTransport();
        Activated += (_, _) => { if (_isFullScreen) ShowControls(); };
        // Losing activation closes the popup and shows the cursor.
        Deactivated += (_, _) => { CancelTransportWake(); fullscreenControls.IsOpen = false; SetCursorHidden(false); };
        StateChanged += (_, _) => {
            if (WindowState == WindowState.Minimized) { CancelTransportWake(); fullscreenControls.IsOpen = false; SetCursorHidden(false); }
            else if (_isFullScreen) ShowControls();
        };
    }
    /// <summary>
    /// Arrows, space and navigation keys are marked as input keys, so the WinForms view receives
    /// them in KeyDown. KeyPress is swallowed while a wake is pending or a command key is held.
    /// KeyUp ends either one.
    /// </summary>
    private void InitializeNativePlayerKeys() {
        _videoView.PreviewKeyDown += (_, e) => {
            if (TransportWakeGate.IsNavigationKey((int)e.KeyCode) ||
                e.KeyCode is Keys.Space or Keys.Left or Keys.Right) e.IsInputKey = true;
        };
        _videoView.KeyDown += (_, e) => HandleNativePlayerKeyDown(e);
        _videoView.KeyPress += (_, e) => { if (transportWake.IsPending || nativeCommandsDown.Count != 0) e.Handled = true; };
        _videoView.KeyUp += (_, e) => {
            bool wake = FinishTransportWake((int)e.KeyCode);
            bool command = nativeCommandsDown.Remove(KeyInterop.KeyFromVirtualKey((int)e.KeyCode));
            if (wake || command) e.Handled = true;
        };
    }
    /// <summary>
    /// Any visible owned window, such as the guide or a dialog, counts as an open menu.
    /// </summary>
    private bool PlayerMenuOpen => OwnedWindows.Cast<Window>().Any(w => w.IsVisible);
    /// <summary>
    /// Pointer movement inside the video shows the controls, but only in fullscreen, while active
    /// and with no menu open.
    /// </summary>
    private void ObservePlayerPointer() {
        var position = System.Windows.Forms.Cursor.Position; if (chromePointer == position) return; chromePointer = position;
        if (_isFullScreen && IsActive && !PlayerMenuOpen && PointerInsideVideo()) ShowControls();
    }
    /// <summary>
    /// Hides the transport and leaves it hidden until fullscreen is entered again.
    /// </summary>
    public void BeginPlaybackReturn() {
        leavingPlayer = true; CancelTransportWake();
        fullscreenControls!.IsOpen = false;
        controls.Visibility = Visibility.Collapsed;
        SetCursorHidden(false);
    }
    /// <summary>
    /// Moves the controls into the popup and collapses their grid row. Placement is deferred to
    /// Loaded priority, when the sizes are known.
    /// </summary>
    private void AttachFullscreenTransport() {
        leavingPlayer = false;
        playerGrid.Children.Remove(controls);
        fullscreenControls!.Child = controls;
        playerGrid.RowDefinitions[1].Height = new GridLength(0);
        chromeClock.Start(); ShowControls();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, PlaceFullscreenTransport);
    }
    /// <summary>
    /// Puts the controls back into row 1 inline. They stay collapsed if a return to browsing began.
    /// </summary>
    private void RestoreInlineTransport() {
        CancelTransportWake(); chromeClock.Stop();
        fullscreenControls!.IsOpen = false; fullscreenControls.Child = null;
        if (!playerGrid.Children.Contains(controls)) playerGrid.Children.Add(controls);
        Grid.SetRow(controls, 1);
        playerGrid.RowDefinitions[1].Height = GridLength.Auto;
        controls.Visibility = leavingPlayer ? Visibility.Collapsed : Visibility.Visible;
        SetCursorHidden(false);
    }
    /// <summary>
    /// Popup width follows the player grid. Writing 1 and then 0 makes an open popup move, so it
    /// repositions.
    /// </summary>
    private void PlaceFullscreenTransport() {
        if (!_isFullScreen || fullscreenControls?.Child is null) return;
        double width = Math.Max(1, playerGrid.ActualWidth);
        controls.Measure(new(width, double.PositiveInfinity));
        fullscreenControls.Width = width; fullscreenControls.HorizontalOffset = 0;
        if (fullscreenControls.IsOpen) { fullscreenControls.VerticalOffset = 1; fullscreenControls.VerticalOffset = 0; }
    }
    /// <summary>
    /// Every call records the input time and shows the cursor, even with a menu open. The popup
    /// opens only in active fullscreen while the player is visible.
    /// </summary>
    internal void ShowControls() {
        if (leavingPlayer) return;
        chromeInput = Environment.TickCount64;
        SetCursorHidden(false);
        if (PlayerMenuOpen) return;
        controls.Visibility = Visibility.Visible;
        if (_isFullScreen && IsActive && WindowState != WindowState.Minimized && native.IsVisible) { PlaceFullscreenTransport(); fullscreenControls!.IsOpen = true; }
    }
    /// <summary>
    /// Runs every 200 ms. Seeking, a pending wake or a held left button count as interaction for
    /// the hide policy. Focus moves off the hidden bar to the video so keys stay with the player.
    /// </summary>
    private void UpdatePlayerChrome() {
        if (disposed || !_isFullScreen) return;
        ObservePlayerPointer();
        bool interacting = _isSeeking || _isSeekingLiveTimeshift || transportWake.IsPending || Mouse.LeftButton == MouseButtonState.Pressed;
        bool menu = PlayerMenuOpen;
        if (menu || !IsActive) { fullscreenControls!.IsOpen = false; SetCursorHidden(false); return; }
        if (TransportVisibilityPolicy.ShouldHide(Environment.TickCount64, chromeInput, true,
            _playbackState.PlayingChannel is not null, IsActive, interacting, menu)) {
            bool focusWasOnTransport = controls.IsKeyboardFocusWithin;
            fullscreenControls!.IsOpen = false;
            controls.Visibility = Visibility.Collapsed;
            if (focusWasOnTransport && !_videoView.IsDisposed) _videoView.Focus();
            SetCursorHidden(true);
        }
    }
    /// <summary>
    /// True only while the view has a live handle, is visible and the pointer is within its screen
    /// rectangle.
    /// </summary>
    private bool PointerInsideVideo() =>
        !_videoView.IsDisposed && _videoView.IsHandleCreated && surface.IsVisible &&
        _videoView.RectangleToScreen(_videoView.ClientRectangle).Contains(System.Windows.Forms.Cursor.Position);
    /// <summary>
    /// Hides the cursor only in active fullscreen over the video with no menu open. Windows counts
    /// Hide and Show calls, so the flag keeps them paired.
    /// </summary>
    internal void SetCursorHidden(bool hidden) {
        hidden = hidden && _isFullScreen && IsActive && !PlayerMenuOpen && PointerInsideVideo();
        Cursor = hidden ? Cursors.None : Cursors.Arrow;
        if (nativeCursorHidden == hidden) return;
        nativeCursorHidden = hidden;
        if (hidden) System.Windows.Forms.Cursor.Hide(); else System.Windows.Forms.Cursor.Show();
    }
    /// <summary>
    /// Used during close to stop the auto-hide clock and empty the popup.
    /// </summary>
    private void ReleasePlayerChrome() {
        CancelTransportWake(); chromeClock.Stop(); fullscreenControls!.IsOpen = false; fullscreenControls.Child = null; SetCursorHidden(false);
    }
    /// <summary>
    /// The wake gate sees the key first. A new wake bumps the epoch only when no wake was pending.
    /// Unmodified command keys are then re-raised as WPF preview and key-down. Held keys other than
    /// arrows fire once, and arrows repeat for seeking.
    /// </summary>
    private void HandleNativePlayerKeyDown(System.Windows.Forms.KeyEventArgs e) {
        bool pendingWake = transportWake.IsPending;
        bool fullScreenStarted = _isFullScreen && IsActive && native.IsVisible && !PlayerMenuOpen;
        if (transportWake.Begin((int)e.KeyCode, fullScreenStarted, e.Shift, e.Control, e.Alt)) {
            if (!pendingWake) wakeEpoch++;
            e.Handled = true; ShowControls(); return;
        }
        if (e.Control || e.Alt || e.Shift) return;
        var key = KeyInterop.KeyFromVirtualKey((int)e.KeyCode);
        if (key is not (Key.Back or Key.Escape or Key.Space or Key.Left or Key.Right or Key.O or Key.F11 or Key.BrowserBack)) return;
        var source = PresentationSource.FromVisual(this); if (source is null) return;
        e.Handled = true;
        bool repeat = !nativeCommandsDown.Add(key) && key is not (Key.Left or Key.Right);
        if (repeat) return;
        var preview = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        RaiseEvent(preview);
        if (!preview.Handled) { preview.RoutedEvent = Keyboard.KeyDownEvent; RaiseEvent(preview); }
    }
    /// <summary>
    /// Remembers the last focusable transport control, so a wake can return focus there.
    /// </summary>
    private void InitializeTransportKeyboard() {
        controls.GotKeyboardFocus += (_, e) => { if (e.NewFocus is Control c && c.IsVisible && c.IsEnabled) lastTransportFocus = c; };
        controls.PreviewKeyUp += TransportKeyUp;
        PreviewKeyUp += TransportKeyUp;
        PreviewMouseDown += (_, _) => CancelTransportWake();
    }
    /// <summary>
    /// Swallows a WPF key down that belongs to a pending wake and shows the controls instead.
    /// </summary>
    private bool ConsumePendingTransportKey(KeyEventArgs e) {
        if (!transportWake.Contains(KeyInterop.VirtualKeyFromKey(e.Key))) return false;
        e.Handled = true; ShowControls(); return true;
    }
    /// <summary>
    /// Shared key-up handler for the window and the transport. It completes a wake or releases a
    /// held forwarded key.
    /// </summary>
    private void TransportKeyUp(object? sender, KeyEventArgs e) {
        bool wake = FinishTransportWake(KeyInterop.VirtualKeyFromKey(e.Key));
        bool command = nativeCommandsDown.Remove(e.Key);
        if (wake || command) e.Handled = true;
    }
    /// <summary>
    /// Deferred to Input priority. It gives up if the epoch changed, a wake is still pending or
    /// fullscreen conditions are lost. Otherwise focus goes to the first or last target, or to the
    /// last focused control, then play/pause, then any button.
    /// </summary>
    private bool FinishTransportWake(int virtualKey) {
        if (!transportWake.Release(virtualKey, out var destination)) return false;
        int expected = wakeEpoch;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => {
            if (expected != wakeEpoch || transportWake.IsPending || disposed || !_isFullScreen || !IsActive ||
                PlayerMenuOpen || !native.IsVisible) return;
            ShowControls();
            controls.UpdateLayout();
            if (fullscreenControls?.IsOpen != true) return;
            var targets = TransportTargets(controls).ToArray();
            Control? target = destination switch {
                TransportFocusDestination.First => targets.FirstOrDefault(),
                TransportFocusDestination.Last => targets.LastOrDefault(),
                _ => targets.FirstOrDefault(c => ReferenceEquals(c, lastTransportFocus))
                    ?? targets.FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "Player.PlayPause")
                    ?? targets.OfType<ButtonBase>().FirstOrDefault()
            };
            if (target?.Focus() == true) target.BringIntoView();
        });
        return true;
    }
    /// <summary>
    /// Depth-first, and it does not descend into a matched button, slider or combo box, so their
    /// inner parts never become targets.
    /// </summary>
    private static IEnumerable<Control> TransportTargets(DependencyObject root) {
        if (root is Control c && c is ButtonBase or Slider or ComboBox) {
            if (c.IsVisible && c.IsEnabled && c.Focusable && c.IsTabStop) yield return c;
            yield break;
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var target in TransportTargets(VisualTreeHelper.GetChild(root, i))) yield return target;
    }
    /// <summary>
    /// Clears held keys and bumps the epoch, so any deferred focus move is dropped.
    /// </summary>
    private void CancelTransportWake() { transportWake.Cancel(); nativeCommandsDown.Clear(); wakeEpoch++; }
    /// <summary>
    /// Opens a modal window that shares this window's engine.
    /// </summary>
    internal void OpenSampleFilm(bool localOnly) => new SampleMovieWindow(this, engine, localOnly).ShowDialog();
}
