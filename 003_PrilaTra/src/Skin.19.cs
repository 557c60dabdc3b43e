using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrilaTra.Core;
using WpfColorConverter = System.Windows.Media.ColorConverter;
namespace PrilaTra;
sealed partial class Skin
{
    RouteRow RouteAction(Panel parent, string a11y, string title, string hint, string mark, Action run, string bg = "#0B0A0D")
    {
        Button b = new Button { Style = RouteStyle, Background = Brush(bg) };
        AutomationProperties.SetName(b, a11y);
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ContentControl symbol = new ContentControl { Focusable = false, Content = SettingSymbol(mark, 22, "#DED2D4"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(symbol);
        StackPanel labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        TextBlock text = RouteText(title, 15, "#FFFFFF", true);
        TextBlock note = RouteText(hint, 11, "#A5AAA7");
        labels.Children.Add(text);
        labels.Children.Add(note);
        // A row with an empty hint collapses its second line, so single-line rows stay vertically
        // centred.
        note.Visibility = hint == "" ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);
        TextBlock badge = RouteText("", 12, "#FFFFFF", true);
        badge.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);
        b.Content = grid;
        // Any exception thrown by a row action is logged by its base type name only, and the user
        // sees a general message, so one failed action does not end the page.
        b.Click += (_, _) => { try { run(); } catch (Exception ex) { Hook.Log("VPN_SETTINGS_ACTION " + ex.GetBaseException().GetType().Name); Message("Could not complete this VPN action."); } };
        // Bringing the focused row into view keeps remote or keyboard navigation visible inside
        // the scrolling page.
        b.GotKeyboardFocus += (_, _) => b.BringIntoView();
        parent.Children.Add(b);
        return new RouteRow(b, text, note, badge, symbol);
    }

    static TextBlock RouteStat(Panel card, string title)
    {
        Grid grid = new Grid { Margin = new Thickness(2, 0, 2, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
        // The value column is 1.2 times the width of the title column, leaving room for longer
        // values such as location names.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1.2) });
        grid.Children.Add(RouteText(title, 13, "#B5C9BE"));
        TextBlock value = RouteText("—", 13, "#FFFFFF", true);
        value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        card.Children.Add(new Border { Child = grid, Padding = new Thickness(2, 6, 2, 6), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brush("#183025") });
        return value;
    }

    void VpnContent(StackPanel panel)
    {
        RelayCore core = RelayHost.Core ?? pendingVpn?.Core;
        CancellationToken ct = pageRequest.Token;
        Dictionary<string, string> locations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "auto", "Auto - Best" } };
        string selected = RelayHost.Country;
        bool fetching = false, loaded = false, measuring = false, lastConnected = false;
        string locationError = "", speedError = "", shownLocation = "", shownArrow = "";
        DateTimeOffset? speedSession = null;
        DateTime cooldown = DateTime.MinValue;
        ContentControl logPane = new ContentControl { Visibility = Visibility.Collapsed, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        HorizontalRailBorder chip = null;
        RouteRow connect = null, auto = null, speed = null, picker = null, off = null, log = null;
        StackPanel choices = null;
        TextBlock badge = null, state = null, locValue = null, ping = null, measured = null, duration = null;
        TextBlock reports = null, note = null;
        ScrollViewer reportView = null;
        HorizontalRailBorder notice = null;
        Action redrawConsole = null;
        DispatcherTimer timer = null;

        DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        badge = RouteText("", 11, "#BABABA", true);
        chip = new HorizontalRailBorder { Child = badge, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(11, 6, 11, 6) };
        DockPanel.SetDock(chip, Dock.Right);
        head.Children.Add(chip);
        StackPanel heading = new StackPanel();
        heading.Children.Add(RouteText("GALRETO VPN", 24, "#FFFFFF", true));
        heading.Children.Add(RouteText("PRIVATE ROUTE / VERIFIED PLAYLIST ACCESS", 11, "#8EA99B", false, true));
        head.Children.Add(heading);
        panel.Children.Add(head);
        StackPanel actions = new StackPanel { Background = Brush("#050505") };
        panel.Children.Add(actions);
        connect = RouteAction(actions, "Connect", "Connect", "Open live route and playlist checks", "vpn", connectNow);
        auto = RouteAction(actions, "Auto-connect", "Auto connect", "Connect automatically when GALRETO starts in protected mode", "sync", toggleAuto);
        speed = RouteAction(actions, "Speed test", "Speed test", "Measure the active VPN connection", "speed", runSpeedTest);
        StackPanel place = new StackPanel();
        panel.Children.Add(RouteBox(place, "#080808", "#1D1D1D", 10));
        place.Children.Add(RouteText("LOCATION", 12, "#FFFFFF", true));
        picker = RouteAction(place, "Server location", "Auto - Best", "Best available location", "globe", togglePicker, "#0D0D0F");
        choices = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 1, 4, 2) };
        place.Children.Add(choices);
        off = RouteAction(panel, "Use direct connection", "Turn VPN off — use direct connection", "", "unlink", turnOff);
        StackPanel route = new StackPanel();
        panel.Children.Add(RouteBox(route, "#050808", "#204532", 10));
        route.Children.Add(RouteText(">_  ROUTE STATUS", 13, "#46E978", true, true));
        state = RouteStat(route, "Status");
        locValue = RouteStat(route, "Active location");
        ping = RouteStat(route, "Device → VPN");
        measured = RouteStat(route, "Speed");
        duration = RouteStat(route, "Connected");
        reports = RouteText("", 12, "#B5C9BE", false, true);
        reportView = Scroll(reports);
        reportView.MaxHeight = 165;
        reportView.Focusable = true;
        AutomationProperties.SetName(reportView, "Playlist verification details");
        route.Children.Add(reportView);
        note = RouteText("", 12, "#B5C9BE", false, true);
        notice = RouteBox(note, "#050808", "#204532", 10);
        panel.Children.Add(notice);
        log = RouteAction(panel, "Connection console", "VIEW CONNECTION LOG", "", "terminal", showLog, "#0B1710");
        log.Title.Foreground = Brush("#46E978");
        log.Title.FontSize = 12;
        panel.Children.Add(logPane);
        VpnGuide(panel);
        panel.Children.Add(Text("This switch routes GALRETO provider and playback traffic only. It does not change Windows VPN settings or other apps.", 13, "#A5AAA7", false));
        // Lets relay state changes elsewhere refresh this page through the same path as the timer.
        refreshVpnHere = changed;
        // Status text such as the connection duration is refreshed once per second. Leaving the
        // page cancels the token, which stops the timer.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => changed();
        timer.Start();
        ct.Register(() => timer.Stop());
        changed();
        repeat();

