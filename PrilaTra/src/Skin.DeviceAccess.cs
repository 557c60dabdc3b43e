/*
 * Builds three WPF parts of the skin and keeps the shared state behind them: a device-access page,
 * a playlist diagnostic panel with its retry waits and catalog sampling, and text-subtitle
 * loading. The device page and its reload handler share deviceStatusText, deviceCheckState and
 * deviceAccess with the DeviceAccessPanel twin, and the deviceAccessChanged event lets other code
 * redraw the page. The diagnostic page builds controls and hands them to a DiagnosticsPanel, which
 * a 300 ms timer drives and which lastCheck can seed with a recent result. Retry-after times per
 * id live in retryAfter, guarded by diagGate and written to small files so they persist. The two
 * geometry methods throw unless a finished report is laid out as required.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace PrilaTra;

sealed partial class Skin {
    /// <summary>
    /// LoadDeviceAccess runs before any control is built, so the held decision exists when
    /// ApplyReload first calls ShowAccess. Every handler here checks or registers on the page
    /// token, so nothing updates the page after it closes.
    /// </summary>
    WpfGrid DeviceAccessPage(CancellationToken page) {
        LoadDeviceAccess();
        var root = Page("ACCOUNT", "Device access", out var host);
        var list = ListIn(host);
        var status = Text("", 21, "#FFFFFF", true);
        list.Children.Add(status);
        var seen = Text("", 14, "#BFC7CD");
        list.Children.Add(seen);
        var mac = DeviceMac();
        // The same URL string feeds both the QR code and the twin panel, so the code a phone scans
        // and the website action always open the same address.
        var account = PrilaTra.Core.StoreRelease.DeviceStatusUrl(mac);
        var qr = AccountQr(account,
            "Scan to check this device's app access", 148);
        AutomationProperties.SetAutomationId(qr, "Device.StatusQr");
        qr.Margin = new(0, 12, 0, 5);
        list.Children.Add(qr);
        Hint(list, "Scan to open device status on your phone. " +
            "Your GALRETO device address is filled in.");
        // The copy and website actions are the closure twin's (DeviceAccessPanel, Skin.Providers.cs).
        var panel = new DeviceAccessPanel { owner = this, mac = mac, account = account, page = page, status = status, seen = seen };
        SettingRow(list, "MAC Address", mac, panel.CopyAddress);
        AutomationProperties.SetAutomationId(SettingRow(list,
            "Open device status website", "›", panel.OpenLegal),
            "Device.StatusWebsite");
        // The row gets an empty action because its real work is the async Click handler attached
        // below, which needs the ApplyReload closure.
        var reload = SettingRow(list, "Reload device status", "›", () => { });
        SettingRow(list, "Play sample video",
            "Big Buck Bunny  ›", OpenPublicSample);
        var result = Text("", 14, "#EDD39D");
        list.Children.Add(result);
        AutomationProperties.SetLiveSetting(result, AutomationLiveSetting.Polite);
        // The held decision is shown by the twin's ShowAccess; the page adds the last check's text,
        // and Reload waits while a check runs.
        void ApplyReload() {
            // deviceAccessChanged can fire after the page has gone, so a cancelled token stops the
            // update.
            if (page.IsCancellationRequested) return;
            panel.ShowAccess();
            result.Text = deviceStatusText;
            // Disabling Reload while the state is Checking keeps a second click from starting an
            // overlapping check.
            reload.IsEnabled = deviceCheckState != DeviceAccessCheckState.Checking;
        }
        // State and text are set and shown before the await, so the button is already disabled
        // when the check starts. ConfigureAwait(true) brings the rest back to the dispatcher
        // thread, which the control updates need.
        reload.Click += async (_, _) => {
            deviceStatusText = "Checking device access...";
            deviceCheckState = DeviceAccessCheckState.Checking;
            ApplyReload();
            DeviceAccessState state;
            try {
                state = await DeviceAccessCheckAsync(
                    page).ConfigureAwait(true);
            } catch (OperationCanceledException) {
                return;
            }
            if (page.IsCancellationRequested) return;
            deviceAccess = state;
            // Only Contact gives the e-mail text; every other state asks for the mailed password.
            deviceStatusText = state == DeviceAccessState.Contact
                ? "It has e-mail access."
                : "Enter the password mailed to this device.";
            ApplyReload();
        };
        // The subscription is removed when the page token cancels, so handlers do not pile up
        // across repeated page openings.
        deviceAccessChanged += ApplyReload;
        page.Register(() => deviceAccessChanged -= ApplyReload);
        ApplyReload();
        return root;
    }
    /// <summary>
    /// The hint takes the star column and the button the Auto column, so the button keeps its size
    /// and a long hint ends in an ellipsis instead of wrapping past the 42-pixel height. The footer
    /// stays left to right even under a right-to-left window.
    /// </summary>
    WpfGrid DiagnosticFooter(WpfButton retry) {
        var footer = new WpfGrid {Height = 42, Margin = new(0, 2, 0, 0),
            ClipToBounds = true,
            FlowDirection = FlowDirection.LeftToRight};
        footer.ColumnDefinitions.Add(new() {Width = Star(1)});
        footer.ColumnDefinitions.Add(new() {Width = GridLength.Auto});
        var hint = Text("Enter or click: reveal text   ·   ↑ ↓ scroll", 12,
            "#CAC4B7");
        hint.TextWrapping = TextWrapping.NoWrap;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        hint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        footer.Children.Add(hint);
        retry.Height = 34; retry.Width = 166;
        retry.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Row(footer, retry, 0, 1);
        return footer;
    }
    /// <summary>
    /// The orb goes first, so it sits to the left of the title in one centred row.
    /// </summary>
    static WpfStackPanel DiagnosticHeading(
        WpfTextBlock title, DiagnosticOrb orb) {
        var row = new WpfStackPanel {Orientation =
            System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center};
        title.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        row.Children.Add(orb);
        row.Children.Add(title);
        return row;
    }
    /// <summary>
    /// The U+001F separator keeps ("ab","c") and ("a","bc") from hashing the same. The result is 64
    /// uppercase hex characters, the 32 bytes of SHA-256.
    /// </summary>
    static string Fingerprint(params string[] args) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\u001F", args))));
    /// <summary>
    /// Only the first 20 hex characters of the hash name the file, so the id itself never appears
    /// in the path.
    /// </summary>
    static string WaitFile(string id) => System.IO.Path.Combine(
        RelayHost.SettingsRoot, "galreto-diagnostic-wait-" +
        Fingerprint(id)[..20] + ".txt");
    /// <summary>
    /// Returns the stored retry-after time for an id, or default(DateTimeOffset) when there is
    /// none, which lies in the past and so means no wait. loadedWait makes the file read happen
    /// once per id, even when it fails or holds a bad value. A value is accepted only if it parses
    /// as a non-negative Unix second no more than 8 days ahead. Shares diagGate with SetWait, so a
    /// read never sees half a write.
    /// </summary>
    static DateTimeOffset DiagWait(string id) {
        lock (diagGate) {
            if (loadedWait.Add(id)) {
                try {
                    var file = WaitFile(id);
                    if (System.IO.File.Exists(file) &&
                        long.TryParse(System.IO.File.ReadAllText(file),
                        out var until) && until >= 0 &&
                        until <= DateTimeOffset.UtcNow.AddDays(8).ToUnixTimeSeconds())
                        retryAfter[id] = DateTimeOffset.FromUnixTimeSeconds(until);
                } catch (System.IO.IOException) {
                } catch (System.UnauthorizedAccessException) {
                }
            }
            return retryAfter.GetValueOrDefault(id);
        }
    }
    /// <summary>
    /// Records a wait for an id in memory and on disk, and never shortens it: if 100 seconds remain
    /// and secs is 30, the 100-second end is kept. Adding the id to loadedWait stops a later
    /// DiagWait from replacing this value with the file's.
    /// </summary>
    static void SetWait(string id, int secs) {
        lock (diagGate) {
            // Pruning runs only once more than 64 ids are held, and removes only waits already
            // over. It also clears them from loadedWait, so a later DiagWait reads their file
            // again.
            if (retryAfter.Count > 64)
                foreach (var key in retryAfter.Keys.Where(
                    k => retryAfter[k] <= DateTimeOffset.UtcNow).ToArray()) {
                    retryAfter.Remove(key);
                    loadedWait.Remove(key);
                }
            // The clamp to 0–604800 seconds (7 days) keeps every stored value inside DiagWait's
            // 8-day read limit. For example, -5 becomes 0, meaning now.
            var next = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(secs, 0, 604800));
            if (retryAfter.TryGetValue(id, out var old) && old > next) next = old;
            retryAfter[id] = next; loadedWait.Add(id);
            try {
                // Written in invariant culture, so DiagWait's long.TryParse reads it back whatever
                // the user's locale.
                System.IO.File.WriteAllText(WaitFile(id),
                    next.ToUnixTimeSeconds()
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            }
        }
    }
    /// <summary>
    /// Reads the saved rows for a playlist and samples them on the thread pool within 3.5 seconds
    /// and 24,000 rows. Every Live and Movie row is counted, but at most 24 URIs per kind are kept:
    /// those in an allowed folder, not locked, absolute, and passing PlaylistDiagnostics.Safe. Each
    /// list then goes to PrimaryDns. A typical count text is "Scanned first 24000 cached items ·
    /// 20000 live, 3000 movies".
    /// </summary>
    async Task<(string Count, Uri? Live, Uri? Movie)> DiagnosticCatalog(
        string id, CancellationToken ct) {
        var rows = await SavedRows(id, ct); ct.ThrowIfCancellationRequested();
        if (rows is null)
            return ("No downloaded catalog", (Uri?)null, (Uri?)null);
        // The lock list and folder filter are built on the calling thread, before the background
        // loop, and the HashSet makes each lookup constant-time.
        var locked = options.LockedChannels.ToHashSet();
        var allowedFolder = VisibilityFilter(id, false);
        // The linked source adds the 3.5-second budget to the caller's token. Its using scope ends
        // only after the awaited Task.Run finishes.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(3500);
        return await Task.Run(() => {
            var live = new List<Uri>(); var movie = new List<Uri>();
            int rowsRead = 0, liveCount = 0, movieCount = 0; bool partial = false;
            foreach (var row in rows) {
                if (rowsRead >= 24000 ||
                    budget.IsCancellationRequested) {
                    // If the caller cancelled, this throws; otherwise the stop came from the
                    // budget or the row cap, and the count is marked partial.
                    ct.ThrowIfCancellationRequested(); partial = true; break;
                }
                rowsRead++;
                var kind = Txt(row, "MediaKind");
                if (kind is "Live" or "Movie") {
                    var target = kind == "Live" ? live : movie;
                    if (kind == "Live") liveCount++; else movieCount++;
                    if (target.Count < 24 && allowedFolder(kind, Txt(row, "Group")) &&
                        !locked.Contains(ChannelLockKey(id, row)) &&
                        Uri.TryCreate(Txt(row, "Url"), UriKind.Absolute, out var u) &&
                        PlaylistDiagnostics.Safe(u)) target.Add(u);
                }
            }
            return ((partial ? "Scanned first " : "Scanned ") + rowsRead +
                " cached items · " + liveCount + " live, " +
                movieCount + " movies", PrimaryDns(live), PrimaryDns(movie));
        }, ct);
    }
    /// <summary>
    /// Builds the diagnostic page in four rows: header, dial row, report and table, and a 44-pixel
    /// footer. Each dial and table row adds controls to lists whose index matches
    /// PlaylistCheckResult.Labels, and DiagnosticsPanel then drives them by that index. A result
    /// for this scope less than 5 minutes old is shown in place of the idle state.
    /// </summary>
    WpfGrid CheckPanel(string id, CancellationToken page) {
        var root = new WpfGrid { Background = Brush("#070705"),
            FlowDirection = System.Windows.FlowDirection.LeftToRight };
        Rows(root, Auto, Auto, Star(1), new(44));
        var core = RelayHost.Core; var gate = RelayHost.Gateway;
        var cfg = Prop(Account(id), "Settings");
        var m3 = Txt(cfg, "M3uUrl"); var server = Txt(cfg, "ServerUrl");
        var user = Txt(cfg, "Username"); var pass = Txt(cfg, "Password");
        var scope = DiagnosticScope(id);
        var route = RouteName(core);
        var header = new WpfStackPanel { HorizontalAlignment =
            System.Windows.HorizontalAlignment.Center, Margin = new(8, 5, 8, 3) };
        var title = RouteText("AI CHECK", 28, "#FFD978", true);
        title.TextAlignment = System.Windows.TextAlignment.Center;
        var orb = new DiagnosticOrb(options.Lite);
        header.Children.Add(DiagnosticHeading(title, orb));
        var divider = new System.Windows.Controls.Border { Background = Brush("#8D6A22"),
            Width = 144, Height = 1, Margin = new(0, 1, 0, 4) };
        header.Children.Add(divider);
        var mode = RouteText("PLAYLIST   " + NameOf(id) + "     •     CONNECTION   " +
            route.ToUpperInvariant(), 13, "#FFD978", true);
        var banner = new HorizontalRailBorder { Child = mode, Background = Brush("#151209"),
            BorderBrush = Brush("#695529"), Padding = new(13, 4, 13, 4) };
        header.Children.Add(banner);
        root.Children.Add(header);

        // The grid's six columns, the six-row loop below and Labels[i] all assume six labels.
        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6,
            Rows = 1, HorizontalAlignment =
            System.Windows.HorizontalAlignment.Center, Margin = new(0, 4, 0, 7) };
        Row(root, row, 1, 0);
        List<WpfTextBlock> values = [], subtitles = [];
        List<System.Windows.Shapes.Ellipse> rings = [], accents = [];
        List<WpfGrid> faces = [];
        // values, subtitles, rings, accents and faces each gain one entry per label, so index i is
        // the same test in every list.
        foreach (string label in PlaylistCheckResult.Labels) {
            var steel = new System.Windows.Controls.Grid
                { Width = 100, Height = 100 };
            var satin = new System.Windows.Shapes.Ellipse
                { Stroke = Brush("#94702D"), StrokeThickness = 1.3,
                  Fill = new System.Windows.Media.RadialGradientBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                        .ConvertFromString("#211A0D"),
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter
                        .ConvertFromString("#080705")) };
            var ring = satin;
            steel.Children.Add(ring); rings.Add(ring);
            // A 22-on-110 dashed arc that starts hidden. Its RotateTransform turns about the
            // centre, and it ignores hit tests, so clicks pass through to the dial.
            var active = new System.Windows.Shapes.Ellipse
                { Stroke = Brush("#FFDF81"), StrokeThickness = 2.5,
                  StrokeDashArray = [22, 110], Margin = new(2),
                  RenderTransformOrigin = new(0.5, 0.5),
                  RenderTransform = new System.Windows.Media.RotateTransform(),
                  IsHitTestVisible = false, Visibility = Visibility.Hidden };
            steel.Children.Add(active);
            accents.Add(active);
            var face = new WpfStackPanel { VerticalAlignment =
                System.Windows.VerticalAlignment.Center,
                Margin = new(7, 0, 7, 0) };
            // Appends to this iteration's face. The call order sets the stacking: bar, label,
            // value, then subtitle.
            void Center(System.Windows.Controls.TextBlock block) {
                block.Margin = new(0); block.TextAlignment =
                    System.Windows.TextAlignment.Center;
                block.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                block.TextWrapping = TextWrapping.NoWrap;
                face.Children.Add(block);
            }
            steel.Children.Add(face);
            face.Children.Add(new System.Windows.Controls.Border { Width = 25, Height = 2,
                Background = Brush("#D6A63A"), Margin = new(0, 0, 0, 4) });
            Center(RouteText(label.ToUpperInvariant(),
                11, "#F4F0E8", true));
            var value = RouteText("WAIT", 14, "#FFD978", true);
            Center(value); values.Add(value);
            var subtitle = RouteText("PENDING", 9, "#D2C8B5");
            Center(subtitle); subtitles.Add(subtitle);
            // The fixed 100×100 dial sits in a Viewbox, so it scales as a whole when the outer
            // grid is resized.
            var orbit = new System.Windows.Controls.Grid
                { Width = 100, Height = 100, Margin = new(4, 0, 4, 0) };
            orbit.Children.Add(new System.Windows.Controls.Viewbox { Child = steel,
                Stretch = System.Windows.Media.Stretch.Uniform });
            faces.Add(orbit);
            row.Children.Add(orbit);
        }

        var centre = new System.Windows.Controls.Grid { Margin = new(12, 0, 12, 0) };
        Row(root, centre, 2, 0);
        var report = new ReportView("Playlist diagnostic report", options.Lite);
        centre.Children.Add(report.View);
        var table = new WpfGrid { Margin = new(8, 3, 8, 3) };
        // The weights sum to 5.5, so MEANING takes about 63% of the width.
        foreach (double weight in new[] { 1.05, 1, 3.45 })
            table.ColumnDefinitions.Add(new() { Width = new(weight, GridUnitType.Star) });
        List<WpfTextBlock> statusValues = [], statusNotes = [];
        // The panel's state and its steps are DiagnosticsPanel's (Skin.Providers.cs,
        // Skin.DiagnosticsAndFavoritePage.cs); this page builds the controls it works on.
        var panel = new DiagnosticsPanel { owner = this, id = id, page = page, root = root, table = table, title = title, orb = orb, mode = mode,
            values = values, subtitles = subtitles, rings = rings, accents = accents, faces = faces, statusValues = statusValues, statusNotes = statusNotes,
            report = report, core = core, gate = gate, cfg = cfg, m3 = m3, server = server, user = user, pass = pass, scope = scope };
        // Row 0 is the header; rows 1–6 hold the tests, so test i goes in row i + 1.
        table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        foreach (var (value, col) in new[] { ("TEST", 0), ("RESULT", 1), ("MEANING", 2) }) {
            panel.Cell(0, col, value, 13, "#FFD978", true, out _);
        }
        for (int i = 0; i < 6; i++) {
            table.RowDefinitions.Add(new() { Height = GridLength.Auto });
            panel.Cell(i + 1, 0, PlaylistCheckResult.Labels[i].ToUpperInvariant(), 14,
                "#F2D58A", true, out _);
            // statusValues[i] and statusNotes[i] line up with Labels[i], like the dial lists.
            panel.Cell(i + 1, 1, "Waiting", 14, "#F6F3EE", true, out var v); statusValues.Add(v);
            panel.Cell(i + 1, 2, "Not measured", 14, "#D7D1C4", false, out var note);
            statusNotes.Add(note);
        }
        var liveTable = Scroll(table); liveTable.Background = Brush("#10100D");
        centre.Children.Add(liveTable); panel.liveTable = liveTable;
        // Motion is off in Lite mode or when Windows turns client-area animation off.
        panel.noMotion = options.Lite ||
            !SystemParameters.ClientAreaAnimation;
        // A change in both size directions calls Resize twice, once for width and once for height.
        root.SizeChanged += (_, e) => {
            if (e.WidthChanged) panel.Resize(false);
            if (e.HeightChanged) panel.Resize(true);
        };
        var retry = CatalogButton("TEST AGAIN");
        AutomationProperties.SetName(retry, "Test again");
        var footer = DiagnosticFooter(retry);
        footer.Margin = new(12, 2, 12, 0);
        Row(root, footer, 3, 0); panel.retry = retry;
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Each tick counts the retry label down to the end of the provider's or the local wait.
        tick.Tick += panel.Tick; panel.tick = tick;
        tick.Start();
        // Stopping the timer and setting final on page cancellation stops any further updates
        // from ticks that are already queued.
        page.Register(() => { tick.Stop(); panel.final = true; });
        // Any exception from the interface query gives the "unavailable" text, so building the
        // page never fails here.
        string network;
        try {
            network = System.Net.NetworkInformation.NetworkInterface
                .GetIsNetworkAvailable()
                ? "Windows reports an available interface"
                : "Windows reports no available interface";
        } catch {
            network = "Interface status unavailable";
        }
        var reportState = new PlaylistCheckResult {
            Route = route, Catalog = "Not yet checked",
            Network = network,
            Summary = "Ready to check the saved playlist on its current route."
        };
        panel.network = network; panel.idle = reportState;
        // DateTimeOffset subtraction compares instants, so the 5-minute limit holds whatever
        // offset Observed carries.
        var cached = lastCheck.TryGetValue(scope, out var retained) &&
            DateTimeOffset.Now - retained.Observed < TimeSpan.FromMinutes(5);
        panel.cached = cached;
        panel.Show(cached ? retained : reportState);
        // refreshChecking fires once and then clears itself. It skips the check while one is
        // running, so an external refresh cannot overlap a check.
        refreshChecking = () => { if (!panel.busy) panel.StartCheck(); refreshChecking = null; };
        retry.Click += (_, _) => panel.StartCheck();
        panel.UpdateRetry();
        // On load a check starts by itself only without a recent result, a fixture or a wait.
        root.Loaded += panel.CheckOnLoad;
        return root;
    }
    /// <summary>
    /// Forces a layout pass and then throws unless the finished report is placed as required.
    /// Single also throws when the report box, the "Test again" button, the summary or the activity
    /// element is missing or appears twice. The report box must be at least 32% of the surface's
    /// height and 50% of its width, so on an 800×600 surface it needs at least 400×192. The button
    /// must be at most 210×45, below the text, and no lower than the surface bottom plus 1 pixel.
    /// The summary must lie between text and button, and a hit test at 50%/45% of the text must
    /// land on the text box or inside it.
    /// </summary>
    void CheckReportGeometry(FrameworkElement surface, string terminalName) {
        window.UpdateLayout();
        var reportText = Logical(surface).OfType<System.Windows.Controls.TextBox>().Single();
        var retry = Logical(surface).OfType<WpfButton>().Single(b =>
            AutomationProperties.GetName(b).Equals("Test again",
                StringComparison.OrdinalIgnoreCase));
        var steady = Logical(surface).OfType<WpfTextBlock>().Single(t =>
            AutomationProperties.GetAutomationId(t) == "DiagnosticSummary");
        var activity = Logical(surface).OfType<FrameworkElement>().Single(e =>
            AutomationProperties.GetName(e) == "Diagnostic activity");
        // Bounds are taken in the surface's space by the check's closure class ReportBounds (Skin.DiagnosticsAndFavoritePage.cs).
        var bounds = new ReportBounds { terminalName = terminalName, surface = surface };
        var text = bounds.BoundsOf(reportText); var button = bounds.BoundsOf(retry);
        var summary = bounds.BoundsOf(steady);
        var inside = new Point(
            text.Left + text.Width * 0.5, text.Top + text.Height * 0.45);
        var hit = surface.InputHitTest(inside) as DependencyObject;
        if (!activity.IsVisible || !reportText.IsVisible || !steady.IsVisible ||
            steady.Text.Length == 0 ||
            reportText.Text.Length == 0 || text.Height < surface.ActualHeight * 0.32 ||
            text.Width < surface.ActualWidth * 0.50 ||
            button.Width > 210 || button.Height > 45 ||
            button.Bottom > surface.ActualHeight + 1 ||
            button.Top < text.Bottom - 1 ||
            summary.Top < text.Bottom - 1 ||
            summary.Top >= button.Top ||
            hit is null || (hit != reportText && !reportText.IsAncestorOf(hit)))
            throw new Exception("Diagnostic text or summary is hidden, covered, or displaced by the retry control.");
    }

    /// <summary>
    /// Plants a synthetic result in lastCheck, opens the check page so it shows that result, checks
    /// the geometry and saves an image. The finally block restores the earlier entry, or removes
    /// the key, even if a step throws.
    /// </summary>
    void CheckCompletedPlaylistReport(string id) {
        var key = DiagnosticScope(id);
        var retained = lastCheck.TryGetValue(key, out var previous);
        var synthetic = new PlaylistCheckResult {
            Route = "Direct · fixture", Network = "Local fixture",
            Catalog = "Synthetic layout evidence",
            Summary = "The fixture supplied no media sample."
        };
        synthetic.Cells[5] = new("Unconfirmed", synthetic.Summary);
        try {
            // The Back click comes first, and lastCheck is written before AI CHECK is clicked,
            // because CheckPanel reads lastCheck when it builds the page.
            Click(home.FooterBack);
            lastCheck[key] = synthetic;
            Click(NamedButton("AI CHECK"));
            CheckReportGeometry(home.Deck, "Playlist diagnostic report");
            ProofImage("03-checking-result", false);
        } finally {
            if (retained) lastCheck[key] = previous!;
            else lastCheck.Remove(key);
        }
    }
    /// <summary>
    /// Lets the user pick a .srt or .vtt file, converts it to .ass with the user's subtitle style,
    /// and attaches it to the native player. Nothing happens unless the tools window is open.
    /// CurrentKey is captured before the async work, so a change of item while reading can be
    /// detected. Files over 4 MB (4,194,304 bytes) are refused with InvalidDataException.
    /// </summary>
    async Task LoadCaption(object player) {
        if (toolsWindow is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Title = L("Open text subtitles", "انتخاب زیرنویس متنی"),
            Filter = "Text subtitles (*.srt;*.vtt)|*.srt;*.vtt", CheckFileExists = true
        };
        if (dialog.ShowDialog(toolsWindow) != true) return;
        var ownerKey = CurrentKey();
        try {
            if (new System.IO.FileInfo(dialog.FileName).Length > 4 * 1024 * 1024)
                throw new System.IO.InvalidDataException("Subtitle file exceeds 4 MB.");
            var bytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName);
            var source = TextCaptions.Decode(bytes, out var encoding);
            var ass = await Task.Run(() =>
                TextCaptions.Convert(source, options.Subtitle));
            System.IO.Directory.CreateDirectory(captionTemp);
            var path = System.IO.Path.Combine(captionTemp,
                Guid.NewGuid().ToString("N") + ".ass");
            // The file is written as UTF-8 with a byte-order mark under a fresh GUID name, so
            // repeated loads never overwrite each other.
            await System.IO.File.WriteAllTextAsync(path, ass, new System.Text.UTF8Encoding(true));
            // After the awaits the player or current item may have changed; the converted file is
            // then deleted and the method returns with no message.
            if (!fromPlayer || player != NativePlayer || ownerKey != CurrentKey()) {
                System.IO.File.Delete(path);
                return;
            }
            // AddSlave is found by reflection: a method of that name with exactly three
            // parameters. Single throws when there is not exactly one, and the catch below reports
            // it. The first argument is parsed from "Subtitle" into that parameter's enum type.
            var add = (player.GetType().GetMethods().Single(m =>
                m.Name == "AddSlave" && m.GetParameters().Length == 3));
            var typeArg = add.GetParameters()[0].ParameterType;
            var opened = (bool?)add.Invoke(player, new object[] {
                Enum.Parse(typeArg, "Subtitle"), new Uri(path).AbsoluteUri, true });
            if (opened != true) throw new InvalidOperationException("VLC did not accept this subtitle.");
            subtitleSet = true;
            playerMessage = L("Text subtitles loaded with your style.", "زیرنویس متنی با ظاهر انتخابی بارگذاری شد.") +
                " (" + encoding + ")";
        } catch (Exception ex) {
            playerMessage = L("Could not load this subtitle: ",
                "بارگذاری زیرنویس انجام نشد: ") + ex.GetBaseException().GetType().Name;
        }
        // The tools view is redrawn after both success and failure, so the new playerMessage
        // appears.
        if (toolsWindow is not null) DrawTools(true);
    }
    /// <summary>
    /// Deletes the whole caption folder and every file in it, and ignores IO and access errors.
    /// </summary>
    void CleanCaptions() {
        try { if (System.IO.Directory.Exists(captionTemp)) System.IO.Directory.Delete(captionTemp, true); }
        catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
    }
}
