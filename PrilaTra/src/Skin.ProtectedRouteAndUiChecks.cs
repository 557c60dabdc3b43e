/*
 * Switches the window's profile store between a direct store and the protected relay store held by
 * RelayHost, and runs self-checks on Home input handling and selector rendering.
 * BindBeforeNativeLoad does the startup binding, and ChangeProtection toggles the route at
 * runtime: it stops playback, rebinds the store, replays navigation history and clears browse
 * caches that were filled from the previous store. The search-return helpers carry focus memory
 * from a search origin through a detail page and back again. Each check builds temporary fixtures
 * in home.Layout or renders into bitmaps, throws Exception on a mismatch, and removes its fixtures
 * in finally blocks.
 */
using System;
using LibVLCSharp.Shared;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrilaTra.Core;

namespace PrilaTra;

sealed partial class Skin
{
    /// <summary>
    /// Static startup binding. It does nothing unless the environment variable equals a fixed
    /// value, and nothing unless this is the protected startup or a relay core already exists. On
    /// the first call it installs an optional playlist preset, enters protected mode and clears
    /// StartupProtected, so later windows only rebind.
    /// </summary>
    internal static void BindBeforeNativeLoad(Window w)
    {
        if (Environment.GetEnvironmentVariable("GALRETO_PRODUCTION_VERSION")
            != "1.1.48")
            return;
        // The flag is captured here because it is reset below, and the second "first" block must
        // still run for this call.
        bool first = RelayHost.StartupProtected;
        if (!first && RelayHost.Core == null)
            return;
        // The cast throws InvalidCastException for a window that does not implement IDesktopHost.
        var app = ((IDesktopHost)w).Profile;
        var store = ((IDesktopHost)w).ProfileStore;
        if (first)
        {
            string preset = Environment.GetEnvironmentVariable(
                "GALRETO_PLAYLIST_PRESET");
            if (!string.IsNullOrEmpty(preset))
                PlaylistPreset.Install(app, store, preset);
            // The preset is installed into the same profile object that is then handed to
            // EnterProtected, so the order of these two calls matters.
            RelayHost.EnterProtected(app, store.GetType());
            RelayHost.StartupProtected = false;
        }
        // ReferenceEquals avoids rebinding a window that is already on the protected store. The
        // current SelectedAccountId is carried across the rebind.
        if (!ReferenceEquals(store, RelayHost.ProtectedStore))
            Bind(w, RelayHost.ProtectedStore, Txt(app, "SelectedAccountId"));
        if (first)
        {
            string once = Path.Combine(RelayHost.SettingsRoot, "galreto-connect-once");
            // The marker file is deleted as soon as it is seen, so a connect request applies to
            // one start only. AutoConnect alone can also trigger the connection.
            RelayHost.OpenVpnOnStart = File.Exists(once);
            if (RelayHost.OpenVpnOnStart) File.Delete(once);
            if (RelayHost.OpenVpnOnStart || RelayHost.AutoConnect)
                RelayHost.Core.ConnectShared(RelayHost.Country, false);
        }
    }

    /// <summary>
    /// Runs only in an ownerless login window that was accepted while an original state exists. The
    /// LoginResult's AccountId must match an account in that state; if it does not, the process
    /// exits with code 21. Otherwise the result's Account is replaced by a clone of the matching
    /// account's Settings.
    /// </summary>
    void CorrectStockHandoff()
    {
        if (!login || window.Owner != null ||
            window.DialogResult != true || RelayHost.OriginalState == null) return;
        object r = Prop(window, "LoginResult");
        string id = Txt(r, "AccountId");
        var match = Items(Prop(RelayHost.OriginalState, "Accounts"))
            .FirstOrDefault(a => Txt(a, "Id") == id);
        if (match == null)
        {
            Hook.Log("VPN_LOGIN_UNKNOWN_ACCOUNT");
            Environment.Exit(21);
            return;
        }
        SetValue(r, "Account", Call(Prop(match, "Settings"), "Clone"));
    }

