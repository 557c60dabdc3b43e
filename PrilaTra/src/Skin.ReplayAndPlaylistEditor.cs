/*
 * Lists a channel's archived programmes and opens one, edits or creates a playlist account, and
 * drives the settings page's tab navigation. The replay browser reads programmes from the
 * programme guide first and asks the provider's replay table only when the guide gives none. It
 * lists them newest first, and each choice opens the programme either through a replay template or
 * through the host's catchup start. The playlist editor writes form values into a cloned settings
 * object inside an editing session, then saves through the config store or through the owner. When
 * source fields change, it also clears that playlist's history, favourites and caches. Settings
 * tabs move between sections by replacing the navigation trail's current place, so switching tabs
 * does not stack pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class ReplayBrowser
    {
        /// <summary>
        /// Cancellation through ct ends quietly. Any other failure shows the error and a retry
        /// choice, unless cancellation was requested first.
        /// </summary>
        internal async Task KeepRecentReplayFreshAsync()
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // A missing ArchiveDays value converts to 0 and is then rejected by the 1–3650
                // range check below.
                int days = template?.Days ?? Convert.ToInt32(Prop(channelItem, "ArchiveDays"));
                // Each tuple holds the title, start, stop and the programme object that is later
                // passed to OpenReplayAsync.
                List<(string, DateTimeOffset, DateTimeOffset, object)> slots = [];
                object? state = Prop(owner.State, "SelectedLibrary"), source = channelItem;
                // For example, 7 days passes, while 0 or 4000 stops here before any guide or
                // provider call.
                if (days is < 1 or > 3650) { status.Text = owner.L("No archive window is available.", "بازهٔ بازپخش در دسترس نیست."); return; }
                // The window loads the playlist's guide on first use, so it is prepared before it is read.
                if (await owner.Host.PrepareGuideAsync() && Field(owner.window, "_epgGuide") is { } service)
                {
                    string id = Txt(source, "Id");
                    IDictionary<string, string>? mappings = Prop(state, "GuideMappings") as IDictionary<string, string>;
                    int offset = Convert.ToInt32(Prop(state, "GuideOffsetMinutes"));
                    // The query covers now minus days up to now. The guide mapping is looked up by
                    // channel Id only when a mapping dictionary exists; otherwise null is passed.
                    // An item is kept only if Start and Stop are both DateTimeOffset values and
                    // ReplaySlot.Eligible accepts them.
                    foreach (object item in Items(Call(service, "GetProgrammes", source, now.AddDays(-days), now, mappings != null ? DictRead.GetValueOrDefaultCompat(mappings, id) : null, offset)))
                        if (Prop(item, "Start") is DateTimeOffset start && Prop(item, "Stop") is DateTimeOffset stop && ReplaySlot.Eligible(start, stop, now, days)) slots.Add((Txt(item, "Title"), start, stop, item));
                }
                string streamId = Txt(source, "ArchiveStreamId");
                // If ArchiveStreamId is empty, the id is derived from the channel URL. If it is
                // still empty, the provider fallback below is skipped.
                if (streamId == "") streamId = LiveMap.Id(Txt(source, "Url"));
                // The provider is asked only when the guide produced no slots.
                if (slots.Count == 0 && streamId != "" && owner.ProviderFor(p.Id) is { } provider)
                {
                    List<ReplaySlot> table = ReplaySlot.Read(await provider.Item1.ReplayTable(streamId, ct), now, days);
                    // throwOnError is true, so a missing type throws into the catch below. Each
                    // provider slot becomes an EpgProgramme built from the channel's EpgId, the
                    // title, two empty strings and the times, so both sources open through the
                    // same catchup path.
                    Type programme = owner.NativeChannel.Assembly.GetType("PrilaTra.Core.EpgProgramme", true)!;
                    foreach (ReplaySlot slot in table)
                        slots.Add((slot.Title, slot.Start, slot.Stop, Activator.CreateInstance(programme, Txt(source, "EpgId"), slot.Title, "", "", slot.Start, slot.Stop)!));
                }
                // Cancellation is checked before the UI is touched, so a cancelled browse leaves
                // the status text as it was.
                ct.ThrowIfCancellationRequested(); status.Text = slots.Count == 0 ? owner.L("No archived programmes in the advertised replay window.", "در بازهٔ بازپخش، برنامه\u200Cای پیدا نشد.") : slots.Count + " " + owner.L("recorded programmes", "برنامهٔ ضبط\u200Cشده");
                // Each choice shows the local start time as "dd MMM · HH:mm" followed by the
                // title, and captures its own slot for opening.
                foreach (var slot in slots.OrderByDescending(x => x.Item2)) panel.Children.Add(owner.Choice(slot.Item2.ToLocalTime().ToString("dd MMM · HH:mm") + "   " + slot.Item1, () => OpenReplayAsync(slot)));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!ct.IsCancellationRequested)
                {
                    status.Text = "Programme guide unavailable · " + SectionDirectory.Summary(error);
                    // The retry choice returns to home instead of re-running this method.
                    panel.Children.Add(owner.Choice("Retry guide", owner.ShowHome));
                }
            }
        }

        /// <summary>
        /// The flag is set only after all guards pass and is cleared in finally, so clicks made
        /// while an open is pending are ignored.
        /// </summary>
        internal async Task OpenReplayAsync((string Title, DateTimeOffset Start, DateTimeOffset Stop, object Programme) slot)
        {
            // Returns silently if an open is running, the browser was cancelled, its playlist is
            // no longer selected, or content access or the playback route is refused.
            if (opening || ct.IsCancellationRequested || p.Id != owner.Selected || !owner.ContentAccess(p.Id, channelItem, channel.Group) || !owner.RequirePlaybackRoute(channel)) return;
            // With RelayHost.Core present, the open is refused if the gateway blocks the channel
            // URL, if there is no gateway, or if a template is in use.
            if (RelayHost.Core != null && (RelayHost.Gateway?.PlaybackBlock(p.Id, Txt(channelItem, "Url")) != null || RelayHost.Gateway == null || template != null)) { status.Text = owner.L("This archive is unavailable on the current protected route.", "این بازپخش در اتصال محافظت\u200Cشدهٔ جاری در دسترس نیست."); return; }
            opening = true;
            try
            {
                status.Text = owner.L("Opening archive…", "در حال باز کردن بازپخش…");
                // The template path builds a fresh channel whose Id key joins the channel Id and
                // the start in Unix seconds, e.g. "42|1000". Its MediaKind is set to Movie.
                // playOrder is cleared and playIndex set to -1 so the player does not step through
                // a list.
                if (template != null) { string? url = template.Address(slot.Start, slot.Stop, DateTimeOffset.UtcNow, Txt(channelItem, "Url")); if (url == null) { status.Text = owner.L("Archive address or replay window is unavailable.", "نشانی یا بازهٔ بازپخش در دسترس نیست."); return; } object next = Activator.CreateInstance(owner.NativeChannel)!; SetValue(next, "Name", channel.Name + " — " + slot.Title); SetValue(next, "Group", channel.Group); SetValue(next, "Url", url); SetValue(next, "Id", PlayerPrefs.Key(p.Id, Txt(channelItem, "Id") + "|" + slot.Start.ToUnixTimeSeconds().ToString())); SetValue(next, "MediaKind", Enum.Parse(owner.NativeChannel.GetProperty("MediaKind")!.PropertyType, "Movie")); SetValue(next, "Logo", channel.Logo); owner.playOrder = null; owner.playIndex = -1; owner.OpenPlayerTile(channel with { Item = next, Name = Txt(next, "Name") }); return; }
                // The style hook is attached to the window's tuner before the catchup starts.
                owner.styleHook.Attach(Field(owner.window, "_tuner"));
                // While the start is awaited, cancelling ct calls the window's
                // CancelPendingCatchup. The registration is disposed when the await ends.
                using (ct.Register(() => Call(owner.window, "CancelPendingCatchup")))
                    await owner.Host.StartCatchupAsync((Channel)channelItem, (EpgProgramme)slot.Programme);
                ct.ThrowIfCancellationRequested();
                object? target = owner.ReplayContext;
                // Success is confirmed only if ReplayContext refers to this exact channel and
                // programme instance. Otherwise the window's own status text is shown, or a
                // fallback text if there is none.
                if (target == null || Prop(target, "Source") != channelItem || Prop(target, "Programme") != slot.Programme) { status.Text = (owner.window.FindName("StatusText") as TextBlock)?.Text ?? "Archive unavailable."; return; }
                owner.playOrder = null; owner.playIndex = -1; owner.RevealPlayer();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception error) { if (!ct.IsCancellationRequested) { status.Text = owner.L("Archive could not open.", "بازپخش باز نشد."); Hook.Log("REPLAY_OPEN " + error.GetBaseException().GetType().Name); } }
            finally { opening = false; }
        }
    }

    /// <summary>
    /// The creator fills these fields. An empty id means a new playlist.
    /// </summary>
    private sealed class PlaylistEditor
    {
        public string id;
        public StackPanel portalFields;
        public ComboBox type;
        public StackPanel m3uFields;
        public StackPanel xtreamFields;
        public bool saving;
        public TextBox server;
        public Skin owner;
        public StackPanel p;
        public TextBlock result;
        public TextBox mac;
        public TextBox portalUrl;
        public TextBox m3u;
        public TextBox user;
        public PasswordBox pass;
        public TextBox epg;
        public TextBox name;
        public object? account;
        public object? cfg;

        internal bool IsEditedAccount(object row) => Txt(row, "Id") == id;

        internal void ShowSourceFields()
        {
            // Index 0 shows the M3U fields, 1 the server fields and 2 the portal fields. Any other
            // index hides all three.
            portalFields.Visibility = type.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            m3uFields.Visibility = type.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            xtreamFields.Visibility = type.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnTypeChanged(object sender, SelectionChangedEventArgs e) => ShowSourceFields();

        /// <summary>
        /// Being async void, the method catches every error itself. The saving flag drops repeat
        /// calls until the save finishes.
        /// </summary>
        internal async void SavePlaylistAsync()
        {
            if (saving) return;
            saving = true;
            try
            {
                string raw = server.Text.Trim();
                string entered = raw;
                // For the server type, a code typed in place of an address is resolved first.
                // entered keeps the typed text for SaveManualCode.
                if (type.SelectedIndex == 1 && ProviderPanel.IsCode(raw))
                {
                    using HttpClient client = RelayCore.Client();
                    raw = await new ProviderPanel(client).Resolve(raw, CancellationToken.None);
                    // The form may have closed during the await. In that case nothing is saved.
                    if (!owner.window.IsLoaded || !p.IsLoaded) return;
                }
                // A store exists only when RelayHost.Core is set. The loaded state is then edited
                // through an AccountEditingSession instead of the owner's session.
                ConfigStore? store = RelayHost.Core is null ? null : new ConfigStore(RelayHost.SettingsRoot);
                AppState? loaded = store?.Load();
                object? originalState = RelayHost.OriginalState ?? owner.State;
                object? originalAccount = id == "" ? null : Items(Prop(originalState, "Accounts")).FirstOrDefault(row => Txt(row, "Id") == id);
                // An existing playlist is refused if its account is missing from the original
                // state or ProviderPanel.UserCanEdit rejects it.
                if (id != "" && (originalAccount == null || !ProviderPanel.UserCanEdit(ReadBindings(), id, Prop(originalAccount, "PanelManaged") is true))) { result.Text = "This playlist is managed in the provider panel."; return; }
                object session = loaded == null ? owner.NewSession() : new AccountEditingSession(loaded);
                _ = id == "" ? Call(session, "Add") : Call(session, "Select", id);
                object selected = Prop(session, "Selected")!;
                // The settings are cloned so nothing changes on the account until EditSelected.
                object newCfg = Call(Prop(selected, "Settings")!, "Clone")!;
                string selectedId = Txt(selected, "Id");
                bool m3u = type.SelectedIndex == 0, mag = type.SelectedIndex == 2;
                Uri? exactPortal = null;
                if (mag && (!StalkerPortal.ValidMac(mac.Text.Trim()) || !Uri.TryCreate(portalUrl.Text.Trim(), UriKind.Absolute, out exactPortal) || exactPortal.Scheme is not ("http" or "https") || exactPortal.UserInfo != "" || exactPortal.Fragment != "" || exactPortal.Query != "")) { result.Text = "Enter a valid HTTP(S) portal URL and MAG MAC address."; return; }
                if (mag) raw = exactPortal!.AbsoluteUri.TrimEnd('/');
                string[] original = ["M3uUrl", "ServerUrl", "Username", "Password"];
                // Portal playlists store a fixed constant here, M3U playlists store the trimmed
                // URL, and server playlists store an empty string.
                SetValue(newCfg, "M3uUrl", mag ? "http://127.0.0.1:1/galreto-stalker" : m3u ? this.m3u.Text.Trim() : "");
                SetValue(newCfg, "ServerUrl", m3u ? "" : raw);
                // For portals, the MAC is stored upper-cased as the username.
                SetValue(newCfg, "Username", mag ? mac.Text.Trim().ToUpperInvariant() : m3u ? "" : user.Text.Trim());
                SetValue(newCfg, "Password", m3u || mag ? "" : pass.Password);
                SetValue(newCfg, "EpgUrl", epg.Text.Trim());
                // An M3U URL that is empty or whitespace is rejected before the session is edited.
                if (m3u && string.IsNullOrWhiteSpace(this.m3u.Text)) { result.Text = "Enter an M3U playlist URL."; return; }
                Call(session, "EditSelected", name.Text, newCfg);
                object? invalid = Call(session, "Validate");
                if (invalid != null) { result.Text = Txt(invalid, "Message"); return; }
                // True only when an existing account is being edited and at least one of the four
                // source keys differs from its old settings.
                bool originalSource = account != null && original.Any(k => Txt(cfg, k) != Txt(newCfg, k));
                // True for a server-type source change where the old M3uUrl was empty and the
                // username and password are unchanged, so only ServerUrl differs.
                bool credentialsOnly = originalSource && !m3u && !mag && Txt(cfg, "M3uUrl") == "" && Txt(cfg, "Username") == Txt(newCfg, "Username") && Txt(cfg, "Password") == Txt(newCfg, "Password");
                // The scope is taken from the old settings before saving, so favourites can be
                // moved from it afterwards.
                string originalScope = SettingsScope(selectedId, cfg);
                if (originalSource)
                {
                    owner.MergeLegacy(selectedId, owner.OriginalRows(selectedId));
                    if (selectedId == owner.Selected && !owner.login) owner.QuiesceNative();
                    // Before a changed source is saved, the legacy rows are merged, native
                    // playback is quiesced if this playlist is selected outside login, and the
                    // last update time is cleared.
                    SetValue(selected, "LastPlaylistUpdatedUtc", null);
                }
                if (loaded != null)
                {
                    // The selection is captured before saving so that Bind restores it.
                    string editedSelection = owner.Selected;
                    ((AccountEditingSession)session).ApplyTo(loaded);
                    store!.Save(loaded);
                    // If the provider changes fail to apply, the playlist stays saved. The user is
                    // told to reconnect, and the history cleanup below is skipped.
                    try { RelayHost.ApplyProviderChanges(loaded); Skin.Bind(owner.window, RelayHost.ProtectedStore, editedSelection); owner.snapshot = ""; }
                    catch (Exception error) { Hook.Log("VPN_PLAYLIST_PROJECTION " + error.GetType().Name); owner.Message("Playlist saved. Reconnect GALRETO VPN to reload its protected address."); owner.GoBack(); return; }
                    if (mag) owner.Message("Playlist saved. MAG portals are available when GALRETO VPN is off.");
                }
                else owner.Commit(session);
                if (credentialsOnly) owner.RebindFavoriteEndpoint(selectedId, originalScope);
                // The typed code is kept only for the server type. M3U and portal entries store an
                // empty string.
                SaveManualCode(selectedId, m3u || mag ? "" : entered);
                if (originalSource)
                {
                    object? history = owner.HistoryLibrary(selectedId);
                    // A changed source drops recent items, viewing progress, favourites and
                    // favourite folders, and saves once they are cleared.
                    if (history != null) { (Prop(history, "Recent") as IList)?.Clear(); (Prop(history, "ViewingProgress") as IDictionary)?.Clear(); (Prop(history, "FavoriteIds") as IList)?.Clear(); (Prop(history, "FavoriteFolders") as IList)?.Clear(); owner.SaveNative(); }
                    RemoveProtectedSource(selectedId);
                    // The history mark path is built only when an account exists. The mark file on
                    // the next line is checked either way.
                    if (account != null && File.Exists(owner.HistoryMarkPath(account))) File.Delete(owner.HistoryMarkPath(account));
                    if (File.Exists(owner.MarkPath(account))) File.Delete(owner.MarkPath(account));
                    owner.InvalidateFavoriteCatalog(selectedId);
                    // The channel cache is cleared last, after the favourite catalog is
                    // invalidated, so nothing keeps the old source's channels.
                    Call(Field(owner.window, "_store"), "ClearChannelCache", selectedId);
                }
                owner.GoBack();
            }
            catch (Exception error) { result.Text = "Could not save this playlist (" + error.GetBaseException().GetType().Name + ")."; }
            finally { saving = false; }
        }

        internal bool IsRemovedAccount(object row) => Txt(row, "Id") == id;

        internal void RemovePlaylist() => owner.RemoveManagedPlaylist(id);
    }

    private sealed class SettingsPage
    {
        public string tab;
        public Skin owner;
        public Grid region;
        public ColumnDefinition left;
        public int selected;
        public List<Button> buttons;

        /// <summary>
        /// Compares only the tab key. The second tuple item is ignored.
        /// </summary>
        internal bool IsCurrentTab((string, string) t) => t.Item1 == tab;

        internal void OnClose(object sender, RoutedEventArgs e) => owner.CloseSettings();

        internal void UpdateWidth()
        {
            // For example, 800 wide gives 192. 300 gives 72, raised to 108. 1500 gives 360, capped
            // at 260.
            left.Width = new GridLength(Math.Clamp(region.ActualWidth * .24, 108, 260));
        }

        internal void SelectSettingsTab(string key)
        {
            // Pops back until the settings page is on top or Back fails, then replaces that place
            // with the new tab.
            while (owner.trail.Now.Page != "settings" && owner.trail.Back()) { }
            owner.Replace(new Place("settings", "", key));
        }

        internal void OnTabKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Up or Key.Down)
            {
                e.Handled = true;
                // Adding Length-1 and taking the remainder steps back. With five tabs, Up from 0
                // gives 4 and Down from 4 gives 0.
                SelectSettingsTab(settingTabs[(selected + (e.Key == Key.Down ? 1 : settingTabs.Length - 1)) % settingTabs.Length].Item1);
                return;
            }
            // Handled reflects whether focus actually moved into the content.
            if (e.Key == Key.Right) e.Handled = owner.FocusSettingsContent(region);
        }

        internal void OnContentKeyDown(object sender, KeyEventArgs e)
        {
            // Left is left to the focused control when that control uses arrow keys itself.
            if (e.Key == Key.Left && !SettingsArrowBelongsToControl(Keyboard.FocusedElement)) e.Handled = FocusSettingsSection(buttons[selected]);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateWidth();

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateWidth();
            // Focus returns to the selected tab only while settings is the current page.
            if (owner.UnderSettings && owner.trail.Now.Page == "settings") FocusSettingsSection(buttons[selected]);
        }
    }

    private sealed class SettingsTab
    {
        public (string, string) entry;
        public SettingsPage page;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Clicking another tab, or any tab while off the settings page, navigates. Clicking
            // the current tab moves focus into its content.
            if (entry.Item1 != page.tab || page.owner.trail.Now.Page != "settings") { page.SelectSettingsTab(entry.Item1); return; }
            page.owner.FocusSettingsContent(page.region);
        }
    }
}
