using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    Style? routeStyle;

    // Tests run offline: the VPN page then never contacts the relay service or changes the route.
    bool VpnFixture => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE"));

    // The VPN rows keep their own flat style rather than SettingsOption: the row colour is set per
    // row and the content spans the whole button.
    Style RouteStyle => routeStyle ??= new Style(typeof(Button), (Style)home.FindResource("Flat"))
    {
        Setters =
        {
            new Setter(Control.PaddingProperty, new Thickness(14, 9, 14, 9)),
            new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)),
            new Setter(FrameworkElement.MinHeightProperty, 48.0),
            new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
        }
    };

    /// <summary>
    /// Console lines (mono) use Consolas; all other text uses the interface font. Text wraps, so a
    /// long guide paragraph stays inside its card.
    /// </summary>
    static TextBlock RouteText(string text, double size, string color, bool bold = false, bool mono = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontFamily = new FontFamily(mono ? "Consolas" : "Segoe UI"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    static HorizontalRailBorder RouteBox(UIElement child, string background, string rail, double padding = 8) => new()
    {
        Child = child,
        Background = Brush(background),
        BorderBrush = Brush(rail),
        Padding = new Thickness(padding),
        Margin = new Thickness(0, 4, 0, 4),
    };

    /// <summary>
    /// Auto shows the globe; a location shows its two-letter code, taken from the id when it is a
    /// country code and from the label otherwise.
    /// </summary>
    static UIElement LocationMark(string id, string label)
    {
        if (id.Equals("auto", StringComparison.OrdinalIgnoreCase)) return SettingSymbol("globe", 22, "#DED2D4");
        string code = (id.Length == 2 ? id : new string(label.Where(char.IsLetter).Take(2).ToArray())).ToUpperInvariant();
        TextBlock text = RouteText(code, 10, "#DED2D4", true, true);
        text.TextAlignment = TextAlignment.Center;
        text.TextWrapping = TextWrapping.NoWrap;
        return new Border
        {
            Width = 26, Height = 22, CornerRadius = new CornerRadius(3),
            BorderBrush = Brush("#DED2D4"), BorderThickness = new Thickness(1.2),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Child = text,
        };
    }

    void UpdateRelayBadge() => home.VpnStatus(RelayHost.Core?.Connected == true ? 1 : 0);

    // The old VPN page address opens the VPN tab of Settings.
    Grid Vpn() => Settings("vpn");

    /// <summary>
    /// Starts a route check with a candidate built from the current profile. The switch happens
    /// only when the candidate is verified; otherwise its result is kept as the last attempt and
    /// the direct connection stays.
    /// </summary>
    void EnableVpn(string country)
    {
        if (pendingVpn != null || RelayHost.Core != null) return;
        var candidate = new RelayHost.Candidate(State!);
        long attempt = ++vpnAttemptGeneration;
        pendingVpn = candidate;
        lastVpnAttempt = null;
        directVpnNote = "";
        _ = Check();
        async Task Check()
        {
            await candidate.Core.ConnectShared(country, false);
            // A cancelled or superseded check has already been discarded by CancelVpnCheck.
            if (attempt != vpnAttemptGeneration || pendingVpn != candidate) return;
            pendingVpn = null;
            if (candidate.ReadyForSwitch() && ChangeProtection(true, candidate)) { refreshVpnHere?.Invoke(); return; }
            var core = candidate.Core;
            lastVpnAttempt = RelayAttemptReport.Capture(core.Read(), core.InactiveSubscription, core.ConsoleText);
            directVpnNote = RouteView.From(lastVpnAttempt.Readout, lastVpnAttempt.Inactive, false).Message;
            refreshVpnHere?.Invoke();
            await candidate.Discard();
        }
    }

    void CancelVpnCheck()
    {
        if (pendingVpn is not { } candidate) return;
        pendingVpn = null;
        vpnAttemptGeneration++;
        lastVpnAttempt = null;
        directVpnNote = "GALRETO is using your direct connection.";
        _ = candidate.Discard();
    }

    /// <summary>
    /// The inline connection log: route metrics, the typed-out console of the current (or last)
    /// check, and Cancel, Retry and Close. Its state and handlers live in ConnectionLog (Skin.RecentPagesAndVpnCheck.cs).
    /// </summary>
    FrameworkElement VpnConsole(Func<RelayCore> current, Func<string> selected, CancellationToken ct, Action closeLog, Action retry, out Action redraw)
    {
        var log = new ConnectionLog
        {
            owner = this, ct = ct, current = current, selected = selected, closeLog = closeLog,
            terminal = new DiagnosticTerminal(), displayed = "",
            metrics = new UniformGrid { Columns = 3, Rows = 1, Margin = new Thickness(0, 6, 0, 0) },
            footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 6, 0, 0) },
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) },
        };
        var grid = new Grid();
        Rows(grid, GridLength.Auto, GridLength.Auto, Star(1), GridLength.Auto);
        var head = new DockPanel();
        log.badge = RouteText("", 11, "#BABABA", true);
        DockPanel.SetDock(log.badge, Dock.Right);
        head.Children.Add(log.badge);
        head.Children.Add(RouteText(">_  CONNECTION LOG", 13, "#46E978", true, true));
        Row(grid, head, 0);
        log.route = log.AddMetric("ROUTE");
        log.ping = log.AddMetric("DEVICE → VPN");
        log.lists = log.AddMetric("PLAYLISTS");
        Row(grid, log.metrics, 1);
        log.term = new TextBox
        {
            IsReadOnly = true, IsReadOnlyCaretVisible = false,
            Foreground = Brush("#46E978"), Background = Brush("#030605"), BorderBrush = Brush("#204532"),
            FontFamily = new FontFamily("Consolas"), FontSize = 13, Padding = new Thickness(10, 8, 10, 8),
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetName(log.term, "VPN diagnostics");
        log.term.PreviewMouseLeftButtonDown += log.OnConsoleMouseDown;
        log.term.PreviewKeyDown += log.OnConsoleKeyDown;
        Row(grid, log.term, 2);
        log.close = log.AddButton("Close", closeLog);
        AutomationProperties.SetName(log.close, "Close VPN console");
        log.retry = log.AddButton("Retry", retry);
        log.cancel = log.AddButton("Cancel", () =>
        {
            // A pending check is abandoned; on the protected route only the running comparison
            // stops.
            if (pendingVpn != null) CancelVpnCheck(); else current()?.CancelChecks();
            log.Redraw();
        });
        Row(grid, log.footer, 3);
        log.surround = RouteBox(grid, "#050808", "#204532", 10);
        AutomationProperties.SetName(log.surround, "Inline VPN connection log");
        log.timer.Tick += log.OnTick;
        log.surround.Loaded += log.OnLoaded;
        log.surround.Unloaded += log.OnUnloaded;
        redraw = log.Redraw;
        return log.surround;
    }
}
