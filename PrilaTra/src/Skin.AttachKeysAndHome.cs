/*
 * Lays a restyled home surface over an existing WPF window, either the accounts (login) window or
 * the library/player window, and wires it to the host, relay, timers and input. Attach applies
 * theme brushes and relabelling, adds back controls and list styles, then picks the first route:
 * an owned login dialog, a hand-off from login, a VPN start page, or home. ShowHomeSurface and
 * Library are a pair. The first hides the window's own children and records their visibility in
 * `hidden`, and the second restores them, so every show must later be matched by Library. Closed
 * and Detach undo the subscriptions that Attach makes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrilaTra.Core;
using WinApp = System.Windows.Application;
using WinApplication = System.Windows.Application;
using WinButton = System.Windows.Controls.Button;
using WinControl = System.Windows.Controls.Control;
using WinElement = System.Windows.UIElement;
using WinFrame = System.Windows.Controls.Frame;
using WinImage = System.Windows.Controls.Image;
using WinKeys = System.Windows.Input.Key;
using WinLabel = System.Windows.Controls.TextBlock;
using WinList = System.Windows.Controls.ListBox;
using WinPanel = System.Windows.Controls.StackPanel;
using WinSlider = System.Windows.Controls.Slider;
using WinWindow = System.Windows.Window;
using Task = System.Threading.Tasks.Task;
using MediaNetwork = System.Net.NetworkInformation.NetworkInterface;

namespace PrilaTra
{
sealed partial class Skin
{
    internal void Attach()
    {
        Host.ShellCommand += HandleDesktopCommand;
        // A stream may open only when every check passes: an account is selected, that account is
        // not restricted, the item is visible, and device access allows playback now. The gateway
        // check applies only when a relay core exists; in that case a missing Gateway also blocks
        // playback.
        Host.CanOpenStream = item => Account(Selected) != null && !KnownRestricted(Selected) && ContentVisible(Selected, item, item.Group) && DeviceAccessState.AllowsPlayback(deviceAccess, DateTimeOffset.UtcNow) && (RelayHost.Core == null || (RelayHost.Gateway != null && RelayHost.Gateway.PlaybackBlock(Selected, item.Url) == null));
        // The data root is resolved lazily, in this order: the relay's original root, then the
        // environment override, then the per-user local application data folder.
        BoxSource.ResolveRoot = () => RelayHost.Original ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Options must be read before the subtitle style hook below is given `options.Subtitle`.
        options = Options.Read();
        if (RelayHost.Core != null) { RelayHost.Core.Changed += RelayNotify; UpdateRelayBadge(); }
        styleHook.Style = options.Subtitle;
        styleHook.OnError = ex => Hook.Log("SUBTITLE_STYLE " + ex.GetType().Name);
        // This runs early because in login mode it can rebuild the session and refresh the
        // accounts list before that list is restyled.
        InstallPrivatePlaylist();
        InitDesktopScreen();
        Home.TrackSelectorInput(window, (Style)home.FindResource("GalretoRails"));
        ApplyGalretoHints(window);
        window.Title = "PRILATRA   ·   1.1.48";
        window.Icon = Home.Asset("home-z.png");
        window.PreviewKeyDown += Keys;
        window.PreviewMouseDown += HomeMouseBack;
        window.Closed += Closed;
        if (login && RelayHost.Core != null) SetEditorMode(true);
        // In login mode a second auto-height row is added under the existing content to hold the
        // back button.
        if (login)
        {
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            back = new WinButton { Style = FlatStyle, Content = "←   Back", MinWidth = 96, Height = 34, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // In an owned login dialog, Back closes the dialog with a false result; in a top-level
            // login window it shows the home surface instead.
            back.Click += (_, _) => { if (window.Owner != null) window.DialogResult = false; else ShowHome(); };
            Grid.SetRow(back, 1);
            root.Children.Add(back);
        }
        else if (window.FindName("AppMenu") is Menu appMenu)
        {
            WinPanel headerPanel = new WinPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            headerPanel.Children.Add(new WinImage { Source = Home.Asset("home-z.png"), Width = 23, Height = 23, Margin = new Thickness(0, 0, 5, 0) });
            headerPanel.Children.Add(new WinLabel { Text = "←   Back", FontFamily = new FontFamily("Georgia"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            homeMenu = new MenuItem { Header = headerPanel, Foreground = Brush("#F6CA88"), ToolTip = "Back  ·  Alt+Left" };
            homeMenu.Click += (_, _) => GoBack();
            appMenu.Items.Insert(0, homeMenu);
        }
        // Each key gets a "Brush" suffix, so ("Bg0", "#090B14") becomes the window resource
        // "Bg0Brush". These entries replace any window-level resources with the same keys.
        foreach (KeyValuePair<string, string> pair in new[] { new KeyValuePair<string, string>("Bg0", "#090B14"), new KeyValuePair<string, string>("Bg1", "#0C0E18"), new KeyValuePair<string, string>("Bg2", "#171925"), new KeyValuePair<string, string>("Panel", "#141520"), new KeyValuePair<string, string>("Stroke", "#54414B"), new KeyValuePair<string, string>("Accent", "#762344"), new KeyValuePair<string, string>("Text0", "#F7F3F4"), new KeyValuePair<string, string>("Text1", "#F1E9EA"), new KeyValuePair<string, string>("Text2", "#C9BDCA"), new KeyValuePair<string, string>("InputBg", "#202331"), new KeyValuePair<string, string>("ButtonBg", "#24212C"), new KeyValuePair<string, string>("InputLightBg", "#24212C"), new KeyValuePair<string, string>("InputLightText", "#FAF5F8"), new KeyValuePair<string, string>("InputLightBorder", "#785565") })
            window.Resources[pair.Key + "Brush"] = Brush(pair.Value);
        if (login)
        {
            window.Background = Brush("#090B14");
            // This branch expects the login card to be the first child of root; if it is not, the
            // card is left unstyled.
            if (root.Children[0] is Border loginCard)
            {
                loginCard.Background = Brush("#171722");
                loginCard.BorderBrush = Brush("#61424C");
                Image logo = null;
                // The walk is depth-first, so `logo` ends up as the first Image met in the card.
                // Only TextBlocks with exactly matching text are relabelled.
                foreach (DependencyObject child in Logical(loginCard))
                {
                    if (logo == null)
                        logo = child as Image;
                    if (!(child is TextBlock text))
                        continue;
                    text.Foreground = Brush("#F2EAED");
                    if (text.Text == "PrilaTra")
                    {
                        text.Text = "PRILATRA";
                        text.FontFamily = new FontFamily("Georgia");
                    }
                    else if (text.Text == "Windows IPTV player")
                        text.Text = "PrilaTra · Playlist accounts";
                }
                if (logo != null)
                    logo.Source = Home.Asset("home-z.png");
                foreach (CheckBox box in Logical(loginCard).OfType<CheckBox>())
                    box.Foreground = Brush("#F2EAED");
            }
        }
        // The accounts list is restyled in login mode and the channel list otherwise. The new
        // style is based on the list's existing container style, or on the ListBoxItem style found
        // by resource lookup, so earlier setters still apply.
        if (window.FindName(login ? "AccountsList" : "ChannelList") is WinList list)
        {
            Style style = new Style(typeof(ListBoxItem), list.ItemContainerStyle ?? (Style)list.TryFindResource(typeof(ListBoxItem)));
            style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)home.FindResource("LibraryRow")));
            // A null FocusVisualStyle removes the default dashed focus rectangle, which would
            // otherwise be drawn around the custom row template.
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            style.Setters.Add(new Setter(WinControl.ForegroundProperty, Brush("#F7EFF3")));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 4, 9, 4)));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, login ? 46.0 : 42.0));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            list.ItemContainerStyle = style;
        }
        // Only a sidebar TextBlock reading exactly "Library" is renamed. The logo replaced is the
        // first Image inside that label's own StackPanel.
        if (!login && window.FindName("Sidebar") is Border sidebar)
        {
            WinLabel label = Logical(sidebar).OfType<TextBlock>().FirstOrDefault(t => t.Text == "Library");
            if (((FrameworkElement)label)?.Parent is StackPanel host)
            {
                label.Text = "PrilaTra";
                label.FontFamily = new FontFamily("Georgia");
                WinImage logo = host.Children.OfType<WinImage>().FirstOrDefault();
                if (logo != null)
                    logo.Source = Home.Asset("home-z.png");
            }
        }
        // The home overlay spans every root row, and at least one, so in login mode it also covers
        // the back-button row. Z-index 500 keeps it above the window's own children, and it stays
        // collapsed until ShowHomeSurface shows it.
        Grid.SetRowSpan(home, Math.Max(1, root.RowDefinitions.Count));
        Panel.SetZIndex(home, 500);
        home.Visibility = Visibility.Collapsed;
        root.Children.Add(home);
        // The refresh runs only while the library home is visible. A failure is logged by
        // exception type and swallowed, so one bad refresh does not throw out of the timer's tick.
        snapshotRefresh.Tick += (_, _) =>
        {
            if (onHome && !login)
                try { RefreshHome(false); }
                catch (Exception ex) { Hook.Log("SNAPSHOT_FAILED " + ex.GetType().Name); }
        };
        if (!login)
        {
            InstallPlayerInput();
            BrandPlayer();
            AddPlayerBack();
            // The logout item is hidden rather than removed; `Menu` may return null when no such
            // item exists.
            MenuItem switchItem = Menu("Logout / Change account");
            if (switchItem != null)
                switchItem.Visibility = Visibility.Collapsed;
        }
        // In an owned login dialog, Library() restores the window's own UI first. `selectOnDialog`
        // is cleared before it is used, so the requested account opens only once.
        if (login && window.Owner != null)
        {
            Library();
            string select = selectOnDialog;
            selectOnDialog = null;
            if (select != null)
                OpenLogin(select);
        }
        else if (!login && enteringFromLogin)
        {
            // These hand-off fields are one-shot: each is copied into its pending counterpart and
            // then nulled. The route falls back to "library" when none was queued.
            enteringFromLogin = false;
            string route = pendingRoute ?? "library";
            pendingRoute = null;
            if (handoff != null)
            {
                trail.Restore(handoff);
                handoff = null;
                pendingSearch = handoffSearch;
                handoffSearch = null;
                pendingFolder = handoffFolder;
                handoffFolder = null;
            }
            ExitToFilter(route, "");
        }
        else if (RelayHost.Core != null && RelayHost.OpenVpnOnStart)
        {
            // The flag is cleared before navigating, so the VPN settings page opens automatically
            // only once.
            RelayHost.OpenVpnOnStart = false;
            Enter(new Place("settings", "", "vpn"));
        }
        else ShowHome();
        StartCatalogMaintenance();
        StartDeviceAccess();
        OfferLiveReturn();
        Hook.Log("GALRETO_READY " + (login ? "accounts" : "library"));
        // Interlocked.Exchange sets `announced` to 1 and returns the old value. That makes
        // `announce` true only for the first call that finds it still 0, so the stamp and ready
        // files below are written once.
        bool announce = Interlocked.Exchange(ref announced, 1) == 0;
        string stampVersion = Environment.GetEnvironmentVariable("GALRETO_PRODUCTION_VERSION");
        if (announce && stampVersion == "1.1.48")
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    // The session file is named by process id and holds the version, a "|", and
                    // the process start time as UTC ticks in invariant culture. The ProcessExit
                    // handler deletes the file and ignores IO and access errors.
                    string sessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs", "sessions");
                    Directory.CreateDirectory(sessions);
                    string sessionFile = Path.Combine(sessions, current.Id + ".txt");
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { File.Delete(sessionFile); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
                    File.WriteAllText(sessionFile, "1.1.48|" + current.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Hook.Log("SESSION_STAMP_UNAVAILABLE " + ex.GetType().Name);
            }
        }
        string ready = Environment.GetEnvironmentVariable("GALRETO_SKIN_READY");
        Guid readyId;
        // The ready marker is written only when the variable parses as a GUID in "N" format, which
        // is 32 hex digits with no dashes. Its content records whether routing above ended on the
        // home surface.
        if (announce && Guid.TryParseExact(ready, "N", out readyId))
        {
            try
            {
                string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "ready-" + ready + ".txt"), onHome ? "home" : "catalog");
            }
            catch (IOException) { }
        }
        // Queuing at ApplicationIdle lets layout and the other pending dispatcher work finish
        // before the playback smoke run starts.
        if (TestPlayback)
            window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(RunPlaybackSmoke));
    }

    /// <summary>
    /// Installs a playlist preset named by an environment variable. It is skipped when the preset
    /// is blank, during test playback, or when a relay core is present.
    /// </summary>
    private void InstallPrivatePlaylist()
    {
        string preset = Environment.GetEnvironmentVariable("GALRETO_PLAYLIST_PRESET");
        if (string.IsNullOrWhiteSpace(preset) || TestPlayback || RelayHost.Core != null)
            return;
        try
        {
            // The window's private `_store` field is read by reflection; if it is absent, the
            // method throws and lands in the catch below.
            object store = Field(window, "_store") ?? throw new InvalidOperationException("Profile store");
            object state = State ?? throw new InvalidOperationException("Profile state");
            PlaylistPreset.Result result = PlaylistPreset.Install(state, store, preset);
            // The featured profile id is recorded even when the preset was already present and
            // nothing was added.
            featuredProfileId = result.Id;
            if (login && result.Added)
            {
                // In login mode a newly added profile needs a new session, built from `state`
                // through the session type's constructor, before the private refresh and select
                // methods are invoked. The account to select is read from that new session's
                // SelectedId.
                Type type = window.GetType();
                FieldInfo sessionField = type.GetField("_session", BindingFlags.Instance | BindingFlags.NonPublic);
                object session = Activator.CreateInstance(sessionField.FieldType, state);
                sessionField.SetValue(window, session);
                type.GetMethod("RefreshAccountsList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
                type.GetMethod("SelectAccount", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { Prop(session, "SelectedId") });
            }
            if (result.Added)
                Hook.Log("PLAYLIST_ADDED");
        }
        catch (Exception ex)
        {
            // Any failure, including one raised inside a reflection target, is logged by the base
            // exception's type name.
            Hook.Log("PLAYLIST_SETUP_FAILED " + ex.GetBaseException().GetType().Name);
            // When GALRETO_SKIN_SMOKE is "1", the failure is only logged so automated runs are not
            // stopped by a modal dialog.
            if (Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") != "1")
                System.Windows.MessageBox.Show(window, "The included playlist could not be saved. Your other playlists are still available. Details are in galreto-desktop.log.", "PrilaTra", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Yields every logical descendant of `d` in depth-first preorder, a child before its own
    /// children. Logical children that are not DependencyObjects, such as plain string content, are
    /// skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> Logical(DependencyObject d)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
        {
            yield return child;
            foreach (DependencyObject g in Logical(child))
                yield return g;
        }
    }
    /// <summary>
    /// Parses a colour string such as "#090B14" through ColorConverter and freezes the brush, so it
    /// can be shared and is read-only; a string that does not parse throws.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string s) { System.Windows.Media.SolidColorBrush b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s)); b.Freeze(); return b; }
    /// <summary>
    /// Runs once as the window closes: it unsubscribes handlers, stops background work, and records
    /// how a login window ended so the next Attach can route from it.
    /// </summary>
    private void Closed(object s, EventArgs e)
    {
        Host.ShellCommand -= HandleDesktopCommand;
        if (pendingVpn != null) CancelVpnCheck();
        StopDeviceAccess();
        StopCatalogMaintenance();
        CorrectStockHandoff();
        DropDesktopScreen();
        if (RelayHost.Core != null) RelayHost.Core.Changed -= RelayNotify;
        StopTools(false);
        CleanCaptions();
        styleHook.Dispose();
        // An owned dialog that was accepted passes the chosen account id back through
        // `acceptedSwitch`.
        if (login && window.Owner != null && window.DialogResult == true)
            acceptedSwitch = Txt(Prop(window, "LoginResult"), "AccountId");
        // An accepted top-level login sets `enteringFromLogin`, which the next Attach on a library
        // window consumes. A login closed without acceptance drops any queued route instead.
        if (login && window.Owner == null && window.DialogResult == true)
            enteringFromLogin = true;
        if (login && window.Owner == null && window.DialogResult != true)
            pendingRoute = null;
        pageRequest?.Cancel();
        snapshotRefresh.Stop();
        window.PreviewKeyDown -= Keys;
        window.PreviewMouseDown -= HomeMouseBack;
        // The handler removes itself, so a window closed again cannot run this teardown twice.
        window.Closed -= Closed;
    }

    /// <summary>
    /// Undoes Attach on a window that stays open: it stops background work, restores the window's
    /// own children through Library(), and removes the added overlay, back button and menu entry.
    /// </summary>
    internal void Detach()
    {
        StopDeviceAccess();
        StopCatalogMaintenance();
        Host.ShellCommand -= HandleDesktopCommand;
        if (RelayHost.Core != null) RelayHost.Core.Changed -= RelayNotify;
        styleHook.Dispose();
        try
        {
            ExitShellFullscreen();
            // Library() has to run before the overlay is removed, because it puts back the
            // visibility of every child that ShowHomeSurface hid.
            DropDesktopScreen(); Library();
            root.Children.Remove(home);
            // RowDefinitions.Clear() removes every row definition, including both rows that Attach
            // added in login mode.
            if (back != null) { root.Children.Remove(back); root.RowDefinitions.Clear(); }
            if (homeMenu != null)
            {
                Menu menu = window.FindName("AppMenu") as Menu;
                if (menu != null)
                    menu.Items.Remove(homeMenu);
            }
            window.PreviewKeyDown -= Keys;
            window.PreviewMouseDown -= HomeMouseBack;
            window.Closed -= Closed;
            snapshotRefresh.Stop();
        }
        catch { }
    }
    private void HomeMouseBack(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The mouse back button (XButton1) acts only on the home page of the overlay; any other
        // page leaves the event unhandled.
        if (onHome && trail.Now.Page == "home" && e.ChangedButton == System.Windows.Input.MouseButton.XButton1)
        {
            e.Handled = true;
            GoBack();
        }
    }
    /// <summary>
    /// Handles keys in a fixed order of precedence, and the first branch that applies wins. That
    /// order is a pending PIN, then the VPN log, source surfaces, catalog tools, the settings rail,
    /// player shortcuts, and finally general back navigation.
    /// </summary>
    private void Keys(object s, System.Windows.Input.KeyEventArgs e)
    {
        // While a PIN prompt is pending, only Esc and Alt+Left are handled, and they cancel the
        // prompt. Every other key returns unhandled, so no navigation happens behind the prompt.
        if (cancelPin != null)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Left has to be read from SystemKey.
            WinKeys pressedKey = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            if (pressedKey == System.Windows.Input.Key.Escape || (pressedKey == System.Windows.Input.Key.Left && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)))
            {
                e.Handled = true;
                cancelPin();
            }
            return;
        }
        System.Windows.Input.Key key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Esc inside a search box that is still composing text is left for the box itself to
        // handle.
        if (key == System.Windows.Input.Key.Escape && composingSearchBox != null && System.Windows.Input.Keyboard.FocusedElement == composingSearchBox)
            return;
        if (onHome && dismissVpnLog != null && (key == System.Windows.Input.Key.Escape || key == System.Windows.Input.Key.Back || (key == System.Windows.Input.Key.Left && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))))
        {
            e.Handled = true;
            dismissVpnLog();
            return;
        }
        // Backspace counts as back here only when focus is not in a text or password box, so
        // editing keeps working. The key is handled only if CloseSourceSurface reports that it
        // closed something.
        if (onHome && (key == System.Windows.Input.Key.Escape || key == System.Windows.Input.Key.Left && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) || (key == System.Windows.Input.Key.Back && !(System.Windows.Input.Keyboard.FocusedElement is TextBox || System.Windows.Input.Keyboard.FocusedElement is PasswordBox))) && CloseSourceSurface())
        {
            e.Handled = true;
            return;
        }
        if (onHome && (trail.Now.Page == "catalog" || trail.Now.Page == "episodes") && (key == System.Windows.Input.Key.Escape || key == System.Windows.Input.Key.Left && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) || key == System.Windows.Input.Key.Back && !(System.Windows.Input.Keyboard.FocusedElement is TextBox || System.Windows.Input.Keyboard.FocusedElement is PasswordBox)))
        {
            if (dismissCatalogTool?.Invoke() ?? false)
            {
                e.Handled = true;
                return;
            }
        }
        if (onHome && trail.Now.Page == "settings" && (key == System.Windows.Input.Key.Back || key == System.Windows.Input.Key.Escape))
        {
            Control settingsFocus = System.Windows.Input.Keyboard.FocusedElement as Control;
            // In settings, Back or Esc from a content control that is not the close button first
            // moves focus to the settings rail; navigation happens only if that focus move fails.
            if (settingsFocus != null && !(settingsFocus is TextBox || settingsFocus is PasswordBox) && settingsFocus.ToolTip?.ToString() != L("Close settings", "بستن تنظیمات") && FocusSettingsRailFromContent())
            {
                e.Handled = true;
                return;
            }
        }
        if (fromPlayer && key == System.Windows.Input.Key.F11)
        {
            if (!e.IsRepeat)
                GoBack();
            e.Handled = true;
            return;
        }
        if (fromPlayer && key == System.Windows.Input.Key.O && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            OpenTools("subtitle");
            e.Handled = true;
            return;
        }
        bool inTextBox = System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                         System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.PasswordBox ||
                         System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.ComboBox;
        // General back is suppressed during native video fullscreen unless the home surface or the
        // player route is active. Auto-repeat keys are still marked handled, but only the first
        // press navigates.
        if ((!NativeVideoFullscreen || onHome || fromPlayer) && ((key == System.Windows.Input.Key.Left && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
            || key == System.Windows.Input.Key.Escape || (!inTextBox && key == System.Windows.Input.Key.Back) || key == System.Windows.Input.Key.BrowserBack))
        {
            if (!e.IsRepeat)
                GoBack();
            e.Handled = true;
        }
        else if (onHome && key == System.Windows.Input.Key.F11)
        {
            if (!e.IsRepeat)
                ToggleDesktopScreen();
            e.Handled = true;
        }
    }
    private void BackToHome()
    {
        if (!login)
        {
            // In library mode, clicking an enabled StopButton through a raised Click event stops
            // playback via the window's own handler before home is shown.
            if (window.FindName("StopButton") is WinButton stop && stop.IsEnabled)
                stop.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, stop));
        }
        ShowHome();
    }
    // ── HOME SCREEN ────────────────────────────────────────────────────────
    private void ShowHome()
    {
        ShowHomeSurface(false);
    }
    private void ShowHomeSurface(bool resumeLiveBrowser)
    {
        // When the home page is already current, it is refreshed in place with a transition
        // instead of being pushed again.
        RememberRouteAccount();
        if (trail.Now.Page == "home")
        {
            ParentPageTransition(trail.Now);
            RefreshHome(true);
        }
        if (!onHome)
        {
            hidden.Clear();
            // In login mode every child except the overlay is hidden. In library mode only
            // children spanning a single row are hidden, so elements spanning more rows stay
            // visible. SetCurrentValue changes the visibility without replacing bindings, and
            // Library() restores the values saved here.
            foreach (UIElement child in root.Children.OfType<UIElement>())
                if (child != home && (login || System.Windows.Controls.Grid.GetRowSpan(child) <= 1))
                {
                    hidden[child] = child.Visibility;
                    child.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
                }
            root.Margin = new Thickness(0);
            home.Visibility = Visibility.Visible;
            onHome = true;
            if (window.FindName("AccountLoadingOverlay") is FrameworkElement overlay)
            {
                // The loading overlay is made fully transparent and hit-test invisible so it
                // cannot block clicks on the home surface.
                overlay.Opacity = 0;
                overlay.IsHitTestVisible = false;
            }
            home.Cursor = System.Windows.Input.Cursors.Arrow;
        }
        // The page is redrawn unless a live-browser resume was requested and the browser video
        // actually reports that it resumed.
        if (!resumeLiveBrowser || browserVideo?.Resume(PlayingItem) != true)
            DrawPage();
        if (!login && trail.Now.Page == "home") snapshotRefresh.Start(); else snapshotRefresh.Stop();
        // Focus is set later, at Input priority, once the overlay is visible. The page is checked
        // again at that point because navigation may have happened in between.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { if (onHome && trail.Now.Page == "home") home.SetFocus(); }));
        Hook.Log("HOME_READY " + (login ? "accounts" : "library"));
        if (Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") == "1" && !initialSettings)
        {
            initialSettings = true;
            window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(Smoke));
        }
    }
    /// <summary>
    /// Reverses ShowHomeSurface. The pending page request is cancelled unless the live browser
    /// should keep running.
    /// </summary>
    private void Library(bool preserveLiveBrowser = false)
    {
        if (!preserveLiveBrowser)
            pageRequest?.Cancel();
        snapshotRefresh.Stop();
        onHome = false;
        home.Visibility = Visibility.Collapsed;
        // The saved `margin` is put back, because ShowHomeSurface set the root margin to zero.
        root.Margin = margin;
        foreach (KeyValuePair<UIElement, Visibility> pair in hidden)
            pair.Key.SetCurrentValue(UIElement.VisibilityProperty, pair.Value);
        hidden.Clear();
        if (back != null)
            back.Visibility = Visibility.Visible;
    }
}
}