    /// <summary>
    /// Only the main window with an active relay core records the selection. A failure is logged
    /// with the base exception's type name and is not rethrown.
    /// </summary>
    void RememberRouteAccount()
    {
        if (RelayHost.Core == null || login) return;
        try { RelayHost.RememberSelection(Selected); }
        catch (Exception e)
        { Hook.Log("VPN_SELECTED_ACCOUNT " + e.GetBaseException().GetType().Name); }
    }

    /// <summary>
    /// Login window only. With secure set, text boxes become read-only and password boxes and the
    /// Add, Remove and Save Accounts buttons are disabled. Open Account stays enabled unless
    /// Selected is "no-visible-playlists". Buttons are matched by their Content text, so renaming a
    /// label removes it from this logic.
    /// </summary>
    void SetEditorMode(bool secure)
    {
        if (!login) return;
        foreach (TextBox x in Logical(root.Children[0]).OfType<TextBox>())
        {
            x.IsReadOnly = secure;
        }
        foreach (PasswordBox x in Logical(root.Children[0]).OfType<PasswordBox>())
            x.IsEnabled = !secure;
        foreach (Button x in Logical(root.Children[0]).OfType<Button>())
        {
            string c = x.Content as string;
            if (c is "Add" or "Remove" or "Save Accounts") x.IsEnabled = !secure;
            if (Equals(x.Content, "Open Account"))
                x.IsEnabled = !secure || Selected != "no-visible-playlists";
        }
    }

    /// <summary>
    /// ChangeProtection recognises this exception by its message prefix, so changing the text here
    /// requires changing that check as well.
    /// </summary>
    void QuiesceNative()
    {
        if (login) return;
        if (Host.IsRecording)
            throw new InvalidOperationException(
                "Stop the recording before changing connection.");
        StopTools(false);
        Host.ResetRoute();
        // A null order and an index of -1 leave no queued item to resume on the new route.
        playOrder = null;
        playIndex = -1;
        returningPreview = null;
    }

    /// <summary>
    /// Returns true when the route already matches the request. A non-null Core means protected, so
    /// enable=true with a live core returns at once. Only an ownerless window may switch, and
    /// enabling needs a candidate that is ready and matches State. A failure that leaves protected
    /// mode active but unbound ends the process.
    /// </summary>
    bool ChangeProtection(bool enable, RelayHost.Candidate candidate = null)
    {
        if ((RelayHost.Core != null) == enable) return true;
        if (window.Owner != null)
        {
            Message("Change the connection from the main GALRETO window.");
            return false;
        }
        if (enable && (candidate == null || !candidate.ReadyForSwitch() ||
                !candidate.Matches(State))) return false;
        try
        {
            QuiesceNative();
            string selected = Selected;
            // The window's private _store is the store that is restored if the protected bind
            // fails.
            var raw = Field(window, "_store");
            if (enable)
            {
                RelayHost.ActivateProtected(State, raw.GetType(), candidate, false);
                // If binding to the protected store fails, protected mode is left and the window
                // is rebound to its old store before rethrowing, so the catch block reports a
                // consistent state.
                try { Bind(window, RelayHost.ProtectedStore, selected); }
                catch { RelayHost.LeaveProtected(); Bind(window, raw, selected); throw; }
                // The relay Changed handler is attached only after a successful bind. The disable
                // branch detaches it while Core is still non-null.
                RelayHost.Core.Changed += RelayNotify;
            }
            else
            {
                // The direct store type must have a constructor that takes one argument, given
                // null here; otherwise Activator throws and the catch block reports the failure.
                var temp = Activator.CreateInstance(raw.GetType(), new object[] { null });
                Bind(window, temp, selected);
                Call(temp, "Save", State); // durable before the route closes
                RelayHost.Core.Changed -= RelayNotify;
                RelayHost.LeaveProtected();
            }
            // Restore the current browsing location. Movie/Series detail pages
            // are lowered to their Catalog page first.
            var history = trail.Items.ToArray();
            // The trail is reset to a single home place, then every old place is pushed again. For
            // example, a movie-detail place with Id "42" comes back as a catalog place with Id
            // "42" and "movies".
            trail.Restore(new[] { new Place("home", "", "") });
            foreach (var old in history)
            {
                var page = old.Page == "movie-detail"
                    ? new Place("catalog", old.Id, "movies")
                    : old.Page == "series-detail"
                        ? new Place("catalog", old.Id, "series")
                        : old;
                trail.Push(page);
            }
            // These caches were filled from the previous store, so each one is dropped and will be
            // rebuilt from the new store.
            vodSelections.Clear();
            foreach (var cs in positions.Values) cs.FocusItem = null;
            SetEditorMode(enable);
            Home.EvictArt();
            catalogs.Clear();
            plainReads.Clear();
            ClearBrowseSections();
            index = null;
            indexSource = null;
            // linkedKinds and linkedSource are cleared together under the lock that guards
            // linkedKinds.
            lock (linkedKinds) { linkedKinds.Clear(); linkedSource = null; }
            snapshot = "";
            lastHomeChannels = null;
            UpdateRelayBadge();
            Hook.Log("VPN_ROUTE mode=" + (enable ? "protected" : "direct"));
            return true;
        }
        catch (Exception e)
        {
            // Only the base exception's type name is logged.
            Exception x = e.GetBaseException();
            Hook.Log("VPN_SWITCH " + x.GetType().Name);
            // A live core while the window is not bound to the protected store means the route and
            // the profile disagree, so the process exits with code 21 instead of continuing.
            if (RelayHost.Core != null &&
                !ReferenceEquals(Field(window, "_store"), RelayHost.ProtectedStore))
            {
                Hook.Log("VPN_SWITCH_PROFILE_UNBOUND");
                Environment.Exit(21);
                return false;
            }
            // The recording refusal from QuiesceNative is shown as is; every other failure gets
            // the generic message.
            Message(x is InvalidOperationException &&
                x.Message.StartsWith("Stop the recording") ? x.Message :
                "Could not change connection. Your saved profile was retained.");
            return false;
        }
    }

