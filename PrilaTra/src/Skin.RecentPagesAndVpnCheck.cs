/*
 * Builds the Recently Played wall, a grid of cards for one of three tabs, and two VPN views: a
 * connection log that types out diagnostic text on a timer, and the start of the VPN panel.
 * ShowTab rebuilds the wall from pages[owner.recentTab] and starts artwork loads that are
 * cancelled on the next rebuild. Each card records its position in owner.recentCursor, which
 * FocusRememberedCard reads back after a load, so focus returns to the same card.
 * ConnectionLog.Redraw takes its state from the live relay core when there is one and from
 * owner.lastVpnAttempt otherwise. TypeOut then moves the console text into the TextBox a piece at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class RecentWallView
    {
        public Skin owner;
        public CancellationToken ct;
        /// <summary>
        /// Cancels the artwork loads for the cards on show. It is linked to ct, so closing the view
        /// stops them too, and ShowTab replaces it on each rebuild.
        /// </summary>
        public CancellationTokenSource? pictures;
        public Button[] buttons;
        public Panel wall;
        /// <summary>
        /// Indexed by tab. The hint text gives 0 as movies, 1 as series and 2 as live channels.
        /// </summary>
        public HistoryEntry[][] pages;
        /// <summary>
        /// Read here only to pick the hint text, so the user can tell "no history at all" apart
        /// from "none in this tab".
        /// </summary>
        public HistoryEntry[] all;
        public TextBlock hint;
        public Action? cachedFocus;

        // Leaving the wall goes to the tab button of the tab on show, below the cards.
        internal void LeaveWall() => buttons[owner.recentTab].Focus();

        /// <summary>
        /// Rebuilds every card for owner.recentTab. It runs again on each tab change through
        /// RecentTabChoice.Select.
        /// </summary>
        internal void ShowTab()
        {
            // The old loads are cancelled before the new source is made, so a picture still
            // loading cannot land on a card that is gone.
            pictures?.Cancel(); pictures?.Dispose();
            pictures = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = pictures.Token;
            for (int b = 0; b < 3; b++)
            {
                // Exactly one of the three tab buttons is marked selected, and screen readers get
                // the same state through the help text.
                buttons[b].Tag = b == owner.recentTab ? "selected" : null;
                AutomationProperties.SetHelpText(buttons[b], b == owner.recentTab ? "Selected" : "");
            }
            wall.Children.Clear();
            var rows = pages[owner.recentTab];
            // The resolver is built once for this row set and then asked per card, with the entry
            // and the shared token.
            var artwork = owner.HistoryArtResolver(rows);
            hint.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = all.Length == 0 ? "Nothing has been played in the visible playlists."
                : "No recently played " + new[] { "movies", "series", "live channels" }[owner.recentTab] + ".";
            foreach (var e in rows)
            {
                var card = new Grid { Background = Brush("#090D17"), ClipToBounds = true };
                // The plate is the fallback picture and stays under the image. It is hidden only
                // after a real picture has loaded.
                Grid baseArt = Home.HistoryPlate(e.Title, e.Kind); card.Children.Add(baseArt);
                // Lite mode adds no Image and starts no loads, so cards show only the plate.
                if (!owner.options.Lite)
                {
                    // Live channels (tab 2) use Uniform with a 10 margin so logos are not cropped.
                    // Other tabs fill and crop the card.
                    var img = new Image { Stretch = owner.recentTab == 2 ? Stretch.Uniform : Stretch.UniformToFill, Margin = new Thickness(owner.recentTab == 2 ? 10 : 0) };
                    // Started without awaiting. The local function captures this card's img,
                    // baseArt and entry, together with the token of this rebuild.
                    card.Children.Add(img); _ = LoadArtwork();
                    async System.Threading.Tasks.Task LoadArtwork()
                    {
                        var art = await artwork(e, token);
                        // A null art result keeps the plate; a cancelled token means the card has
                        // been discarded.
                        if (token.IsCancellationRequested || art == null) return;
                        await Home.LoadArt(img, art.Address, token, null, 320, art.File, true, false);
                        if (!token.IsCancellationRequested && img.Source != null) baseArt.Visibility = Visibility.Hidden;
                    }
                }
                // A 90-degree gradient runs from clear at the top to nearly opaque black at the
                // bottom, behind the caption.
                var shade = new Border { Height = 52, VerticalAlignment = VerticalAlignment.Bottom, Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(235, 0, 0, 0), 90) };
                card.Children.Add(shade);
                var caption = Caption(e.Title, 12, "#FFFFFF");
                caption.VerticalAlignment = VerticalAlignment.Bottom;
                caption.TextWrapping = TextWrapping.Wrap;
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                // Caps the wrapped title so it stays inside the 52-high shade; longer titles end
                // in an ellipsis.
                caption.MaxHeight = 35;
                caption.Margin = new Thickness(7);
                card.Children.Add(caption);
                // The badge appears only for entries with a Progress value.
                if (e.Progress is { } progress)
                {
                    var badge = new StackPanel { Margin = new Thickness(6), Width = 112, Background = Brush("#DD121018"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                    // The cast truncates: 0.876 shows as "87%".
                    TextBlock percent = Caption($"{(int)(progress * 100)}%", 15, "#FFFFFF", true);
                    percent.TextAlignment = TextAlignment.Right;
                    badge.Children.Add(percent);
                    Grid bar = new Grid { Height = 8, Margin = new Thickness(0, 4, 0, 0), Background = Brush("#D908070B") };
                    // The fill is clamped, so a progress of 1.3 fills all 112 and -0.1 fills none.
                    bar.Children.Add(new Border { Width = 112 * Math.Clamp(progress, 0, 1), Background = new LinearGradientBrush(Color.FromRgb(255, 94, 141), Color.FromRgb(222, 50, 100), 0), HorizontalAlignment = HorizontalAlignment.Left });
                    badge.Children.Add(bar); card.Children.Add(badge);
                }
                // Buttons are added to the wall in row order, so this index is also the card's
                // place among the wall's buttons.
                var entryIndex = Array.IndexOf(rows, e);
                var b = owner.FeatureButton(e.Title, "RecentWallCard", () =>
                {
                    // Records which entry and tab started playback before browsing to
                    // "recent-play".
                    pendingRecent = (e.Account, e.Key, owner.recentTab);
                    owner.Browse("recent-play", e.Account, "");
                }, card);
                b.Tag = e; b.ToolTip = e.Title + " · " + owner.NameOf(e.Account);
                AutomationProperties.SetHelpText(b, e.Kind + " · " + owner.NameOf(e.Account));
                void remember()
                {
                    // Stored per tab, so each tab remembers its own card by account, key and
                    // index.
                    owner.recentCursor[owner.recentTab] = (e.Account, e.Key, entryIndex);
                }
                b.GotKeyboardFocus += (_, _) => remember();
                b.MouseEnter += (_, _) => remember();
                // Arrow keys move inside the six-column grid; Down past the
                // last row leaves the wall.
                b.PreviewKeyDown += (_, key) =>
                {
                    // Example with entryIndex 7 (row 1, column 1): Left gives 6, Right gives 8
                    // (never past the last card), Up gives 1, Down gives 13. Left in column 0 and
                    // Right in column 5 stay put. Any other key maps to -999 and passes through
                    // unhandled.
                    var target = key.Key switch
                    {
                        Key.Left => entryIndex % 6 > 0 ? entryIndex - 1 : entryIndex,
                        Key.Right => entryIndex % 6 < 5 ? Math.Min(rows.Length - 1, entryIndex + 1) : entryIndex,
                        Key.Up => entryIndex - 6,
                        Key.Down => entryIndex + 6,
                        _ => -999
                    };
                    if (target == -999) return;
                    key.Handled = true;
                    // Only Down can leave the wall. Up from the first row, for example index 3 to
                    // -3, is clamped to card 0.
                    if (target >= rows.Length && key.Key == Key.Down) { LeaveWall(); return; }
                    // OfType<Button> skips the filler borders, so the clamped index lands on a
                    // real card.
                    wall.Children.OfType<Button>().ElementAtOrDefault(Math.Clamp(target, 0, rows.Length - 1))?.Focus();
                };
                // Return clicks only on key-up after a non-repeat key-down on this same button.
                // Losing focus disarms it, so a Return pressed elsewhere and released here does
                // nothing. Both halves are marked handled, so the press is consumed here.
                var armed = false;
                b.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Return) { if (!ke.IsRepeat) armed = true; ke.Handled = true; } };
                b.LostKeyboardFocus += (_, _) => armed = false;
                b.PreviewKeyUp += (_, ke) => { if (ke.Key == Key.Return) { ke.Handled = true; if (armed) { armed = false; b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, b)); } } };
                b.ContextMenuOpening += (_, _) =>
                {
                    // Favourite actions are offered only outside login, for the selected account,
                    // and for items that are not ProtectedRecent; otherwise the menu is a plain
                    // one. Every menu gets the remove entry.
                    var favorites = !owner.login && owner.Selected == e.Account && e.Item is not ProtectedRecent
                        ? owner.FavoriteActions(owner.HistoryChannel(e), "recent") : owner.home.NewSelectorMenu();
                    var remove = new MenuItem { Header = "Remove from Recently Played" };
                    remove.Click += (_, _) => owner.RemoveHistory(e);
                    favorites.Items.Add(remove); b.ContextMenu = favorites;
                };
                b.ContextMenu = owner.home.NewSelectorMenu();
                wall.Children.Add(b);
            }
            // Pads the wall to at least 12 children with inert borders. For example, 5 entries add
            // 7 borders.
            for (var p = rows.Length; p < 12; p++) wall.Children.Add(new Border { IsHitTestVisible = false });
        }

        internal void OnLoaded(object a, RoutedEventArgs b)
        {
            // Focus is deferred to Input priority so the wall has generated its buttons first; the
            // delegate is cached in cachedFocus so repeated calls reuse it.
            owner.window.Dispatcher.BeginInvoke(DispatcherPriority.Input, cachedFocus ??= FocusRememberedCard);
        }

        /// <summary>
        /// Tries the remembered account and key first, then the remembered index clamped to the
        /// cards there are. For example, index 9 with 4 cards focuses card 3. With no cards, focus
        /// goes to the tab button.
        /// </summary>
        internal void FocusRememberedCard()
        {
            if (ct.IsCancellationRequested) return;
            var cards = wall.Children.OfType<Button>().ToArray();
            var last = owner.recentCursor.GetValueOrDefault(owner.recentTab);
            var selected = cards.FirstOrDefault(b => b.Tag is HistoryEntry h && h.Account == last.Account && h.Key == last.Key)
                ?? cards.ElementAtOrDefault(Math.Clamp(last.Index, 0, Math.Max(0, cards.Length - 1)));
            if (selected != null) selected.Focus(); else LeaveWall();
        }
    }

    /// <summary>
    /// Ties one tab button to its tab index and the shared wall view.
    /// </summary>
    private sealed class RecentTabChoice
    {
        public int tab;
        public RecentWallView view;

        /// <summary>
        /// Rebuilds only on an actual change, so choosing the tab on show keeps its cards and
        /// loads.
        /// </summary>
        internal void Select()
        {
            if (view.owner.recentTab != tab)
            {
                view.owner.recentTab = tab;
                view.ShowTab();
            }
        }

        internal void OnPreviewKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                e.Handled = true;
                var cards = view.wall.Children.OfType<Button>().ToArray();
                // Up from a tab button goes to card 6 + tab in the wall's second row, limited to
                // the last card. Tab 1 with 12 cards gives card 7; with 4 cards it gives card 3.
                if (cards.Length > 0) cards[Math.Min(cards.Length - 1, 6 + tab)].Focus();
            }
        }
    }

    private sealed class ConnectionLog
    {
        public Action closeLog;
        public UniformGrid metrics;
        public Skin owner;
        public DockPanel footer;
        public CancellationToken ct;
        /// <summary>
        /// Returns the active relay core, or null when none is resolved. Redraw then falls back to
        /// the last attempt.
        /// </summary>
        public Func<RelayCore> current;
        public TextBlock badge;
        public TextBlock route;
        public Func<string> selected;
        public TextBlock ping;
        public TextBlock lists;
        public DiagnosticTerminal terminal;
        public Button cancel;
        public Button retry;
        public bool reveal;
        /// <summary>
        /// The text already in term. TypeOut compares against it to append only what is new.
        /// </summary>
        public string displayed;
        public TextBox term;
        public Button close;
        public HorizontalRailBorder surround;
        public DispatcherTimer timer;

        internal void OnClose(object a, RoutedEventArgs b)
        {
            closeLog.Invoke();
        }

        internal TextBlock AddMetric(string title)
        {
            var value = RouteText("—", 13, color: "#FFFFFF", bold: true);
            var box = RouteBox(new StackPanel { Children = { RouteText(title, 10, color: "#8EA99B", bold: true), value } }, "#09140F", "#233A2C");
            box.Margin = new Thickness(1, 0, 3, 6);
            metrics.Children.Add(box);
            return value;
        }

        internal Button AddButton(string label, Action act)
        {
            var button = new Button
            {
                Style = owner.RouteStyle,
                Content = label,
                MinWidth = 68,
                MinHeight = 34,
                Padding = new Thickness(7, 2, 7, 2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Background = Brush("#10271A")
            };
            button.Click += (_, _) => act();
            DockPanel.SetDock(button, Dock.Right);
            footer.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Called on load and through the VPN panel's redrawConsole; the cancellation check stops
        /// redraws after the view is closed.
        /// </summary>
        internal void Redraw()
        {
            if (ct.IsCancellationRequested) return;
            // The resolved core wins outright; without one the last
            // attempt supplies the state.
            var core = current();
            var report = core == null ? owner.lastVpnAttempt : null;
            var readout = core?.Read() ?? report?.Readout;
            var view = RouteView.From(readout, core?.InactiveSubscription ?? report?.Inactive ?? false, RelayHost.Core != null);
            // Any failure except INACTIVE reads "CONNECTION FAILED", and VERIFYING is shown as
            // "COMPARING".
            badge.Text = view.Failed && view.Badge != "INACTIVE" ? "CONNECTION FAILED" : view.Badge == "VERIFYING" ? "COMPARING" : view.Badge;
            badge.Foreground = Brush(view.Color);
            route.Text = view.Connected ? readout!.Node : selected();
            ping.Text = view.Connected && readout!.Ping > 0 ? $"{readout.Ping} ms" : view.Busy ? "Checking" : "Not measured";
            // Before a connection, the count is of reports that start with "Server: ".
            lists.Text = view.Connected ? readout!.Accepted + " accepted" : (readout?.Reports.Count(x => x.StartsWith("Server: ", StringComparison.Ordinal)) ?? 0) + " route reports";
            var tail = core?.ConsoleText ?? report?.Console ?? "Approximate diagnosis only\n< GALRETO / VPN CONNECTION CHECK\n< Direct connection. GALRETO VPN is off.";
            if (report != null) tail += "\n< This is the previous VPN check. Your direct connection remains in use.";
            // The tick time lets the terminal pace its typing from the moment the text was set.
            terminal.Set(tail, Environment.TickCount64);
            cancel.Visibility = view.Busy ? Visibility.Visible : Visibility.Collapsed;
            retry.Visibility = view.Failed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// If the new text extends what is shown, only the suffix is appended: "ab" becoming "abcd"
        /// appends "cd". Otherwise the box is replaced. Auto-scroll happens only if the view was
        /// within 1 unit of the bottom beforehand.
        /// </summary>
        internal void TypeOut()
        {
            var display = terminal.Advance(Environment.TickCount64, reveal);
            if (display == displayed) return;
            bool atEnd = term.VerticalOffset + term.ViewportHeight >= term.ExtentHeight - 1;
            if (display.StartsWith(displayed, StringComparison.Ordinal)) term.AppendText(display.Substring(displayed.Length));
            else term.Text = display;
            displayed = display;
            if (atEnd) term.ScrollToEnd();
        }

        internal void RevealAll()
        {
            // Once set, reveal stays on, so every later TypeOut shows the text in full.
            reveal = true;
            TypeOut();
        }

        internal void OnTick(object a, EventArgs b)
        {
            TypeOut();
        }

        internal void OnConsoleMouseDown(object a, MouseButtonEventArgs b)
        {
            RevealAll();
        }

        internal void OnConsoleKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                RevealAll(); e.Handled = true; return;
            }
            // && binds tighter than ||, so Right always moves to Close, while Down does so only
            // when scrolled to the bottom.
            if (e.Key == Key.Right || e.Key == Key.Down && term.VerticalOffset + term.ViewportHeight >= term.ExtentHeight - 1)
            {
                close.Focus(); e.Handled = true;
            }
        }

        internal void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height is home height minus 100, kept between 360 and 760: 600 gives 500, 400 gives
            // 360, and 1000 gives 760.
            surround.Height = Math.Clamp(owner.home.ActualHeight - 100, 360, 760);
        }

        internal void OnLoaded(object a, RoutedEventArgs b)
        {
            surround.Height = Math.Clamp(owner.home.ActualHeight - 100, 360, 760);
            // Removing the handler first keeps repeated loads from attaching it twice.
            owner.home.SizeChanged -= OnHostSizeChanged;
            owner.home.SizeChanged += OnHostSizeChanged;
            Redraw(); TypeOut(); timer.Start();
        }

        internal void OnUnloaded(object a, RoutedEventArgs b)
        {
            timer.Stop(); owner.home.SizeChanged -= OnHostSizeChanged;
        }
    }

    /// <summary>
    /// Lets a stored Action serve as a RoutedEventHandler.
    /// </summary>
    private sealed class ClickHandler
    {
        public Action act;

        internal void OnClick(object a, RoutedEventArgs b)
        {
            act();
        }
    }

    private sealed partial class VpnPanel
    {
        public Skin owner;
        public System.Collections.Generic.Dictionary<string, string> locations;
        public CancellationToken ct;
        public RelayCore core;
        public TextBlock badge;
        public HorizontalRailBorder chip;
        public TextBlock state;
        public Skin.RouteRow connect;
        public bool lastConnected;
        public Skin.RouteRow auto;
        public DateTimeOffset? speedSession;
        public string speedError;
        public bool measuring;
        public Skin.RouteRow speed;
        public DateTime cooldown;
        public Skin.RouteRow picker;
        public string selected;
        public string shownLocation;
        public StackPanel choices;
        public string shownArrow;
        public Skin.RouteRow off;
        public TextBlock locValue;
        public TextBlock ping;
        public TextBlock measured;
        public TextBlock duration;
        public TextBlock reports;
        public ScrollViewer reportView;
        public TextBlock note;
        public Border notice;
        public Action redrawConsole;
        public string locationError;
        public bool fetching;
        public bool loaded;
        public ContentControl logPane;
        public Skin.RouteRow log;
        public DispatcherTimer timer;

        internal void ToggleAutoConnect()
        {
            // Flips the global setting, then redraws the panel to show it.
            RelayHost.AutoConnect = !RelayHost.AutoConnect;
            Refresh();
        }

        internal void StartSpeedTest()
        {
            MeasureSpeedAsync();
        }

        internal void UseDirectConnection()
        {
            // Fixture mode ignores the request. A pending check is cancelled instead of switching
            // routes.
            if (owner.VpnFixture) return;
            if (owner.pendingVpn != null) { owner.CancelVpnCheck(); Refresh(); return; }
            // Proceeds only when a core is running and ChangeProtection succeeds. It then clears
            // the last attempt, so the log stops showing it, sets the note, closes the log and
            // returns home.
            if (RelayHost.Core != null && owner.ChangeProtection(false, null)) { owner.lastVpnAttempt = null; owner.directVpnNote = "GALRETO is using your direct connection."; CloseLog(); owner.ShowHome(); }
        }

        internal string LocationName(string id)
        {
            // Ids without a known name are shown as the id itself.
            return (locations.GetValueOrDefault(id) ?? id);
        }
    }
}
