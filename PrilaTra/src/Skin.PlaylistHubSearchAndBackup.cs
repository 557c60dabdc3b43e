/*
 * Builds the playlist hub page and handles search, opening search results, a home-card self-check,
 * storage clearing and password-protected backups. Hub turns each visible section into a card; its
 * local functions share the card list, the strip and a queued flag so that hover, focus and
 * relayout all act on the same cards. Search access is checked in layers: SearchAccount,
 * SearchSection, the visibility filter and channel locks combine in SearchAllowed, and
 * OpenSearchHit checks again before it opens anything. ReadSearchInventory reads each section from
 * a plain playlist export first, then from the provider directory, then from saved rows.
 * Maintenance clears both the relay settings store and the host store when a relay core is
 * present, and CaptureBackup supplies the data for the backup page's save action.
 */
using LibVLCSharp.Shared;
namespace PrilaTra;

sealed partial class Skin
{
    /// <summary>
    /// With checking set, the method returns the check panel and builds nothing else; it relies on
    /// pageRequest already existing. Every local function below captures the same root, strip,
    /// cards, flow and queued variables, so the state stays alive for as long as the hub's handlers
    /// do.
    /// </summary>
    System.Windows.Controls.Grid Hub(string id, bool checking = false)
    {
        if (checking) return CheckPanel(id, pageRequest!.Token);
        var root = new System.Windows.Controls.Grid { Background = System.Windows.Media.Brushes.Black };
        root.ClipToBounds = true;
        var cards = new System.Collections.Generic.List<System.Windows.Controls.Grid>();
        var flow = new GatewayFlow(cards, options.Lite); root.Children.Add(flow);
        var name = Caption(NameOf(id), 29, "#FFF5F6", true); name.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        var heading = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(24,15,24,0) };
        // Turning off hit testing lets pointer events pass through the heading to the cards laid
        // out beneath it.
        heading.IsHitTestVisible = false;
        heading.Children.Add(Caption("PLAYLIST", 11, "#E295AC", true));
        heading.Children.Add(name); root.Children.Add(heading);
        // Only sections this playlist does not hide (SearchSection reads the same hidden list)
        // become cards. If every section is hidden, the hub shows a notice and returns before the
        // strip, the card handlers or the layout hooks exist.
        var items = Sections.Where(entry => SearchSection(id, entry.Key)).ToArray();
        if (items.Length == 0) { var none = Text("All playlist sections are hidden in Settings.", 15, "#F3EDEE", false); none.VerticalAlignment = System.Windows.VerticalAlignment.Center; none.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; root.Children.Add(none); return root; }
        // A single row with one column per visible section gives every card the same width; for
        // example, four visible sections make four equal columns.
        var strip = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = items.Length, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(strip, "Playlist sections"); root.Children.Add(strip);
        // index is the section's position in the full Sections array, not its slot among the
        // visible ones, so each section keeps its own icon when others are hidden. If Sections[0]
        // is hidden, slot 0 holds Sections[1] and uses hubPaths[1].
        for (var slot = 0; slot < items.Length; ++slot) { var entry = items[slot]; var index = System.Array.FindIndex(Sections, candidate => candidate.Key == entry.Key);
            // Cards are added here and their buttons go into the strip in the same order, so
            // cards.IndexOf(card) is also the button's position in strip.Children; every local
            // function below relies on that.
            var card = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(3,3,3,3) }; cards.Add(card);
            var plate = new HorizontalRailBorder { BorderBrush = Brush("#775160"), Background = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#231B25")!, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C0B10")!, 90) }; card.Children.Add(plate);
            var identity = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(2,3,2,3) }; card.Children.Add(identity);
            var icon = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(hubPaths[index]), Stroke = Brush("#F2C1D1"), StrokeThickness = 2.6, Stretch = System.Windows.Media.Stretch.Uniform,
                Height = 31, Width = 43, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0,0,0,11) };
            identity.Children.Add(icon);
            // The title size is 1.4% of the home width, clamped to between 12 and 20. A width of
            // 1000 gives 14, and 2000 gives 28, which is clamped to 20. The size is read once,
            // when the hub is built.
            var title = Caption(entry.Value, Math.Clamp(home.ActualWidth * 0.014, 12, 20), "#FFFFFF", true); title.TextAlignment = System.Windows.TextAlignment.Center; title.TextWrapping = System.Windows.TextWrapping.Wrap; identity.Children.Add(title);
            // The strip holds the button rather than the card, so every mouse and focus event
            // below comes from the button and is applied to its card.
            var button = FeatureButton(entry.Value, "RailCard", () => Section(entry.Key), card);
            strip.Children.Add(button); button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.MouseEnter += (_, _) => { BringCardToFront(card); RevealOnHover(card); };
            button.MouseLeave += (_, _) => HeroLeave(card);
            // Keyboard focus raises the card the same way hovering does, so each card can be
            // reached and raised without a mouse.
            button.GotKeyboardFocus += (_, _) => { BringCardToFront(card); RaiseCard(card); };
            button.LostKeyboardFocus += (_, _) => LowerCard(card);
        }
        // SizeChanged and Loaded both feed QueueLayout, and the shared queued flag merges them
        // into one pending relayout.
        var queued = false; root.SizeChanged += (_, _) => QueueLayout(); root.Loaded += (_, _) => QueueLayout(); return root;

        // Browse checks access and switches to this playlist before it opens the section.
        void Section(string key) => Browse(key, id);
        void BringCardToFront(System.Windows.Controls.Grid card)
        {
            // The strip holds each card's button at the card's own index.
            foreach (System.Windows.UIElement other in strip.Children) System.Windows.Controls.Panel.SetZIndex(other, 0);
            System.Windows.Controls.Panel.SetZIndex(strip.Children[cards.IndexOf(card)], 1);
        }
        void RevealOnHover(System.Windows.Controls.Grid card) => RaiseCard(card);
        void HeroLeave(System.Windows.Controls.Grid card)
        {
            // A card that still holds keyboard focus stays raised when the mouse leaves it.
            if (!strip.Children[cards.IndexOf(card)].IsKeyboardFocusWithin) LowerCard(card);
        }
        void RaiseCard(System.Windows.Controls.Grid card)
        {
            // A scale of 1.06 about the centre makes a 200-pixel card 212 pixels wide, so it grows
            // by 6 pixels on each side.
            Lift(card, 1.06);
            flow.Light(cards.IndexOf(card));
        }
        void LowerCard(System.Windows.Controls.Grid card)
        {
            // A card still under the mouse stays raised when it loses keyboard focus.
            if (strip.Children[cards.IndexOf(card)].IsMouseOver) return;
            Lift(card, 1);
            // The wires stay lit for a card that still has keyboard focus, if any.
            var focused = -1;
            // If more than one slot reports focus within, the last one found wins; -1 means none,
            // and that value is passed to Light.
            for (var slot = 0; slot < strip.Children.Count; slot++) if (strip.Children[slot].IsKeyboardFocusWithin) focused = slot;
            flow.Light(focused);
        }
        void Lift(System.Windows.Controls.Grid card, double scale)
        {
            // The scale transform is created the first time it is needed and reused afterwards,
            // with its origin at the card's centre.
            if (card.RenderTransform is not System.Windows.Media.ScaleTransform size)
            {
                card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                card.RenderTransform = size = new System.Windows.Media.ScaleTransform();
            }
            // Lite mode sets the size at once; otherwise the card eases there.
            var ease = options.Lite ? null : new System.Windows.Media.Animation.DoubleAnimation(scale, TimeSpan.FromMilliseconds(140));
            // Passing a null animation to BeginAnimation removes any scale animation still
            // running, so the direct assignment below takes effect. Otherwise the animation eases
            // from the current value to the target.
            size.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, ease);
            size.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, ease);
            if (ease == null) size.ScaleX = size.ScaleY = scale;
        }
        void QueueLayout()
        {
            // Size events arriving together give one relayout, after the pending layout pass.
            if (queued) return;
            queued = true;
            root.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                queued = false;
                // queued is reset before this size check, so a later size change can queue again
                // even when this pass skips an unsized or collapsed hub.
                if (root.ActualWidth < 1 || root.ActualHeight < 1) return;
                // Cards take 40% of the hub's height, between 150 and 320 pixels, and the wires
                // are measured again against the laid-out cards.
                var height = Math.Clamp(root.ActualHeight * 0.4, 150, 320);
                foreach (var card in cards) card.Height = height;
                // Forcing a layout pass here means Rewire measures the cards at their new height,
                // not the previous one.
                root.UpdateLayout();
                flow.Rewire();
            }));
        }
    }

    /// <summary>
    /// Only the selected playlist can be searched, and only if it is not restricted or hidden. A
    /// locked playlist counts only once it has been unlocked, or when no PIN is set.
    /// </summary>
    bool SearchAccount(string id) => id == Selected && !KnownRestricted(id) && !options.HiddenProfiles.Contains(id) && (!options.Locked.Contains(id) || unlocked.Contains(id) || options.PinHash.Length == 0);
    /// <summary>
    /// A playlist with no hidden list allows every section. The match ignores case, so a hidden
    /// entry "Live" also hides "live".
    /// </summary>
    bool SearchSection(string id, string section) => !options.Hidden.TryGetValue(id, out var hidden) || !hidden.Contains(section, System.StringComparer.OrdinalIgnoreCase);
    static bool SearchLocked(string id, Tile tile, System.Collections.Generic.IReadOnlySet<string> locks)
    {
        // An empty lock set returns early before any key is built.
        if (locks.Count == 0) return false;
        // A hit is locked by any of three keys: the channel lock key, the playlist id joined to
        // the trimmed upper-case name, or the id joined to the numeric stream id from the tile's
        // Url. Playlist "a" with name " News " gives "a|NEWS".
        if (locks.Contains(ChannelLockKey(id, tile.Item)) || locks.Contains(id + "|" + tile.Name.Trim().ToUpperInvariant())) return true;
        var stream = LiveReturn.NumericId(Txt(tile.Item, "Url"));
        // Without a non-empty numeric id, this third key is never checked.
        return stream is { Length: > 0 } && locks.Contains(id + "|" + stream);
    }
    /// <summary>
    /// Channel locks apply only to live and replay hits; movie and series hits pass on the account,
    /// section and visibility checks alone.
    /// </summary>
    bool SearchAllowed(string id, SearchHit hit) => SearchAccount(id) && SearchSection(id, hit.Section)
        && VisibilityFilter(id)(Txt(hit.Tile.Item, "MediaKind"), hit.Tile.Group)
        && (hit.Section is not ("live" or "replays") || !SearchLocked(id, hit.Tile, options.LockedChannels));

    /// <summary>
    /// The method throws UnauthorizedAccessException when the playlist cannot be searched.
    /// Otherwise it returns the non-empty section slices together with the distinct labels of
    /// anything that could not be read.
    /// </summary>
    async System.Threading.Tasks.Task<SearchInventory> ReadSearchInventory(string id, string requestedSection, Action<string> progress, System.Threading.CancellationToken ct)
    {
        if (!SearchAccount(id)) throw new System.UnauthorizedAccessException();
        var sections = PrilaTra.Core.UiParityPolicy.SearchSections(requestedSection);
        if (sections.Length == 0) return new SearchInventory([], []);
        // The foreground preference stays in place until the method returns, because the using
        // declaration disposes it only then.
        using var foreground = PreferForegroundCatalog();
        var src = ProviderFor(id);
        var setup = Prop(Account(id), "Settings");
        // A plain playlist export is tried only when the account has an M3uUrl setting and
        // proofFolders has no value.
        var export = !proofFolders.HasValue && Txt(setup, "M3uUrl") != "";
        var native = NativeChannel; var original = OriginalRows(id);
        // Parent names are synced for every section, one after another, before any section is
        // read.
        foreach (var section in sections) await SyncParentNames(id, section, src?.Item1, ct);
        var visible = VisibilityFilter(id);
        var route = RelayHost.Gateway?.Origin;
        System.Collections.IEnumerable? plain = null, local = null;
        var slices = new List<SearchSlice>(); var missing = new List<string>();
        // A failed export read records the playlist file as missing and the method carries on.
        // Cancellation and hard refusals are not caught, so they still propagate.
        if (export) try { plain = await RecoverPlain(id, ct); } catch (Exception exc) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(exc)) { missing.Add(L("Playlist file", "فایل فهرست پخش")); }
        // Saved rows are read only when no export was loaded. Without a provider, the method first
        // waits for any library load still running, so the saved rows are complete.
        if (plain == null) { if (src == null && Field(window, "_libraryLoadTask") is System.Threading.Tasks.Task loading && !loading.IsCompleted) await loading.WaitAsync(ct); local = await SavedRows(id, ct); }
        foreach (var section in sections)
        {
            ct.ThrowIfCancellationRequested();
            // A replays request shows no section directly; the live section alone is read and
            // converted, and only while replays is not hidden. Any other request shows each
            // section that is not hidden.
            var replays = requestedSection == "replays" && section == "live" && SearchSection(id, "replays");
            var show = requestedSection != "replays" && SearchSection(id, section);
            if (!show && !replays) continue;
            var caption = SectionLabel(section); progress(caption);
            try
            {
                if (plain != null)
                {
                    var snapshot = await PlainCatalog.IndexFor(plain, section, src?.Item1, visible, false, ct);
                    // The export snapshot is used when it has the section or when there is no
                    // provider. With a provider, a snapshot that lists directory entries also
                    // falls through to the provider read below.
                    if (snapshot.Present || src == null)
                    {
                        // Inside AddSlice, the first non-empty slice of a section is converted and
                        // labelled as replays when the flag is set; the flag is then cleared, so
                        // later slices keep the section's own name.
                        AddSlice(snapshot.Index, ref replays);
                        if (snapshot.Note.Contains("data unavailable", StringComparison.OrdinalIgnoreCase)) missing.Add(caption + " · " + L("folder metadata", "اطلاعات پوشه"));
                        if (snapshot.Directory is not { Count: > 0 } || src == null) continue;
                    }
                }
                if (src != null)
                {
                    // The directory read runs on the thread pool. Its Missing count reports
                    // folders that could not be read, and that count is shown next to the section
                    // caption.
                    var provider = src.Value; var read = await Task.Run(() => BrowseSectionDirectory(provider, id, section, visible, ct), ct);
                    if (read.Missing > 0) missing.Add(caption + " (" + read.Missing + " " + L("folders", "پوشه") + ")");
                    AddSlice(await Task.Run(() => BrowseSectionAssets(id, section, read, native, original, ct: ct), ct), ref replays);
                }
                else if (local != null)
                    AddSlice(await Task.Run(() => SectionIndex(local, id, visible, section, native, original), ct), ref replays);
                else missing.Add(caption);
            }
            catch (Exception exc) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(exc)) { missing.Add(caption); if (local != null) AddSlice(await Task.Run(() => SectionIndex(local, id, visible, section, native, original), ct), ref replays); }
            void AddSlice(Index catalog, ref bool replays)
            {
                // Empty catalogs are dropped, so the inventory never holds an empty slice.
                if (replays) catalog = ReplayBrowseIndex(catalog);
                if (!IndexEmpty(catalog)) { slices.Add(new SearchSlice(replays ? "replays" : section, catalog)); replays = false; }
            }
        }
        // Distinct removes repeated labels, for example a caption added by both an export note and
        // a failed read.
        ct.ThrowIfCancellationRequested(); return new SearchInventory(slices, missing.Distinct().ToList());
    }
    /// <summary>
    /// Section keys not listed here are shown as the raw key.
    /// </summary>
    string SectionLabel(string section) => section switch { "movies" => L("Movies", "فیلم‌ها"), "series" => L("Series", "سریال‌ها"), "live" => L("Live TV", "پخش زنده"), "replays" => L("Replays", "بازپخش"), "favorites" => L("Favorites", "علاقه‌مندی‌ها"), "recent" => L("Recently played", "اخیراً پخش‌شده"), _ => section };

    async System.Threading.Tasks.Task OpenSearchHit(string id, SearchHit hit, LivePane? preview, System.Threading.CancellationToken page)
    {
        // The permission check runs again when a hit is opened, so a hit that appeared earlier
        // opens only if it is still allowed and the page has not been cancelled.
        if (page.IsCancellationRequested || !SearchAllowed(id, hit)) return;
        CloseSourceSurface();
        // A favourite source opens through its own path and skips the section-specific handling.
        if (TryFavoriteSource(id, hit.Tile)) return;
        switch (hit.Section)
        {
            case "replays":
                OpenReplayProgrammes(hit.Tile, id); break;
            case "movies":
                OpenVod(id, false, hit.Tile, null, [hit.Tile], null); break;
            // A series hit with no series key that is not a placeholder opens as saved video on
            // demand. Every other series hit is looked up in Shows, and episodes stays null when
            // the key is not found.
            case "series" when hit.Tile.SeriesKey == "" && !hit.Tile.Placeholder:
                await OpenSavedVod(id, hit.Tile, null, page); break;
            case "series":
                var shows = hit.Source.Shows; shows.TryGetValue(hit.Tile.SeriesKey, out var episodes);
                OpenVod(id, true, hit.Tile, episodes, null, hit.Episode); break;
            case "live" when preview != null:
                preview.Select(hit.Tile); break;
            case "live":
                // Without a preview pane, a live hit becomes a one-item play order and starts at
                // once.
                playOrder = [hit.Tile]; playIndex = 0; PlayTile(hit.Tile); break;
        }
    }

    async System.Threading.Tasks.Task CheckAccountCards(Profile[] sample)
    {
        // Port 0 lets the system pick a free loopback port, and every account card is then routed
        // to that local fixture.
        using var fixture = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); fixture.Start();
        var origin = new Uri("http://127.0.0.1:" + ((System.Net.IPEndPoint)fixture.LocalEndpoint).Port + "/");
        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The fixture read starts before the cards are filled, so the first request is already
        // being awaited. The 10-second token bounds both this read and the polling below.
        var saved = home.AccountRoute; var incoming = ReadFixtureRequest(fixture, timeout.Token);
        try
        {
            home.AccountRoute = id => PlaylistStatusRoute.Resolve(id, null, null, () => new LiveLogin(origin, id, id));
            home.Fill(sample, [], null); await incoming;
            var want = new (string Stripe, string Text)[] { ("#FF3EE57B", "Expires: 2099-11-08"), ("#FFFFC247", "Expiry: unavailable"), ("#FFFF4D5E", "Expires: 2020-04-18") };
            // The loop polls every 35 ms until the first three cards show their expected stripe
            // colour and text. If the timeout fires first, the cancelled Delay throws and the
            // check ends.
            while (!System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0,3), slot => AccountCardState(home.Accounts.Children[slot], want[slot].Stripe, want[slot].Text)))
            { window.UpdateLayout(); await System.Threading.Tasks.Task.Delay(35, timeout.Token); }
            if (home.Accounts.Children.Count != 6 || !home.VerifyRows("fixture-6")) throw new Exception("Six playlist layout");
            foreach (System.Windows.Controls.Button button in home.Accounts.Children.OfType<System.Windows.Controls.Button>())
            {
                var stack = System.Linq.Enumerable.Single(Logical((System.Windows.Controls.Grid)button.Content).OfType<System.Windows.Controls.StackPanel>());
                var visual = stack.TransformToAncestor(button).TransformBounds(new System.Windows.Rect(stack.RenderSize));
                // The name and status block counts as centred when its top plus bottom is within 3
                // pixels of the button height. In a 100-pixel button, a block from 30 to 72 sums
                // to 102 and passes.
                if (Math.Abs(visual.Top + visual.Bottom - button.ActualHeight) > 3 || visual.Top < -0.5 || visual.Bottom > button.ActualHeight + 0.5) throw new Exception("Playlist name/status/expiry not centered as one block");
            }
            ProofImage("01-home-six"); Hook.Log("ACCOUNT_CARDS_OK active=green unknown=amber disabled=red expiry=utc");
        }
        finally { home.AccountRoute = saved; timeout.Cancel(); }
    }

    void MaintenancePanel(System.Windows.Controls.Panel p)
    {
        // Each action row is followed by a hint that describes what the action clears.
        SettingRow(p, "Clear cache", "›", () => Maintenance(false)); Hint(p, "Clears catalog data, images, recently played items and saved playback positions.");
        SettingRow(p, "Clear settings", "›", () => Maintenance(true)); Hint(p, "Resets local preferences, locks and favorites, and clears cache and playback positions. Your playlists stay on this device.");
        StorageUse(p);
    }
    void Maintenance(bool reset)
    {
        // ClearProfile clears the playback state, queues every account in that state for reload,
        // saves the cleared state and then deletes the files under the store's root; reset widens
        // what is cleared.
        void ClearProfile(PrilaTra.Core.ConfigStore store, PrilaTra.Core.AppState state)
        {
            LocalPlaybackCleanup.ClearState(state, reset);
            foreach (var row in state.Accounts) reload.Add(row.Id);
            store.SaveClearedState(state); LocalPlaybackCleanup.ClearFiles(store.Root, reset);
        }
        // A PIN is asked for only when one is set. The confirmation dialog defaults to No, and
        // clearing is refused while a recording is running.
        if (options.PinHash != "" && !AskPin()) return;
        var message = reset ? "Reset local preferences, favorites, history and catalog caches?" : "Clear cached data, recently played history and all saved playback positions?";
        if (System.Windows.MessageBox.Show(window, message, "PrilaTra", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) is not System.Windows.MessageBoxResult.Yes) return;
        if (Host.IsRecording) { Message("Finish the current recording before clearing storage."); return; }
        try
        {
            // Catalog work, native playback, relay traffic, cached art and captions are stopped
            // before any state or file is cleared.
            currentCatalogWork?.Cancel(); backgroundCatalogWork?.Cancel(); QuiesceNative(); RelayHost.RetireTraffic(); Home.EvictArt(); CleanCaptions();
            var state = Host.Profile;
            // With a relay core, the relay settings store is loaded separately and cleared first;
            // the host profile store is then cleared as well, and the provider changes are applied
            // to the relay.
            var store = RelayHost.Core == null ? Host.ProfileStore : new PrilaTra.Core.ConfigStore(RelayHost.SettingsRoot);
            var affected = RelayHost.Core == null ? state : store.Load();
            ClearProfile(store, affected);
            if (RelayHost.Core != null)
            {
                ClearProfile(Host.ProfileStore, state);
                RelayHost.ApplyProviderChanges(affected); Bind(window, RelayHost.ProtectedStore, state.SelectedAccountId);
            }
            // In-memory caches are emptied after the files, so ShowHome rebuilds from the cleared
            // storage.
            positions.Clear(); catalogs.Clear(); plainReads.Clear(); ClearBrowseSections(); coverage.Clear(); index = null; indexSource = null; protectedBooks.Clear();
            playedArt.Clear(); legacyState = null; legacyStore = null;
            if (reset)
            {
                // A reset replaces the options with defaults and saves them at once, on top of
                // dropping the shelves and favourite grants.
                shelves.Clear(); favoriteGrants.Clear(); options = new Options(); options.Save();
            }
            snapshot = ""; ShowHome(); Message(reset ? "Local settings and favorites reset." : "Cache and recently played history cleared.");
        }
        catch (Exception exc) { Hook.Log("CACHE_CLEAR_FAILED " + exc.GetBaseException().GetType().Name); Message("Cache cleanup was incomplete. Close other GALRETO windows and retry."); }
    }
    WindowsBackup CaptureBackup()
    {
        // Backups hold a copy of each profile's shelf, marks, history and protected file, in
        // addition to the account and library documents.
        var accounts = Prop(State, "Accounts"); var libraries = Prop(State, "AccountLibraries"); var files = new List<BackupFile>();
        // Saved libraries travel as JSON under their path below the settings root, the relative
        // form ProfileRestore.Validate accepts and a restore writes back.
        void AddJson(string path, object value) => files.Add(new BackupFile(System.IO.Path.GetRelativePath(RelayHost.SettingsRoot, path).Replace('\\', '/'), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value)));
        // Legacy rows are merged before each shelf is captured. The protected file is decrypted
        // with MarkCrypt and stored as raw bytes, under a path relative to the settings root with
        // forward slashes.
        foreach (var row in Profiles()) { var id = Txt(row, "Id"); MergeLegacy(id, OriginalRows(id)); AddJson(ShelfFile(id), Shelf(id)); AddJson(MarkPath(row, null), MarkRead(MarkPath(row, null))); AddJson(HistoryMarkPath(row), MarkRead(HistoryMarkPath(row))); var source = ProtectedPath(id); if (source != null && System.IO.File.Exists(source)) { var bytes = MarkCrypt("Unprotect", System.IO.File.ReadAllBytes(source)); files.Add(new BackupFile(System.IO.Path.GetRelativePath(RelayHost.SettingsRoot, source).Replace('\\', '/'), bytes)); } }
        var profiles = System.Text.Json.JsonSerializer.SerializeToElement(accounts, accounts.GetType());
        var ids = System.Linq.Enumerable.Select(profiles.EnumerateArray(), row => row.GetProperty("Id").GetString()).ToArray();
        // Backing up with no playlists throws InvalidDataException, whose message is suitable to
        // show to the user.
        if (ids.Length == 0) throw new System.IO.InvalidDataException("Add a playlist before creating a backup.");
        var libraryDocument = System.Text.Json.JsonSerializer.SerializeToElement(libraries, libraries.GetType());
        // Only library entries whose names pass ValidLibraryId are kept.
        var savedLibraries = libraryDocument.EnumerateObject().Where(row => BackupCatalog.ValidLibraryId(row.Name)).ToDictionary(row => row.Name, row => row.Value);
        // Binding entries that equal the Sidecar marker are left out of both the manual and the
        // managed maps.
        var bindings = ProviderBindingBackup.ExportManualCodes(RelayHost.SettingsRoot).Where(row => row.Value != ProviderBindingCodec.Sidecar).ToDictionary(row => row.Key, row => row.Value);
        var managedBindings = ProviderBindingBackup.ExportManaged(RelayHost.SettingsRoot).Where(row => row.Value != ProviderBindingCodec.Sidecar).ToDictionary(row => row.Key, row => row.Value);
        // The selected id is the first account whose status is Active, or else the first id.
        var backup = new WindowsBackup(1,
            ids.FirstOrDefault(id => Txt(Account(id), "Status") == "Active") ?? ids[0], profiles, System.Text.Json.JsonSerializer.SerializeToElement(savedLibraries), options, files, bindings, managedBindings, PlayerPreferences.From((PrilaTra.Core.AppState)State));
        // The backup is validated before it is returned, so an invalid one is never protected or
        // written.
        ProfileRestore.Validate(backup);
        return backup;
    }

    System.Windows.Controls.Grid BackupPage()
    {
        var page = Page("SETTINGS", L("Backup & restore", "پشتیبان‌گیری و بازیابی"), out var body); var p = ListIn(body);
        // With a relay core, the page shows only a hint and no backup controls.
        if (RelayHost.Core != null) { Hint(p, L("Switch to your direct profile to back up or restore your library.", "برای پشتیبان‌گیری یا بازیابی، به پروفایل اتصال مستقیم برگردید.")); return page; }
        Hint(p, L("Back up Windows playlists, favorites, history and preferences with a password.", "پلی‌لیست‌ها، فیوریت‌ها، تاریخچه و تنظیمات ویندوز را با رمز ذخیره کنید."));
        var pass = Secret(p, L("Backup password", "رمز فایل پشتیبان")); var status = Text("", 15, "#D7AFBD", false); p.Children.Add(status);
        // Both buttons are declared before either is created, so each handler can disable both
        // while it runs; the finally blocks enable them again.
        System.Windows.Controls.Button? save = null, restore = null;
        // Cancelling the dialog returns before the buttons are disabled. The captured backup is
        // encrypted with the password and written to the chosen file, and any failure is logged by
        // type name only.
        save = Choice(L("Save backup", "ذخیرهٔ پشتیبان"), async () => { try { var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Encrypted GALRETO backup|*.zigmabackup", FileName = "galreto-backup.zigmabackup" }; if (dialog.ShowDialog(window) != true) return; save!.IsEnabled = restore!.IsEnabled = false; status.Text = L("Preparing local data…", "در حال آماده‌سازی داده‌های محلی…"); byte[] bytes; if (RelayHost.Core == null) { bytes = CaptureBackup().Protect(pass!.Password); } else { var text = pass!.Password; bytes = await RelayHost.Core.SettingsBackup(text, PrilaTra.Core.SettingsSync.UtcMilliseconds()); } await System.IO.File.WriteAllBytesAsync(dialog.FileName, bytes); status.Text = L("Backup saved. Keep the file and password private.", "پشتیبان ذخیره شد. فایل و رمز را محرمانه نگه دارید."); } catch (Exception exc) { Hook.Log("BACKUP_SAVE_FAILED " + exc.GetBaseException().GetType().Name); status.Text = L("Could not save the backup.", "پشتیبان ذخیره نشد."); } finally { save!.IsEnabled = restore!.IsEnabled = true; } }, null);
        // The file is read and then restored through the core when one is present. Otherwise
        // Unprotect first checks the file and password, so a wrong password throws before
        // RestoreLocalData runs.
        restore = Choice(L("Restore backup", "بازیابی پشتیبان"), async () => { try { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Encrypted GALRETO backup|*.zigmabackup" }; if (dialog.ShowDialog(window) != true) return; save!.IsEnabled = restore!.IsEnabled = false; status.Text = L("Downloading the hosted backup and replacing this Windows profile…", "پشتیبان میزبانی download می‌شود و پروفایل ویندوز جایگزین می‌شود…"); var importBytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName); if (RelayHost.Core != null) await RelayHost.Core.RestoreSettings(importBytes, pass!.Password); else WindowsBackup.Unprotect(importBytes, pass!.Password); RestoreLocalData(importBytes, pass!.Password); return; } catch (Exception exc) { Hook.Log("BACKUP_RESTORE_FAILED " + exc.GetBaseException().GetType().Name); status.Text = "Could not restore this backup."; } finally { save!.IsEnabled = restore!.IsEnabled = true; } }, null);
        p.Children.Add(save); p.Children.Add(restore); return page;
    }
}