    /// <summary>
    /// Per (origin, folder) memory, capped at 24 entries. Adding a 25th key first removes the
    /// dictionary's first enumerated key, so the count stays at 24.
    /// </summary>
    SearchSurfaceMemory SearchMemoryFor(Place origin, string folder)
    {
        var key = (origin, folder);
        if (searchMemory.TryGetValue(key, out var memory)) return memory;
        if (searchMemory.Count >= 24)
            searchMemory.Remove(searchMemory.Keys.First());
        return searchMemory[key] = new SearchSurfaceMemory();
    }

    /// <summary>
    /// Records a return only when the pending search open started on the current page and targets
    /// this tile's Url. Entries whose detail place has left the trail are pruned before the new one
    /// is added.
    /// </summary>
    void RememberSearchDetail(Place detail, Tile tile)
    {
        var ret = pendingSearchOpen;
        if (ret == null || ret.Origin != trail.Now ||
            ret.Address != Txt(tile.Item, "Url")) return;
        foreach (var gone in searchDetailReturns.Keys
            .Where(p => !trail.Items.Contains(p)).ToArray())
            searchDetailReturns.Remove(gone);
        searchDetailReturns[detail] = ret;
    }

    /// <summary>
    /// readySearchReturn is cleared on every back navigation. The entry for the page being left is
    /// consumed even when it does not qualify, and it is armed only if the destination is its
    /// origin and SearchAccount accepts that destination's Id.
    /// </summary>
    void PrepareSearchBack(Place leaving, Place destination)
    {
        readySearchReturn = null;
        if (searchDetailReturns.Remove(leaving, out var ret) &&
            ret.Origin == destination && SearchAccount(destination.Id))
        {
            ret.Memory.RestoreFocus = true;
            readySearchReturn = ret;
        }
    }

    /// <summary>
    /// One-shot handoff from PrepareSearchBack. On an origin mismatch the armed return is kept;
    /// otherwise it is consumed, and its memory is installed only when the folder and the account
    /// also match.
    /// </summary>
    bool TakeSearchReturn(Place page, string folder)
    {
        var ret = readySearchReturn;
        if (ret == null || ret.Origin != page) return false;
        readySearchReturn = null;
        if (ret.Folder != folder || !SearchAccount(page.Id)) return false;
        searchMemory[(page, folder)] = ret.Memory;
        return true;
    }

