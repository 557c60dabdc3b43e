/*
 * Drives a scripted smoke pass over the shell UI: it clicks through the home footer, VPN shortcut,
 * settings tabs, the home column shortcuts and one playlist hub, and throws an exception with a
 * short message at the first route, layout or persistence check that fails. Before Home reads
 * anything, fixture listings are written into FeedStore, and fixture profiles, a cold section
 * directory and a loopback login stand in for real providers. The steps share the navigation trail
 * (trail.Now), the live options object and proofFolders, which is set only while CheckColdFolders
 * runs. Order matters because each click leaves the shell on the page the next check reads. The
 * helpers at the end count logged tune openings, mark viewing history, check the inline resume
 * prompt and send Return keys to episode rows.
 */
using System.Globalization;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
namespace PrilaTra;
internal sealed partial class Skin
{
    /// <summary>
    /// Runs every shell route check in sequence and saves proof images along the way; the first
    /// failure ends the run with an exception naming what broke.
    /// </summary>
    private async System.Threading.Tasks.Task CheckShellRoutes()
    {
        // The footer must be visible, with Back and Refresh enabled, before anything is clicked.
        if (!home.Footer.IsVisible || !home.FooterBack.IsEnabled || !home.FooterRefresh.IsEnabled) throw new("Home navigation footer");
        // Single throws unless exactly one quick-action button has the tag "vpn".
        var vpn = home.QuickActions.Children.OfType<System.Windows.Controls.Button>().Single(b => Equals(b.Tag, "vpn"));
        // Status 1 must set the attached connected flag and show the "VPN · ON" label somewhere in
        // the shortcut's logical tree; status 0 must clear the flag.
        home.VpnStatus(1);
        if (!Home.GetIsVpnConnected(vpn) || Logical(vpn).OfType<System.Windows.Controls.TextBlock>().All(t => t.Text != "VPN · ON")) throw new("Connected VPN must be marked on the home shortcut");
        home.VpnStatus(0);
        if (Home.GetIsVpnConnected(vpn)) throw new("VPN must clear when disconnected");
        UpdateRelayBadge();
        var g = home.NetworkGlyph.Data.Bounds;
        // The glyph's horizontal centre must be 12 to within 0.01, e.g. Left 4 and Width 16 give 4
        // + 8 = 12, and the badge must be square.
        if (Math.Abs(g.Left + g.Width / 2 - 12) > .01 || home.NetworkBadge.Width != home.NetworkBadge.Height) throw new("Network icon is not centered");
        CheckParentScreen();
        // Before Home reads the store, seed it with fixture listings.
        var proofRoot = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
        // Seeds every Box Office tab plus the "this" Match Day key. The fetch callback returns
        // fixture rows: twelve posters, the first titled "UI fixture", which later fills the 2×6
        // poster wall. Match Day gets two matches dated today, one PL and one PD; the first also
        // carries "UI fixture", which the feed render check looks for.
        foreach (var (kind, key) in Metadata.BoxTabs.Select(t => ("boxoffice", t.Item1)).Append(("matchday", "this")))
            await FeedStore.Fetch(proofRoot, kind, key, DateTime.Today, true, _ =>
                Task.FromResult(kind == "boxoffice"
                    ? Enumerable.Range(0, 12).Select(i => new Listing(i == 0 ? "UI fixture" : "Poster " + i, "Example data", "Isolated smoke test", "", "", "", "", 0, "", "", "", "", "", "", "", "")).ToList()
                    : [new Listing("Fixture match", "", "", "", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "", "", 0, "PL", "England", "UI fixture", "Test opposition", "13:30", "TIMED", "", ""),
                       new Listing("Other match", "", "", "", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "", "", 0, "PD", "Spain", "Alternate fixture", "Madrid fixture", "16:00", "TIMED", "", "")]));
        home.RestartFixtureHero();
        // Polls up to 120 × 50 ms, about six seconds, for the hero slider to pick up the seeded
        // feed.
        for (var i = 0; i < 120 && home.FeatureTitle.Text != "UI fixture"; i++) await Task.Delay(50);
        if (home.FeatureTitle.Text != "UI fixture" || !home.OpenHero.IsVisible) throw new("Box Office slider did not read the shared feed");
        // Click runs synchronously, so trail.Now already shows the detail page when it is read.
        Click(home.OpenHero); if (trail.Now.Page != "detail") throw new("Featured title did not open");
        Click(NamedButton("Back"));
        // Seven profiles: ids 1–3 are XTREAM and 4–7 are M3U.
        var profiles = Enumerable.Range(1, 7).Select(id => new Profile("fixture-" + id, "Playlist " + id, id <= 3 ? "XTREAM" : "M3U", false)).ToArray();
        await CheckAccountCards(profiles);
        CheckHomeInputOwnership();
        // After Next only fixture-7 should remain, because a page holds six cards: 7 − 6 = 1.
        Click(home.NextAccounts); window.UpdateLayout(); if (home.Accounts.Children.Count != 1 || !home.VerifyRows("fixture-7")) throw new("Next six");
        Click(home.PrevAccounts); RefreshHome(true);
        // RefreshHome(true) rebuilds the body first; neither a visible Manage button nor a
        // PLAYLISTS heading may appear.
        if (Logical(home.Body).OfType<System.Windows.Controls.Button>().Any(b => b.IsVisible && b.Content?.ToString() == "Manage") || Logical(home.Body).OfType<System.Windows.Controls.TextBlock>().Any(t => t.IsVisible && t.Text == "PLAYLISTS")) throw new("Unexpected playlist heading");
        ProofImage("01-home", true);
        Click(home.FooterSettings);
        // The property pattern requires both the settings page and its setup tab.
        if (trail.Now is not { Page: "settings", Tab: "setup" } || !home.Deck.IsVisible) throw new("Settings route");
        if (home.Header.IsVisible || !home.Footer.IsVisible || !NamedButton("Close settings").IsVisible) throw new("Settings chrome");
        var removedSetup = new[] { "Sample playlist sources", "Device interface", "Settings & options language", "Hide Playlist", "Delete Playlist" };
        if (Logical(home.Deck).OfType<System.Windows.Controls.Button>().Any(b => removedSetup.Contains(System.Windows.Automation.AutomationProperties.GetName(b)))) throw new("Removed Setup controls returned");
        Click(NamedButton("Clock format"));
        if (!NamedButton("12-hour").IsVisible || !NamedButton("24-hour").IsVisible) throw new("Clock format choices unavailable");
        // Picks the format opposite the saved one, checks that Options.Read reflects the switch,
        // then restores the original value and persists it, so the run leaves the clock setting as
        // it found it.
        var observedClock = options.Clock24;
        Click(NamedButton(observedClock ? "12-hour" : "24-hour"));
        if (Options.Read().Clock24 == observedClock) throw new("Clock choice did not persist");
        options.Clock24 = observedClock; Persist();
        // Back from the clock choice must stay inside Setup and not leave settings.
        Click(home.FooterBack);
        if (trail.Now is not { Page: "settings", Tab: "setup" }) throw new("Clock choice Back lost Setup");
        ProofImage("02-setup", false);
        Click(NamedButton("Add playlist"));
        var protocol = Logical(home.Deck).OfType<System.Windows.Controls.ComboBox>().Single();
        // The new playlist form opens with the first of exactly three protocols selected; indexes
        // 1 and 2 must be Xtream and Stalker / MAG.
        if (trail.Now.Page != "accountform" || protocol.SelectedIndex != 0 || protocol.Items.Count != 3) throw new("Playlist protocol choices");
        protocol.SelectedIndex = 1; if (protocol.SelectedItem?.ToString() != "Xtream") throw new("Xtream setup");
        protocol.SelectedIndex = 2; if (protocol.SelectedItem?.ToString() != "Stalker / MAG") throw new("Portal setup");
        Click(home.FooterBack);
        Click(NamedButton("Subtitle"));
        var observedSubtitle = options.Subtitle;
        Click(NamedButton("Subtitle Text Size"));
        // Clicking the size control must change the saved size at once; the observed settings are
        // written back after the proof image.
        if (Options.Read().Subtitle.Size == observedSubtitle.Size) throw new("Subtitle setting persistence");
        ProofImage("02-subtitles", false);
        options.Subtitle = observedSubtitle; Persist();
        // Every section must keep the deck visible. The last one opened is Account & Legal, so the
        // checks that follow read its content.
        foreach (var name in new[] { "Parental Control", "Category", "Favorite", "App Faster", "Clear Cache", "VPN", "Account & Legal" })
        {
            Click(NamedButton(name)); window.UpdateLayout();
            if (!home.Deck.IsVisible) throw new("Settings section " + name);
        }
        if (!NamedButton("MAC Address").IsVisible || !NamedButton("Terms of Use").IsVisible) throw new("Account and legal content");
        if (!NamedButton("Open device access website").IsVisible || !NamedButton("Play sample video").IsVisible) throw new("Direct device website or sample unavailable");
        Click(NamedButton("Setup Transfer")); if (trail.Now.Page != "account-transfer") throw new("Transfer dialog");
        // GoBack leaves the transfer dialog and returns to Account & Legal, which must not list
        // playlists.
        GoBack();
        if (Logical(home.Deck).OfType<System.Windows.Controls.Button>().Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == "+  Add playlist") || Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "Saved playlists")) throw new("Account and legal must not list playlists");
        Click(NamedButton("Setup")); Click(NamedButton("Add playlist")); if (trail.Now.Page != "accountform") throw new("Setup account editor route");
        Click(home.FooterBack);
        if (trail.Now.Tab != "setup") throw new("Setup account back");
        ProofImage("02-settings", false);
        Click(NamedButton("Close settings"));
        // Each home shortcut key and the page it must open: recent and favorites share
        // collections, and vpn lands inside settings.
        foreach (var (key, page) in new[] { ("recent", "collections"), ("favorites", "collections"), ("boxoffice", "boxoffice"), ("matchday", "matchday"), ("vpn", "settings") })
        {
            Click(home.QuickActions.Children.OfType<System.Windows.Controls.Button>().Single(x => Equals(x.Tag, key)));
            if (trail.Now.Page != page || !home.Deck.IsVisible || !home.Footer.IsVisible || !home.FooterBack.IsEnabled || !home.FooterSettings.IsVisible || !home.FooterRefresh.IsVisible) throw new("Home column navigation footer " + key);
            // For collections the tab must equal the shortcut key, so recent and favorites cannot
            // open each other's lists.
            if (page == "collections" && trail.Now.Tab != key) throw new("Wrong saved collection");
            if (key == "recent") await CheckRecentWallProof();
            if (key == "vpn")
            {
                if (trail.Now.Tab != "vpn" || !NamedButton("Server location").IsVisible || !NamedButton("Connection console").IsVisible) throw new("VPN shortcut missed Android panel");
                await CheckVpnPanel();
                Click(NamedButton("Connect"));
                // With no relay running, Connect must leave RelayHost.Core null, keep Connect
                // visible and keep Speed test disabled.
                if (RelayHost.Core != null || !NamedButton("Connect").IsVisible || NamedButton("Speed test").IsEnabled) throw new("An offline UI fixture must not advertise a connected route.");
            }
            if (page is "boxoffice" or "matchday")
            {
                var read = false;
                // Polls up to 50 × 50 ms, 2.5 seconds, for the seeded "UI fixture" text to render
                // in either feed page.
                for (var i = 0; i < 50 && !read; i++) { await Task.Delay(50); window.UpdateLayout(); read = Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "UI fixture"); }
                if (!read) throw new("Feed did not render: " + page);
            }
            if (page == "boxoffice")
            {
                var wallGrid = Logical(home.Deck).OfType<System.Windows.Controls.Primitives.UniformGrid>().ToArray();
                var wall = wallGrid.Single(g => g.Rows == 2 && g.Columns == 6);
                var tabs = wallGrid.Single(g => g.Columns == 7);
                // The tab row must start at or below the wall's bottom, with 1 px of slack: a wall
                // at Y 100 with height 300 needs tabs at Y 399 or lower.
                if (wall.Children.Count != 12 || tabs.Children.Count != 7 || home.Header.IsVisible || !home.Footer.IsVisible || tabs.TranslatePoint(new(), home).Y < wall.TranslatePoint(new(), home).Y + wall.ActualHeight - 1) throw new("Poster wall and bottom tabs layout");
                Click(NamedButton("Trending now"));
                // Waits up to three seconds without throwing itself; the checks after it fail if
                // the poster never renders.
                for (var i = 0; i < 60 && !Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "UI fixture"); i++) await Task.Delay(50);
                if (NamedButton("Back").ActualWidth < 88 || NamedButton("Back").Opacity < 1) throw new("Box Office Back is not legible");
                Click(NamedButton("UI fixture"));
                if (Logical(home.Deck).OfType<System.Windows.Controls.Button>().Any(b => (b.Content?.ToString()?.Contains("in this playlist") ?? false))) throw new("Unexpected playlist search");
                if (trail.Now.Page != "detail") throw new("Poster detail");
                Click(NamedButton("Back"));
                // Returning from a poster must keep the Trending tab that was selected before it
                // was opened.
                if (trail.Now.Page != "boxoffice" || trail.Now.Tab != "trending") throw new("Poster tab was lost");
            }
            if (page == "matchday")
            {
                Click(NamedButton("Primera División")); if (!Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "Alternate fixture")) throw new("League switching");
                // Uses tomorrow when MatchGuide.Monday returns today itself and yesterday
                // otherwise; both fixtures are dated today, so the other day must show "No
                // matches".
                var other = MatchGuide.Monday(DateTime.Today) == DateTime.Today ? DateTime.Today.AddDays(1) : DateTime.Today.AddDays(-1);
                Click(NamedButton(other.ToString("dddd dd MMM", CultureInfo.InvariantCulture))); if (!Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text.StartsWith("No matches"))) throw new("Day switching");
                // Restores today and Premier League so later visits start from the default view.
                Click(NamedButton(DateTime.Today.ToString("dddd dd MMM", CultureInfo.InvariantCulture)));
                Click(NamedButton("Premier League"));
            }
            window.UpdateLayout();
            ProofImage("column-" + key, false);
            // Settings closes with Close settings, the feed pages use their own Back button, and
            // the other pages use the footer Back; each must land on home.
            Click(key == "vpn" ? NamedButton("Close settings") : page is "boxoffice" or "matchday" ? NamedButton("Back") : home.FooterBack);
            if (trail.Now.Page != "home") throw new("Home column Back " + key);
        }
        Click(home.Accounts.Children.OfType<System.Windows.Controls.Button>().Single(b => Equals(b.Tag, "8f2c433fe7f445fb8962af6d04458576")));
        // A playlist route carries the account id and an empty tab.
        if (trail.Now != new Place("playlist", "8f2c433fe7f445fb8962af6d04458576", "")) throw new("Playlist route");
        window.UpdateLayout();
        // Each section button's bounds are mapped into home coordinates so their positions can be
        // compared.
        var positions = Sections.Select(s => { var b = NamedButton(s.Item2); return b.TransformToAncestor(home).TransformBounds(new(b.RenderSize)); }).ToArray();
        if (Logical(home.Deck).OfType<System.Windows.Controls.Viewport3D>().Any()) throw new("Hanging or angled card remained");
        // Where's index i points at the previous card, so each card's top must be within 1 px of
        // the first card's top and its left edge no more than 1 px before the previous card's
        // right edge. A previous right of 200 accepts a left of 199.5 and rejects 198.
        if (positions.Skip(1).Where((r, i) => Math.Abs(r.Top - positions[0].Top) > 1 || r.Left < positions[i].Right - 1).Any()) throw new("Five playlist sections are not in one row.");
        // The connector is decorative: it takes no hits, and every trace starts inside its own section card.
        var flow = Logical(home.Deck).OfType<GatewayFlow>().Single();
        // Rewire rebuilds Traces from the current layout before they are read.
        flow.Rewire();
        // The number of distinct ports must equal the number of sections, so every card has a
        // trace.
        if (flow.IsHitTestVisible || flow.Traces.Select(x => x.Port).Distinct().Count() != Sections.Length) throw new("Missing playlist power ports");
        foreach (var path in flow.Traces)
        {
            var card = NamedButton(Sections[path.Port].Item2);
            var target = card.TransformToVisual(flow).TransformBounds(new(card.RenderSize));
            if (!target.Contains(new System.Windows.Point(path.Start.X, path.Start.Y))) throw new("Unattached gateway path");
        }
        ProofImage("03-playlist", false);
        await CheckColdFolders();
        Click(NamedButton("AI CHECK"));
        if (trail.Now.Page != "check" || !NamedButton("Test again").IsVisible || !Logical(home.Deck).OfType<System.Windows.Controls.TextBlock>().Any(t => t.IsVisible && t.Text == "LIVE TEST") || Logical(home.Deck).OfType<System.Windows.Controls.Button>().Any(x => x.IsVisible && System.Windows.Automation.AutomationProperties.GetName(x) == "LIVE TV")) throw new("Playlist hub diagnostic panel");
        ProofImage("03-checking", false);
        CheckCompletedPlaylistReport("8f2c433fe7f445fb8962af6d04458576");
        // Two Backs go from the check page to the playlist hub and then to home.
        Click(home.FooterBack);
        Click(home.FooterBack);
        if (trail.Now.Page != "home") throw new("Back stack");
    }
    /// <summary>
    /// The cold folder step of CheckShellRoutes: the seed playlist's Live section opened with
    /// nothing saved for its provider, so its folders and titles come from the provider alone.
    /// FixtureSource (Skin.SourceCheck.cs) answers as that provider, through the proof directory
    /// ProviderFor hands out to the smoke run.
    /// </summary>
    async Task CheckColdFolders()
    {
        // The fixture source gets this Skin as its owner before its Fetch is handed to the
        // directory.
        var source = new FixtureSource { owner = this };
        // A scope of its own on every run keeps the directory cold: no saved list answers first.
        var directory = new SectionDirectory(RelayHost.SettingsRoot, "cold-folders|" + Guid.NewGuid().ToString("N"), source.Fetch);
        // The login points at loopback with fixed proof credentials; the finally block clears the
        // pair even when a check throws, so later steps never see it.
        proofFolders = (directory, new LiveLogin(new Uri("http://127.0.0.1/"), "proof", "proof"));
        try
        {
            Browse("live", PlaylistPreset.SeedId);
            var first = new TitleProbe { want = "First title", source = source };
            // The provider read is asynchronous: up to about six seconds, as the hero check waits.
            for (var i = 0; i < 120 && !first.Shown(); i++) await Task.Delay(50);
            // Re-checked after the loop because the loop also ends on timeout.
            if (!first.Shown()) throw new Exception("Cold live folders did not list the provider's titles");
            Click(home.FooterBack);
            if (trail.Now.Page != "playlist") throw new Exception("Back from the cold folders did not return to the playlist");
        }
        finally { proofFolders = null; }
    }
    /// <summary>
    /// Counts the OPEN stage lines that the live playback log holds for the current tune session. A
    /// missing log counts as zero.
    /// </summary>
    private int FixtureTuneCount()
    {
        var log = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs", "live-playback.log");
        // The spaces around the session id and stage keep one session id from matching the start
        // of a longer one.
        return File.Exists(log) ? File.ReadLines(log).Count(s => s.Contains("session=" + tuneSession + " ") && s.Contains(" stage=OPEN ")) : 0;
    }
    private void FixtureMark(Tile tile, long time)
    {
        // Resets the item's progress with StartOver, then records the given position through
        // ViewingHistory.RecordPosition, called by reflection with a fixed 14000 and the current
        // UTC time.
        var history = HistoryLibrary(Selected);
        VodProgress.StartOver(history, tile.Item);
        tile.Item.GetType().Assembly.GetType("PrilaTra.Core.ViewingHistory")!.GetMethod("RecordPosition")!.Invoke(null, [history, tile.Item, time, 14000L, DateTime.UtcNow]);
    }
    /// <summary>
    /// Throws unless the resume grid is visible, the close prompt exists, the trail is at the
    /// expected place on a visible home, no player or tune is active, the tune count and owned
    /// window count match, the sidebar is hidden, and a Resume button shows the given position.
    /// </summary>
    private void CheckPendingVod(Place where, long ms, int attempts, int windows)
    {
        window.UpdateLayout();
        if (Logical(home.Layout).OfType<System.Windows.Controls.Grid>().SingleOrDefault(g => System.Windows.Automation.AutomationProperties.GetName(g) == "GALRETO resume")?.IsVisible != true
            || closeVodPrompt == null || trail.Now != where || !onHome || !home.IsVisible || fromPlayer || NativeVideoFullscreen || activeTune != null || FixtureTuneCount() != attempts || (window.FindName("Sidebar") as System.Windows.FrameworkElement)?.IsVisible == true || window.OwnedWindows.Count != windows || !NamedButton("Resume at " + VodProgress.Clock(ms)).IsVisible)
            throw new("Resume must be inline, above GALRETO, before the first tune; the stock library must remain hidden.");
    }
    private static void EpisodeEnter(System.Windows.Controls.ListBoxItem row, bool press)
    {
        // Builds a Return key event for the row's presentation source, routed as preview down or
        // preview up depending on press.
        var e = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, System.Windows.PresentationSource.FromVisual(row), Environment.TickCount, System.Windows.Input.Key.Return) { RoutedEvent = press ? System.Windows.Input.Keyboard.PreviewKeyDownEvent : System.Windows.Input.Keyboard.PreviewKeyUpEvent };
        row.RaiseEvent(e);
        // The row must handle the key itself; an unhandled event would travel on to the host.
        if (!e.Handled) throw new("Episode Select escaped to the stock host");
    }
}
