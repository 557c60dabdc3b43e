/*
 * Builds and drives the home view. It shows a hero carousel of chart listings loaded from several
 * sections, a paged grid of playlist account rows whose status is checked through a shared cache,
 * up to two recent cards with artwork, a quick-action rail, footer buttons, a clock and a network
 * indicator. A one-second clock tick repaints the clock, reloads or advances the hero, and runs a
 * throttled account scan. Visibility, load and unload events start and stop this work and cancel
 * pending fetches. Artwork goes through a static pipeline of disk files, an in-memory byte cache
 * and a bounded decoded-image cache. Static helpers track whether keyboard or pointer last drove a
 * scope and hide hover hints to match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace PrilaTra;

public partial class Home : UserControl
{
    /// <summary>
    /// Per-row state that ties a profile to its button and to the text and dot elements that status
    /// painting updates; one instance per row on the current account page.
    /// </summary>
    private sealed class StatusCard(Profile profile, Button button, TextBlock title,
        TextBlock status, TextBlock date, Border dot)
    {
        internal readonly Profile Profile = profile;
        internal readonly Button Button = button;
        internal readonly TextBlock Title = title, Status = status, Date = date;
        /// <summary>
        /// Set by FitCards when rows are too short for full-size text.
        /// </summary>
        internal bool Compact;
        internal readonly Border Dot = dot;
        /// <summary>
        /// Route this row was last resolved to; ScanAccounts replaces it, and cancels Request, when
        /// AccountRoute now resolves the profile differently.
        /// </summary>
        internal PlaylistStatusRoute Route;
        /// <summary>
        /// Token source of the in-flight Finish call; null means no check is running, which lets
        /// ScanAccounts start one and UpdateVisibleStatuses ask the cache for a refresh.
        /// </summary>
        internal CancellationTokenSource Request;
        /// <summary>
        /// Last triple passed to Paint, compared element by element so an identical status causes
        /// no repaint; FitCards reuses its second element as the date text.
        /// </summary>
        internal (string, string, string)? Display;
    }

    /// <summary>
    /// Cards for the rows on the current account page only; RenderAccounts clears and refills it.
    /// </summary>
    private readonly List<StatusCard> visibleStatuses = [];
    /// <summary>
    /// Clears the footer note four seconds after FooterNote shows it.
    /// </summary>
    private readonly DispatcherTimer noteTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Runs only while the control is visible and calls Tick once per second.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Static, so every Home instance shares one status cache; the settings root is read through
    /// the lambda at each use rather than captured once.
    /// </summary>
    private static readonly PlaylistStatusCache statusCache = new(null, () => RelayHost.SettingsRoot);
    /// <summary>
    /// Supplied by the host to map a profile id to its route; when it is unset or returns null,
    /// noAccount is used instead.
    /// </summary>
    internal Func<string, PlaylistStatusRoute> AccountRoute;
    /// <summary>
    /// Environment.TickCount64 deadline before which an unforced scan is skipped; zero lets the
    /// next scan run at once.
    /// </summary>
    private long statusScanAt;
    internal PlaylistStatus KnownStatus(PlaylistStatusRoute route) => statusCache.Known(route);

    /// <summary>
    /// Passes the caller's full flag straight to the shared cache, unlike Finish, which always asks
    /// for a non-full check.
    /// </summary>
    internal Task<PlaylistStatus> CheckSyncStatus(PlaylistStatusRoute route, bool full,
        CancellationToken ct) => statusCache.Check(route, ct, full);

    /// <summary>
    /// Called by OpenSlider with the section and listing to open.
    /// </summary>
    internal Action<HeroSection, Listing> HeroOpen;
    /// <summary>
    /// Token source of the running hero load; non-null means a load is in flight, which stops an
    /// unforced ResumeHero from starting a second one.
    /// </summary>
    private CancellationTokenSource heroPage;
    /// <summary>
    /// Current carousel of hero sections; kept across SuspendHero so resuming shows the old slides
    /// while a reload runs.
    /// </summary>
    private BoxRotation rotation;
    /// <summary>
    /// UTC time before which an unforced ResumeHero does not reload: 30 minutes after a load with
    /// items, 2 minutes after an empty or failed one.
    /// </summary>
    private DateTime reloadAfter;
    /// <summary>
    /// UTC time after which TickHero may auto-advance; pushed 7 seconds out on load, hover leave or
    /// focus change, and 10 seconds after any advance or manual step.
    /// </summary>
    private DateTime advance;
    /// <summary>
    /// True from the first ResumeHero after a suspend until SuspendHero; TickHero does nothing
    /// while false.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Set when a hero item is opened so SetFocus returns focus to the hero button on the way back.
    /// </summary>
    private bool restoreHeroFocus;
    /// <summary>
    /// Item captured when the hero button is pressed, so the click opens what was under the pointer
    /// even if the rotation advanced before release.
    /// </summary>
    private (HeroSection, Listing)? pressedHero;
    /// <summary>
    /// Listing last drawn in the hero; DrawHero cross-fades only when the new item differs from it.
    /// </summary>
    private Listing paintedHero;
    /// <summary>
    /// Profile id of the last opened row, used by SetFocus.
    /// </summary>
    private string lastOpened;
    /// <summary>
    /// Tag of the last quick action used; cleared when a row is opened so SetFocus prefers the row.
    /// </summary>
    private string lastShortcut;
    /// <summary>
    /// Token for recent-card artwork loads; replaced on each Fill and cancelled when the body or
    /// control hides.
    /// </summary>
    private CancellationTokenSource pictures;
    /// <summary>
    /// Token for hero artwork loads; DrawHero replaces it, which also stops a pending cross-fade
    /// from clearing a newer frame.
    /// </summary>
    private CancellationTokenSource featureArt;
    internal bool Lite;
    internal bool Use24;
    /// <summary>
    /// Snapshot of the last profile list, compared in Fill so unchanged lists keep their rows and
    /// checks.
    /// </summary>
    private Profile[] lastProfiles;
    /// <summary>
    /// Zero-based page index; RenderAccounts clamps it through HomePaging.For.
    /// </summary>
    private int accountPage;
    private bool compactCards;
    /// <summary>
    /// Running total of estimated decoded pixel bytes held in imageCache, shared by all instances
    /// and kept in step with each insert and eviction.
    /// </summary>
    private static long pixelBytes;

    /// <summary>
    /// Renders a status onto a card. status.Display at the current UTC time yields a triple: the
    /// first element is the colour string for the dot, the second is the date text, and the third
    /// is the status label. When all three equal the last painted triple, nothing is touched. The
    /// help text adds a "Selected" marker for the selected profile, so screen readers get type,
    /// selection, label and date together.
    /// </summary>
    private void Paint(StatusCard c, PlaylistStatus status)
    {
        var display = status.Display(DateTimeOffset.UtcNow);
        if (c.Display is (var status0, var date, var kind) &&
            status0 == display.Item1 && date == display.Item2 && kind == display.Item3) return;
        c.Display = display;
        c.Dot.Background = Ink(display.Item1);
        c.Status.Text = c.Profile.Type + " · " + display.Item3;
        c.Date.Text = display.Item2;
        var label = c.Profile.Type + (c.Profile.Selected ? " · Selected" : "") + " · " +
                    display.Item3 + " · " + display.Item2;
        AutomationProperties.SetHelpText(c.Button, label);
    }

    /// <summary>
    /// Route used when no account route applies; its settings lambda returns null.
    /// </summary>
    private static readonly PlaylistStatusRoute noAccount = PlaylistStatusRoute.Resolve(
        "", null, null, () => null);

    /// <summary>
    /// Cancels every in-flight check and nulls Request so later scans can start fresh. Each Finish
    /// still disposes its own source in its finally block. Resetting statusScanAt lets the next
    /// unforced scan run immediately.
    /// </summary>
    private void StopAccountChecks()
    {
        foreach (var c in visibleStatuses)
        {
            c.Request?.Cancel();
            c.Request = null;
        }
        statusScanAt = 0;
    }
    /// <summary>
    /// Asks the cache to refresh each row that has a route and no check running, then forces a
    /// scan. Rows whose cache already holds a value are painted from it, and the rest start checks.
    /// </summary>
    internal void UpdateVisibleStatuses()
    {
        foreach (var c in visibleStatuses)
            if (c.Route != null && c.Request == null)
                statusCache.RequestRefresh(c.Route);
        ScanAccounts(true);
    }

    /// <summary>
    /// Throttled to once per 3000 ms unless now is true. A scan at tick 10000 sets the deadline to
    /// 13000, so the Tick calls at 11000 and 12000 return early and the one at 13000 runs. It does
    /// nothing while the body is hidden or the control is not loaded.
    /// </summary>
    private void ScanAccounts(bool now = false)
    {
        if (!Body.IsVisible || !IsLoaded) return;
        var at = Environment.TickCount64;
        if (!now && at < statusScanAt) return;
        statusScanAt = at + 3000;
        foreach (var c in visibleStatuses)
        {
            var route = AccountRoute?.Invoke(c.Profile.Id) ?? noAccount;
            // A changed route cancels the old check, so a late result for the previous route
            // cannot paint over this row.
            if (c.Route == null || !c.Route.Matches(route))
            {
                c.Request?.Cancel();
                c.Request = null;
                c.Route = route;
            }
            // A cached status paints at once and starts no request.
            var cached = statusCache.Current(route);
            if (cached != null)
            {
                Paint(c, cached);
                continue;
            }
            // A check already running for the current route is left alone rather than duplicated.
            if (c.Request != null) continue;
            // Shows the checking state while the request runs.
            Paint(c, PlaylistStatus.Checking);
            var request = new CancellationTokenSource();
            c.Request = request;
            // Fire and forget; Finish handles its own cancellation and clears Request when done.
            _ = Finish(c, route, request);
        }
    }

    /// <summary>
    /// Awaits a non-full cache check, then paints only if all of these still hold: this request was
    /// not cancelled, the body is visible, the card's stored route matches, and a fresh
    /// AccountRoute lookup still matches. A profile remapped mid-check is therefore never painted
    /// with the old route's result.
    /// </summary>
    private async Task Finish(StatusCard c, PlaylistStatusRoute route, CancellationTokenSource request)
    {
        try
        {
            var status = await statusCache.Check(route, request.Token, false);
            if (!request.IsCancellationRequested && Body.IsVisible &&
                c.Route?.Matches(route) == true &&
                (AccountRoute?.Invoke(c.Profile.Id) ?? noAccount).Matches(route))
            {
                Paint(c, status);
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        finally
        {
            // Clears Request only while it still refers to this source, so a newer request started
            // by ScanAccounts is kept.
            if (ReferenceEquals(c.Request, request)) c.Request = null;
            request.Dispose();
        }
    }

    /// <summary>
    /// Builds icon-and-label content for the quick-action rail and the three footer buttons, wires
    /// footer arrow keys and home navigation, and subscribes to network changes while loaded.
    /// Quick-action button i takes labels[i], so the rail must hold no more buttons than the five
    /// label entries.
    /// </summary>
    private void StyleRail()
    {
        var labels = new (string, string)[]
        {
            ("Recently played", "M3,12 A9,9 0 1 1 6,18.7 M3,5 V12 H9 M12,6 V12 L16,14"),
            ("Favorite", "M12,20.5 L3.7,12.4 C-1,6.5 5.6,0.3 10.3,5.2 L12,7 L13.7,5.2 C18.4,0.3 25,6.5 20.3,12.4 Z"),
            ("Box office", "M2,9 H22 V20 H2 Z M2,9 L1,5 L20.5,1.8 L21.5,5.9 Z M7,4 L10,7.4 M13,3 L16,6.4"),
            ("Match day", "M7,3 H17 V9 A5,5 0 0 1 7,9 Z M7,5 H3 V7 Q3,11 7.5,11 M17,5 H21 V7 Q21,11 16.5,11 M12,14 V19 M7,21 Q12,16.5 17,21"),
            ("VPN", "M12,2 L20,5.5 V11.5 Q20,17.8 12,22 Q4,17.8 4,11.5 V5.5 Z M12,8 A1.4,1.4 0 1 1 11.99,10.8 M12,10.8 V14.3")
        };
        var buttons = QuickActions.Children.OfType<Button>().ToArray();
        for (var i = 0; i < buttons.Length; i++)
        {
            var (text, icon) = labels[i];
            var panel = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new Path { Data = Geometry.Parse(icon), Stroke = Ink("#E5BD8D"),
                StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Width = 20, Height = 20,
                Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = text, Foreground = Ink("#F4EDEE"),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis });
            buttons[i].Content = panel;
            AutomationProperties.SetName(buttons[i], text);
        }
        // Wires hero press tracking and the body's arrow-key grid.
        BindHomeNavigation();
        var footerIcons = new (Button Button, string Icon, string Label, string Ink)[]
        {
            (FooterBack, "M20 12H4 M4 12L12 4 M4 12L12 20", "Back", "#FFFFFF"),
            (FooterSettings, "M19.43 12.98c.04-.32.07-.65.07-.98s-.03-.66-.08-.98l2.11-1.65-2-3.46-2.49 1a7.56 7.56 0 0 0-1.7-.98L15 3.25h-4l-.38 2.68c-.61.24-1.18.57-1.7.98l-2.49-1-2 3.46 2.11 1.65a6.7 6.7 0 0 0 0 1.96l-2.11 1.65 2 3.46 2.49-1c.52.41 1.09.74 1.7.98L11 20.75h4l.34-2.68c.61-.24 1.18-.57 1.7-.98l2.49 1 2-3.46z M13 15.5a3.5 3.5 0 1 1 0-7 3.5 3.5 0 0 1 0 7z", "Settings", "#FFD500"),
            (FooterRefresh, "M17.65 6.35A7.95 7.95 0 0 0 12 4a8 8 0 1 0 7.93 9h-2.02A6 6 0 1 1 12 6c1.66 0 3.14.69 4.22 1.78L13 11h7V4z", "Refresh", "#4D7CFF")
        };
        // Back gets a stroked path; Settings and Refresh get filled ones, each with its own brush.
        for (var i = 0; i < footerIcons.Length; i++)
        {
            var (button, icon, text, brush) = footerIcons[i];
            var content = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center };
            // Back is an outlined icon; Settings and Refresh are filled.
            var path = new Path { Data = Geometry.Parse(icon), Stretch = Stretch.Uniform,
                Width = 18, Height = 18,
                Fill = button == FooterBack ? null : Ink(brush),
                Stroke = button == FooterBack ? Ink(brush) : null,
                StrokeThickness = button == FooterBack ? 2.5 : 0, Margin = new Thickness(0, 0, 6, 0) };
            content.Children.Add(path);
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ink("#EAEAF0") });
            button.Content = content;
            AutomationProperties.SetName(button, text);
            // Left and Right walk the fixed order Back, Settings, Refresh and stop at either end.
            // Up from Refresh goes to the last quick action, while Up from Back or Settings goes
            // to the first account row, or to Add when there is none; Up works only while the body
            // is shown.
            button.PreviewKeyDown += (_, e) =>
            {
                Button target = e.Key switch
                {
                    Key.Left when button != FooterBack => button == FooterRefresh ? FooterSettings : FooterBack,
                    Key.Right when button != FooterRefresh => button == FooterBack ? FooterSettings : FooterRefresh,
                    Key.Up when Body.IsVisible => button == FooterRefresh
                        ? QuickActions.Children.OfType<Button>().Last()
                        : Accounts.Children.OfType<Button>().FirstOrDefault() ?? Add,
                    _ => null
                };
                // The key is marked handled only when a visible target took focus; otherwise it
                // continues to OnKeyDown's directional move.
                if (target?.IsVisible == true) { target.Focus(); e.Handled = true; }
            };
        }
        // Keeps the network badge 4.2% of the width from the left, so a width of 1000 gives a
        // margin of 42.
        SizeChanged += (_, _) => NetworkBadge.Margin = new Thickness(ActualWidth * .042, 0, 0, 0);
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one handler when Loaded fires again after an
            // Unloaded.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
            UpdatedNetwork();
        };
        // Detaches from the static network event so it stops calling into an unloaded control.
        Unloaded += (_, _) => System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
        // Starts with the disconnected look.
        VpnStatus(0);
        UpdatedNetwork();
    }

    /// <summary>
    /// Exposes the connection state on the vpn button as an attached bool.
    /// </summary>
    public static readonly DependencyProperty IsVpnConnectedProperty =
        DependencyProperty.RegisterAttached("IsVpnConnected", typeof(bool),
            typeof(Home), new FrameworkPropertyMetadata(false));
    public static bool GetIsVpnConnected(DependencyObject d) => (bool)d.GetValue(IsVpnConnectedProperty);
    public static void SetIsVpnConnected(DependencyObject d, bool v) => d.SetValue(IsVpnConnectedProperty, v);

    /// <summary>
    /// Marks the vpn quick action connected when active is above zero. The button is found by its
    /// "vpn" tag with Single, which throws when none or several match. Its label and icon stroke
    /// take the accent brush. When disconnected and a relay core exists, the tooltip shows the
    /// core's status text.
    /// </summary>
    internal void VpnStatus(int active)
    {
        var button = QuickActions.Children.OfType<Button>().Single(b => Equals(b.Tag, "vpn"));
        bool connected = active > 0;
        SetIsVpnConnected(button, connected);
        var accent = Ink(connected ? "#73F39A" : "#C9D8D7");
        if (button.Content is StackPanel p)
        {
            var text = p.Children.OfType<TextBlock>().FirstOrDefault();
            if (text != null)
            {
                text.Text = connected ? "VPN · ON" : "VPN";
                text.Foreground = accent;
            }
            // The icon colour is the entire connection indicator.
            var icon = p.Children.OfType<Path>().FirstOrDefault();
            if (icon != null) icon.Stroke = accent;
        }
        button.ToolTip = connected ? "GALRETO VPN connected"
            : RelayHost.Core == null ? "GALRETO VPN off" : "GALRETO VPN · " + RelayHost.Core.Status;
        // Screen readers get the same text as the tooltip.
        AutomationProperties.SetHelpText(button, (string)button.ToolTip);
    }

    internal void RefreshIndicators() => UpdatedNetwork();

    /// <summary>
    /// Network availability events come from outside the UI thread, so the update is posted to the
    /// dispatcher. It is skipped once shutdown has begun and dropped if the control unloaded in
    /// between.
    /// </summary>
    private void NetworkChanged(object s, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(() => { if (IsLoaded) UpdatedNetwork(); });
    }

    /// <summary>
    /// Reads Windows network availability; a failing query counts as offline.
    /// </summary>
    private void UpdatedNetwork()
    {
        bool available = false;
        try { available = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        var on = Ink(available ? "#46CA74" : "#93909C");
        // One brush colours the glyph, dot and badge border together.
        NetworkGlyph.Stroke = NetworkDot.Fill = NetworkBadge.BorderBrush = on;
        NetworkBadge.ToolTip = available ? "Windows network available" : "Windows network offline";
        AutomationProperties.SetName(NetworkBadge, (string)NetworkBadge.ToolTip);
    }

    /// <summary>
    /// Shows a note and restarts the four-second clear. Removing ClearNote before adding it keeps a
    /// single handler, so a second note shown two seconds after the first still stays a full four
    /// seconds. Empty text clears the note without starting the timer.
    /// </summary>
    internal void FooterNote(string text)
    {
        noteTimer.Stop();
        noteTimer.Tick -= ClearNote;
        noteTimer.Tick += ClearNote;
        RefreshNote.Text = text;
        if (text != "") noteTimer.Start();
    }

    private void ClearNote(object s, EventArgs e)
    {
        noteTimer.Stop();
        RefreshNote.Text = "";
    }

    /// <summary>
    /// Applies options. The lite flag goes on the hosting window, or on this control when there is
    /// none. The clock format, hero visibility, playlist pane row and compact card size follow. The
    /// hero is suspended or resumed only when Lite actually flipped, so reapplying the same options
    /// leaves a running load alone.
    /// </summary>
    internal void ApplyOptions(Options o)
    {
        var window = (DependencyObject)Window.GetWindow(this) ?? this;
        SelectorSpotlight.SetLite(window, o.Lite);
        bool liteChanged = Lite != o.Lite;
        Use24 = o.Clock24;
        Lite = o.Lite;
        Hero.Visibility = Lite ? Visibility.Collapsed : Visibility.Visible;
        // Without the Hero the playlist pane moves up into row 0.
        Grid.SetRow(PlaylistPane, Lite ? 0 : 1);
        // Row span is reset to one in both layouts.
        Grid.SetRowSpan(PlaylistPane, 1);
        if (liteChanged)
        {
            if (Lite) SuspendHero();
            else if (Body.IsVisible) ResumeHero();
        }
        compactCards = o.Compact;
        // Refits rows with the new compact height cap.
        FitCards();
        UpdatedNetwork();
    }

    /// <summary>
    /// Settings and edge surfaces get no margin. Otherwise the left margin is max(16, 4.2% of
    /// width) and the right is max(14, 1.4%), so a width of 1200 gives 50.4 left and 16.8 right.
    /// </summary>
    private void SetDeckMargin() => Deck.Margin = settingsChrome || edgeChrome ? new Thickness(0) :
        new Thickness(Math.Max(16, ActualWidth * .042), 8,
            Math.Max(14, ActualWidth * .014), 6);
    private bool settingsChrome, edgeChrome;

    /// <summary>
    /// Switches between the home body and a hosted view. A non-null view replaces whatever Deck
    /// held, hides the body and suspends the hero. A null view shows the body again and resumes the
    /// hero if the control is visible. The catalog flag swaps the sky for a black background and
    /// makes the footer transparent.
    /// </summary>
    internal void Surface(UIElement view, bool settings = false, bool edge = false, bool catalog = false)
    {
        Layout.Background = catalog ? Brushes.Black : null;
        HomeSky.Visibility = catalog ? Visibility.Collapsed : Visibility.Visible;
        Footer.Background = catalog ? Brushes.Transparent : Brushes.Black;
        settingsChrome = settings;
        edgeChrome = edge;
        SetDeckMargin();
        Header.Visibility = settings ? Visibility.Collapsed : Visibility.Visible;
        Footer.Visibility = Visibility.Visible; // on every surface, settings included
        // Any note from the previous surface is cleared.
        FooterNote("");
        Deck.Children.Clear();
        bool active = view != null;
        Deck.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        Body.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        FooterBack.IsEnabled = true;
        if (active) { Deck.Children.Add(view); SuspendHero(); }
        else if (IsVisible) ResumeHero();
    }

    /// <summary>
    /// Tracks which hero item a press targets, delays auto-advance while the hero is hovered or
    /// focused, and maps arrow keys across hero, recents, quick actions and the three-column
    /// account grid.
    /// </summary>
    private void BindHomeNavigation()
    {
        OpenHero.PreviewMouseLeftButtonDown += (_, _) => pressedHero = rotation?.Current;
        OpenHero.PreviewKeyDown += (_, e) =>
        {
            if (!e.IsRepeat && e.Key is Key.Enter or Key.Space) pressedHero = rotation?.Current;
        };
        // The clear is posted at Input priority, so a Click that follows the same release can
        // still read pressedHero. It clears only if no new capture began and no other press
        // replaced the value.
        OpenHero.LostMouseCapture += (_, _) =>
        {
            var released = pressedHero;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!OpenHero.IsMouseCaptured && pressedHero == released) pressedHero = null;
            });
        };
        OpenHero.LostKeyboardFocus += (_, _) => pressedHero = null;
        // Leaving the hero, or a focus change within it, delays auto-advance by 7 seconds.
        Hero.MouseLeave += (_, _) => advance = DateTime.UtcNow.AddSeconds(7);
        Hero.IsKeyboardFocusWithinChanged += (_, _) => advance = DateTime.UtcNow.AddSeconds(7);
        // Account rows form a grid three wide. For p = 4: Left goes to 3, Right goes to 5 if it
        // exists and otherwise to the first quick action, Up goes to 1, and Down goes to 7 if it
        // exists and otherwise to FooterSettings. Quick actions form a vertical column whose ends
        // lead to recents or the hero and to FooterRefresh. Recents run horizontally. Moves from
        // accounts or recents that reach the first quick action assume the rail is not empty.
        Body.PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.FocusedElement is not Button b) return;
            var accounts = Accounts.Children.OfType<Button>().ToArray();
            var actions = QuickActions.Children.OfType<Button>().ToArray();
            var recents = RecentCards.Children.OfType<Button>().ToArray();
            int a = Array.IndexOf(actions, b), p = Array.IndexOf(accounts, b), h = Array.IndexOf(recents, b);
            Button slide = OpenHero.IsVisible ? OpenHero : null;
            Button firstPlaylist = accounts.FirstOrDefault() ?? Add;
            Button target = null;
            if (b == OpenHero)
                target = e.Key switch { Key.Right => recents.FirstOrDefault() ?? actions[0], Key.Down => firstPlaylist, _ => null };
            else if (a >= 0)
                target = e.Key switch
                {
                    Key.Up => a > 0 ? actions[a - 1] : recents.FirstOrDefault() ?? slide,
                    Key.Down => a + 1 < actions.Length ? actions[a + 1] : FooterRefresh,
                    Key.Left => accounts.LastOrDefault() ?? firstPlaylist,
                    _ => null
                };
            else if (p >= 0)
                target = e.Key switch
                {
                    Key.Left => p % 3 > 0 ? accounts[p - 1] : null,
                    Key.Right => p % 3 < 2 && p + 1 < accounts.Length ? accounts[p + 1] : actions[0],
                    Key.Up => p >= 3 ? accounts[p - 3] : slide,
                    Key.Down => p + 3 < accounts.Length ? accounts[p + 3] : FooterSettings,
                    _ => null
                };
            else if (h >= 0)
                target = e.Key switch
                {
                    Key.Left => h > 0 ? recents[h - 1] : (slide ?? firstPlaylist),
                    Key.Right => h + 1 < recents.Length ? recents[h + 1] : null,
                    Key.Down => actions[0],
                    _ => null
                };
            // The key is handled only when focus actually moved.
            if (target?.IsVisible == true && target.Focus())
                e.Handled = true;
        };
    }

    /// <summary>
    /// On the first call after a suspend, redraws the existing rotation at once and schedules
    /// auto-advance 7 seconds out. It then starts a load unless one is in flight or reloadAfter has
    /// not passed. force skips both checks and cancels any running load. It does nothing in lite
    /// mode, when hidden, or while a view covers the body.
    /// </summary>
    internal void ResumeHero(bool force = false)
    {
        if (Lite || !IsVisible || Body.Visibility != Visibility.Visible) return;
        if (!shown)
        {
            shown = true;
            advance = DateTime.UtcNow.AddSeconds(7);
            DrawHero();
        }
        if (!force && (heroPage != null || DateTime.UtcNow < reloadAfter)) return;
        heroPage?.Cancel();
        var c = heroPage = new CancellationTokenSource();
        _ = LoadHero();

        // Fetches every box tab in parallel, keeping at most 20 rows each. A tab that fails,
        // unless the load was cancelled, becomes an empty section so the other tabs still show.
        async Task LoadHero()
        {
            try
            {
                var parts = new Dictionary<string, HeroSection>();
                if (rotation?.Current == null)
                {
                    HeroMessage.Text = "Loading Box Office…";
                    RetryHero.Visibility = Visibility.Collapsed;
                }
                var pending = Metadata.BoxTabs.Select(async t =>
                {
                    try
                    {
                        var batch = await BoxSource.Chart(t.Item1, force, c.Token);
                        return new HeroSection(t.Item1, t.Item2, batch.Rows.Take(20).ToArray());
                    }
                    catch (Exception) when (!c.IsCancellationRequested)
                    {
                        return new HeroSection(t.Item1, t.Item2, Array.Empty<Listing>());
                    }
                }).ToList();
                // Sections are handled in completion order, so the fastest tab with items can
                // appear before slower ones finish.
                while (pending.Count != 0)
                {
                    var done = await Task.WhenAny(pending);
                    pending.Remove(done);
                    var section = await done;
                    c.Token.ThrowIfCancellationRequested();
                    parts[section.Key] = section;
                    // The first section with items shows at once.
                    if (rotation?.Current == null && section.Items.Count != 0)
                    {
                        rotation = new BoxRotation(new[] { section });
                        advance = DateTime.UtcNow.AddSeconds(7);
                        DrawHero();
                    }
                }
                c.Token.ThrowIfCancellationRequested();
                // The final rotation follows tab order. When every section is empty, the previous
                // rotation is kept and only the reload deadline changes.
                var next = new BoxRotation(Metadata.BoxTabs.Select(t => parts[t.Item1]));
                if (next.Current != null)
                {
                    rotation = next;
                    advance = DateTime.UtcNow.AddSeconds(7);
                }
                // With no items a reload is due in 2 minutes, otherwise in 30; a load finishing at
                // 12:00 with items reloads no earlier than 12:30.
                reloadAfter = DateTime.UtcNow.AddMinutes(next.Current == null ? 2 : 30);
                DrawHero();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!c.IsCancellationRequested)
                {
                    Hook.Log("BOX_HERO_FAILED " + ex.GetType().Name);
                    reloadAfter = DateTime.UtcNow.AddMinutes(2);
                    DrawHero();
                }
            }
            finally
            {
                // Clears heroPage only if no newer load replaced it.
                if (ReferenceEquals(heroPage, c)) heroPage = null;
                c.Dispose();
            }
        }
    }

    /// <summary>
    /// Only the GALRETO_SKIN_SMOKE=1 environment restarts the hero from scratch.
    /// </summary>
    internal void RestartFixtureHero()
    {
        // Suspends, then drops the rotation and the reload deadline so ResumeHero shows the
        // loading message and reloads immediately.
        if (Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") != "1") return;
        SuspendHero();
        reloadAfter = default;
        rotation = null;
        ResumeHero();
    }

    /// <summary>
    /// Stops hero work: any cross-fade frame is cleared, and the load and artwork fetches are
    /// cancelled. The rotation and reloadAfter stay, so resuming shows the same slides and reloads
    /// only when due. Clearing shown makes the next ResumeHero redraw.
    /// </summary>
    internal void SuspendHero()
    {
        shown = false;
        pressedHero = null;
        OutgoingHero.BeginAnimation(OpacityProperty, null);
        OutgoingHero.Source = null;
        OutgoingHero.Opacity = 0;
        heroPage?.Cancel();
        heroPage = null;
        featureArt?.Cancel();
    }

    /// <summary>
    /// Runs each second. It reloads when the deadline has passed and nothing is loading, and
    /// auto-advances only in full mode, with at least two slides, after the advance time, and while
    /// the hero is neither hovered nor focused.
    /// </summary>
    private void TickHero()
    {
        if (!shown || Body.Visibility != Visibility.Visible) return;
        if (DateTime.UtcNow >= reloadAfter && heroPage == null) ResumeHero();
        if (!Lite && rotation?.CanAdvance == true && DateTime.UtcNow >= advance &&
            !Hero.IsMouseOver && !Hero.IsKeyboardFocusWithin) AdvanceHero();
    }

    /// <summary>
    /// Manual and automatic advances both wait 10 seconds before the next automatic one.
    /// </summary>
    private void AdvanceHero()
    {
        rotation?.Next();
        advance = DateTime.UtcNow.AddSeconds(10);
        DrawHero();
    }

    private void NextSlide(object sender, RoutedEventArgs e)
    {
        pressedHero = null;
        AdvanceHero();
        e.Handled = true;
    }

    private void PreviousSlide(object sender, RoutedEventArgs e)
    {
        pressedHero = null;
        rotation?.Previous();
        advance = DateTime.UtcNow.AddSeconds(10);
        DrawHero();
        e.Handled = true;
    }

    private void RetrySlider(object s, RoutedEventArgs e) => ResumeHero(true);

    /// <summary>
    /// Prefers the item captured at press time over the current slide. It marks focus for return
    /// before calling the host, so SetFocus can put focus back on the hero.
    /// </summary>
    private void OpenSlider(object s, RoutedEventArgs e)
    {
        e.Handled = true;
        var open = pressedHero ?? rotation?.Current;
        pressedHero = null;
        if (open == null) return;
        var (section, item) = open.Value;
        restoreHeroFocus = true;
        HeroOpen?.Invoke(section, item);
    }

    // One shared client per redirect mode for every artwork fetch.
    private static readonly HttpClient http = ArtworkClient(true),
        relayImages = ArtworkClient(false);

    /// <summary>
    /// With redirects true, the client follows redirects and uses the system proxy; with false, it
    /// does neither and is used for catalog artwork while a relay core exists. Cookies are off and
    /// every decompression method is accepted.
    /// </summary>
    private static HttpClient ArtworkClient(bool redirects)
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = redirects,
            UseProxy = redirects, UseCookies = false, AutomaticDecompression =
                System.Net.DecompressionMethods.All });
        // Each request carries its own deadline instead.
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PrilaTraer/1.1.48");
        return client;
    }

    /// <summary>
    /// Draws the current slide. Any artwork load for the previous slide is cancelled first. With no
    /// item, shows the unavailable message and the retry button. Otherwise fills the text,
    /// snapshots the old artwork for a cross-fade when allowed, and starts the poster and backdrop
    /// loads.
    /// </summary>
    private void DrawHero()
    {
        var t = rotation?.Current;
        featureArt?.Cancel();
        featureArt?.Dispose();
        featureArt = new CancellationTokenSource();
        HeroState.Visibility = t == null ? Visibility.Visible : Visibility.Collapsed;
        DynamicFeature.Visibility = OpenHero.Visibility = t == null ? Visibility.Collapsed : Visibility.Visible;
        PreviousFeature.Visibility = NextFeature.Visibility = rotation?.CanAdvance == true ? Visibility.Visible : Visibility.Collapsed;
        Scene.Visibility = t == null ? Visibility.Collapsed : Visibility.Visible;
        if (t == null) { HeroMessage.Text = "Discovery is temporarily unavailable"; RetryHero.Visibility = Visibility.Visible; return; }
        var (section, item) = t.Value;
        // Cross-fades only between two different listings, in full mode, with system client-area
        // animation on and the artwork already laid out.
        bool animate = paintedHero != null && paintedHero != item && !Lite &&
                       SystemParameters.ClientAreaAnimation &&
                       HeroArtwork.ActualWidth > 1 && HeroArtwork.ActualHeight > 1;
        OutgoingHero.BeginAnimation(OpacityProperty, null);
        OutgoingHero.Opacity = 0;
        OutgoingHero.Source = null;
        if (animate)
        {
            // The snapshot is capped at 1280 pixels wide with DPI scaled to match. A width of 1920
            // gives scale 0.667, a 1280-pixel bitmap at 64 DPI, which still covers the same
            // logical size.
            var scale = Math.Min(1, 1280 / HeroArtwork.ActualWidth);
            var frame = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(HeroArtwork.ActualWidth * scale)),
                Math.Max(1, (int)Math.Ceiling(HeroArtwork.ActualHeight * scale)),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            frame.Render(HeroArtwork);
            // Frozen so it can be set as an image source.
            frame.Freeze();
            OutgoingHero.Source = frame;
            OutgoingHero.Opacity = 1;
        }
        paintedHero = item;
        FeatureLabel.Text = section.Label.ToUpperInvariant();
        FeatureTitle.Text = item.Title;
        FeatureMeta.Text = item.Meta;
        FeatureDescription.Text = item.Detail;
        AutomationProperties.SetHelpText(OpenHero, item.Title);
        Poster.Source = null;
        Scene.Source = null;
        var ct = featureArt.Token;
        // Falls back to the poster art when there is no backdrop.
        var backdrop = string.IsNullOrEmpty(item.Backdrop) ? item.Art : item.Backdrop;
        // A listing without artwork has nothing to fetch.
        var posterJob = item.Art == "" ? Task.CompletedTask :
            LoadArt(Poster, item.Art, ct);
        // The backdrop decodes at 1100 pixels wide, against 360 for the poster.
        var sceneJob = backdrop == "" ? Task.CompletedTask :
            LoadArt(Scene, backdrop, ct, null, 1100);
        // The outgoing frame fades once both images settle, or after 450ms at most.
        if (animate) _ = SettledImage();
        // A newer DrawHero cancels ct, which stops the fade from starting. Its completion handler
        // then also leaves the newer frame untouched.
        async Task SettledImage()
        {
            await Task.WhenAny(Task.WhenAll(posterJob, sceneJob), Task.Delay(450, ct));
            if (ct.IsCancellationRequested) return;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(550));
            fade.Completed += (_, _) =>
            {
                if (!ct.IsCancellationRequested)
                {
                    OutgoingHero.Source = null;
                    OutgoingHero.BeginAnimation(OpacityProperty, null);
                    OutgoingHero.Opacity = 0;
                }
            };
            OutgoingHero.BeginAnimation(OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Focus goes, in order, to: the hero after it was opened, the last used quick action, the last
    /// opened account row or else the first row, and the Add button when the list is empty.
    /// </summary>
    internal void SetFocus()
    {
        if (restoreHeroFocus && OpenHero.IsVisible)
        {
            restoreHeroFocus = false;
            OpenHero.Focus();
            return;
        }
        if (lastShortcut != null)
        {
            var b = QuickActions.Children.OfType<Button>().FirstOrDefault(r => Equals(r.Tag, lastShortcut));
            if (b != null) { b.Focus(); return; }
        }
        var accounts = Accounts.Children.OfType<Button>();
        var row = accounts.FirstOrDefault(r => Equals(r.Tag, lastOpened)) ?? accounts.FirstOrDefault();
        if (row != null) { row.Focus(); row.BringIntoView(); }
        // The empty placeholder button needs the same fallback, or removing the
        // last playlist strands focus on nothing at all.
        else if (Empty.IsVisible) Add.Focus();
    }

    /// <summary>
    /// Turns unhandled arrow keys into directional focus moves and Enter into a Click on the
    /// focused button. Every other non-System key is marked handled, so only Tab, System keys such
    /// as Alt combinations and already-handled keys go on.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Key == Key.Tab) return;
        FocusNavigationDirection? way = e.Key switch
        {
            Key.Down => FocusNavigationDirection.Down,
            Key.Right => FocusNavigationDirection.Right,
            Key.Up => FocusNavigationDirection.Up,
            Key.Left => FocusNavigationDirection.Left,
            _ => null
        };
        // An embedded editable field owns ordinary arrow navigation.
        if (Deck.Visibility == Visibility.Visible &&
            Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox) return;
        if (way != null && Keyboard.FocusedElement is UIElement eu)
            eu.MoveFocus(new TraversalRequest(way.Value));
        // Enter raises Click directly rather than relying on the button's own key handling.
        if (e.Key == Key.Enter && Keyboard.FocusedElement is Button hit)
            hit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, hit));
        if (e.Key != Key.System)
            e.Handled = true;
    }

    /// <summary>
    /// Encoded bytes in the byte cache plus the estimated decoded pixels.
    /// </summary>
    internal static long CachedArtworkBytes => artBytes.EncodedSize + pixelBytes;
    /// <summary>
    /// Clearing the image cache and zeroing the counter together keeps pixelBytes in step with
    /// imageCache.
    /// </summary>
    internal static void EvictArt()
    {
        imageCache.Clear();
        pixelBytes = 0;
        artBytes.Clear();
    }

    /// <summary>
    /// Returns "" for any source that is not an absolute http or https address. Without a relay
    /// core the source passes through unchanged. With one, it is kept when the gateway has an
    /// artwork key for it; otherwise, with an account, it is rewritten through PublicArt, and
    /// without one it becomes "".
    /// </summary>
    internal static string CatalogAddress(string value, Uri provider = null, string account = null)
    {
        var source = ArtworkMetadata.Value(value, provider);
        if (!Uri.TryCreate(source, UriKind.Absolute, out var u) ||
            u.Scheme is not ("http" or "https")) return ""; // nothing else goes to a widget
        if (RelayHost.Core == null) return source;
        var host = RelayHost.Gateway;
        var relay = host?.ArtworkKey(source) != null ? source :
            account == null ? null : host?.PublicArt(account, source);
        return relay == null ? "" : relay;
    }

    /// <summary>
    /// Layout self-check that the rail has exactly five actions. Each must be at least 90 by 18,
    /// share the first one's left edge and height within 1 pixel, and sit below the previous one.
    /// Recent cards must end above the rail and the playlist pane must end left of it.
    /// </summary>
    internal bool VerifyColumns()
    {
        UpdateLayout();
        var actions = QuickActions.Children.OfType<Button>().ToArray();
        if (actions.Length != 5) return false;
        var rows = actions.Select(b => b.TransformToAncestor(Layout)
            .TransformBounds(new Rect(b.RenderSize))).ToArray();
        for (var i = 0; i < actions.Length; i++) if (rows[i].Width < 90 || rows[i].Height < 18 ||
            Math.Abs(rows[i].Left - rows[0].Left) > 1 ||
            Math.Abs(rows[i].Height - rows[0].Height) > 1 || i > 0 &&
            rows[i - 1].Bottom > rows[i].Top + 1) return false;
        var recent = RecentCards.TransformToAncestor(Layout)
            .TransformBounds(new Rect(RecentCards.RenderSize));
        var lower = PlaylistPane.TransformToAncestor(Layout)
            .TransformBounds(new Rect(PlaylistPane.RenderSize));
        return recent.Bottom <= rows[0].Top + 1 && lower.Right <= rows[0].Left + 1;
    }

    /// <summary>
    /// Layout self-check that 1 to 6 rows exist, one tagged with id, and all lie inside the
    /// viewport within half a pixel. Each row must be wider than 38 and at least 25 tall. In the
    /// three-wide grid, i = 3 must start at or below the bottom of row 0, and i = 4 must start
    /// right of row 3 and share its top.
    /// </summary>
    internal bool VerifyRows(string id)
    {
        UpdateLayout();
        var rows = Accounts.Children.OfType<Button>().ToArray();
        if (rows.Length is < 1 or > 6 || !rows.Any(r => Equals(r.Tag, id))) return false;
        var box = new Rect(AccountViewport.RenderSize);
        var bounds = rows.Select(b => b.TransformToAncestor(AccountViewport)
            .TransformBounds(new Rect(b.RenderSize))).ToArray();
        if (!bounds.All(r => r.Width > 38 && r.Height >= 25 && r.Left >= -.5 &&
            r.Top >= -.5 && r.Right <= box.Width + .5 && r.Bottom <= box.Height + .5))
            return false;
        return bounds.Select((r, i) => i % 3 == 0 ? i < 3 || bounds[i - 3].Bottom <= r.Top + 1 :
            bounds[i - 1].Right <= r.Left + 1 && Math.Abs(bounds[i - 1].Top - r.Top) < 1).All(x => x);
    }

    /// <summary>
    /// Class handlers run for every element and content element, including already-handled events,
    /// so suppressHoverHint sees each tooltip opening.
    /// </summary>
    static Home()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent,
            suppressHoverHint, true);
        EventManager.RegisterClassHandler(typeof(FrameworkContentElement), ToolTipService.ToolTipOpeningEvent,
            suppressHoverHint, true);
    }

    /// <summary>
    /// Adds the sample button to the empty-state panel, styles the rail, and wires visibility, load
    /// and size events. The clock, account checks, picture loads and hero run only while the
    /// relevant parts are visible.
    /// </summary>
    public Home()
    {
        InitializeComponent();
        var resume = new Button();
        resume.Content = "Play sample video";
        resume.Tag = "sample-video";
        resume.Style = (Style)FindResource("Flat");
        resume.FontSize = 15;
        AutomationProperties.SetAutomationId(resume, "Home.Sample");
        resume.Click += Hit;
        Empty.Children.Add(resume);
        DynamicFeature.Visibility = Scene.Visibility = Visibility.Collapsed;
        StyleRail();
        Logo.Source = Asset("home-z.png");
        AccountViewport.SizeChanged += (_, _) => FitCards();
        // Hiding the body cancels card pictures and account checks; showing it forces a scan.
        Body.IsVisibleChanged += (_, _) =>
        {
            if (Body.IsVisible) ScanAccounts(true);
            else { pictures?.Cancel(); StopAccountChecks(); }
        };
        Loaded += (_, _) => ScanAccounts(true);
        clock.Tick += (_, _) => Tick();
        // The clock runs only while the control is visible, and Tick paints it at once instead of
        // waiting a second.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Tick();
                clock.Start();
                if (Body.Visibility == Visibility.Visible) ResumeHero();
            }
            else
            {
                clock.Stop();
                pictures?.Cancel();
                SuspendHero();
            }
        };
        Unloaded += (_, _) =>
        {
            StopAccountChecks();
            clock.Stop();
            pictures?.Cancel();
            SuspendHero();
        };
        // Responsive sizing: widths under 940 count as narrow, and heights under 580 or widths
        // under 740 count as compact.
        SizeChanged += (_, _) =>
        {
            bool lowShortEdge = ActualWidth < 940;
            Body.Margin = new Thickness(0, 0, lowShortEdge ? 9 : 16, 3);
            // Narrow layouts use 21. Otherwise the size is 2.2% of the width capped at 35, so a
            // width of 1200 gives 26.4.
            FeatureTitle.FontSize = lowShortEdge ? 21 : Math.Min(35, ActualWidth * .022);
            Synopsis.Visibility = ActualHeight < 540 ? Visibility.Collapsed : Visibility.Visible;
            bool compact = ActualHeight < 580 || ActualWidth < 740;
            Header.Height = compact ? 36 : 52;
            Footer.Height = compact ? 36 : 42;
            foreach (var b in new[] { FooterBack, FooterSettings, FooterRefresh })
                b.Width = Math.Clamp(ActualWidth * .14, 72, 112);
            // A width of 1000 gives side margins of (1000 - 430) × 0.055 = 31.35, clamped between
            // 2 and 46.
            FooterSettings.Margin = new Thickness(Math.Clamp((ActualWidth - 430) * .055, 2, 46), 0,
                Math.Clamp((ActualWidth - 430) * .055, 2, 46), 0);
            NetworkBadge.Height = NetworkBadge.Width = compact ? 22 : 28;
            // Half the space between header and footer, split over five rows, minus 6. At height
            // 800 in full mode: (800 - 52 - 42) × 0.5 / 5 - 6 = 64.6, then capped at 40. It uses
            // the header and footer heights set just above.
            double rowMin = Math.Max(0, (ActualHeight - Header.Height - Footer.Height) * .5 / 5 - 6);
            foreach (var b in QuickActions.Children.OfType<Button>())
            {
                b.MinHeight = Math.Min(40, rowMin);
                b.Margin = new Thickness(0, 1, 0, 1);
            }
            Header.Padding = new Thickness(compact ? 18 : 30, 0, compact ? 18 : 30, 0);
            Logo.Height = Logo.Width = compact ? 26 : 38;
            Brand.FontSize = compact ? 14 : 18;
            Brand.Margin = new Thickness(compact ? 7 : 10, 0, 0, 0);
            Clock.FontSize = compact ? 16 : 20;
            ClockSuffix.FontSize = compact ? 10 : 11;
            MinimizeButton.Height = ClockFrame.Height = compact ? 28 : 34;
            ClockFrame.MinWidth = compact ? 114 : 134;
            SetDeckMargin();
            foreach (var b in QuickActions.Children.OfType<Button>())
                b.FontSize = Math.Clamp(ActualWidth * .012, 12, 19);
        };
    }

    /// <summary>
    /// Tick calls ScanAccounts without forcing it, so the 3-second throttle applies.
    /// </summary>
    private void Tick()
    {
        PaintClock(DateTime.Now);
        TickHero();
        ScanAccounts();
    }

    /// <summary>
    /// The invariant culture fixes the designator to AM or PM; the 12-hour form keeps a leading
    /// zero, as in 09:05:00 PM.
    /// </summary>
    internal void PaintClock(DateTime t)
    {
        Clock.Text = t.ToString(Use24 ? "HH:mm:ss" : "hh:mm:ss", CultureInfo.InvariantCulture);
        ClockSuffix.Text = Use24 ? "" : t.ToString("tt", CultureInfo.InvariantCulture);
        ClockSuffix.Visibility = Use24 ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetHelpText(Clock, (Clock.Text + " " + ClockSuffix.Text).Trim());
    }

    private void MaximizeWindow(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null) window.WindowState = window.WindowState == WindowState.Maximized ?
            WindowState.Normal : WindowState.Maximized;
        e.Handled = true;
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null) window.WindowState = WindowState.Minimized;
        e.Handled = true;
    }

    /// <summary>
    /// Only buttons with a string tag act. The tag is remembered as a shortcut only for
    /// quick-action buttons, so the sample button does not change SetFocus. The host gets the tag
    /// with an empty argument.
    /// </summary>
    private void Hit(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is string tag)
        {
            if (QuickActions.Children.Contains(b)) lastShortcut = tag;
            Action?.Invoke(tag, "");
        }
    }

    internal Action<string, string> Action;
    /// <summary>
    /// Rebuilds up to two recent cards and cancels picture loads from the previous call. Account
    /// rows are rebuilt only when the profile sequence differs by element equality. With no cards
    /// the hero spans both columns; a single card fills one column.
    /// </summary>
    internal void Fill(IReadOnlyList<Profile> profiles, IReadOnlyList<Card> cards,
        Func<Card, CancellationToken, Task<HistoryImage>> resolve = null)
    {
        pictures?.Cancel();
        pictures?.Dispose();
        pictures = new CancellationTokenSource();
        RecentCards.Children.Clear();
        // Accounts are rebuilt (and rechecked) only when the profile list changed.
        if (lastProfiles == null || !lastProfiles.SequenceEqual(profiles))
        {
            lastProfiles = profiles.ToArray();
            RenderAccounts();
        }
        Grid.SetColumnSpan(Hero, cards.Count == 0 ? 2 : 1);
        RecentCards.Columns = cards.Count == 1 ? 1 : 2;
        foreach (var c in cards.Take(2))
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The plate is added before the image in the same cell, so it shows until artwork
            // covers it.
            grid.Children.Add(HistoryPlate(c.Name, c.Kind));
            var img = new Image { Stretch = c.Kind == "Live" ? Stretch.Uniform : Stretch.UniformToFill };
            grid.Children.Add(img);
            var name = new TextBlock { Text = c.Name, Margin = new Thickness(9, 4, 9, 6),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(name, 1);
            grid.Children.Add(name);
            var button = new Button { Style = (Style)FindResource("CatalogCard"), Content = grid,
                Margin = new Thickness(2), Padding = new Thickness(0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 22, 27)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 47, 52)),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch };
            AutomationProperties.SetName(button, c.Name);
            button.Click += (_, _) => Action?.Invoke("card", c.Id);
            RecentCards.Children.Add(button);
            // Lite mode keeps the plates and loads no artwork.
            if (!Lite)
            {
                var ct = pictures.Token;
                _ = LoadPicture();

                async Task LoadPicture()
                {
                    try
                    {
                        HistoryImage source = null;
                        // A card's own art address is used directly; otherwise the resolve
                        // callback may supply an address and history file. Either goes through the
                        // catalog path of LoadArt.
                        if (c.Art != null) source = new HistoryImage(c.Art, null);
                        else if (resolve != null) source = await resolve(c, ct);
                        if (!ct.IsCancellationRequested && source != null)
                            await LoadArt(img, source.Address, ct,
                                decodeWidth: 360, historyFile: source.File, catalog: true);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                }
            }
        }
    }

    // Plain centred text only on catalogue plates.
    internal static Grid HistoryPlate(string title, string kind)
    {
        var label = kind == "Live" ? "LIVE TV" : kind == "Movie" ? "MOVIE" : "SERIES";
        var grid = new Grid { Background = new LinearGradientBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                kind == "Live" ? "#395875" : kind == "Movie" ? "#653A53" : "#5D4570"),
            System.Windows.Media.Color.FromRgb(11, 14, 26), 40) };
        var titleText = Label(string.Concat(title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => StringInfo.GetNextTextElement(w))).ToUpperInvariant(),
            26, "#F2EBED");
        titleText.FontFamily = new FontFamily("Georgia");
        titleText.FontWeight = FontWeights.SemiBold;
        titleText.TextAlignment = TextAlignment.Center;
        titleText.TextWrapping = TextWrapping.Wrap;
        titleText.Margin = new Thickness(8, 8, 8, 21);
        titleText.MaxHeight = 47;
        grid.Children.Add(titleText);
        var kindText = Label(label, 10, "#D4C4CF");
        kindText.Margin = new Thickness(5, 0, 5, 4);
        kindText.VerticalAlignment = VerticalAlignment.Bottom;
        kindText.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(kindText);
        return grid;
    }

    // One frozen brush per colour so WPF can share its render resource.
    private static SolidColorBrush Ink(string hex)
    {
        // Creates a new brush on each call; ConvertFromString throws for a string it cannot parse.
        var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private static TextBlock Label(string text, double size, string ink) =>
        new() { Text = text, Foreground = Ink(ink), FontSize = size,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Builds a row and registers its StatusCard. XTREAM profiles start as checking and others as
    /// unavailable until a scan paints them. A click clears the shortcut, so SetFocus returns to
    /// this row.
    /// </summary>
    private Button NewRow(Profile profile, int index)
    {
        var content = new Grid();
        var name = Label(profile.Name, 16, "#FAF6F7");
        name.FontWeight = FontWeights.SemiBold;
        name.TextAlignment = TextAlignment.Left;
        var pos = Label("", 11, "#D7C5CD");
        pos.TextAlignment = TextAlignment.Center;
        var host = Label("", 12, "#D4C5C9");
        host.TextAlignment = TextAlignment.Left;
        pos.Visibility = Visibility.Collapsed;
        content.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(9, 0, 16, 0),
            Children = { name, host } });
        // The reachability dot on the row's right edge.
        var port = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 4, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(port);
        var row = new Button { Style = (Style)FindResource("PlaylistRow"), Content = content,
            Tag = profile.Id, MinHeight = 0, Padding = new Thickness(5, 0, 5, 0) };
        AutomationProperties.SetName(row, "Open playlist: " + profile.Name);
        // The argument order maps name to Title, pos to Status, host to Date and port to Dot.
        var tile = new StatusCard(profile, row, name, pos, host, port);
        visibleStatuses.Add(tile);
        Paint(tile, profile.Type == "XTREAM" ? PlaylistStatus.Checking : PlaylistStatus.Unavailable);
        row.Click += (_, _) =>
        {
            lastShortcut = null;
            lastOpened = profile.Id;
            Action?.Invoke("profile", profile.Id);
        };
        return row;
    }

    /// <summary>
    /// The page can step past either end here; RenderAccounts clamps it.
    /// </summary>
    private void NextAccountPage(object s, RoutedEventArgs e) { accountPage++; RenderAccounts(); }
    private void PrevAccountPage(object s, RoutedEventArgs e) { accountPage--; RenderAccounts(); }

    /// <summary>
    /// Remembers the focused button's tag, clamps the page, and stops checks for the old rows
    /// before clearing them. It builds at most six rows from the page start, refits, forces a scan,
    /// and refocuses the same profile if it is still shown.
    /// </summary>
    private void RenderAccounts()
    {
        IReadOnlyList<Profile> profiles = lastProfiles ?? [];
        string focused = (Keyboard.FocusedElement as Button)?.Tag as string;
        var page = HomePaging.For(profiles.Count, accountPage);
        accountPage = page.Page;
        StopAccountChecks();
        visibleStatuses.Clear();
        Accounts.Children.Clear();
        Empty.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AccountViewport.Visibility = profiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PageControls.Visibility = page.Pages > 1 ? Visibility.Visible : Visibility.Collapsed;
        PrevAccounts.IsEnabled = accountPage > 0;
        NextAccounts.IsEnabled = accountPage + 1 < page.Pages;
        PageNumber.Text = (accountPage + 1) + " / " + page.Pages;
        foreach (var profile in profiles.Skip(page.Start).Take(6))
            Accounts.Children.Add(NewRow(profile, Accounts.Children.Count + page.Start + 1));
        FitCards();
        ScanAccounts(true);
        // The focused card may have just been removed - re-focus only if it survived.
        if (focused != null)
            Accounts.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, focused))?.Focus();
    }

    // Rows derive their height from the real viewport so adjacent accounts
    // stay separated instead of touching or overlapping.
    private void FitCards()
    {
        // Before layout there is no height to fit. A viewport of 300 gives a gap of 16.5 and a row
        // of min(133.5, 82) = 82, so the height is 197 and rows are not tight. A viewport of 100
        // gives a gap of 5.5 and a row of 44.5, so the height is 100 and 50 - 5.5 = 44.5 < 48
        // makes rows tight.
        if (AccountViewport.ActualHeight <= 0) return;
        double viewportHeight = AccountViewport.ActualHeight;
        double gap = Math.Clamp(viewportHeight * .055, 3, 18);
        Accounts.Height = Math.Min(viewportHeight,
            2 * (Math.Clamp((viewportHeight - 2 * gap) / 2, 34, compactCards ? 58 : 82) + gap));
        bool tightRows = Accounts.Height / 2 - gap < 48;
        foreach (var card in visibleStatuses)
        {
            card.Title.FontSize = tightRows ? 12 : 16;
            card.Date.FontSize = tightRows ? 10 : 12;
            card.Compact = tightRows;
            card.Status.Visibility = Visibility.Collapsed;
            // Reapplies the last painted date so a resize keeps the text.
            if (card.Display is (var _, var date, var _))
                card.Date.Text = date;
            card.Dot.Width = card.Dot.Height = tightRows ? 7 : 9;
        }
        // Side inset is 0.8% of the width, clamped between 2 and 12.
        double inset = Math.Clamp(AccountViewport.ActualWidth * .008, 2, 12);
        foreach (var row in Accounts.Children.OfType<Button>())
            row.Margin = new Thickness(inset, gap / 2, inset, gap / 2);
    }

    /// <summary>The hero picture's button, where focus lands on home when nothing else holds it.</summary>
    internal Button Image => OpenHero;

    /// <summary>
    /// The section rail of a settings region: the element in its first column, beside the content
    /// column the settings frame fills.
    /// </summary>
    internal static FrameworkElement Side(Grid region) =>
        region.Children.OfType<FrameworkElement>().FirstOrDefault(v => Grid.GetColumn(v) == 0);

    /// <summary>
    /// Loads a named image from the skin assembly's Assets folder by pack URI.
    /// </summary>
    internal static BitmapImage Asset(string name) =>
        new(new Uri("pack://application:,,,/PrilaTra.Skin;component/Assets/" + name));

    // Decoded images keyed on decode width and address, bounded by count and pixel bytes.
    private static readonly Dictionary<string,
        (BitmapImage Image, long Bytes, long Used)> imageCache = [];
    private static readonly ArtworkBytes artBytes = new(6, 32 * 1024 * 1024);

    /// <summary>
    /// Copies bytes still held in memory to the given file when that file is not fresh; the write
    /// is not awaited.
    /// </summary>
    internal static void KeepWarmArt(string address, string file)
    {
        if (!BoxArtwork.Fresh(file) && artBytes.TryGet(address, out var bytes) && bytes != null)
            _ = BoxArtwork.Store(file, bytes, CancellationToken.None);
    }

    /// <summary>
    /// Loads an image into im and scene. It rewrites catalog addresses, checks the decoded-image
    /// cache keyed on width and source, and otherwise gets bytes from the byte cache, disk or HTTP.
    /// Bytes are decoded off the UI thread, stored with LRU eviction, shown, and written back to
    /// the disk path and any history file. Every failure is swallowed, leaving the targets
    /// unchanged.
    /// </summary>
    internal static async Task LoadArt(Image im, string address, CancellationToken token,
        Image scene = null, int decodeWidth = 360, string historyFile = null,
        bool catalog = false, bool cachedOnly = false)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // An address the catalog rules reject ends the load.
            if (catalog && address != "" && (address = CatalogAddress(address)) == "") return;
            if (address == "" && historyFile == null) return;
            // Catalog loads also stop when the relay traffic lifetime ends.
            var routeLife = catalog ? RelayHost.TrafficLifetime : CancellationToken.None;
            string source = address == "" ? "file:" + historyFile : address;
            // Decode width 360 with only a history file f gives the key "360|file:f"; the same
            // source at another width is a separate entry.
            string key = decodeWidth + "|" + source;
            string path;
            if (address == "") path = historyFile;
            else
            {
                path = BoxArtwork.FileFor(address, BoxSource.ResolveRoot());
                // Catalog images without a regular art file get a catalog path keyed on the relay
                // artwork key when the gateway has one, otherwise on the address.
                if (path == null && catalog)
                {
                    var relayKey = RelayHost.Gateway?.ArtworkKey(address);
                    path = BoxArtwork.CatalogPath(relayKey != null ? "relay:" + relayKey : address,
                        RelayHost.Original ?? BoxSource.ResolveRoot());
                }
            }
            if (imageCache.TryGetValue(key, out var entry))
            {
                // Refreshes the last-use time so this entry is evicted last.
                imageCache[key] = (entry.Image, entry.Bytes, Environment.TickCount64);
                Show(entry.Image);
                if (historyFile != null && historyFile != path && artBytes.TryGet(source, out var held) &&
                    held != null && !BoxArtwork.Fresh(historyFile))
                    await BoxArtwork.Store(historyFile, held, token);
                return;
            }
            byte[] bytes;
            if (cachedOnly)
                bytes = artBytes.TryGet(source, out var cached) ? cached : await BoxArtwork.Read(path, token);
            else
                bytes = await artBytes.Get(source, Fetch, token);
            if (bytes == null) return;
            routeLife.ThrowIfCancellationRequested();
            token.ThrowIfCancellationRequested();
            // Checked again after the awaits, since another load may have added the key meanwhile.
            if (!imageCache.TryGetValue(key, out entry))
            {
                var image = await Task.Run(Decode, token);
                token.ThrowIfCancellationRequested();
                if (!imageCache.TryGetValue(key, out entry))
                {
                    // Estimated at four bytes per pixel, so 360 by 540 counts as 777,600 bytes.
                    long size = 4L * image.PixelWidth * image.PixelHeight;
                    // Evicts oldest entries until fewer than 96 remain and the new image fits
                    // within 64 MiB. An image larger than 64 MiB empties the cache, is not stored,
                    // and is still shown.
                    while (imageCache.Count > 0 &&
                        (imageCache.Count >= 96 || pixelBytes + size > 64 * 1024 * 1024))
                    {
                        var oldest = imageCache.MinBy(x => x.Value.Used);
                        imageCache.Remove(oldest.Key);
                        pixelBytes -= oldest.Value.Bytes;
                    }
                    entry = (image, size, Environment.TickCount64);
                    if (size <= 64 * 1024 * 1024)
                    {
                        imageCache[key] = entry;
                        pixelBytes += size;
                    }
                }
            }
            Show(entry.Image);
            // Saves the bytes to the art file and to a separate history file when either is not
            // fresh.
            if (path != null && !BoxArtwork.Fresh(path))
                await BoxArtwork.Store(path, bytes, token);
            if (historyFile != null && historyFile != path && !BoxArtwork.Fresh(historyFile))
                await BoxArtwork.Store(historyFile, bytes, token);

            // Throws when either token is cancelled, so a load that outlived its view never sets a
            // source.
            void Show(BitmapImage ready)
            {
                routeLife.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();
                if (im != null) im.Source = ready;
                if (scene != null) scene.Source = ready;
            }

            // Tries the disk file first, then HTTP with a 9-second deadline linked to the caller
            // and the route lifetime. It returns null for a failed status, a declared length over
            // 6 MiB, a streamed body that passes 6 MiB, or an empty body.
            async Task<byte[]> Fetch(CancellationToken ct)
            {
                var stored = await BoxArtwork.Read(path, ct).ConfigureAwait(false);
                if (stored != null) return stored;
                if (address == "") return null;
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, routeLife);
                deadline.CancelAfter(TimeSpan.FromSeconds(9));
                var read = deadline.Token;
                // Catalog images use the non-redirecting client while a relay core exists.
                using var response = await (catalog && RelayHost.Core != null ? relayImages : http)
                    .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, read).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode ||
                    response.Content.Headers.ContentLength > 6 * 1024 * 1024) return null;
                await using var stream = await response.Content.ReadAsStreamAsync(read).ConfigureAwait(false);
                using var data = new MemoryStream();
                var buffer = new byte[16384];
                int count;
                while ((count = await stream.ReadAsync(buffer, read).ConfigureAwait(false)) > 0)
                {
                    if (data.Length + count > 6 * 1024 * 1024) return null;
                    data.Write(buffer, 0, count);
                }
                return data.Length > 0 ? data.ToArray() : null;
            }

            // OnLoad reads the whole stream before it is disposed. Setting only DecodePixelWidth
            // keeps the aspect ratio. Freezing lets the bitmap created on the worker thread be
            // used on the UI thread.
            BitmapImage Decode()
            {
                using var stream = new MemoryStream(bytes, false);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decodeWidth;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    // Which navigation the current input device earned; inherited by descendants.
    public static readonly DependencyProperty KeyboardModeProperty =
        DependencyProperty.RegisterAttached("KeyboardMode", typeof(bool),
            typeof(Home), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetKeyboardMode(DependencyObject d) => (bool)d.GetValue(KeyboardModeProperty);
    public static void SetKeyboardMode(DependencyObject d, bool v) => d.SetValue(KeyboardModeProperty, v);
    public bool KeyboardMode { get => (bool)GetValue(KeyboardModeProperty);
        set => SetValue(KeyboardModeProperty, value); }

    /// <summary>
    /// Setting the property to true installs input tracking on the element; setting it back to
    /// false removes nothing.
    /// </summary>
    public static readonly DependencyProperty TrackPopupInputProperty =
        DependencyProperty.RegisterAttached("TrackPopupInput", typeof(bool), typeof(Home),
            new FrameworkPropertyMetadata(false, (d, e) =>
            {
                if (e.NewValue is true && d is UIElement element) TrackSelectorInput(element);
            }));
    public static bool GetTrackPopupInput(DependencyObject d) => (bool)d.GetValue(TrackPopupInputProperty);
    public static void SetTrackPopupInput(DependencyObject d, bool value) => d.SetValue(TrackPopupInputProperty, value);

    internal ContextMenu NewSelectorMenu()
    {
        var menu = new ContextMenu { Style = (Style)FindResource("GalretoMenu") };
        TrackSelectorInput(menu);
        return menu;
    }

    /// <summary>
    /// Installs input tracking once per scope. Key presses and keyboard focus from the keyboard
    /// switch to keyboard mode; real pointer moves and presses switch to pointer mode. When a rail
    /// style is given, a StockSelector highlights the focused or hovered element and is cleared
    /// when the pointer or focus leaves.
    /// </summary>
    internal static void TrackSelectorInput(UIElement scope, Style stockRails = null)
    {
        // The local SelectorScope value marks a scope already installed, so repeat calls add no
        // second set of handlers.
        if (scope.ReadLocalValue(SelectorScopeProperty) is bool installed && installed) return;
        scope.SetValue(SelectorScopeProperty, true);
        Point? last = null;
        // The stock selector arms only when a rail style is supplied.
        StockSelector native = stockRails == null ? null : new StockSelector(stockRails);
        // Sets the starting mode from the most recent input device.
        pointer();
        // A scope nested in a tracked window drops its own value and inherits the window's mode.
        // Menus and windows always keep their own.
        void sync(bool keyboard)
        {
            // A scope inside a tracked window inherits that window's mode.
            if (scope is not Window and not System.Windows.Controls.ContextMenu &&
                PresentationSource.FromVisual(scope)?.RootVisual is Window root &&
                root.ReadLocalValue(SelectorScopeProperty) is true)
            {
                if (scope.ReadLocalValue(KeyboardModeProperty) != DependencyProperty.UnsetValue)
                    scope.ClearValue(KeyboardModeProperty);
                return;
            }
            // Also sets the value when it is only inherited, so the scope holds its own local
            // mode.
            if (GetKeyboardMode(scope) != keyboard ||
                scope.ReadLocalValue(KeyboardModeProperty) == DependencyProperty.UnsetValue)
                SetKeyboardMode(scope, keyboard);
        }
        void pointer()
        {
            // Recording the position lets the first move event at the same point leave the mode
            // alone.
            last = Mouse.GetPosition(scope);
            sync(!(InputManager.Current.MostRecentInputDevice is
                MouseDevice));
        }

        void key()
        {
            last = Mouse.GetPosition(scope);
            sync(true);
            native?.Show(Keyboard.FocusedElement as DependencyObject, true);
        }

        // Menus resync when opened; other non-window scopes resync when attached to a new
        // presentation source.
        if (scope is ContextMenu menu) menu.Opened += (_, _) => pointer();
        else if (scope is not Window)
            PresentationSource.AddSourceChangedHandler(scope, (_, _) => pointer());
        // Handlers are added with handledEventsToo, so keys and clicks that controls already
        // handled still switch the mode.
        scope.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, _) => key()), true);
        scope.AddHandler(Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) =>
            {
                if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
                    sync(true);
                if (GetKeyboardMode(scope))
                    native?.Show(e.NewFocus as DependencyObject, true);
            }), true);
        scope.AddHandler(Mouse.PreviewMouseMoveEvent,
            new MouseEventHandler((_, e) =>
            {
                var at = e.GetPosition(scope);
                // A move event at the recorded position is ignored; only a real pointer move
                // leaves keyboard mode.
                if (last != at) { last = at; if (GetKeyboardMode(scope)) sync(false); }
                if (!GetKeyboardMode(scope)) native?.Show(e.OriginalSource as DependencyObject, false);
            }), true);
        scope.AddHandler(Mouse.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                last = e.GetPosition(scope); sync(false);
                native?.Show(e.OriginalSource as DependencyObject, false);
            }), true);

        if (native != null)
        {
            // In pointer mode the highlight clears when the pointer leaves; in keyboard mode it
            // clears when focus leaves the scope.
            scope.MouseLeave += (_, _) => { if (!GetKeyboardMode(scope)) native.Clear(); };
            scope.IsKeyboardFocusWithinChanged += (_, _) =>
            {
                if (!scope.IsKeyboardFocusWithin && GetKeyboardMode(scope))
                    native.Clear();
            };
            // Closing from a click outside fires no MouseLeave at all.
            if (scope is Window window)
                window.Deactivated += (_, _) =>
                {
                    native.Clear();
                };
        }
    }
    /// <summary>
    /// Inherited, so every element under a tracked scope reads true and suppressHoverHint can test
    /// it.
    /// </summary>
    private static readonly DependencyProperty SelectorScopeProperty =
        DependencyProperty.RegisterAttached("SelectorScope", typeof(bool), typeof(Home),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    // Inside a selector scope, hover hints stay hidden in pointer mode, and a hint
    // that only repeats the element's own text is hidden in keyboard mode.
    private static readonly ToolTipEventHandler suppressHoverHint = (_, e) =>
    {
        if (e.OriginalSource is not DependencyObject d ||
            !(bool)d.GetValue(SelectorScopeProperty)) return;
        if (!GetKeyboardMode(d)) { e.Handled = true; return; }
        if (d is FrameworkElement { ToolTip: string text } host &&
            ((host is TextBlock label && label.Text == text) || (host is ContentControl content &&
            Equals(content.Content, text)))) e.Handled = true;
    };

    /// <summary>
    /// Tracks input in the dialog and gives its text and password boxes the shared styles as
    /// implicit styles.
    /// </summary>
    internal void StyleSelectorDialog(Window dialog)
    {
        TrackSelectorInput(dialog);
        dialog.Resources[typeof(TextBox)] = FindResource("GalretoText");
        dialog.Resources[typeof(PasswordBox)] = FindResource("GalretoPassword");
    }
}