        void redrawWhenRevealed()
        {
            if (logPane.Visibility == Visibility.Visible) redrawConsole?.Invoke();
        }
        void changed()
        {
            // Rebuilding the rows can move keyboard focus. When focus is inside the panel, the
            // pointer position is captured first and restored afterwards.
            TestPoint before = pointer();
            bool update = focusIn(panel);
            mode(connect, L("CONNECT", "اتصال"), "vpn");
            mode(off, L("TURN VPN OFF — USE DIRECT", "خاموش کردن VPN — مستقیم"), "unlink");
            location();
            redrawWhenRevealed();
            if (update) restoreFocus(before);
        }
        void measure(Action run)
        {
            // The measuring flag and the refresh happen before run starts, so the page shows the
            // busy state even if run finishes synchronously.
            measuring = true;
            changed();
            run();
        }
        void showLog()
        {
            // The log button toggles the pane: a second press closes it.
            if (logPane.Visibility == Visibility.Visible) { close(); return; }
            // The log collections are read under the relay's log lock, and the lines are copied
            // into a new list, so the panel starts from a consistent snapshot.
            lock (RelayHost.LogLock)
            {
                redrawConsole = new LogPanel(logPane, RelayHost.Lines, new List<string>(RelayHost.Log), RelayHost.Delta, true).Show;
                log.Title.Text = L("HIDE CONNECTION LOG", "پنهان کردن گزارش اتصال");
                logPane.Visibility = Visibility.Visible;
                redrawConsole();
            }
            logPane.BringIntoView();
            changed();
        }
        void close()
        {
            // The same lock is taken when the pane is hidden, so clearing the redraw callback
            // cannot interleave with code that holds the log lock.
            lock (RelayHost.LogLock)
            {
                redrawConsole = null;
                logPane.Content = null;
                logPane.Visibility = Visibility.Collapsed;
                log.Title.Text = L("VIEW CONNECTION LOG", "مشاهدۀ گزارش اتصال");
            }
            changed();
        }
        void location()
        {
            if (chip == null) return;
            // The lookup assumes that selected is always a key of locations; repeat() resets the
            // country whenever it is missing from a fresh list.
            string now = Txt(Get(selected, locations[selected]));
            bool connected = RelayHost.Connected;
            badge.Text = L("ACTIVE LOCATION", "مکان فعال");
            locValue.Text = now + (connected ? "" : L("  (selected)", "  (انتخاب شده)"));
            // An arrow appears only after a first location has been shown and the name then
            // changes: ⇄ while connected (rerouting), → while disconnected (chosen but not
            // applied).
            string arrow = (!string.IsNullOrEmpty(shownLocation) && now != shownLocation) ? (connected ? "⇄" : "→") : "";
            // The tooltip is rebuilt only when the name or arrow changes, because the one-second
            // timer calls this on every tick.
            if (now != shownLocation || arrow != shownArrow)
            {
                // shownLocation is overwritten before the tooltip text is built, so the → tooltip
                // shows the new name on both of its lines.
                shownLocation = now;
                shownArrow = arrow;
                chip.ToolTip = arrow == "⇄" ? L($"Active location: {now}\nRouting to: {now}\nThis may take a few moments.", $"مکان فعال: {now}\nدر حال هدایت به: {now}\nممکن است چند لحظه طول بکشد.") : arrow == "→" ? L($"Active location: {shownLocation}\nSelected: {now}\nConnect to update the route.", $"مکان فعال: {shownLocation}\nانتخاب شده: {now}\nبرای به\u200Cروزرسانی مسیر متصل شوید.") : L($"Active location: {now}", $"مکان فعال: {now}");
            }
        }
        void repeat()
        {
            // Only one status fetch is in flight at a time; the flag is cleared when the reply is
            // applied. A cancelled page token stops new fetches.
            if (fetching || ct.IsCancellationRequested) return;
            fetching = true;
            // The fetch runs off the UI thread; every result, including a failed call turned into
            // a 503 reply, is applied back on the dispatcher so that the shared locals are only
            // written from the UI thread.
            Task.Run(async () =>
            {
                BackendReply reply;
                try { reply = await Backend.Reply("system_status", null, null, 30000); }
                catch (Exception ex) { Hook.Log("VPN_BACKEND_FAILED " + ex.GetBaseException().GetType().Name); reply = new BackendReply { Status = 503, Text = "" }; }
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The page may have been left while the request ran; after cancellation
                    // nothing on the old page is touched, and the fetching flag stays set.
                    if (ct.IsCancellationRequested) return;
                    string text = Backend.Text(reply.Text);
                    // Only a 2xx reply whose text passes the structural check is parsed; any other
                    // reply leaves just the "auto" entry, so the picker always offers Auto.
                    bool ok = reply.Status >= 200 && reply.Status < 300 && Backend.StructurallyValid(text);
                    Dictionary<string, string> parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "auto", "Auto - Best" } };
                    if (ok)
                        foreach (string line in Some(text))
                        {
                            int i = line.IndexOf('=');
                            // Each line is read as key=value split at the first '='. A line with
                            // no key (the '=' at position 0, or no '=') is skipped, and a value is
                            // kept only if the key passes the country-code check and the value is
                            // 1 to 128 characters long. A later duplicate key replaces an earlier
                            // one.
                            if (i > 0) { string k = line.Substring(0, i).Trim().ToLowerInvariant(), v = Backend.Text(line.Substring(i + 1).Trim()); if (CountryCode(k) && v.Length > 0 && v.Length <= 128) parsed[k] = v; }
                        }
                    fetching = false;
                    locations = parsed;
                    // If the saved country is no longer offered, the choice falls back to "auto"
                    // and is written back to storage, so the next start does not ask for a missing
                    // location.
                    if (!locations.ContainsKey(RelayHost.Country)) { RelayHost.Country = "auto"; IceStorage.WriteRelayPreferences(RelayHost.Country); }
                    selected = RelayHost.Country;
                    locationError = ""; loaded = true;
                    if (picker != null) fillChoices();
                    changed();
                }));
            });
        }
        void fillChoices()
        {
            choices.Children.Clear();
            Style style = null;
            // Falls back to the route row style if the toolbar style resource is missing.
            try { style = (Style)FindResource(ToolBarButton); } catch { style = RouteStyle; }
            // Auto is always listed first, then the countries sorted by display name, ignoring
            // case.
            foreach (KeyValuePair<string, string> option in locations.OrderByDescending(x => x.Key == "auto").ThenBy(x => x.Value, StringComparer.OrdinalIgnoreCase))
            {
                Button b = new Button { Style = style, Content = option.Value + (option.Key == selected ? "  ✓" : ""), Tag = option.Key, Height = 44, Width = double.NaN };
                AutomationProperties.SetName(b, option.Value);
                // Picking a location only applies it at once while connecting or connected.
                // Otherwise it is saved on the next Connect.
                b.Click += (_, _) => { selected = option.Key; changed(); mode(picker);
                if (RelayHost.Connecting || RelayHost.Connected) RelayHost.Run(RelayHost.Mode, () => { RelayHost.Country = selected; IceStorage.WriteRelayPreferences(selected); }, changed, L("ICE CONNECT OR OFF — LOCATION", "اتصال ICE یا خاموشی — مکان"), true); };
                choices.Children.Add(b);
            }
        }
        void togglePicker()
        {
            choices.Visibility = choices.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            changed();
        }
        void connectNow()
        {
            RelayHost.Run(RelayHost.Mode, () => { RelayHost.Country = selected; IceStorage.WriteRelayPreferences(selected); }, changed, L("ICE CONNECT OR OFF — CONNECT", "اتصال ICE یا خاموشی — اتصال"));
        }
        void toggleAuto()
        {
            RelayHost.Mode = RelayHost.Mode == RelayHost.AutoMode.Disabled ? RelayHost.AutoMode.Automatic : RelayHost.AutoMode.Disabled;
            RelayHost.WriteValue("ICE Auto Connect", (int)RelayHost.Mode, L("ICE CONNECT OR OFF — AUTO", "اتصال ICE یا خاموشی — خودکار"));
            mode(auto); system(undo: true);
        }
        void runSpeedTest()
        {
            // The speed test's finished callback may come from a worker thread, so clearing the
            // measuring flag is marshalled back to the dispatcher.
            measure(() => RelayHost.SpeedTest(updated: redraw, finished: () => window.Dispatcher.BeginInvoke(new Action(() => { measuring = false; changed(); }))));
        }
        void turnOff()
        {
            RelayHost.TurnOff(redraw);
            measuring = false;
        }
        bool system(Status status = null, bool undo = false)
        {
            // An explicit status object decides the connected state; only without one does the
            // relay's live flag count.
            bool now = status?.VpnConnected == true || (status == null && RelayHost.Connected);
            // Work is done only on a connect/disconnect edge. On the first connect before any
            // probe (Probed below zero), the relay candidates are probed and auto-selected once.
            if (now != lastConnected)
            {
                speedSession = null; speedError = "";
                // A finished measurement is kept only while connected; an idle result is cleared
                // on disconnect.
                if (!now && RelayHost.Speed == RelayHost.SpeedState.Idle) RelayHost.Measured = null;
                if (now && RelayHost.Probed < 0) { Task.Run(RelayHost.ProbeCandidates); measure(RelayHost.AutoSelect); }
                lastConnected = now;
            }
            if (status?.MeasurementState == "cancelled")
            {
                measuring = false;
                // A cancelled location check keeps any earlier location error and only sets the
                // message if none is shown.
                if (status.MeasurementTarget == "location") { if (string.IsNullOrEmpty(locationError)) locationError = L("Playlist verification was cancelled. The VPN connection is unchanged.", "بررسی پلی\u200Cلیست لغو شد. اتصال VPN تغییر نکرده است."); }
                else if (status.MeasurementTarget == "speed")
                {
                    speedError = L("Speed test was cancelled before finishing.", "تست سرعت پیش از پایان لغو شد.");
                    speedSession = null;
                    if (RelayHost.Speed == RelayHost.SpeedState.Running) RelayHost.Speed = RelayHost.SpeedState.Idle;
                    // A cancelled speed test resets the run counters, so the next test starts from
                    // zero bytes.
                    RelayHost.RunBytes = 0; RelayHost.StartedAt = null; RelayHost.Measuring = false;
                }
                else speedError = locationError = L("Measurement was cancelled before finishing.", "اندازه\u200Cگیری پیش از پایان لغو شد.");
            }
            // With undo set, true is returned only when no measurement or speed test is running.
            return !undo || (!measuring && RelayHost.Speed != RelayHost.SpeedState.Running);
        }
    }

    void VpnGuide(Panel panel)
    {
        StackPanel stack = new StackPanel();
        ScrollViewer scroll = Scroll(stack);
        scroll.MaxHeight = 272;
        scroll.Focusable = true;
        AutomationProperties.SetName(scroll, "Connection guide");
        panel.Children.Add(RouteBox(scroll, "#050808", "#204532", 10));
        stack.Children.Add(RouteText(">_  CONNECTION GUIDE", 14, "#46E978", true, true));
        foreach ((string step, string title, string detail) in new[] {
            ("01", "ACCESS & SCOPE", "A separate GALRETO VPN subscription is required for this device. The relay routes traffic inside GALRETO. Windows VPN profiles are managed separately."),
            ("02", "COMPARE AVAILABLE SERVERS", "Auto compares visible playlists, preferring more accepted playlists, then better measured response times. With no accepted playlist it uses device-to-relay response time. An unreported measurement stays blank."),
            ("03", "YOU CONTROL THE CONNECTION", "Choose Auto or a country, then Connect. Changing location while connected checks the new route. Cancel stops running checks; closing a completed result keeps the connection. Turning VPN off restores the direct connection. If the first connection check fails, GALRETO keeps using the direct connection."),
            ("04", "PLAYBACK & PERFORMANCE", "Checks verify playlist or API access, not every stream. Playback also depends on provider capacity, connection limits, your network and device. The speed test measures the relay path.")})
        {
            DockPanel item = new DockPanel { Margin = new Thickness(0, 10, 0, 2) };
            HorizontalRailBorder marker = RouteBox(RouteText(step, 12, "#46E978", true, true), "#10271A", "#10271A", 6);
            marker.VerticalAlignment = VerticalAlignment.Top; marker.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(marker, Dock.Left);
            item.Children.Add(marker);
            StackPanel text = new StackPanel();
            text.Children.Add(RouteText(title, 12, "#FFFFFF", true));
            text.Children.Add(RouteText(detail, 12, "#B5C9BE"));
            item.Children.Add(text);
            stack.Children.Add(item);
        }
        stack.Children.Add(RouteText("Access denial alone does not prove an IP block.", 12, "#B5C9BE"));
    }

    async Task CheckRepair36Navigation(Action<string> passed)
    {
        // The self-check must start on home with test playback enabled, because it relies on
        // home-page elements.
        if (!TestPlayback || trail.Now.Page != "home") throw new InvalidOperationException("Repair fixture origin");
        window.Activate();
        await RepairLayout();
        // Both Enter and Space go through the same section round trip, and settings are closed at
        // the end of each pass.
        foreach (Key activate in new[] { Key.Enter, Key.Space })
        {
            Click(home.FooterSettings);
            Click(NamedButton("Clock format"));
            await RepairLayout();
            Button option = NamedButton("12-hour");
            if (!option.Focus()) throw new Exception("Clock option cannot receive focus");
            Grid settingsFrame = Logical(home.Deck).OfType<Grid>().Single(x => x.Tag is SettingsFrameParts);
            SettingsFrameParts fixtureParts = (SettingsFrameParts)settingsFrame.Tag;
            // A real PreviewKeyDown is raised on the focused option, so the settings frame's own
            // Left handling is tested rather than a direct focus call.
            KeyEventArgs left = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(option), Environment.TickCount, Key.Left) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            option.RaiseEvent(left);
            if (!left.Handled || !ReferenceEquals(Keyboard.FocusedElement, fixtureParts.SectionButton)) throw new Exception("Nested Left lost the selected section button");
            await RepairPressKey(activate);
            Place returned = trail.Now;
            if (returned == null || returned.Page != "settings" || returned.Tab != "setup") throw new Exception("Section activation did not return from clock subpage");
            Button section = NamedButton("Setup");
            section.Focus();
            await RepairPressKey(activate);
            if (ReferenceEquals(Keyboard.FocusedElement, section) || !(Keyboard.FocusedElement is Control c) || !c.IsVisible || !c.IsEnabled) throw new Exception("Active section activation did not enter settings content");
            await RepairPressKey(Key.Escape);
            returned = trail.Now;
            if (returned == null || returned.Page != "settings" || returned.Tab != "setup" || !NamedButton("Setup").IsKeyboardFocused) throw new Exception("Settings Back must first restore its section, not leave Settings");
            Click(NamedButton("Close settings"));
            await RepairLayout();
        }
        passed("repair36: nested Settings Left, native Enter/Space and Back restore the visible selected section; activation enters content.");
        Click(((Panel)home.QuickActions).Children.OfType<Button>().Single(b => Equals(b.Tag, "favorites")));
        await RepairLayout();
        Button[] favoriteButtons = Logical(home.Deck).OfType<Button>().Where(b => Logical(b).OfType<AccentOrbit>().Any()).ToArray();
        if (favoriteButtons.Length != 3) throw new Exception("Favorites circular actions missing");
        await CheckFavoriteOrbitOwnership(favoriteButtons);
        passed("Favorites shows one orbit for the last input device and clears it when the pointer leaves.");
        foreach (Button button in favoriteButtons)
        {
            // The size and transform of each button are restored in finally, so later checks see
            // the original layout even if a check fails.
            double oldWidth = button.Width, oldHeight = button.Height; Transform oldTransform = button.LayoutTransform;
            try
            {
                foreach (double diameter in new[] { 112.0, 178.0, 210.0 })
                {
                    foreach (double scale in new[] { 1.0, 1.25, 1.5 })
                    {
                        button.Width = button.Height = diameter;
                        button.LayoutTransform = new ScaleTransform(scale, scale);
                        await RepairLayout();
                        Ellipse track = Logical(button).OfType<Ellipse>().Single();
                        AccentOrbit orbit = Logical(button).OfType<AccentOrbit>().Single();
                        foreach (double degrees in new[] { 0.0, 45, 90, 180, 270, 359 })
                        {
                            // The orbit point is mapped into the track's coordinates and tested
                            // against the stroked outline at the track's own thickness, so it must
                            // lie on the drawn rim and not just inside the ellipse.
                            if (!orbit.TryGetOrbitPoint(degrees, out Point expected)) throw new Exception("Orbit has no point after layout");
                            Point actual = orbit.TransformToVisual(track).Transform(expected);
                            if (!track.RenderedGeometry.StrokeContains(new Pen(Brushes.White, track.StrokeThickness), actual)) throw new Exception("Favorites moon left the actual rendered rim");
                        }
                    }
                }
            }
            finally { button.Width = oldWidth; button.Height = oldHeight; button.LayoutTransform = oldTransform; }
        }
        await RepairLayout(); ProofImage("repair36-favorite-rim");
        GoBack();
        passed("repair36: Favorites moon centers lie on the rendered rim at three diameters and 100/125/150% layout scaling; actual monitor DPI remains a separate test.");
        await CheckRepairManagedScroll();
        passed("repair36: actual Category and Parental list templates hide overflowing scroll tracks, preserve wheel movement and reach the last row.");
    }
    async Task RepairLayout()
    {
        window.UpdateLayout();
        // Waiting for ApplicationIdle lets queued bindings, templates and focus changes run.
        // Layout is then updated again because that work can invalidate it.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
    async Task CheckFavoriteOrbitOwnership(Button[] buttons)
    {
        AccentOrbit[] orbits = buttons.Select(b => Logical(b).OfType<AccentOrbit>().Single()).ToArray();
        // Local values of the keyboard-mode property are read, not effective ones, so an unset
        // property can be cleared again rather than pinned to false.
        object localMode = home.ReadLocalValue(Home.KeyboardModeProperty), windowMode = window.ReadLocalValue(Home.KeyboardModeProperty);
        IInputElement originalFocus = Keyboard.FocusedElement;
        if (!GetCursorPos(out TestPoint originalPointer)) throw new Exception("Could not read the Favorites fixture pointer.");
        async Task ExpectVisible(int index)
        {
            for (int active = 0; active < orbits.Length; active++) if (orbits[active].Visibility != (active == index ? Visibility.Visible : Visibility.Collapsed)) throw new Exception("Only the last input owner may show its Favorites orbit");
            if (index < 0) return;
            Point point = new Point(buttons[index].ActualWidth / 2, buttons[index].ActualHeight / 2);
            // The centre point must lie inside the Home deck; offscreen coordinates could pass
            // without real hit testing.
            if (!buttons[index].TransformToVisual(home.Deck).TransformBounds(new Rect(point, new Size(1, 1))).IntersectsWith(new Rect(0, 0, home.Deck.ActualWidth, home.Deck.ActualHeight))) throw new Exception("Favorites orbit evidence is outside the Home deck; offscreen coordinates can pass without its WPF hit testing.");
            // Waiting for a render pass lets the focus lanes load before the template parts are
            // checked.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            Grid trackHighlightHost = (Grid)buttons[index].Template.FindName("TrackHighlightHost", buttons[index]);
            Grid handleHighlightHost = (Grid)buttons[index].Template.FindName("HandleHighlightHost", buttons[index]);
            if (trackHighlightHost?.IsLoaded != true || handleHighlightHost?.IsLoaded != true) throw new Exception("Circular focus lanes were not applied.");
            Point windowPoint = buttons[index].TranslatePoint(point, window);
            HitTestResult hit = VisualTreeHelper.HitTest(window, windowPoint);
            if (!orbits[index].IsVisible || hit == null || !Logical(orbits[index]).OfType<DependencyObject>().Any(candidate => candidate == hit.VisualHit)) throw new Exception($"Its circular Favorites orbit is not its actual hit target: visibility={orbits[index].Visibility}, visual={hit?.VisualHit?.GetType().Name}.");
        }
        async Task MoveReliably(Point screen)
        {
            SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y));
            Mouse.Synchronize();
            await RepairLayout();
        }
        try
        {
            home.ClearValue(Home.KeyboardModeProperty);
            if (!buttons[0].Focus()) throw new Exception("Favorites fixture cannot focus its first action.");
            // The F24 key press marks the keyboard as the last input device without moving focus
            // to any visible action.
            await RepairPressKey(Key.F24);
            await ExpectVisible(0);
            await MoveReliably(buttons[1].PointToScreen(new Point(buttons[1].ActualWidth / 2, buttons[1].ActualHeight / 2)));
            // Hover and focus are placed on different buttons, so the test can tell whether the
            // orbit follows the last input device or keyboard focus.
            if (!buttons[1].IsMouseOver || !buttons[0].IsKeyboardFocusWithin) throw new Exception("Favorites fixture did not retain focus on a different action from the hovered one.");
            await ExpectVisible(1);
            await RepairPressKey(Key.F24);
            await ExpectVisible(0);
            await MoveReliably(home.Header.PointToScreen(new Point(home.Header.ActualWidth / 2, home.Header.ActualHeight / 2)));
            await ExpectVisible(-1);
            await RepairPressKey(Key.F24);
            await ExpectVisible(0);
        }
        finally
        {
            // In finally, the real pointer, focus and both keyboard-mode values are restored, so a
            // failed check does not leave the window in fixture state.
            SetCursorPos(originalPointer.X, originalPointer.Y);
            originalFocus?.Focus();
            if (localMode == DependencyProperty.UnsetValue) home.ClearValue(Home.KeyboardModeProperty);
            else home.KeyboardMode = (bool)localMode;
            if (windowMode == DependencyProperty.UnsetValue) window.ClearValue(Home.KeyboardModeProperty);
            else Home.SetKeyboardMode(window, (bool)windowMode);
        }
    }
    async Task CheckRepairManagedScroll()
    {
        if (trail.Now.Page != "settings" || trail.Now.Tab != "playlists") Show("settings", "playlists", "settings");
        await RepairLayout();
        CheckRepairPlainList(NamedList("Category management list"));
        string subscription = DefaultSubscriptionName;
        GoBack();
        // A parental rule is saved so the parental list has at least one entry for the overflow
        // and last-row checks.
        if (!M3uArchive.Save(subscription, "Test gate parental rule", "regex", "^Test gate 0$", false, new string[0]))
            throw new Exception("Could not create overflowing Parental fixture rules.");
        Show("settings", "parental", "settings");
        await RepairLayout();
        CheckRepairPlainList(NamedList("Parental rules list"));
    }
    static void CheckRepairPlainList(ListBox list)
    {
        double oldMinimum = list.MinHeight, oldMaximum = list.MaxHeight;
        // A 120-pixel maximum height forces the list to overflow. The original heights are
        // restored in finally.
        list.MinHeight = 0; list.MaxHeight = 120;
        try
        {
            list.ApplyTemplate(); list.UpdateLayout();
            ScrollViewer viewer = WalkVisual(list).OfType<ScrollViewer>().First();
            if (viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden || viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || viewer.ScrollableHeight <= 0)
                throw new Exception("Management list still has an exposed track or does not overflow");
            viewer.ScrollToTop(); list.UpdateLayout();
            ((ListBoxItem)list.ItemContainerGenerator.ContainerFromIndex(0)).RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120) { RoutedEvent = Mouse.MouseWheelEvent });
            list.UpdateLayout();
            if (viewer.VerticalOffset <= 0) throw new Exception("Hidden management track disabled wheel scrolling");
            list.ScrollIntoView(list.Items[list.Items.Count - 1]);
            list.UpdateLayout();
            if (!(list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count - 1) is ListBoxItem last) || !last.IsVisible)
                throw new Exception("Final management folder is unreachable");
        }
        finally { list.MinHeight = oldMinimum; list.MaxHeight = oldMaximum; list.UpdateLayout(); }
    }
    void OpenReplayProgrammes(Tile t, string account)
    {
        if (!ContentAccess(account, t.Item, t.Group)) return;
        replayChannel = t;
        Enter(new Place("replay-guide", account, Txt(t.Item, "Id")));
    }
    Grid ReplayGuide(Place p, CancellationToken ct)
    {
        Tile channel = replayChannel;
        var page = Page("REPLAYS", channel?.Name ?? "Replay", out Grid frame);
        var panel = ListIn(frame);
        // Checked both when the page is built and again when results arrive: the page must still
        // be for the remembered channel and the active selection, otherwise nothing loads.
        if (channel == null || p.Id != Selected || Txt(channel.Item, "Id") != p.Tab) return page;
        Dictionary<string, string> c = channel.Item;
        M3uTemplate template = M3uArchive.For(c);
        TextBlock status = Text(L("Loading recorded programmes…", "در حال بارگذاری برنامه\u200Cهای ضبط\u200Cشده…"), 15, "#F3EDEE", false);
        panel.Children.Add(status);
        bool opening = false;
        async void load()
        {
            string archive = Txt(c, "TvArchive");
            int days = 0;
            if (replayChannel == null || !int.TryParse(Txt(c, "TvArchiveDuration"), out days) || days <= 0)
            {
                panel.Children.Clear();
                panel.Children.Add(Text("This stream does not advertise catch-up history.", 16, "#F3EDEE", false));
                return;
            }
            string id = Txt(c, "Id");
            // For an EnigmaRaw template the window is clamped to 1–14 days. Others fetch one extra
            // day, capped at 15: with 7 advertised days, 7 and 8 days are fetched.
            int fetchDays = template == M3uTemplate.EnigmaRaw ? Math.Min(Math.Max(days, 1), 14) : Math.Min(days + 1, 15);
            // The cutoff is midnight at the start of the first fetched day: with fetchDays 8, it
            // is the date seven days ago.
            DateTime cutoff = IceClock.Now.AddDays(1 - fetchDays).Date;
            try
            {
                Action<ChannelGuide> apply = guide =>
                {
                    // The callback may run after navigation or cancellation, so the page identity
                    // is checked before work is queued to the UI thread.
                    if (guide == null || ct.IsCancellationRequested || replayChannel == null || p.Id != Selected || Txt(replayChannel.Item, "Id") != p.Tab) return;
                    window.Dispatcher.InvokeAsync(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        ReplayProgram[] replayPrograms = guide.Programs
                            .Where(program => program.End > cutoff)
                            .OrderBy(program => program.Start).ToArray();
                        panel.Children.Clear();
                        AlertManager.Apply(p.Id, new[] { replayChannel.Name ?? id }, replayPrograms);
                        if (replayPrograms.Length == 0) panel.Children.Add(Text("No recorded programmes in this replay window.", 16, "#F3EDEE", false));
                        else panel.Children.Add(OrganizedGuideSection(replayPrograms, new TimeSpan(365 * 24, 0, 0, 0), p.Id, replayHistory: true));
                    });
                };
                if (template == M3uTemplate.EnigmaRaw)
                {
                    // Each fetch is bounded to 30 seconds through a linked token, which also
                    // cancels when the page token does.
                    using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    using (new System.Threading.Timer(_ => bounded.Cancel(), null, TimeSpan.FromSeconds(30), System.Threading.Timeout.InfiniteTimeSpan))
                        await ProviderGuideSearch.GetRangeAsync(Selected, new HashSet<string>(new[] { id }, StringComparer.Ordinal), cutoff, IceClock.Now, apply, bounded.Token);
                }
                else
                {
                    // The archive URL is Base64-encoded inside the cache key, so its characters
                    // cannot clash with the "|" separator.
                    string cacheKey = "replay|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(archive));
                    if (ChannelGuideCache.TryGetFresh(cacheKey, out ChannelGuide cached))
                        apply(cached);
                    else
                    {
                        using (IceOpenIptvClient client = new IceOpenIptvClient(Selected))
                        using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        using (new System.Threading.Timer(_ => bounded.Cancel(), null, TimeSpan.FromSeconds(30), System.Threading.Timeout.InfiniteTimeSpan))
                        {
                            ChannelGuideCache.Entry loaded = await client.LoadEpgEntryFromArchiveUrlAsync(archive);
                            ChannelGuideCache.Store(cacheKey, loaded);
                            apply(loaded.Guide);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { if (replayChannel != null && !ct.IsCancellationRequested) window.Dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested && replayChannel != null && p.Id == Selected && Txt(replayChannel.Item, "Id") == p.Tab) { panel.Children.Clear(); panel.Children.Add(Text("Recorded programmes are temporarily unavailable.", 16, "#F3EDEE", false)); } }); }
        }
        void open(ReplayProgram program)
        {
            // The opening flag ignores repeat presses while a programme is being opened, and the
            // same page checks apply as for loading.
            if (opening || ct.IsCancellationRequested || replayChannel == null || p.Id != Selected || Txt(replayChannel.Item, "Id") != p.Tab) return;
            opening = true;
            string replayStreamId = Txt(program.Raw, "ch_id");
            string url = "";
            if (template == M3uTemplate.EnigmaRaw)
            {
                // A direct HTTPS catch-up URL is built only for a trusted origin. Otherwise the
                // stream id is URL-encoded for the archive builder.
                if (IceStorage.TrustedOrigin(Selected) && Uri.TryCreate(replayStreamId, UriKind.Absolute, out Uri direct) && direct.Scheme == Uri.UriSchemeHttps)
                {
                    // The start time is written in UTC in the yyyy-MM-dd:HH-mm form, and the
                    // length is rounded to whole minutes: a 44.6-minute programme gives "45min".
                    string epoch = program.Start.ToUniversalTime().ToString("yyyy-MM-dd:HH-mm");
                    string duration = (int)Math.Round((program.End - program.Start).TotalMinutes) + "min";
                    url = new UriBuilder(direct) { Fragment = "catchup-type=flussonic&catchup-start=" + epoch + "&catchup-duration=" + duration + "&catchup-source=" + Uri.EscapeDataString("archive:" + Selected + ":" + program.CatchupId) }.Uri.AbsoluteUri;
                }
                else replayStreamId = HttpUtility.UrlEncode(replayStreamId);
            }
            // When no direct URL was built, access is checked again before the archive URL is
            // built; if access is denied, it returns without a message and clears the flag.
            if (url.Length == 0 && ContentAccess(p.Id, replayChannel.Item, replayChannel.Group) && M3uArchive.Replay(p.Id, Txt(c, "TvArchive"), replayStreamId, program.Start, program.End, out url)) Play(url, program.Title);
            else if (!ContentAccess(p.Id, replayChannel.Item, replayChannel.Group)) { opening = false; return; }
            else Message("Recorded programme is unavailable.");
            // The guide message is cleared once the dispatcher is idle, after playback has started
            // or the error has been shown.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => TvGuide.Message((string)null)));
            opening = false;
        }
        load();
        return page;
    }
    static void Bind(Window window, object store, string selected)
    {
        ((IDesktopHost)window).BindProfile((ConfigStore)store, selected);
    }
    IDesktopHost Host => (IDesktopHost)window;
}