    /// <summary>
    /// Collects the quick-action and account buttons and uses the last one not under the pointer as
    /// the stationary fixture. Last throws if all of them are hovered. The local keyboard mode, the
    /// window mark and the focus are saved first and restored in finally.
    /// </summary>
    void CheckHomeInputOwnership()
    {
        var buttons = home.QuickActions.Children.OfType<Button>()
            .Concat(home.Accounts.Children.OfType<Button>()).ToArray();
        var stationary = buttons.Last(b => !b.IsMouseOver);
        var oldKeyboardMark = home.ReadLocalValue(Home.KeyboardModeProperty);
        bool oldWindowKeyboardMark = Home.GetKeyboardMode(window);
        var oldFocus = Keyboard.FocusedElement;
        try
        {
            // The favorites and boxoffice shortcuts must have no ToolTip and a non-blank
            // automation name.
            foreach (var b in buttons.Where(b => Equals(b.Tag, "favorites") ||
                Equals(b.Tag, "boxoffice")))
                if (b.ToolTip != null || string.IsNullOrWhiteSpace(
                    AutomationProperties.GetName(b)))
                    throw new Exception("Home shortcut has a duplicate label popup " +
                        "or no accessible name.");
            CheckIndependentFrame();
            CheckSpotlightPixels();
            CheckStockSelectorLifetime();
            CheckFrozenSelectorTransform();
            CheckCategoryTabFocus();
            // The first call must allow motion. Each of the other four differs from it in exactly
            // one argument and must forbid motion.
            if (!SelectorSpotlight.MotionAllowed(true, true, true, false, false, true) ||
                SelectorSpotlight.MotionAllowed(true, true, true, true, false, true) ||
                SelectorSpotlight.MotionAllowed(true, true, true, false, true, true) ||
                SelectorSpotlight.MotionAllowed(true, true, true, false, false, false) ||
                SelectorSpotlight.MotionAllowed(false, true, true, false, false, true))
                throw new Exception("Keyboard selector motion must respect visible focus, active window, motion preferences and icon exceptions.");
            // The local value is cleared so the dispatched events below alone decide keyboard
            // mode.
            home.ClearValue(Home.KeyboardModeProperty);
            // Dispatch the normal window events rather than calling selector
            // code directly. Keyboard mode and window focus are inputs here.
            var source = PresentationSource.FromVisual(stationary);
            // An F24 key press followed by a mouse move that presses no button must leave keyboard
            // mode on.
            stationary.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                source, Environment.TickCount, Key.F24)
                { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            stationary.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,
                Environment.TickCount) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
            if (!home.KeyboardMode)
                throw new Exception("Stationary pointer erased keyboard focus feedback.");
            if (!stationary.Focus())
                throw new Exception("Could not focus Home selector fixture");
            window.UpdateLayout();
            // In keyboard mode, only the focused stationary button may show its selector.
            foreach (var b in buttons)
                CheckSelector(b, b == stationary);
            // A mouse press must turn keyboard mode off. After that, selectors follow IsMouseOver,
            // while keyboard focus stays on the stationary button.
            window.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,
                Environment.TickCount, MouseButton.Left)
                { RoutedEvent = Mouse.PreviewMouseDownEvent });
            if (home.KeyboardMode)
                throw new Exception("Pointer input failed to reclaim the selector.");
            window.UpdateLayout();
            foreach (var b in buttons) CheckSelector(b, b.IsMouseOver);
            if (!stationary.IsKeyboardFocused)
                throw new Exception("Pointer modality displaced keyboard focus");
        }
        finally
        {
            Home.SetKeyboardMode(window, oldWindowKeyboardMark);
            // UnsetValue means there was no local value before, so the property is cleared rather
            // than set to false.
            if (oldKeyboardMark == DependencyProperty.UnsetValue)
                home.ClearValue(Home.KeyboardModeProperty);
            else home.KeyboardMode = (bool)oldKeyboardMark;
            oldFocus?.Focus();
        }
    }

    // HorizontalRailBorder owns only edge rails. Adding or removing these
    // borders must not take pointer input away from its content.
    void CheckIndependentFrame()
    {
        var content = new Border { Background = Brushes.Black };
        var panel = new HorizontalRailBorder
        {
            Background = Brushes.Blue,
            BorderBrush = Brushes.White,
            Child = content
        };
        // A DPI scale of 1 puts rendering on the 96 DPI pixel grid.
        VisualTreeHelper.SetRootDpi(panel, new DpiScale(1d, 1d));
        RenderFrame(panel);
        // CheckFrame is called with true while a BorderBrush is set and with false once it is
        // cleared, and again with true after the child is replaced.
        CheckFrame(true, panel);
        panel.BorderBrush = null;
        RenderFrame(panel);
        CheckFrame(false, panel);

        var plain = new Border { Background = Brushes.Black };
        panel.Child = plain;
        panel.BorderBrush = Brushes.White;
        RenderFrame(panel);
        CheckFrame(true, panel);
        HorizontalRailBorder component = new()
        {
            Width = 64, Height = 24, BorderBrush = Brushes.White
        };
        home.Layout.Children.Add(component);
        try
        {
            // 0.5 and 23.5 fall in the first and last pixel rows of the 24-pixel-high component,
            // where the rails are. A point at x=12 on those rows must still reach the child
            // marker.
            foreach (double edge in new[] { 0.5, 23.5 })
            {
                var marker = new Border { Background = Brushes.Black };
                component.Child = marker;
                window.UpdateLayout();
                if (!ReferenceEquals(component.InputHitTest(new Point(12, edge)), marker))
                    throw new Exception("Independent frame intercepted pointer input to its content.");
            }
        }
        finally { home.Layout.Children.Remove(component); }
    }

    /// <summary>
    /// Three tabs styled from resources are placed in a keyboard-mode strip. Tab 1 is tagged active
    /// and tab 2 selected.
    /// </summary>
    void CheckCategoryTabFocus()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        Home.SetKeyboardMode(panel, true);
        var keys = new[] { "ReferenceCategoryTab", "CinemaTab", "RecentCategoryTab" };
        var tabs = keys.Select(key => new Button
        {
            Width = 100, Height = 36, Content = key,
            Style = (Style)home.FindResource(key)
        }).ToArray();
        foreach (var tab in tabs) panel.Children.Add(tab);
        home.Layout.Children.Add(panel);
        try
        {
            window.UpdateLayout();
            tabs[1].Tag = "active";
            tabs[2].Tag = "selected";
            foreach (var focused in tabs)
            {
                if (!focused.Focus())
                    throw new Exception("Could not focus the category tab.");
                window.UpdateLayout();
                // Exactly one focus indicator may be drawn in the category
                // strip, even when another state uses the same square fill.
                foreach (var tab in tabs)
                {
                    var face = tab.Template.FindName("Face", tab) as Grid;
                    var sel = tab.Template.FindName("Selector", tab) as Control;
                    if (face == null || sel == null)
                        throw new Exception("Category template requires a square fill and its own selector.");
                    bool active = ReferenceEquals(tab, focused);
                    // Tagged or focused tabs use the focus brush, and only the focused tab shows
                    // its selector. For example, with tab 0 focused, all three faces use the focus
                    // brush but only tab 0 shows a selector.
                    object fill = home.FindResource(active || tab.Tag != null ?
                        "ReferenceFocusBrush" : "ReferenceIdleBrush");
                    if (!ReferenceEquals(face.Background, fill) || sel.IsVisible != active)
                        throw new Exception("Category selection fill and input focus were not kept distinct.");
                    if (active)
                    {
                        // The selector's template is applied so its Spotlight part can be found.
                        sel.ApplyTemplate();
                        if (!(sel.Template.FindName("Spotlight", sel) is SelectorSpotlight magic) ||
                            !ReferenceEquals(magic.RailBrush, home.FindResource("CategoryTabRailBrush")) ||
                            magic.HighlightColor != Color.FromRgb(214, 170, 85) ||
                            SelectorSpotlight.GetRound(magic))
                            throw new Exception("Focused category requires the rectangular burgundy and gold selector.");
                    }
                }
            }
            // The last tab is still focused from the loop above, so disabling it must hide its
            // selector.
            tabs[2].IsEnabled = false;
            window.UpdateLayout();
            if (((Control)tabs[2].Template.FindName(
                "Selector", tabs[2])).IsVisible)
                throw new Exception("Disabled category still shows its focus selector.");
        }
        finally { home.Layout.Children.Remove(panel); }
    }

    /// <summary>
    /// A StockSelector shown on a button inside an AdornerDecorator must add exactly one adorner,
    /// with IsHitTestVisible set locally to false and a visible SelectorSpotlight in its visual
    /// subtree.
    /// </summary>
    void CheckStockSelectorLifetime()
    {
        var target = new Button
        {
            Width = 140, Height = 34,
            Content = "the desktop host control"
        };
        var adorner = new AdornerDecorator
        {
            Width = 140, Height = 34, IsHitTestVisible = false, Child = target
        };
        home.Layout.Children.Add(adorner);
        var selector = new StockSelector((Style)home.FindResource("GalretoRails"));
        try
        {
            window.UpdateLayout();
            selector.Show(target, true);
            window.UpdateLayout();
            // GetAdorners returns null when there are none. SingleOrDefault throws if more than
            // one exists.
            Adorner stock = adorner.AdornerLayer.GetAdorners(target)?
                .SingleOrDefault();
            // Hit transparency is adorner presenter state, not a style or
            // template replacement of the desktop host control.
            if (stock == null || stock.ReadLocalValue(UIElement.IsHitTestVisibleProperty)
                is not bool isolated || isolated || !WalkVisual(stock)
                .OfType<SelectorSpotlight>().Any(s => s.IsVisible))
                throw new Exception("the desktop host controls require a hit-transparent selector without replacing their template.");
            // A second Show on the same target must reuse the adorner, not add another.
            selector.Show(target, true);
            if (adorner.AdornerLayer.GetAdorners(target)?.Length != 1)
                throw new Exception("Duplicate the desktop host selector.");
            // No layout pass runs before this check, so disabling the target must remove the
            // adorner straight away.
            target.IsEnabled = false;
            if (adorner.AdornerLayer.GetAdorners(target) is { Length: > 0 })
                throw new Exception("Disabled the desktop host control retained its selector.");
        }
        finally
        {
            selector.Clear();
            home.Layout.Children.Remove(adorner);
        }
    }

    /// <summary>
    /// Loads a templated selector inside a 1.05-scaled grid, freezes that grid's render transform,
    /// then hides the selector and runs layout. The check passes if nothing throws along the way.
    /// </summary>
    void CheckFrozenSelectorTransform()
    {
        var selector = new Control
        {
            Style = (Style)home.FindResource("GalretoRails")
        };
        var fixture = new Grid
        {
            Width = 160, Height = 36, IsHitTestVisible = false,
            RenderTransform = new ScaleTransform(1.05d, 1.05d)
        };
        fixture.Children.Add(selector);
        home.Layout.Children.Add(fixture);
        try
        {
            window.UpdateLayout();
            selector.ApplyTemplate();
            window.UpdateLayout();
            // Invoking an empty action at Loaded priority lets pending Loaded work run before
            // IsLoaded is tested.
            selector.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            if (!(selector.Template.FindName("Spotlight", selector) is SelectorSpotlight spotlight) ||
                !spotlight.IsVisible || !spotlight.IsLoaded)
                throw new Exception("Frozen-transform selector fixture did not load.");
            Transform transform = VisualTreeHelper.GetTransform(fixture);
            // The transform must start mutable and freezable, so the Freeze below changes its
            // state.
            if (transform == null || transform.IsFrozen || !transform.CanFreeze)
                throw new Exception("Frozen-transform fixture must start mutable and freezable.");
            transform.Freeze();
            selector.Visibility = Visibility.Hidden;
            window.UpdateLayout();
        }
        finally { home.Layout.Children.Remove(fixture); }
    }

    /// <summary>
    /// Sample draws the spotlight into a 520x60 Pbgra32 bitmap at 96 DPI. Alpha reads byte 3 of
    /// each 4-byte pixel, so (35,0) is at index 143.
    /// </summary>
    static void CheckSpotlightPixels()
    {
        byte[] Sample(Point center)
        {
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                new SelectorSpotlight.SpotlightPaint(Colors.White).Draw(
                    dc, new Size(520, 60), center, false,
                    SelectorRailGeometry.Create(
                        520d, 60d, 1d, 1d, 0d, 0d),
                    Brushes.Transparent, null);
            }
            var bitmap = new RenderTargetBitmap(520, 60, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            var bytes = new byte[520 * 60 * 4];
            bitmap.CopyPixels(bytes, 520 * 4, 0);
            return bytes;
        }
        static int Alpha(byte[] pixels, int x, int y) => pixels[(y * 520 + x) * 4 + 3];
        byte[] left = Sample(new Point(35, 30)), right = Sample(new Point(485, 30));
        byte[] same = Sample(new Point(260, 30));
        // With the light at x=35, row 0 must be brighter at 35 than at 125 and almost clear at
        // 235, and the mirror holds for x=485. Row 1 and column 0 must stay clear, and a centered
        // light must peak at 260.
        if (Alpha(left, 35, 0) <= Alpha(left, 125, 0) ||
            Alpha(left, 235, 0) > 1 ||
            Alpha(right, 35, 0) > 1 ||
            Alpha(right, 485, 0) <= Alpha(right, 395, 0) ||
            Alpha(left, 35, 1) != 0 || Alpha(same, 260, 0) <= Alpha(same, 100, 0) ||
            Alpha(same, 0, 30) != 0)
            throw new Exception("Pointer light must follow its local point inside the horizontal rail only.");

        // Runs 4 scales times 2 presentation scales times 2 keyboard states, 16 renders in all,
        // each with a fractional offset of (0.2, 0.35).
        foreach (double scale in new[] { 1d, 1.25d, 1.5d, 2d })
            foreach (double presentationScale in new[] { 1d, 1.05d })
                foreach (bool keyboard in new[] { false, true })
                {
                    CheckThinRailPixels(
                        scale * presentationScale, 0.2d, 0.35d, keyboard);
                }
    }

    /// <summary>
    /// Renders a 200x40 element under the given scale and fractional offset and requires the top
    /// and bottom rails to be exactly one opaque device row each, with everything else clear. The
    /// 2-pixel padding keeps the rendered element inside the bitmap.
    /// </summary>
    static void CheckThinRailPixels(
        double scale, double x, double y, bool keyboard)
    {
        const double elementWidth = 200d, elementHeight = 40d;
        int width = (int)Math.Ceiling(elementWidth * scale + x) + 2;
        int height = (int)Math.Ceiling(elementHeight * scale + y) + 2;
        var drawing = new DrawingVisual();
        // The visual transform and the rail geometry get the same scale and offset, so the
        // geometry can snap its rails to whole device pixels.
        drawing.Transform = new MatrixTransform(scale, 0d, 0d, scale, x, y);
        using (var dc = drawing.RenderOpen())
        {
            new SelectorSpotlight.SpotlightPaint(Colors.White).Draw(
                dc, new Size(elementWidth, elementHeight),
                new Point(elementWidth / 2d, elementHeight / 2d), false,
                SelectorRailGeometry.Create(
                    elementWidth, elementHeight, scale, scale, x, y),
                Brushes.White, keyboard ? Brushes.White : null);
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        // At scale 1.25: top = 1, bottom = floor(50.35) - 1 = 49, left = 1 and right =
        // floor(250.2) = 250, with right exclusive.
        int top = (int)Math.Ceiling(y);
        int bottom = (int)Math.Floor(y + elementHeight * scale) - 1;
        int left = (int)Math.Ceiling(x);
        int right = (int)Math.Floor(x + elementWidth * scale);
        for (int yy = 0; yy < height; yy++)
            for (int xx = 0; xx < width; xx++)
            {
                bool onRail = (yy == top || yy == bottom) &&
                              xx >= left && xx < right;
                int alpha = pixels[(yy * width + xx) * 4 + 3];
                // Rail pixels must be at least 254 alpha and all other pixels at most 1, leaving
                // one step for rounding.
                if (onRail ? alpha < 254 : alpha > 1)
                    throw new Exception(
                        $"A1 rail pixel mismatch: scale={scale}, keyboard={keyboard}, pixel=({xx},{yy}), alpha={alpha}");
            }
    }
#pragma warning restore CA1416
}
