/*
 * Builds the account page (device address, status link, transfer entry and legal QR cards) and the
 * transfer page, and derives a per-install device proof from a protected random key. It also keeps
 * short in-memory evidence of network samples and playback readings, keyed by content. Evidence
 * keys combine a fingerprint of the account's connection settings with an episode identity or a
 * history or favorite address, so one title under the same credentials maps to one key. Both
 * evidence lists are bounded and drop their oldest entry, and the text builders filter them by
 * that key. The remaining members track cursor positions per place, tie a catalog overlay to the
 * current surface, cache disk-backed browse sections per playlist scope, and route a tile to
 * series view, resume prompt or player.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Net.Http;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        private void AccountPanel(StackPanel p)
        {
            // The address is read once and captured by the copy action and the status link, so the
            // shown value, the clipboard and the link always agree.
            string mac = DeviceMac();
            SettingRow(p, "MAC Address", mac, () => { Clipboard.SetText(mac); Message("Windows device address copied."); });
            AutomationProperties.SetAutomationId(SettingRow(p, "Open device access website", "›", () =>
                LegalLink(PrilaTra.Core.StoreRelease.DeviceStatusUrl(mac))), "Device.StatusWebsite");
            AutomationProperties.SetAutomationId(SettingRow(p, "Play sample video", "Big Buck Bunny  ›", OpenPublicSample), "Account.Sample");
            SettingRow(p, "Setup Transfer", "›",
                () => Enter(new Place("account-transfer","","")));
            p.Children.Add(Text(L("Transfer your app license, playlists and VPN subscription to another device up to two times. The service verifies each transfer.", "مجوز برنامه، پلی‌لیست‌ها و اشتراک VPN را تا دو بار به دستگاه دیگر منتقل کنید. سرویس هر انتقال را بررسی می‌کند."), 13, "#CF94A8", false));
            p.Children.Add(Text(L("Legal / Credits", "حقوقی / اعتبارها"), 17, "#FFFFFF", true));
            Hint(p, "This product uses the TMDB API but is not endorsed or certified by TMDB.");
            // Each legal link becomes one card in a single row of three columns, with its QR code,
            // title and detail stacked; clicking the card opens the same link the QR encodes.
            var grid = new UniformGrid { Columns = 3, Rows = 1, Margin = new Thickness(0,8,0,10) };
            p.Children.Add(grid);
            foreach (var pair in legalLinks)
            {
                var stack = new StackPanel();
                var image = AccountQr(pair.Link, pair.Title + " QR code", 96);
                image.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(image);
                var title = Caption(pair.Title, 15, "#FFFFFF", true); title.TextAlignment = TextAlignment.Center;
                stack.Children.Add(title);
                var note = Text(pair.Detail, 11, "#B7B8C7", false); note.TextAlignment = TextAlignment.Center;
                stack.Children.Add(note);
                var card = FeatureButton(pair.Title, "SettingsOption", () => LegalLink(pair.Link), stack);
                grid.Children.Add(card);
            }
            Hint(p, L("GALRETO is a standalone media player. Your playlist provider supplies the channels and streams; you are responsible for permission to use them.", "elrenia یک پخش‌کنندهٔ مستقل است. شبکه‌ها و استریم‌ها از ارائه‌دهندهٔ پلی‌لیست می‌آیند و مجوز استفاده از محتوا بر عهدهٔ کاربر است."));
            Hint(p, L("Third-party metadata helps identify titles. It does not supply a stream.", "فرادادهٔ شخص ثالث فقط برای شناسایی عنوان است و منبع پخش فراهم نمی‌کند."));
        }

        /// <summary>
        /// The protection type is found by name in the assembly of State's type, and GetType with
        /// true throws if it is absent; Run invokes its public static Protect or Unprotect with the
        /// data and a fixed UTF-8 entropy string.
        /// </summary>
        private string DeviceProof()
        {
            string keyPath = Path.Combine(RelayHost.SettingsRoot, "galreto-transfer-key.bin");
            var crypto = State.GetType().Assembly.GetType("PrilaTra.Core.WindowsDataProtection", true);
            byte[] Run(string method, byte[] data) => (byte[])crypto.GetMethod(method, BindingFlags.Public | BindingFlags.Static)
                .Invoke(null, new object[] { data, Encoding.UTF8.GetBytes("GALRETO Windows transfer v1") });
            if (!File.Exists(keyPath))
            {
                // The new key is written to a uniquely named temporary file first, so a
                // half-written key file is never seen under the real path.
                var temporary = keyPath + "." + Guid.NewGuid();
                try
                {
                    File.WriteAllBytes(temporary, Run("Protect", RandomNumberGenerator.GetBytes(32)));
                    // If another writer created the key between the existence check and the move,
                    // the move fails and the existing key is kept; the finally then deletes the
                    // leftover temporary file.
                    try { File.Move(temporary, keyPath, overwrite: false); }
                    catch (IOException) when (File.Exists(keyPath)) { }
                }
                finally { File.Delete(temporary); }
            }
            // The 32 unprotected random bytes become 64 lowercase hex characters, the same on
            // every call while the key file exists.
            return Convert.ToHexString(Run("Unprotect", File.ReadAllBytes(keyPath))).ToLowerInvariant();
        }

        private Grid TransferView(CancellationToken ct)
        {
            var built = Page("ACCOUNT & LEGAL", "Setup Transfer", out var p);
            var list = ListIn(p);
            Hint(list, L("New device MAC: ", "شناسهٔ این دستگاه: ") + DeviceMac());
            Hint(list, L("Create a one-time code on the old licensed device, then enter it on the new device. The destination MAC is detected automatically.", "در دستگاه دارای مجوز یک کد یک‌بارمصرف بسازید و در دستگاه جدید وارد کنید. شناسهٔ مقصد به‌صورت خودکار تشخیص داده می‌شود."));
            // The output text is added after both rows, so transfer results appear below the
            // buttons.
            var output = Text("", 15, "#A7DEB7", false);
            var code = Input(list, "Code from the source device", "");
            code.MaxLength = 32;
            // Both rows start with empty actions; SetupTransfer below gives them their behavior.
            var create = SettingRow(list, "Create transfer code", "›", () => { });
            var redeem = SettingRow(list, "Transfer to this device", "›", () => { });
            list.Children.Add(output);
            // Both buttons run the device exchange of SetupTransfer (Skin.TransferClient.cs): register
            // with the device proof, then create or redeem through TransferClient.Execute.
            SetupTransfer(create, redeem, code, output, ct);
            return built;
        }
        /// <summary>
        /// With OriginalState present the account is looked up by Id among its Accounts; otherwise
        /// Account supplies it. The result is that account's Settings object.
        /// </summary>
        private object EvidenceSettings(string account)
        {
            var root = RelayHost.OriginalState;
            return Prop(root == null ? Account(account) :
                Items(Prop(root, "Accounts")).FirstOrDefault(a => Txt(a, "Id") == account), "Settings");
        }

        /// <summary>
        /// Any change to the account id, playlist URL, server URL, username or password yields a
        /// different scope, so evidence never carries across credentials.
        /// </summary>
        private string EvidenceAccountScope(string account)
        {
            var settings = EvidenceSettings(account);
            return Fingerprint(new[] { account, Txt(settings, "M3uUrl"), Txt(settings, "ServerUrl"),
                Txt(settings, "Username"), Txt(settings, "Password") });
        }

        /// <summary>
        /// Returns null unless the tile is a real Channel of Series or Episode kind. The group key
        /// takes the parent series key, then the series key, then "id:" plus SeriesId, else "name:"
        /// plus group, a separator character and show; a tile with no keys and SeriesId "42" gets
        /// "id:42".
        /// </summary>
        private static EpisodeTarget EpisodeFor(string account, string provider, Tile tile)
        {
            if (tile.Placeholder || tile.Item is not PrilaTra.Core.Channel channel || channel.MediaKind is not
                (PrilaTra.Core.MediaKind.Series or PrilaTra.Core.MediaKind.Episode)) return null;
            var group = tile.ParentSeriesKey != "" ? tile.ParentSeriesKey :
                tile.SeriesKey != "" ? tile.SeriesKey :
                channel.SeriesId != "" ? "id:" + channel.SeriesId : "name:" + tile.Group + "\u001E" + tile.Show;
            return EpisodeTarget.Create(account, provider, group, tile.Season, tile.Episode,
                channel.Id, channel.Url, tile.Show, tile.Name);
        }

        /// <summary>
        /// Episodes use their episode identity, passing the scope as the provider. Other content
        /// uses no history address for playlist-URL accounts, the gateway's history address when a
        /// gateway exists, else the direct address; an empty history falls back to the favorite
        /// address before fingerprinting with scope and kind.
        /// </summary>
        private string ContentEvidenceKey(string account, Tile tile)
        {
            var scope = EvidenceAccountScope(account);
            var episode = EpisodeFor(account, scope, tile);
            if (episode != null) return episode.Identity;
            var settings = EvidenceSettings(account);
            var source = Txt(tile.Item, "Url");
            var history = Txt(settings, "M3uUrl") != "" ? "" :
                RelayHost.Gateway is { } gateway ? gateway.HistoryRemote(account, source) :
                RouteHistoryView.DirectRemote(source);
            return Fingerprint(new[]{scope, KindOf(tile), !string.IsNullOrEmpty(history) ? history :
                FavoriteAddress(account, source)});
        }
        /// <summary>
        /// Only interfaces that are up, not loopback and have a gateway count, and their types are
        /// de-duplicated. Exactly one type must remain: Wi-Fi plus Ethernet gives "unidentified",
        /// while two Wi-Fi adapters collapse to "Wi-Fi".
        /// </summary>
        private static string ObservedNetwork()
        {
            NetworkInterfaceType[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetIPProperties().GatewayAddresses.Count > 0)
                .Select(n => n.NetworkInterfaceType).Distinct().ToArray();
            }
            catch (NetworkInformationException) { return "unidentified"; }
            if (interfaces.Length != 1) return "unidentified";
            return interfaces[0] switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                NetworkInterfaceType.Tunnel => "tunnel", _ => "other",
            };
        }

        /// <summary>
        /// Skipped samples are not kept, and the list holds at most 24 entries by dropping the
        /// oldest first.
        /// </summary>
        private void RecordComparison(string content, string network, string route,
            PlaylistDiagnostics.Sample sample)
        {
            if (sample.Value == "Skipped") return;
            if (networkSamples.Count >= 24) networkSamples.RemoveAt(0);
            networkSamples.Add(new NetworkSample(content, network, route, DateTimeOffset.Now, sample));
        }

        /// <summary>
        /// Lists the latest six samples for one content key. Code 0 reads as "unavailable", and the
        /// rate uses two decimals in invariant culture, so 3.456 shows as "3.46 Mbps".
        /// </summary>
        private IEnumerable<string> Comparisons(string content)
        {
            var rows = networkSamples.Where(x => x.Content == content).TakeLast(6).ToArray();
            foreach (var row in rows)
            {
                var rate = row.Sample.Rate?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                yield return row.Time.ToString("HH:mm:ss") + " · Observed connection · " +
                    row.Network + " / " + row.Route + " · HTTP " +
                    (row.Sample.Code == 0 ? "unavailable" : (object)row.Sample.Code) + " · " +
                    row.Sample.Value + (rate == null ? "" : " · " + rate + " Mbps");
            }
            // The caveat line is added only when the listed samples span more than one network and
            // route pair.
            if (rows.GroupBy(r => (r.Network, r.Route)).Count() > 1)
                yield return "Samples were taken at different times. Differences in these measurements alone cannot identify the cause.";
        }
        /// <summary>
        /// Readings need a content key and a seen current frame; the list keeps at most 16,
        /// removing the oldest before adding.
        /// </summary>
        private void KeepPlaybackEvidence(TuneObservation t)
        {
            if (t.EvidenceKey == "" || !t.SeenCurrent) return;
            if (playedEvidence.Count == 16) playedEvidence.RemoveAt(0);
            playedEvidence.Add(new PlaybackReading(t.EvidenceAccount, t.EvidenceKey,
                t.EvidenceRoute, DateTimeOffset.Now, t.Decoded, t.Displayed,
                t.Failed, t.Freeze.Timeline.Latest));
        }
        /// <summary>
        /// Only readings for this key from the last 30 minutes count. The newest gives the summary
        /// lines; the latest reading with a freeze then adds its report, with an extra header when
        /// it is not the newest one.
        /// </summary>
        private IEnumerable<string> HistoricalEvidence(string key)
        {
            var rows = playedEvidence.Where(x => x.Content == key &&
                DateTimeOffset.Now - x.Time <= TimeSpan.FromMinutes(30)).ToArray();
            var newest = rows.LastOrDefault();
            if (newest == null) yield break;
            yield return "Earlier VLC session · " + newest.Time.ToString("HH:mm:ss") + " · " + newest.Route;
            yield return "Decoded " + newest.Decoded + " · displayed " + newest.Displayed +
                " · player error " + (newest.Failed ? "observed" : "not observed");
            var frozen = rows.LastOrDefault(x => x.Freeze != null);
            if (frozen?.Freeze == null) yield break;
            if (!ReferenceEquals(frozen, newest)) yield return "Earlier same-title freeze session at " +
                frozen.Time.ToLocalTime().ToString("HH:mm:ss") + " · " + frozen.Route;
            foreach (var line in frozen.Freeze.Report()) yield return line;
        }

        private CursorState Position(Place p)
        {
            // A missing place gets a new state stored at once, so later calls for the same place
            // share that instance.
            if (!positions.TryGetValue(p, out var state)) positions[p] = state = new CursorState();
            return state;
        }

        private void WatchCatalogOverlay(Action begin, Action publish)
        {
            // The surface is captured now; on unload the overlay is cleared only if it still
            // refers to that surface, so a newer overlay registered meanwhile survives.
            var view = sourceSurface;
            catalogOverlay = (view, begin, publish);
            view.Unloaded += (_, _) =>
            {
                if (ReferenceEquals(catalogOverlay.Overlay, view)) catalogOverlay = default;
            };
        }

        private void ClearBrowseSections()
        {
            diskSections.Clear(); diskScope = ""; exportSections.Clear();
        }

        /// <summary>
        /// Returns null when Core is set, when the playlist already has a publication (dropping
        /// cached sections for that scope), or when its read has faulted. Sections are cached per
        /// playlist scope, and the previous rows for a part are passed to LoadSection, which runs
        /// off the UI thread.
        /// </summary>
        private async Task<IEnumerable> ReadBrowseSection(
            string id, string url, string kind, CancellationToken ct)
        {
            if (RelayHost.Core != null) return null;
            var scope = PlaylistKey(id, url);
            var d = CurrentRead(id);
            if (PublishedForBrowse(id) != null)
            {
                if (diskScope == scope && diskSections.Count > 0) ClearBrowseSections();
                return null;
            }
            if (d?.Job.IsFaulted == true) return null;
            if (diskScope != scope) { diskSections.Clear(); diskScope = scope; }
            // Replays share the live part, so both kinds read and update the same cached section.
            string part = kind == "replays" ? "live" : kind;
            var prior = diskSections.GetValueOrDefault(part);
            var snapshot = new PlainSnapshot(BoxSource.ResolveRoot(), scope, NativeChannel);
            var rows = await Task.Run(() => snapshot.LoadSection(kind, prior, ct), ct);
            ct.ThrowIfCancellationRequested();
            // State can change during the await, so Core, scope and a null result are checked
            // again before anything is cached.
            if (RelayHost.Core != null || diskScope != scope || rows == null) return null;
            // A higher-priority publication or newly-owned failure must win even
            // if the add/search section finished while this bounded read waited.
            if (PublishedForBrowse(id) is { } published) return published;
            if (CurrentRead(id)?.Job.IsFaulted == true) return null;
            diskSections[part] = rows;
            return rows.Rows;
        }

        private void AddPlayerBack() => InstallPlaybackActions();
        private void LeavePlayer()
        {
            LeaveLiveFull();
        }

        /// <summary>
        /// An account "a1" with no archive stream id and name " News 24 " gives "a1|NEWS 24"; a
        /// non-empty archive stream id replaces the name.
        /// </summary>
        private static string ChannelLockKey(string acct, object c) =>
            acct + "|" + (Txt(c, "ArchiveStreamId") is { Length: > 0 } sid ? sid : Txt(c, "Name").Trim().ToUpperInvariant());
        private void PlayTile(Tile tile) => PlayResolvedTile(tile, null);
        /// <summary>
        /// Does nothing if content access is denied, a close prompt is open or a tile is opening. A
        /// "series:" URL opens the series view with a placeholder tile, so "series:123" gives key
        /// "id:123".
        /// </summary>
        private void PlayResolvedTile(Tile tile, ProtectedRecent bookmark)
        {
            if (!ContentAccess(Selected, tile.Item, tile.Group) || closeVodPrompt != null || openingTile) return;
            var url = Txt(tile.Item, "Url");
            if (url.StartsWith("series:", StringComparison.OrdinalIgnoreCase))
            {
                var key = "id:" + url[7..];
                OpenVod(Selected, true,
                    tile with { Placeholder = true, SeriesKey = key },
                    null, null, null);
                return;
            }
            if (!RequirePlaybackRoute(tile)) return;
            if (Txt(tile.Item, "MediaKind") != "Live" && HistoryLibrary(Selected) is { } history)
            {
                var recorded = ProtectedBookmark(tile);
                // The newer of the stored bookmark and the one passed in wins; a position above
                // zero offers resume instead of opening directly.
                if (bookmark != null && (recorded == null || bookmark.PlayedAtUtc > recorded.PlayedAtUtc)) recorded = bookmark;
                long position = VodProgress.Position(history, tile.Item, recorded);
                if (position > 0) { OfferVodResume(tile, position, recorded, false); return; }
                OpenPlayerTile(tile, null, recorded);
                return;
            }
            // Live tiles, or accounts with no history library, open without a bookmark.
            OpenPlayerTile(tile, null, null);
        }

    }
}
