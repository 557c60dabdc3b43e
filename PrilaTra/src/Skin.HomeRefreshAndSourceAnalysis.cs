/*
 * Builds and refreshes the home deck of playlist profiles and recent-history cards, and runs a
 * smoke check of the home layout and the stored preset. It also opens full-screen source surfaces
 * over the home deck for AI source analysis and problem reports. BeginSourceSurface disables the
 * deck's existing children and adds an overlay grid. It stores a close delegate in sourceClose
 * that undoes all of that and cancels the surface's token. CloseSourceSurface and
 * RefreshSourceSurface act through the shared fields sourceClose, sourceRefresh,
 * sourceDismissChild and sourceSurface; opening a surface first invokes any current close, so the
 * two never stack. Stalker portal sessions are cached per account id in portals, and TreeBytes
 * sums a directory's file sizes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PrilaTra.Core;

namespace PrilaTra;
internal sealed partial class Skin
{
    void RefreshHome(bool force)
    {
        // Unless forced, a refresh only happens while the trail stands on the home page.
        if (!force && trail.Now.Page != "home") return;
        var state = State;
        // The "Playlist N" fallback uses the position before empty ids are filtered out, so a
        // nameless third account is "Playlist 3" even if an earlier one is dropped. Type is
        // STALKER for a marker M3uUrl, XTREAM for a blank one, otherwise M3U. OrderByDescending on
        // a bool is stable, so the featured profile moves to the front and the rest keep their
        // order.
        var profiles = Profiles(false, true).Select((a, i) => new Profile(Txt(a, "Id"), string.IsNullOrWhiteSpace(Txt(a, "Name")) ? "Playlist " + (i + 1) : Txt(a, "Name"), StalkerPortal.IsMarker(Txt(Prop(a, "Settings"), "M3uUrl")) ? "STALKER" : string.IsNullOrWhiteSpace(Txt(Prop(a, "Settings"), "M3uUrl")) ? "XTREAM" : "M3U", Txt(a, "Id") == Txt(state, "SelectedAccountId"))).Where(p => p.Id != "").OrderByDescending(p => p.Id == featuredProfileId).ToList();
        var HistoryRows = NativeHistory.Home(HistoryEntries());
        var contacts = new Dictionary<string, HistoryEntry>();
        var targets = new List<Card>();
        // Each key is the dictionary's count before insertion, so rows get "0", "1", "2"… in
        // order; a card's Id is later used to look its entry back up in contacts.
        foreach (var e in HistoryRows) { var key = contacts.Count.ToString(); contacts[key] = e; targets.Add(new Card(key, e.Title, e.Kind, null)); }
        // The snapshot covers every profile field, every history row, the lite option and the
        // relay connection state, so a change in any of them forces a refill; a null relay core
        // adds an empty value.
        var snap = string.Join("\n", profiles.Select(a => a.Id + "|" + a.Name + "|" + a.Type + "|" + a.Selected).Concat(HistoryRows.Select(e => e.Account + "|" + e.Key + "|" + e.At.Ticks + "|" + e.Title + "|" + e.Kind))) + "|" + options.Lite + "|" + RelayHost.Core?.Connected;
        var channels = LocalRows(Selected);
        // recentTargets is replaced even when the refill below is skipped.
        recentTargets = contacts;
        // Without force, Fill is skipped only when the snapshot and the selected account's channel
        // rows both match the last refresh.
        if (!force && snap == snapshot && lastHomeChannels == channels) return;
        lastHomeChannels = channels;
        snapshot = snap;
        // The art callback maps a card back through contacts to its history entry, so it depends
        // on the keys built above.
        var resolveHistoryArt = HistoryArtResolver(HistoryRows);
        home.Fill(profiles, targets, (card, token) => resolveHistoryArt(contacts[card.Id], token));
    }
    /// <summary>
    /// Presses a named button by raising its Click event, and throws when the button is missing or
    /// disabled.
    /// </summary>
    void NativeButton(string name) { var b = window.FindName(name) as Button; if (b == null || !b.IsEnabled) throw new InvalidOperationException(name); b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, b)); }
    /// <summary>
    /// Only second-level items under AppMenu are searched, and the header must be a string equal to
    /// the caption; this returns null when the menu or a match is absent.
    /// </summary>
    MenuItem Menu(string caption) { return (window.FindName("AppMenu") as Menu)?.Items.OfType<MenuItem>().SelectMany(item => item.Items.OfType<MenuItem>()).FirstOrDefault(i => i.Header as string == caption); }
    void MenuClick(string name) { var item = Menu(name) ?? throw new InvalidOperationException("Menu"); item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item)); }
    void OpenLogin(string id, string goal = null)
    {
        Library(false);
        var list = window.FindName("AccountsList") as ListBox;
        // Accounts are matched by Id; when none matches, the list only gets focus and nothing is
        // opened.
        var account = list == null ? null : list.Items.Cast<object>().FirstOrDefault(a => Txt(a, "Id") == id);
        if (account == null) { list?.Focus(); return; }
        list.SelectedItem = account;
        // The button is found by its content anywhere in the logical tree of root, and the method
        // throws if it is absent.
        var open = Logical(root).OfType<Button>().FirstOrDefault(b => Equals(b.Content, "Open Account")) ?? throw new InvalidOperationException("Open Account");
        // A pending route is recorded only for an unowned window.
        if (window.Owner == null) pendingRoute = goal;
        open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, open));
        // If after the click the window is still shown without a true dialog result, the pending
        // route is dropped and ACCOUNT_EDITOR is logged.
        if (window.IsVisible && window.DialogResult != true) { pendingRoute = null; Hook.Log("ACCOUNT_EDITOR"); }
    }
    /// <summary>
    /// Checks in turn the home size (at least 580 by 360), the chrome, and the column and row
    /// layout for the preset id. In login mode it also checks responsive widths, then the stored
    /// preset and the shell routes. Any exception marks the run failed, and only its type name is
    /// logged.
    /// </summary>
    async void Smoke()
    {
        var ok = false;
        try
        {
            window.UpdateLayout();
            if (!home.IsVisible || home.ActualWidth < 580 || home.ActualHeight < 360) throw new Exception("home layout");
            CheckDesktopChrome();
            if (!home.VerifyColumns() || !home.VerifyRows("8f2c433fe7f445fb8962af6d04458576")) throw new Exception("laptop playlist layout");
            if (login && window.WindowState == WindowState.Normal)
            {
                // Each width is clamped to the work area, so on a 1000-pixel-wide work area the
                // 1180 pass runs at 1000. After each pass, RefreshHome(true) puts the real content
                // back over the six dummy cards.
                var original = window.Width; foreach (var width in new[] { 760d, 1180d })
                {
                    window.Width = Math.Min(width, SystemParameters.WorkArea.Width); window.UpdateLayout();
                    home.Fill(Enumerable.Range(1, 6).Select(i => new Profile("layout-" + i, "Responsive playlist " + i, "M3U", false)).ToArray(), Array.Empty<Card>(), null); window.UpdateLayout();
                    if (!home.VerifyColumns() || !home.VerifyRows("layout-6")) throw new Exception("six cards at " + width); RefreshHome(true); window.UpdateLayout();
                }
                window.Width = original; window.UpdateLayout();
            }
            var store = Field(window, "_store");
            // The store is reached by reflection through its "_store" field and Load method; a
            // count other than one fails, so both a missing and a duplicated preset fail.
            if (Items(Prop(store.GetType().GetMethod("Load").Invoke(store, null), "Accounts")).Count(a => Txt(a, "Id") == "8f2c433fe7f445fb8962af6d04458576" && Txt(a, "Name") == "Example laptop playlist") != 1) throw new Exception("persistent preset");
            await CheckShellRoutes();
            ok = true;
        }
        catch (Exception e)
        {
            Hook.Log("SMOKE_FAILED " + e.GetType().Name);
        }
        // The PASS or FAIL file is written only when the environment variable names a path, and
        // the window closes either way.
        var result = Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE_RESULT");
        if (result != null) File.WriteAllText(result, ok ? "PASS" : "FAIL");
        window.Close();
    }
    bool CloseSourceSurface()
    {
        // A child dismissal takes precedence over closing the whole surface; the result tells the
        // caller whether anything was dismissed.
        if (sourceDismissChild?.Invoke() == true) return true;
        if (sourceClose == null) return false;
        sourceClose(); return true;
    }
    /// <summary>
    /// An open surface reports true even if it has no refresh action; otherwise the check page's
    /// refresh runs if one is set.
    /// </summary>
    bool RefreshSourceSurface()
    { if (sourceSurface != null) { sourceRefresh?.Invoke(); return true; } if (trail.Now.Page == "check" && refreshChecking != null) { refreshChecking(); return true; } return false; }
    Grid BeginSourceSurface(string title, string subtitle, out CancellationToken life, DiagnosticOrb orb = null, CancellationToken selection = default)
    {
        // Closing the previous surface first keeps a single overlay, cancellation source and video
        // slot in use.
        sourceClose?.Invoke();
        var saved = Keyboard.FocusedElement as UIElement;
        // The place the surface opens over, which its close puts back on the trail.
        var back = trail.Now;
        var prior = home.Deck.Children.OfType<UIElement>().ToArray();
        var enabled = prior.Select(x => x.IsEnabled).ToArray();
        // SetCurrentValue disables the deck without replacing bindings; the close puts back each
        // child's own recorded state by index.
        foreach (var x in prior) x.SetCurrentValue(UIElement.IsEnabledProperty, false);
        var outer = new System.Windows.Controls.Grid { Background = Brush("#07080B"), FlowDirection = FlowDirection.LeftToRight };
        KeyboardNavigation.SetTabNavigation(outer, KeyboardNavigationMode.Continue);
        AutomationProperties.SetName(outer, title);
        // Z-index 100 draws the overlay above the disabled deck.
        System.Windows.Controls.Panel.SetZIndex(outer, 100);
        home.Deck.Children.Add(outer);
        sourceSurface = outer;
        var col = new Grid { Margin = new Thickness(18, 8, 18, 8) };
        outer.Children.Add(col);
        Rows(col, GridLength.Auto, GridLength.Auto, Star(1));
        var heading = Text(title, 26, title == "REPORT A PROBLEM" ? "#F4F0E8" : "#FFD978", true);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(orb == null ? heading : DiagnosticHeading(heading, orb));
        var desc = Text(subtitle, 15, "#E4DAC3", true); desc.TextTrimming = TextTrimming.CharacterEllipsis; desc.TextWrapping = TextWrapping.NoWrap; Row(col, desc, 1);
        var body = new Grid(); Row(col, body, 2);
        var pane = browserVideo;
        // With video attached, the overlay splits 72:28 and the right column shows the playing
        // item above a viewport that the pane moves its video into.
        if (pane?.HasAttachedVideo == true)
        {
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28, GridUnitType.Star) });
            var dock = new Grid { Margin = new Thickness(0, 8, 10, 8), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(dock, 1);
            outer.Children.Add(dock);
            Rows(dock, GridLength.Auto, GridLength.Auto);
            var label = Text("NOW PLAYING  ·  " + (activeTune?.Row.Name ?? "Live preview"), 12, "#E2D9C7", true);
            label.TextTrimming = TextTrimming.CharacterEllipsis; label.TextWrapping = TextWrapping.NoWrap; dock.Children.Add(label);
            var viewport = new Grid { Background = Brush("#08090E"), Height = 100 };
            AutomationProperties.SetName(viewport, "Diagnostics video viewport");
            Row(dock, viewport, 1);
            // Sizes the viewport from the overlay parent's width. With a 1000-pixel parent,
            // available is 1000 × 28 / 100 − 10 = 270, and the inset is min(10, 48.6) = 10. That
            // gives a 260 player width and a 146.25 height at 16:9.
            SizeChangedEventHandler size = (_, _) => { var availableWidth = ((FrameworkElement)outer.Parent).ActualWidth * 28 / 100 - 10; if (availableWidth <= 0) return; var inset = Math.Min(10, Math.Max(0, availableWidth * 0.18)); var playerWidth = availableWidth - inset; viewport.Margin = new Thickness(inset / 2, 0, inset / 2, 0); viewport.Height = playerWidth * 9 / 16; };
            dock.SizeChanged += size;
            pane.SetAnalysisSlot(viewport);
        }
        // life is handed to the caller, and work bound to it stops when this surface closes.
        var cancel = new CancellationTokenSource(); life = cancel.Token; var pageReg = default(CancellationTokenRegistration); var selectionReg = default(CancellationTokenRegistration);
        sourceClose = () =>
        {
            // Acts only while this overlay is still the current surface, so a stale copy of the
            // delegate does nothing after another surface replaced it.
            if (sourceSurface != outer) return;
            sourceClose = null;
            sourceSurface = null;
            sourceRefresh = null;
            sourceDismissChild = null;
            // Cancellation comes before the overlay is removed, so running work sees it before its
            // controls leave the tree.
            cancel.Cancel();
            pageReg.Dispose();
            selectionReg.Dispose();
            if (pane?.HasAttachedVideo == true) pane.ReleaseAnalysisSlot();
            outer.ColumnDefinitions.Clear();
            home.Deck.Children.Remove(outer); for (var i = 0; i < prior.Length; i++) prior[i].IsEnabled = enabled[i];
            // If the trail still stands on the place the surface opened over, live playback is
            // restored instead of redispatching the page.
            if (!trail.Set(back)) RestoreLive();
            else ShowHome();
            (saved?.IsEnabled == true ? saved : home.Image.IsVisible && home.Image.IsEnabled ? home.Image : null)?.Focus();
        };
        // Both registrations only trace a cancellation and are disposed by the close.
        if (pageRequest != null) pageReg = pageRequest.Token.Register(() => Trace.WriteLine("DIAGNOSTICS_PAGE_CANCELLED"));
        selectionReg = selection.Register(() => Trace.WriteLine("DIAGNOSTICS_SELECTION_CANCELLED"));
        return body;
    }
    string DiagnosticScope(string id)
    {
        // The scope fingerprints the account id, the network mode (direct with its current scope,
        // or relay), the relay's start time in round-trip form and the account's source settings.
        // A change to any of them yields a new scope, so earlier results keyed by it are not
        // reused.
        var relay = RelayHost.Core; var state = relay?.Read(); var cfg = Prop(Account(id), "Settings");
        return Fingerprint(id, relay is null ? "DIRECT:" + DirectNetworkScope.Current : "RELAY", state?.Since?.ToString("O") ?? "", Txt(cfg, "M3uUrl"), Txt(cfg, "ServerUrl"), Txt(cfg, "Username"), Txt(cfg, "Password"));
    }
    static string SourceKey(string scope, Uri uri, string episode = "") => Fingerprint(scope, uri.AbsoluteUri, episode);
    void RememberSample(string scope, Uri uri, PlaylistDiagnostics.Sample sample, string episode = "")
    {
        // Skipped samples are not remembered.
        if (sample.Value == "Skipped") return;
        var key = SourceKey(scope, uri, episode);
        // At 48 entries a new key evicts the first key the collection enumerates; updating an
        // existing key evicts nothing.
        if (mediaResults.Count >= 48 && !mediaResults.ContainsKey(key)) mediaResults.Remove(mediaResults.Keys.First());
        mediaResults[key] = new SourceObservation(DateTimeOffset.Now, sample);
    }
    static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    static void LocalRetry(Dictionary<string, DateTimeOffset> map, string key)
    {
        // Expired entries are pruned on each call, then the key is blocked for 30 seconds; a key
        // set at 12:00:00 UTC is removed by the first call at or after 12:00:30.
        foreach (var old in map.Where(x => x.Value <= DateTimeOffset.UtcNow).Select(x => x.Key).ToArray()) map.Remove(old);
        map[key] = DateTimeOffset.UtcNow.AddSeconds(30);
    }
    static string RouteName(RelayCore core) => core == null ? "Direct · Windows network" : core.Connected ? "GALRETO VPN" : "GALRETO VPN · paused";
    /// <summary>
    /// Playback counts as active with a tracked tune, a player reporting IsPlaying, or a player
    /// State of Opening, Playing, Buffering or Paused.
    /// </summary>
    bool DiagnosticsPlayback() => (activeTune != null || Prop(NativePlayer, "IsPlaying") is bool p && p)
        || Txt(NativePlayer, "State") is "Opening" or "Playing" or "Buffering" or "Paused";
    /// <summary>
    /// Any positive season or episode gives an episode label, e.g. season 2 episode 5 gives "Series
    /// episode · S2 E5"; otherwise the item's MediaKind is used.
    /// </summary>
    static string KindOf(Tile tile) => tile.Season > 0 || tile.Episode > 0 ? "Series episode · S" + tile.Season + " E" + tile.Episode : Txt(tile.Item, "MediaKind");
    /// <summary>
    /// Matches on the same item object, or on equal non-empty Url values.
    /// </summary>
    static bool Matches(Tile tile, TuneObservation tune) { var a = Txt(tile.Item, "Url"); return tile.Item == tune.Row.Item || a is { Length: > 0 } && a == Txt(tune.Row.Item, "Url"); }
    void OpenSourceAnalysis(Tile tile) => OpenSourceAnalysis(tile, null, default);
    void OpenSourceAnalysis(Tile tile, EpisodeTarget episode, CancellationToken selection)
    {
        if (selection.IsCancellationRequested) return;
        var account = Selected;
        var core = RelayHost.Core;
        var gateway = RelayHost.Gateway;
        var initial = core?.Read();
        var scope = DiagnosticScope(account);
        var route = RouteName(core);
        // An episode target supplies the address, identity and caption; otherwise they come from
        // the tile.
        var url = episode?.Address.AbsoluteUri ?? Txt(tile.Item, "Url");
        var content = episode?.Identity ?? ContentEvidenceKey(account, tile);
        var caption = episode?.Caption ?? tile.Name;
        // An episode taken under another account or provider opens nothing.
        if (episode != null && (episode.Account != account || episode.Provider != EvidenceAccountScope(account))) return;
        var orb = new DiagnosticOrb(options.Lite);
        var body = BeginSourceSurface("AI ANALYSIS", caption + "   •   " + route, out var token, orb, selection);
        Rows(body, Star(1), new GridLength(44));
        var view = new ReportView("Source diagnostic report", options.Lite);
        body.Children.Add(view.View);
        var retry = CatalogButton("Test again");
        var footer = DiagnosticFooter(retry);
        Row(body, footer, 1);
        // The run's state and its check are DiagnosticRun's (Skin.FilterAndSourceOverlay.cs, Skin.SourceCheck.cs).
        var run = new DiagnosticRun { owner = this, view = view, token = token, selection = selection, caption = caption, tile = tile, route = route, content = content, scope = scope, account = account, core = core, initial = initial, gateway = gateway, url = url, episode = episode, retry = retry, orb = orb };
        void Start(bool manual)
        {
            if (selection.IsCancellationRequested && !manual) return;
            // Prevents overlapping analyses from the Loaded event, the initial call and retry
            // clicks; the run holds busy while its check lasts.
            if (run.busy) return;
            view.Start();
            // The analysis uses the values captured at open time; a later account or route change
            // is reported by the run instead of being measured.
            _ = run.CheckSource(true);
        }
        view.Terminal.Loaded += (_, _) => Start(false);
        // A refresh starts a manual run only when idle, and re-enables the retry button first.
        sourceRefresh = () => { if (!run.busy) { retry.IsEnabled = true; Start(true); } };
        retry.Click += (_, _) => Start(true);
        Start(false);
    }
    void OpenSourceReport(Tile tile)
    {
        var account = Selected;
        var title = tile.Name;
        var kind = KindOf(tile);
        var route = RouteName(RelayHost.Core);
        var body = BeginSourceSurface("REPORT A PROBLEM", title, out var token);
        var panel = new StackPanel { MaxWidth = 740, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4, 0, 4, 6) };
        var accountId = ManagedReportId(account);
        var mediaKind = Txt(tile.Item, "MediaKind");
        // A positive episode number or an Episode MediaKind gives EPISODE; otherwise the MediaKind
        // is upper-cased as it stands.
        var sectionKind = tile.Episode > 0 || mediaKind == "Episode" ? "EPISODE" : mediaKind.ToUpperInvariant();
        var remote = "";
        // The remote id comes from the series bookmark or from the favorite address's numeric id,
        // and stays empty for other kinds or without a managed report id.
        if (accountId != "" && (sectionKind == "EPISODE" || sectionKind == "MOVIE" || sectionKind == "LIVE" || sectionKind == "SERIES"))
            remote = sectionKind == "SERIES" ? Bookmark(tile.Item, account).Remote : LiveReturn.NumericId(FavoriteAddress(account, Txt(tile.Item, "Url")));
        // Provider sending is offered only with a managed id, a provider and a non-empty remote
        // id; otherwise only the local save is available.
        var interactive = accountId != "" && ProviderFor(account) != null && !string.IsNullOrWhiteSpace(remote);
        body.Children.Add(Scroll(panel));
        var intro = Text(interactive ? L("Send the selected issues to your playlist provider or save a local copy.", "مشکلات انتخابی را برای ارائه\u200Cدهنده بفرستید یا یک نسخهٔ محلی ذخیره کنید.") : "Manual playlist · Save a text report and share it with your provider yourself. Nothing is sent automatically.", 15, "#DFE6F0", false);
        panel.Children.Add(intro);
        panel.Children.Add(Text("WHAT IS THE PROBLEM?", 15, "#FFFFFF", true));
        var choices = new[] { "Not working", "No audio / video", "Audio and video out of sync", "Wrong stream", "Stream freezing" };
        // Live items get a sixth choice, "No EPG", with index 5.
        if (Txt(tile.Item, "MediaKind") == "Live") choices = choices.Append("No EPG").ToArray();
        var boxes = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 2, 0, 4) };
        panel.Children.Add(boxes);
        // Each box's Tag is its index, the reason code PanelReportTools sends for it.
        var fields = choices.Select((choice, index) => { var box = new CheckBox { Content = choice, Tag = index, Margin = new Thickness(0, 1, 8, 1), Foreground = Brush("#F8F3E8"), Style = null }; boxes.Children.Add(box); return box; }).ToArray();
        panel.Children.Add(Text("NOTES (OPTIONAL)", 14, "#FFFFFF", true));
        var notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 600, Height = 66, Padding = new Thickness(8, 4, 8, 4), Background = Brush("#0B1018"), Foreground = Brush("#FAFCFF"), CaretBrush = Brush("#FFD978"), VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        AutomationProperties.SetName(notes, "Report notes");
        panel.Children.Add(notes);
        var status = Text("Choose at least one issue to save.", 13, "#F4DFB2", false);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        var save = CatalogButton("Save report…");
        save.MinHeight = 38;
        save.IsEnabled = false;
        panel.Children.Add(save);
        // Save stays enabled exactly while at least one box is checked.
        foreach (var field in fields) { field.Checked += (_, _) => save.IsEnabled = fields.Any(x => x.IsChecked == true); field.Unchecked += (_, _) => save.IsEnabled = fields.Any(x => x.IsChecked == true); }
        save.Click += (_, _) =>
        {
            var done = fields.Where(x => x.IsChecked == true).Select(x => x.Content.ToString()).ToArray(); var details = notes.Text.Trim();
            if (done.Length == 0) return; if (details.Length > 600) { status.Text = "Add at most 600 characters of notes."; return; }
            // Cancelling the file dialog leaves the form editable and unchanged.
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save diagnostic report", Filter = "Text report (*.txt)|*.txt", FileName = ReportName("source", caption: title), DefaultExt = ".txt", AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(window) != true) return;
            var path = dialog.FileName; var writing = "Saving report…"; var failed = "Could not save the report."; var saved = "Report saved.";
            notes.IsReadOnly = true; save.IsEnabled = false; status.Text = writing;
            CancellationTokenRegistration reg = default;
            if (pageRequest != null) reg = pageRequest.Token.Register(() => WriteDiagnosticMarker("REPORT_CANCELLED"));
            // The file is written off the UI thread; each status update goes through the
            // dispatcher and is skipped once the surface's token is cancelled. After a success,
            // the notes stay read-only and Save stays disabled. An IO or access failure logs the
            // error and unlocks the form.
            _ = Task.Run(() =>
            {
                try { if (token.IsCancellationRequested) return; File.WriteAllText(path, ReportText(account, title, kind, "Source analysis", route, "SOURCE_ONLY", null, done, details)); window.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) status.Text = saved; }); }
                catch (IOException e) { WriteReportFailure("source_v1", e); window.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) { notes.IsReadOnly = false; save.IsEnabled = fields.Any(x => x.IsChecked == true); status.Text = failed; } }); }
                catch (UnauthorizedAccessException e) { WriteReportFailure("source_v1", e); window.Dispatcher.Invoke(() => { if (!token.IsCancellationRequested) { notes.IsReadOnly = false; save.IsEnabled = fields.Any(x => x.IsChecked == true); status.Text = failed; } }); }
            });
        };
        // Provider tools are added after the save button and share the same boxes, notes and
        // token.
        if (interactive) PanelReportTools(panel, tile, account, accountId, remote, sectionKind, fields, notes, token);
        // Focuses the first unchecked box, or Save when all are checked; if focusing the box
        // fails, Save is focused instead.
        panel.Loaded += (_, _) => { var first = (Control)boxes.Children.OfType<CheckBox>().FirstOrDefault(x => !x.IsChecked.GetValueOrDefault()) ?? save; (first.IsFocused ? first : first.Focus() ? first : save).Focus(); };
    }
    (SectionDirectory Dir, LiveLogin Login)? PortalDirectory(string id, object cfg)
    {
        // No portal directory is returned while a relay is active or for a non-Stalker account. A
        // cached session is reused unless its portal or mac changed or its gateway closed. A new
        // gateway is disposed when the relay traffic lifetime ends, or earlier through
        // RemovePortal.
        if (RelayHost.Core != null || !StalkerPortal.IsMarker(Txt(cfg, "M3uUrl"))) return null;
        var portal = Txt(cfg, "ServerUrl"); var mac = Txt(cfg, "Username");
        if (!portals.TryGetValue(id, out var session) || session.Portal != portal || session.Mac != mac || session.Gateway.Closed)
        {
            RemovePortal(id);
            var gateway = new StalkerGateway(portal, mac, null);
            // Hashing the id with portal and mac keeps each combination's directory cache
            // separate.
            var scope = FavoriteShelf.Hash(string.Join("\n", "stalker", id, portal, mac));
            var directory = new SectionDirectory(BoxSource.ResolveRoot(), scope, gateway.Read);
            var registration = RelayHost.TrafficLifetime.Register(gateway.Dispose);
            portals[id] = session = new PortalSession(portal, mac, gateway, directory, registration);
        }
        return (session.Dir, session.Gateway.Login);
    }
    /// <summary>
    /// Drops the session for the id and disposes its lifetime registration before its gateway; an
    /// unknown id does nothing.
    /// </summary>
    static void RemovePortal(string id) { if (portals.Remove(id, out var old)) { old.Registration.Dispose(); old.Gateway.Dispose(); } }
    static long TreeBytes(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        // Reparse points are skipped so linked folders are not followed, and inaccessible entries
        // are ignored.
        var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        long total = 0;
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*", enumeration))
            try { total += file.Length; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return total;
    }
}
