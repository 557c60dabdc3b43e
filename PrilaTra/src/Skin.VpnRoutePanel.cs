/*
 * Drives a VPN route panel. Refresh reads the hosted relay core, the pending candidate's core or,
 * when neither exists, the last attempt report, turns the result into a RouteView, and writes
 * badge, buttons, picker, speed, duration, reports and log state from it. Refresh runs on every
 * timer tick through OnTick and again after each user action. ToggleConnection, the location
 * picker, LoadLocationsAsync and MeasureSpeedAsync change shared fields such as selected,
 * locations, fetching, loaded, measuring and cooldown, then call Refresh to redraw. The token ct
 * stops UI work once the panel ends, and Stop halts the timer and closes the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class VpnPanel
    {
        internal void Refresh()
        {
            if (ct.IsCancellationRequested) return;
            // The hosted core wins over a pending candidate's core; the result is kept in the core
            // field, which ShowChoices and MeasureSpeedAsync read later.
            core = RelayHost.Core ?? owner.pendingVpn?.Core;
            System.Collections.Generic.IReadOnlyList<System.ValueTuple<string, string>> discovered = core?.DiscoveredLocations;
            // The list is rebuilt only when the core reports discovered locations, and the "auto"
            // entry is added back because Clear removed it; otherwise entries from an earlier
            // fetch stay.
            if (discovered != null)
            {
                locations.Clear();
                locations["auto"] = "Auto - Best";
                foreach ((string id, string label) in discovered) locations[id] = label;
            }
            // The last attempt report is used only when no core exists, so a stale report never
            // hides a live readout.
            RelayAttemptReport report = core == null ? owner.lastVpnAttempt : null;
            RelayCore.Readout readout = core?.Read() ?? report?.Readout;
            // The last argument is true only for a hosted core, not for a pending candidate.
            RouteView view = RouteView.From(readout, core?.InactiveSubscription ?? report?.Inactive ?? false, RelayHost.Core != null);
            SolidColorBrush brush = Skin.Brush(view.Color);
            badge.Text = view.Badge;
            badge.Foreground = brush;
            // view.Color is treated as "#RRGGBB": Substring(1) drops the '#' so an alpha byte can
            // be put in front, giving "#70RRGGBB" for the border and "#20RRGGBB" for the fill.
            chip.BorderBrush = Skin.Brush("#70" + view.Color!.Substring(1));
            chip.Background = Skin.Brush("#20" + view.Color.Substring(1));
            state.Text = view.State; state.Foreground = brush;
            // Connected is checked before busy and busy before failed, so a connected view always
            // offers Disconnect.
            connect.Title.Text = view.Connected ? "Disconnect" : view.Busy ? "Cancel checks" : view.Failed ? "Retry" : "Connect";
            connect.Help.Text = view.Connected ? "Stop the protected GALRETO route" : view.Busy ? "Stop the current route comparison" : "Open live route and playlist checks";
            connect.Value.Text = view.Connected ? "ON" : view.Busy ? "TEST" : "OFF";
            AutomationProperties.SetName(connect.Button, connect.Title.Text);
            // The icon is rebuilt only when the connected state flips, because Refresh runs on every
            // timer tick.
            if (view.Connected != lastConnected)
            {
                lastConnected = view.Connected;
                connect.Icon.Content = Skin.SettingSymbol(view.Connected ? "unlink" : "vpn", 22, "#DED2D4");
            }
            auto.Value.Text = RelayHost.AutoConnect ? "ON" : "OFF";
            // A changed Since value marks a new session, so the previous speed error is cleared
            // and not shown against it.
            if (readout?.Since != speedSession) { speedSession = readout?.Since; speedError = ""; }
            string speedText = readout?.Speed is double v ? v.ToString("0.0") + " Mbps" : "";
            bool testing = measuring || readout?.SpeedRunning == true;
            // The speed test can start only while connected, while no local or core measurement
            // runs, and after the three-second cooldown set by MeasureSpeedAsync.
            speed.Button.IsEnabled = view.Connected && !testing && DateTime.UtcNow >= cooldown;
            speed.Value.Text = testing ? "Testing…" : speedText == "" ? "RUN" : speedText;
            picker.Title.Text = LocationName(selected);
            picker.Help.Text = selected!.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "Best available location" : "Country selected";
            // The key joins id and display name, so the icon is rebuilt when either changes, for
            // example when a fetched label replaces a raw id.
            string locationKey = selected + ":" + picker.Title.Text;
            if (shownLocation != locationKey) { shownLocation = locationKey; picker.Icon.Content = Skin.LocationMark(selected, picker.Title.Text!); }
            string arrow = choices.Visibility == Visibility.Visible ? "up" : "down";
            if (shownArrow != arrow)
            {
                shownArrow = arrow;
                // The picker button's content is taken to be a Grid whose fourth child, if
                // present, is the arrow added here before; removing index 3 replaces that arrow.
                Grid grid = (Grid)picker.Button.Content;
                if (grid.Children.Count > 3) grid.Children.RemoveAt(3);
                Viewbox arrowIcon = Skin.SettingSymbol(arrow, 18, "#DED2D4");
                Grid.SetColumn(arrowIcon, 2);
                grid.Children.Add(arrowIcon);
            }
            picker.Button.IsEnabled = !view.Busy;
            off.Button.Visibility = RelayHost.Core == null ? Visibility.Collapsed : Visibility.Visible;
            // Only dereferenced when view.Connected; a connected RouteView implies a readout exists,
            // so readout is non-null here. An empty Location falls back to Node, then to "Not reported".
            locValue.Text = view.Connected ? (readout!.Location.Length > 0 ? LocationName(readout.Location) : readout.Node.Length > 0 ? readout.Node : "Not reported") : "—";
            ping.Text = view.Connected && readout!.Ping > 0 ? readout.Ping + " ms" : "—";
            // The order is testing, then a measured value, then the last error, then a failed core
            // test, then "Not tested".
            measured.Text = !view.Connected ? "—" : testing ? "Testing…" : speedText != "" ? speedText : speedError != "" ? speedError : readout!.SpeedFailed ? "Unavailable" : "Not tested";
            duration.Text = RouteView.Duration(readout?.Since, DateTimeOffset.UtcNow);
            reports.Text = readout?.Reports is { Length: > 0 } lines ? string.Join("\n", lines) : ""; reportView.Visibility = reports.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With neither a hosted core nor a pending check, the owner's direct-connection note
            // is shown in place of the view message.
            note.Text = RelayHost.Core == null && owner.pendingVpn == null ? owner.directVpnNote! : view.Message!;
            notice.Visibility = note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            redrawConsole?.Invoke(); owner.UpdateRelayBadge();
        }

        internal void ToggleConnection()
        {
            if (owner.VpnFixture) return;
            // A check that is still pending is cancelled, not followed by a second connection
            // attempt.
            if (owner.pendingVpn != null) { owner.CancelVpnCheck(); Refresh(); return; }
            RelayCore r = RelayHost.Core;
            if (r != null)
            {
                // A connected core, or one still checking, is turned off by UseDirectConnection; any other core is
                // reconnected to the selected country.
                if (r.Connected || r.Read().Checking) { UseDirectConnection(); return; }
                r.ConnectShared(selected, false);
            }
            else owner.EnableVpn(selected!);
            Refresh();
        }

        internal void TogglePicker()
        {
            if (choices.Visibility == Visibility.Visible)
            {
                // Closing the list moves focus back to the picker button so keyboard focus is not
                // lost inside the hidden list.
                choices.Visibility = Visibility.Collapsed; picker.Button.Focus(); Refresh(); return;
            }
            choices.Visibility = Visibility.Visible; ShowChoices();
#pragma warning disable CS4014
            LoadLocationsAsync(); Refresh();
#pragma warning restore CS4014
        }

        internal void ShowChoices()
        {
            // Focus is read before Clear because clearing removes the row that held it.
            bool keep = choices.IsKeyboardFocusWithin;
            choices.Children.Clear(); Button first = null;
            foreach (KeyValuePair<string, string> p in locations)
            {
                string id = p.Key; string location = p.Value;
                bool on = selected!.Equals(id, StringComparison.OrdinalIgnoreCase);
                RouteRow row = owner.RouteAction(choices, "Location: " + location, location, "", id == "auto" ? "globe" : "pin", () =>
                {
                    // changed is taken before selected is overwritten, so a reconnect happens only
                    // when a different location is picked while the core is connected.
                    bool changed = !selected!.Equals(id, StringComparison.OrdinalIgnoreCase);
                    RelayHost.Country = id; selected = id;
                    choices.Visibility = Visibility.Collapsed; picker.Button.Focus(); Refresh();
                    if (changed && core?.Connected == true) { core.ConnectShared(id, true); Refresh(); }
                }, on ? "#17131D" : "#080808");
                row.Icon.Content = Skin.LocationMark(id, location);
                row.Button.MinHeight = 42;
                if (on) { row.Value.Text = "Selected"; row.Value.Foreground = Skin.Brush("#F079A2"); }
                // The first row is kept so focus can move into the list when it is opened by
                // keyboard.
                first ??= row.Button;
            }
            if (locationError != "") choices.Children.Add(Skin.RouteText(locationError, 12, "#E2A7B9", false, false));
            if (keep || picker.Button.IsKeyboardFocusWithin) first?.Focus();
        }

        internal async Task LoadLocationsAsync()
        {
            // The fetching and loaded flags make repeated opens start at most one request, and no
            // new request is made after a successful load until ReloadLocations clears loaded.
            if ((!owner.VpnFixture && !fetching && !loaded))
            {
                fetching = true; locationError = ""; Refresh();
                try
                {
                    using HttpClient client = RelayCore.Client();
                    // Without a core, a temporary RelayCore with an empty account list is built
                    // only to fetch the location list.
                    RelayCore fetcher = core ?? new RelayCore(client, Skin.DeviceMac(), () => Array.Empty<RelayAccount>(), null);
                    List<(string, string)> found = await fetcher.Locations(ct);
                    // Results that arrive after the panel stopped are dropped here.
                    ct.ThrowIfCancellationRequested();
                    // Fetched entries are merged into the dictionary, so an id already present
                    // gets the fetched label.
                    foreach ((string id, string label) in found) locations[id] = label;
                    loaded = true;
                }
                catch (Exception)
                {
                    // A cancelled fetch leaves no error text; any other failure shows a message,
                    // and because loaded stays false the next open retries.
                    if (!ct.IsCancellationRequested) locationError = "Locations unavailable. Reopen this list to retry.";
                }
                finally
                {
                    // fetching is reset even after a failure, otherwise no later open could start
                    // a request.
                    fetching = false; if (!ct.IsCancellationRequested) { if (choices.Visibility == Visibility.Visible) ShowChoices(); Refresh(); }
                }
            }
        }

        internal async Task MeasureSpeedAsync()
        {
            RelayCore r = core;
            // Only a connected core that is not already being measured, and only after the
            // cooldown, starts a test.
            if (r == null || !r.Connected || measuring || DateTime.UtcNow < cooldown) return; measuring = true; speedError = "";
            // Since is stored before the test so a failure can be matched to the session it
            // started in.
            DateTimeOffset? before = r.Read().Since; cooldown = DateTime.UtcNow.AddSeconds(3); Refresh();
            try { await r.MeasureSpeed(ct); }
            catch (Exception)
            {
                // The error is shown only if the same core and the same session are still active,
                // so a reconnect during the test does not get a stale "Could not measure".
                if (!ct.IsCancellationRequested && r == core && before == r.Read().Since) speedError = "Could not measure";
            }
            finally { measuring = false; Refresh(); }
        }

        internal void CloseLog()
        {
            // Empty content means the log is already closed, so repeated calls do nothing.
            if (logPane.Content == null) return;
            redrawConsole = null; logPane.Content = null; logPane.Visibility = Visibility.Collapsed; owner.dismissVpnLog = null;
            log.Title.Text = "VIEW CONNECTION LOG"; AutomationProperties.SetName(log.Button, "Connection console");
            // Focus is returned only while the panel is live; after cancellation the button may be
            // gone from view.
            if (!ct.IsCancellationRequested) log.Button.Focus();
        }

        internal void ToggleLog()
        {
            if (logPane.Content != null) { CloseLog(); return; }
            if (ct.IsCancellationRequested) return;
            // The console gets CurrentCore and SelectedLocation as delegates so it reads live
            // values later, and its redraw action is kept so each Refresh also redraws the
            // console.
            FrameworkElement console = owner.VpnConsole(CurrentCore, SelectedLocation, ct, CloseLog, ToggleConnection, out Action redraw);
            logPane.Content = console; logPane.Visibility = Visibility.Visible; owner.dismissVpnLog = CloseLog; redrawConsole = redraw; redraw();
            log.Title.Text = "HIDE CONNECTION LOG"; logPane.BringIntoView();
        }

        internal RelayCore CurrentCore()
        {
            RelayCore r = RelayHost.Core;
            // The same fallback as in Refresh: hosted core first, then the pending candidate's
            // core, otherwise null.
            if (r == null) { RelayHost.Candidate p = owner.pendingVpn; if (p == null) return null; r = p.Core; }
            return r;
        }

        internal string SelectedLocation()
        {
            return LocationName(selected);
        }

        internal void ReloadLocations()
        {
            // Clearing loaded lets the next LoadLocationsAsync fetch again, unless a fetch is
            // already running.
            loaded = false;
            Refresh(); LoadLocationsAsync();
        }

        internal void OnTick(object a, EventArgs b)
        {
            Refresh();
        }

        internal void Stop()
        {
            // The timer is stopped before the log closes so no tick can refresh a panel that is
            // being taken down.
            timer.Stop();
            CloseLog();
        }
    }

    private sealed class FavoriteOrbitCheck
    {
        public AccentOrbit[] orbits;
        public Skin owner;

        internal async Task ExpectDrawnAsync(int active)
        {
            ActiveOrbitCheck drawn = new()
            {
                check = this, active = active
            };
            // Polls up to 50 times with a 20 ms delay plus a layout settle each time, stopping as
            // soon as only the expected orbit is drawn.
            for (int i = 0; i < 50 && !drawn.OnlyActiveDrawn(); i++)
            {
                await Task.Delay(20); await owner.SettleLayout();
            }
            // If the orbit state is still wrong after the last poll, the check fails with an
            // exception.
            if (!drawn.OnlyActiveDrawn()) throw new Exception("Favorites orbit did not follow the last input device.");
        }

        internal async Task MovePointerAsync(Point point)
        {
            owner.RequireForeground(null);
            // The point is cut to whole pixels for SetCursorPos, and a false return fails the
            // check at once.
            if (!SetCursorPos((int)point.X, (int)point.Y)) throw new Exception("Could not move the Favorites fixture pointer.");
            await Task.Delay(40); await owner.SettleLayout();
        }
    }

    private sealed class ActiveOrbitCheck
    {
        public int active;
        public Skin.FavoriteOrbitCheck check;

        internal bool OnlyActiveDrawn()
        {
            return check.orbits.Select((AccentOrbit o, int i) =>
            {
                // An orbit counts as drawn when its drawing has children; each orbit must be drawn
                // exactly when its index equals active, so with three orbits and active 1 only
                // index 1 may have content.
                return VisualTreeHelper.GetDrawing(o)?.Children.Count > 0 == (i == active);
            }).All((bool value) => value);
        }
    }

    private sealed partial class ReplayBrowser
    {
        public M3uArchive template;
        public object channelItem;
        public Skin owner;
        public System.Windows.Controls.TextBlock status;
        public Place p;
        public System.Threading.CancellationToken ct;
        public System.Windows.Controls.StackPanel panel;
        public bool opening;
        public Tile channel;

        internal void CancelCatchup()
        {
            // The catch-up cancel is forwarded to the owner's window through Skin.Call with the
            // name CancelPendingCatchup and no arguments.
            Skin.Call(owner.window, "CancelPendingCatchup", Array.Empty<object>());
        }
    }
}
