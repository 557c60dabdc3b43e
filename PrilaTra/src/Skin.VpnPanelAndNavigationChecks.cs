/*
 * Builds the VPN settings page and the replay guide page, and also runs several UI checks that
 * drive the live window. The page builders create rows through RouteAction and RouteStat, store
 * them on a VpnPanel or ReplayBrowser, and leave state and loading to those objects. The checks
 * need TestPlayback and a start on the home page. They move through Settings, Favorites and the
 * management lists with native key presses and real cursor moves, calling SettleLayout between
 * steps so assertions read a finished layout. Each check that changes sizes, focus, pointer
 * position or keyboard mode puts the old values back in a finally block.
 */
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
    /// <summary>
    /// Builds one clickable row with an icon column, a title and hint column that takes the spare
    /// width, and a badge column. It adds the row to parent and returns its parts as a RouteRow, so
    /// callers can later change the title, hint, badge or symbol without searching the tree.
    /// </summary>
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
        // An empty hint collapses the note, so the title is the only text in the vertically
        // centred label stack.
        note.Visibility = hint == "" ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);
        // The badge starts empty; only a caller holding the returned RouteRow can fill it.
        TextBlock badge = RouteText("", 12, "#FFFFFF", true);
        badge.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);
        b.Content = grid;
        // A failing action is caught here, so the exception never leaves the Click handler. Only
        // the base exception's type name is logged, and the user sees a generic message.
        b.Click += (_, _) => { try { run(); } catch (Exception ex) { Hook.Log("VPN_SETTINGS_ACTION " + ex.GetBaseException().GetType().Name); Message("Could not complete this VPN action."); } };
        // Keeps a row reached by Tab visible inside any enclosing ScrollViewer.
        b.GotKeyboardFocus += (_, _) => b.BringIntoView();
        parent.Children.Add(b);
        return new RouteRow(b, text, note, badge, symbol);
    }

    /// <summary>
    /// Adds a title/value line to card and returns the value TextBlock, which the caller writes
    /// later.
    /// </summary>
    static TextBlock RouteStat(Panel card, string title)
    {
        Grid grid = new Grid { Margin = new Thickness(2, 0, 2, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
        // The value column gets 1.2 shares against the title's 1, so in 220 px of width the split
        // is 100 px to 120 px.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1.2) });
        grid.Children.Add(RouteText(title, 13, "#B5C9BE"));
        // The em dash stays shown until something replaces the value.
        TextBlock value = RouteText("—", 13, "#FFFFFF", true);
        value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        card.Children.Add(new Border { Child = grid, Padding = new Thickness(2, 6, 2, 6), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brush("#183025") });
        return value;
    }

    /// <summary>
    /// Lays out the VPN page top to bottom: header with status chip, action rows, location picker,
    /// direct-connection row, route status card, notice, log toggle, guide and scope note. The
    /// page-wide location dictionary is case-insensitive and starts with only the auto entry.
    /// </summary>
    void VpnContent(StackPanel panel)
    {
        // The page's state and handlers live in VpnPanel (Skin.RecentPagesAndVpnCheck.cs, Skin.VpnRoutePanel.cs); this only lays out
        // the rows and binds each one to its handler there.
        VpnPanel vpn = new VpnPanel
        {
            owner = this,
            ct = pageRequest.Token,
            core = RelayHost.Core ?? pendingVpn?.Core,
            locations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "auto", "Auto - Best" } },
            selected = RelayHost.Country,
            locationError = "",
            speedError = "",
            logPane = new ContentControl { Visibility = Visibility.Collapsed, HorizontalContentAlignment = HorizontalAlignment.Stretch }
        };

        DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        vpn.badge = RouteText("", 11, "#BABABA", true);
        // The chip wraps vpn.badge, so text written to the badge appears in the header's right
        // corner.
        vpn.chip = new HorizontalRailBorder { Child = vpn.badge, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(11, 6, 11, 6) };
        DockPanel.SetDock(vpn.chip, Dock.Right);
        head.Children.Add(vpn.chip);
        StackPanel heading = new StackPanel();
        heading.Children.Add(RouteText("GALRETO VPN", 24, "#FFFFFF", true));
        heading.Children.Add(RouteText("PRIVATE ROUTE / VERIFIED PLAYLIST ACCESS", 11, "#8EA99B", false, true));
        head.Children.Add(heading);
        panel.Children.Add(head);
        StackPanel actions = new StackPanel { Background = Brush("#050505") };
        panel.Children.Add(actions);
        // Each action row binds its click to a VpnPanel method, so exceptions from these methods
        // get RouteAction's logging and message.
        vpn.connect = RouteAction(actions, "Connect", "Connect", "Open live route and playlist checks", "vpn", vpn.ToggleConnection);
        vpn.auto = RouteAction(actions, "Auto-connect", "Auto connect", "Connect automatically when GALRETO starts in protected mode", "sync", vpn.ToggleAutoConnect);
        vpn.speed = RouteAction(actions, "Speed test", "Speed test", "Measure the active VPN connection", "speed", vpn.StartSpeedTest);
        StackPanel place = new StackPanel();
        panel.Children.Add(RouteBox(place, "#080808", "#1D1D1D", 10));
        place.Children.Add(RouteText("LOCATION", 12, "#FFFFFF", true));
        // The picker row starts with the auto label. Its list of choices is the separate collapsed
        // panel added just after it.
        vpn.picker = RouteAction(place, "Server location", "Auto - Best", "Best available location", "globe", vpn.TogglePicker, "#0D0D0F");
        vpn.choices = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 1, 4, 2) };
        place.Children.Add(vpn.choices);
        // This row goes straight into panel, outside the location box, and its empty hint hides
        // its note line.
        vpn.off = RouteAction(panel, "Use direct connection", "Turn VPN off — use direct connection", "", "unlink", vpn.UseDirectConnection);
        StackPanel route = new StackPanel();
        panel.Children.Add(RouteBox(route, "#050808", "#204532", 10));
        route.Children.Add(RouteText(">_  ROUTE STATUS", 13, "#46E978", true, true));
        // The five stat rows are held on vpn, which fills them; each shows the em dash until then.
        vpn.state = RouteStat(route, "Status");
        vpn.locValue = RouteStat(route, "Active location");
        vpn.ping = RouteStat(route, "Device → VPN");
        vpn.measured = RouteStat(route, "Speed");
        vpn.duration = RouteStat(route, "Connected");
        vpn.reports = RouteText("", 12, "#B5C9BE", false, true);
        // The verification text scrolls inside a 165 px cap and can take focus, so keyboard users
        // can scroll it.
        vpn.reportView = Scroll(vpn.reports);
        vpn.reportView.MaxHeight = 165;
        vpn.reportView.Focusable = true;
        AutomationProperties.SetName(vpn.reportView, "Playlist verification details");
        route.Children.Add(vpn.reportView);
        vpn.note = RouteText("", 12, "#B5C9BE", false, true);
        vpn.notice = RouteBox(vpn.note, "#050808", "#204532", 10);
        panel.Children.Add(vpn.notice);
        // The log row gets a smaller title in the console green after creation, because
        // RouteAction always uses white 15 pt.
        vpn.log = RouteAction(panel, "Connection console", "VIEW CONNECTION LOG", "", "terminal", vpn.ToggleLog, "#0B1710");
        vpn.log.Title.Foreground = Brush("#46E978");
        vpn.log.Title.FontSize = 12;
        // logPane was created collapsed, so the log area takes no space until it is shown.
        panel.Children.Add(vpn.logPane);
        VpnGuide(panel);
        panel.Children.Add(Text("This switch routes GALRETO provider and playback traffic only. It does not change Windows VPN settings or other apps.", 13, "#A5AAA7", false));
        // A refresh asked for elsewhere also reloads the location list, not just the status.
        refreshVpnHere = vpn.ReloadLocations;
        // Status text such as the connection duration is refreshed once per second. Leaving the
        // page cancels the token, which stops the timer and closes the log.
        vpn.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        vpn.timer.Tick += vpn.OnTick;
        vpn.timer.Start();
        // If the token is already cancelled when this runs, Register calls Stop at once on this
        // thread.
        vpn.ct.Register(vpn.Stop);
        vpn.Refresh();
    }

    /// <summary>
    /// Adds a scrollable guide, capped at 272 px and focusable for keyboard scrolling. It has four
    /// numbered steps and a closing caveat.
    /// </summary>
    void VpnGuide(Panel panel)
    {
        StackPanel stack = new StackPanel();
        ScrollViewer scroll = Scroll(stack);
        scroll.MaxHeight = 272;
        scroll.Focusable = true;
        AutomationProperties.SetName(scroll, "Connection guide");
        panel.Children.Add(RouteBox(scroll, "#050808", "#204532", 10));
        stack.Children.Add(RouteText(">_  CONNECTION GUIDE", 14, "#46E978", true, true));
        // Each tuple is step number, heading and body. The number sits in a small green box docked
        // left, and the text fills the rest.
        foreach ((string step, string title, string detail) in new[] {
            ("01", "ACCESS & SCOPE", "A separate GALRETO VPN subscription is required for this device. The relay routes traffic inside GALRETO. Windows VPN profiles are managed separately."),
            ("02", "COMPARE AVAILABLE SERVERS", "Auto compares visible playlists, preferring more accepted playlists, then better measured response times. With no accepted playlist it uses device-to-relay response time. An unreported measurement stays blank."),
            ("03", "YOU CONTROL THE CONNECTION", "Choose Auto or a country, then Connect. Changing location while connected checks the new route. Cancel stops running checks; closing a completed result keeps the connection. Turning VPN off restores the direct connection. If the first connection check fails, GALRETO keeps using the direct connection."),
            ("04", "PLAYBACK & PERFORMANCE", "Checks verify playlist or API access, not every stream. Playback also depends on provider capacity, connection limits, your network and device. The speed test measures the relay path.")})
        {
            DockPanel item = new DockPanel { Margin = new Thickness(0, 10, 0, 2) };
            HorizontalRailBorder marker = RouteBox(RouteText(step, 12, "#46E978", true, true), "#10271A", "#10271A", 6);
            // Top alignment keeps the number level with the heading when the body wraps to several
            // lines.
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

    /// <summary>
    /// Throws unless TestPlayback is on and the current page is home, because every step below
    /// assumes that origin.
    /// </summary>
    async Task CheckSettingsAndFavoritesNavigation(Action<string> passed)
    {
        if (!TestPlayback || trail.Now.Page != "home") throw new InvalidOperationException("Repair fixture origin");
        window.Activate();
        await SettleLayout();
        // The whole Settings sequence runs twice, once with Enter and once with Space as the
        // activation key.
        foreach (Key activate in new[] { Key.Enter, Key.Space })
        {
            Click(home.FooterSettings);
            Click(NamedButton("Clock format"));
            await SettleLayout();
            Button option = NamedButton("12-hour");
            if (!option.Focus()) throw new Exception("Clock option cannot receive focus");
            // Single throws if the deck has no settings frame tagged with SettingsFrameParts, or
            // more than one.
            Grid settingsFrame = Logical(home.Deck).OfType<Grid>().Single(x => x.Tag is SettingsFrameParts);
            SettingsFrameParts fixtureParts = (SettingsFrameParts)settingsFrame.Tag;
            // This Left press is raised directly on the focused option as a PreviewKeyDown, not
            // sent through native input. It must be handled and must move focus to the frame's
            // section button.
            KeyEventArgs left = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(option), Environment.TickCount, Key.Left) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            option.RaiseEvent(left);
            if (!left.Handled || !ReferenceEquals(Keyboard.FocusedElement, fixtureParts.SectionButton)) throw new Exception("Nested Left lost the selected section button");
            // A native activation on the section button must leave the clock subpage and return to
            // the setup tab.
            await PressNativeKey(activate);
            Place returned = trail.Now;
            if (returned == null || returned.Page != "settings" || returned.Tab != "setup") throw new Exception("Section activation did not return from clock subpage");
            Button section = NamedButton("Setup");
            section.Focus();
            await PressNativeKey(activate);
            // Activating the already selected section must move focus off it, to a visible and
            // enabled control in the content.
            if (ReferenceEquals(Keyboard.FocusedElement, section) || !(Keyboard.FocusedElement is Control c) || !c.IsVisible || !c.IsEnabled) throw new Exception("Active section activation did not enter settings content");
            // Escape from the content must first restore focus to the Setup section and stay on
            // the setup tab.
            await PressNativeKey(Key.Escape);
            returned = trail.Now;
            if (returned == null || returned.Page != "settings" || returned.Tab != "setup" || !NamedButton("Setup").IsKeyboardFocused) throw new Exception("Settings Back must first restore its section, not leave Settings");
            Click(NamedButton("Close settings"));
            await SettleLayout();
        }
        passed("repair36: nested Settings Left, native Enter/Space and Back restore the visible selected section; activation enters content.");
        // The Favorites action is picked by its Tag among the home quick actions.
        Click(home.QuickActions.Children.OfType<Button>().Single(b => Equals(b.Tag, "favorites")));
        await SettleLayout();
        // Favorites actions are the buttons whose logical tree contains an AccentOrbit; exactly
        // three must exist.
        Button[] favoriteButtons = Logical(home.Deck).OfType<Button>().Where(b => Logical(b).OfType<AccentOrbit>().Any()).ToArray();
        if (favoriteButtons.Length != 3) throw new Exception("Favorites circular actions missing");
        await CheckFavoriteOrbitOwnership(favoriteButtons);
        passed("Favorites shows one orbit for the last input device and clears it when the pointer leaves.");
        foreach (Button button in favoriteButtons)
        {
            // Size and transform are saved first, because the loops below overwrite them on the
            // live buttons.
            double oldWidth = button.Width, oldHeight = button.Height; Transform oldTransform = button.LayoutTransform;
            try
            {
                // Three diameters times three scales times six angles makes 54 rim checks per
                // button, 162 for all three.
                foreach (double diameter in new[] { 112.0, 178.0, 210.0 })
                {
                    foreach (double scale in new[] { 1.0, 1.25, 1.5 })
                    {
                        button.Width = button.Height = diameter;
                        button.LayoutTransform = new ScaleTransform(scale, scale);
                        await SettleLayout();
                        Ellipse track = Logical(button).OfType<Ellipse>().Single();
                        AccentOrbit orbit = Logical(button).OfType<AccentOrbit>().Single();
                        foreach (double degrees in new[] { 0.0, 45, 90, 180, 270, 359 })
                        {
                            if (!orbit.TryGetOrbitPoint(degrees, out Point expected)) throw new Exception("Orbit has no point after layout");
                            // The orbit point is mapped into the track ellipse's coordinates, so
                            // it includes the current ScaleTransform.
                            Point actual = orbit.TransformToVisual(track).Transform(expected);
                            // StrokeContains uses a pen as wide as the track's stroke; the brush
                            // does not matter for the hit test.
                            if (!track.RenderedGeometry.StrokeContains(new Pen(Brushes.White, track.StrokeThickness), actual)) throw new Exception("Favorites moon left the actual rendered rim");
                        }
                    }
                }
            }
            finally { button.Width = oldWidth; button.Height = oldHeight; button.LayoutTransform = oldTransform; }
        }
        // The image is captured after the original sizes are back, so it shows the normal layout.
        await SettleLayout(); ProofImage("repair36-favorite-rim");
        GoBack();
        passed("repair36: Favorites moon centers lie on the rendered rim at three diameters and 100/125/150% layout scaling; actual monitor DPI remains a separate test.");
        await CheckParentalFolderLists();
        passed("repair36: actual Category and Parental list templates hide overflowing scroll tracks, preserve wheel movement and reach the last row.");
    }
    /// <summary>
    /// Runs a layout pass, then waits until the dispatcher reaches ApplicationIdle so queued work
    /// of higher priority runs first. A second pass then picks up any layout that work invalidated.
    /// </summary>
    async Task SettleLayout()
    {
        window.UpdateLayout();
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
    /// <summary>
    /// Checks that only the orbit of the last input target shows. Keyboard input shows the focused
    /// button's orbit, a hovered button takes it over, and moving the pointer off the actions hides
    /// all of them.
    /// </summary>
    async Task CheckFavoriteOrbitOwnership(Button[] buttons)
    {
        AccentOrbit[] orbits = buttons.Select(b => Logical(b).OfType<AccentOrbit>().Single()).ToArray();
        // ReadLocalValue returns DependencyProperty.UnsetValue when no local value is set. That
        // case is kept, so cleanup can clear the property instead of writing a value.
        object localMode = home.ReadLocalValue(Home.KeyboardModeProperty), windowMode = window.ReadLocalValue(Home.KeyboardModeProperty);
        IInputElement originalFocus = Keyboard.FocusedElement;
        // The real cursor position is saved, because the check moves the system pointer.
        if (!GetCursorPos(out TestPoint originalPointer)) throw new Exception("Could not read the Favorites fixture pointer.");
        async Task ExpectVisible(int index)
        {
            // An index of -1 means every orbit must be collapsed.
            for (int active = 0; active < orbits.Length; active++) if (orbits[active].Visibility != (active == index ? Visibility.Visible : Visibility.Collapsed)) throw new Exception("Only the last input owner may show its Favorites orbit");
            if (index < 0) return;
            Point point = new Point(buttons[index].ActualWidth / 2, buttons[index].ActualHeight / 2);
            // The button's centre must fall inside the deck's bounds. A point outside the deck is
            // not tested by WPF's hit testing, so passing it would prove nothing.
            if (!buttons[index].TransformToVisual(home.Deck).TransformBounds(new Rect(point, new Size(1, 1))).IntersectsWith(new Rect(0, 0, home.Deck.ActualWidth, home.Deck.ActualHeight))) throw new Exception("Favorites orbit evidence is outside the Home deck; offscreen coordinates can pass without its WPF hit testing.");
            // Waiting at Render priority lets pending visibility changes reach the visual tree
            // before the hit test.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            // Both named template parts must exist and be loaded, otherwise the circular template
            // was not applied to this button.
            Grid trackHighlightHost = (Grid)buttons[index].Template.FindName("TrackHighlightHost", buttons[index]);
            Grid handleHighlightHost = (Grid)buttons[index].Template.FindName("HandleHighlightHost", buttons[index]);
            if (trackHighlightHost?.IsLoaded != true || handleHighlightHost?.IsLoaded != true) throw new Exception("Circular focus lanes were not applied.");
            Point windowPoint = buttons[index].TranslatePoint(point, window);
            HitTestResult hit = VisualTreeHelper.HitTest(window, windowPoint);
            // The visual hit at the button's centre must belong to this orbit's logical tree, not
            // just be anywhere in the button.
            if (!orbits[index].IsVisible || hit == null || !Logical(orbits[index]).OfType<DependencyObject>().Any(candidate => candidate == hit.VisualHit)) throw new Exception($"Its circular Favorites orbit is not its actual hit target: visibility={orbits[index].Visibility}, visual={hit?.VisualHit?.GetType().Name}.");
        }
        async Task MoveReliably(Point screen)
        {
            // SetCursorPos takes integer screen pixels, so the device point is rounded first.
            SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y));
            // Mouse.Synchronize makes WPF re-evaluate IsMouseOver at the new cursor position
            // before the layout settles.
            Mouse.Synchronize();
            await SettleLayout();
        }
        try
        {
            // The local keyboard-mode value is cleared, so the mode comes only from the input
            // steps below.
            home.ClearValue(Home.KeyboardModeProperty);
            if (!buttons[0].Focus()) throw new Exception("Favorites fixture cannot focus its first action.");
            await PressNativeKey(Key.F24);
            await ExpectVisible(0);
            // The pointer moves over the second button while the first keeps focus; hover alone
            // must move the orbit.
            await MoveReliably(buttons[1].PointToScreen(new Point(buttons[1].ActualWidth / 2, buttons[1].ActualHeight / 2)));
            if (!buttons[1].IsMouseOver || !buttons[0].IsKeyboardFocusWithin) throw new Exception("Favorites fixture did not retain focus on a different action from the hovered one.");
            await ExpectVisible(1);
            await PressNativeKey(Key.F24);
            await ExpectVisible(0);
            // With the pointer on the header, no orbit may show even though the first button still
            // holds focus.
            await MoveReliably(home.Header.PointToScreen(new Point(home.Header.ActualWidth / 2, home.Header.ActualHeight / 2)));
            await ExpectVisible(-1);
            await PressNativeKey(Key.F24);
            await ExpectVisible(0);
        }
        finally
        {
            SetCursorPos(originalPointer.X, originalPointer.Y);
            originalFocus?.Focus();
            // The (bool) cast assumes any saved local value was a bool.
            if (localMode == DependencyProperty.UnsetValue) home.ClearValue(Home.KeyboardModeProperty);
            else home.KeyboardMode = (bool)localMode;
            if (windowMode == DependencyProperty.UnsetValue) window.ClearValue(Home.KeyboardModeProperty);
            else Home.SetKeyboardMode(window, (bool)windowMode);
        }
    }
    /// <summary>
    /// Checks the category list on the playlists tab, then the parental list, with the same
    /// overflow, wheel and last-row checks.
    /// </summary>
    async Task CheckManagedListScroll()
    {
        // Navigates only when the playlists tab is not already current.
        if (trail.Now.Page != "settings" || trail.Now.Tab != "playlists") Show("settings", "playlists", "settings");
        await SettleLayout();
        CheckPlainListScroll(NamedList("Category management list"));
        GoBack();
        // The parental list holds the playlist's folders, so it has rows without a saved rule;
        // the program keeps no parental rules to seed it with.
        Show("settings", "parental", "settings");
        await SettleLayout();
        CheckPlainListScroll(NamedList("Parental rules list"));
    }
    /// <summary>
    /// Caps the list at 120 px so its rows overflow. It then checks that the vertical track is
    /// hidden, the wheel still scrolls and the last row can be reached, and restores the list's
    /// size limits afterwards.
    /// </summary>
    static void CheckPlainListScroll(ListBox list)
    {
        double oldMinimum = list.MinHeight, oldMaximum = list.MaxHeight;
        list.MinHeight = 0; list.MaxHeight = 120;
        try
        {
            list.ApplyTemplate(); list.UpdateLayout();
            ScrollViewer viewer = WalkVisual(list).OfType<ScrollViewer>().First();
            // Needs all three at once: the scrollbar set to Hidden, not computed as Visible, and
            // more content than the 120 px can show.
            if (viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden || viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || viewer.ScrollableHeight <= 0)
                throw new Exception("Management list still has an exposed track or does not overflow");
            viewer.ScrollToTop(); list.UpdateLayout();
            ((ListBoxItem)list.ItemContainerGenerator.ContainerFromIndex(0)).RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120) { RoutedEvent = Mouse.MouseWheelEvent });
            list.UpdateLayout();
            if (viewer.VerticalOffset <= 0) throw new Exception("Hidden management track disabled wheel scrolling");
            // ScrollIntoView brings the last item into view so its container can be generated and
            // checked.
            list.ScrollIntoView(list.Items[list.Items.Count - 1]);
            list.UpdateLayout();
            if (!(list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count - 1) is ListBoxItem last) || !last.IsVisible)
                throw new Exception("Final management folder is unreachable");
        }
        finally { list.MinHeight = oldMinimum; list.MaxHeight = oldMaximum; list.UpdateLayout(); }
    }
    void OpenReplayProgrammes(Tile t, string account)
    {
        // Returns without navigating when ContentAccess refuses this account and item.
        if (!ContentAccess(account, t.Item, t.Group)) return;
        // The tile is kept in replayChannel, because ReplayGuide reads the channel from that
        // field.
        replayChannel = t;
        // The new place carries the account and the channel's Id. ReplayGuide compares p.Id with
        // Selected and p.Tab with that Id.
        Enter(new Place("replay-guide", account, Txt(t.Item, "Id")));
    }
    Grid ReplayGuide(Place p, CancellationToken ct)
    {
        // Loading and opening the programmes is ReplayBrowser's work (Skin.ReplayAndPlaylistEditor.cs); this builds
        // the page it fills.
        ReplayBrowser replay = new ReplayBrowser { owner = this, p = p, ct = ct, channel = replayChannel };
        // The page title falls back to "Replay" when no channel is remembered.
        var page = Page("REPLAYS", replay.channel?.Name ?? "Replay", out Grid frame);
        replay.panel = ListIn(frame);
        // The page must still be for the remembered channel and the active selection, otherwise
        // nothing loads.
        if (replay.channel == null || p.Id != Selected || Txt(replay.channel.Item, "Id") != p.Tab) return page;
        replay.channelItem = replay.channel.Item;
        // The archive template comes from the channel's item and is stored for replay to use.
        replay.template = M3uArchive.For(replay.channelItem);
        replay.status = Text(L("Loading recorded programmes…", "در حال بارگذاری برنامه\u200Cهای ضبط\u200Cشده…"), 15, "#F3EDEE", false);
        replay.panel.Children.Add(replay.status);
        // The task is discarded, so this method returns the page at once; replay.ct is the token
        // passed in.
        _ = replay.KeepRecentReplayFreshAsync();
        return page;
    }
    /// <summary>
    /// Both casts throw InvalidCastException if window is not an IDesktopHost or store is not a
    /// ConfigStore.
    /// </summary>
    static void Bind(Window window, object store, string selected)
    {
        ((IDesktopHost)window).BindProfile((ConfigStore)store, selected);
    }
    /// <summary>
    /// Each read casts window again, so it throws if the window does not implement IDesktopHost.
    /// </summary>
    IDesktopHost Host => (IDesktopHost)window;
}
