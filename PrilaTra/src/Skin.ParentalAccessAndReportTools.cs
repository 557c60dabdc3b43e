/*
 * Supplies the skin's playback-exit, playlist-removal, movie-detail layout, panel report and
 * parental-lock behaviour, all sharing the skin's options, navigation trail and grant sets.
 * Parental checks flow from `Needed`, which builds a `ParentalSnapshot` from `options` and the
 * session grant sets and yields each lock key still blocking an item. `ContentVisible` uses those
 * keys to hide items without prompting, while `ContentAccess` and `FolderAccess` ask for the PIN
 * once and record grants through `GrantParentKeys`. `ParentPageTransition` must run on navigation,
 * because it is the only code here that clears those grants and relocks content. Report tools keep
 * per-page closure state (busy flag, open-report flag, generation counter) so that late async
 * results from superseded clicks are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using PrilaTra.Core;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        /// <summary>
        /// True only when both tiles exist and their "Url" texts match exactly (ordinal,
        /// case-sensitive); a null on either side gives false.
        /// </summary>
        private static bool SameLive(Tile a, Tile b) =>
            a != null && b != null
            && string.Equals(Txt(a.Item, "Url"), Txt(b.Item, "Url"), StringComparison.Ordinal);

        /// <summary>
        /// Chooses between returning to the browser's live preview and going back home, based on
        /// where fullscreen was entered from.
        /// </summary>
        private void LeaveLiveFull()
        {
            Tile returned = activeTune?.Row;
            // Resuming needs every condition at once: fullscreen was opened from the browser, the
            // tile is a Live item and still the playing item, the trail is on the catalog's live
            // tab, and the browser video can resume it. A null `browserVideo` counts as false.
            bool resume = fullFromBrowser && returned != null
                && Txt(returned.Item, "MediaKind") == "Live"
                && returned.Item == PlayingItem
                && trail.Now.Page == "catalog" && trail.Now.Tab == "live"
                && (browserVideo?.CanResume(returned) ?? false);
            // Cleared before branching so a later exit never sees this flag from an earlier
            // fullscreen session.
            fullFromBrowser = false;
            if (resume)
            {
                // Keeping the tile and the trail position's focus lets the catalog come back on
                // the same channel.
                returningPreview = returned;
                Position(trail.Now).FocusItem = returned.Item;
            }
            // The host is told a return is starting before the tools stop, and `StopTools`
            // receives the resume decision.
            Host.BeginPlaybackReturn();
            StopTools(resume);
            if (NativeVideoFullscreen)
                Call(window, "ExitFullScreen");
            fromPlayer = false;
            if (playerBack != null) playerBack.Visibility = Visibility.Collapsed;
            if (resume)
                ShowHomeSurface(true);
            else
            {
                // Without a resume, the play queue is dropped and the index set to -1, meaning no
                // current position, before going home.
                playOrder = null;
                playIndex = -1;
                BackToHome();
            }
        }

        /// <summary>
        /// With a relay core present, the store is a fresh `ConfigStore` on the relay settings root
        /// and its state is loaded from disk. Otherwise the host's profile store and in-memory
        /// profile are used. This first lookup only supplies the name for the confirmation, whose
        /// default button is No.
        /// </summary>
        private void RemoveManagedPlaylist(string id)
        {
            if (!Access(id)) return;
            var relay = RelayHost.Core != null;
            var store = relay ? new ConfigStore(RelayHost.SettingsRoot) : Host.ProfileStore;
            var state = relay ? store.Load() : Host.Profile;
            var account = state.Accounts.Find(a => a.Id == id);
            if (account == null) return;
            if (MessageBox.Show(window,
                "Remove " + account.Name + " and its cached catalog from this device? Panel assignments are managed in the panel.",
                "PrilaTra", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try
            {
                // Native playback is quiesced first when the account being removed is the selected
                // one.
                if (Selected == id) QuiesceNative();
                // State is reloaded after the dialog, so the removal applies to what the store
                // holds now rather than to a copy read before the user answered.
                state = store.Load();
                state.Accounts.RemoveAll(a => a.Id == id);
                state.AccountLibraries.Remove(id);
                // An emptied list gets a placeholder account, so `Accounts` is never empty and
                // `Accounts[0]` below always exists.
                if (state.Accounts.Count == 0)
                    state.Accounts.Add(new AccountProfile { Id = emptyInventoryId, Name = "No playlists",
                        Settings = new AccountSettings { M3uUrl = "http://127.0.0.1:1/galreto-empty" } });
                // The previous selection is kept if it survived; otherwise the first account is
                // selected, which is the placeholder when nothing else is left.
                state.Select(state.Accounts.Any(a => a.Id == state.SelectedAccountId)
                    ? state.SelectedAccountId : state.Accounts[0].Id);
                // Order matters here: persist, push provider changes, rebind the window to the new
                // selection, then drop the caches, shelves and protected source of the removed id.
                store.Save(state);
                RelayHost.ApplyProviderChanges(state);
                Bind(window, RelayHost.ProtectedStore ?? store, state.SelectedAccountId);
                ForgetProvider(id);
                shelves.Remove(id);
                EraseShelves(id);
                RemoveProtectedSource(id);
                store.ClearChannelCache(id);
                // Cleared so the next build does not compare against a snapshot that still
                // includes the removed playlist.
                snapshot = "";
                Replace(new Place("settings", "", "setup"));
            }
            catch (Exception ex)
            {
                // Only the base exception's type name is logged, not its message.
                Hook.Log("REMOVE_PLAYLIST " + ex.GetBaseException().GetType().Name);
                Message("Could not finish removing this playlist.");
            }
        }

        private Grid ManagePlaylistsPage() => SetupChoice("edit");

        /// <summary>
        /// Rearranges the given detail controls into two rows: a black header holding `info`, and a
        /// media area stacking backdrop, gradient, cover and an action rail. It returns `Fit`, so
        /// callers can re-run the backdrop sizing themselves.
        /// </summary>
        private Action BuildMovieSurface(Grid body, ScrollViewer bio,
            StackPanel info, Border cover, StackPanel actions, Image backdrop,
            TextBlock heading, TextBlock meta, TextBlock genre, TextBlock plot,
            TextBlock credits)
        {
            // Each element is detached from its old parent first, because a WPF element can have
            // only one logical parent and adding it elsewhere while still attached throws.
            bio.Content = null;
            (cover.Parent as Panel)?.Children.Remove(cover);
            (actions.Parent as Panel)?.Children.Remove(actions);
            body.Children.Clear();
            body.ColumnDefinitions.Clear();
            body.RowDefinitions.Clear();
            body.Margin = new Thickness(0);
            // Row 0 sizes to the header's content and row 1 takes all remaining height for the
            // media grid.
            Rows(body, GridLength.Auto, Star(1));
            body.ClipToBounds = true;

            Border header = new()
            {
                Background = Brushes.Black,
                Padding = new Thickness(18, 8, 18, 10),
                Child = info
            };
            header.ClipToBounds = true;
            info.Margin = new Thickness(0);
            Row(body, header, 0);
            heading.TextWrapping = TextWrapping.NoWrap;
            heading.TextTrimming = TextTrimming.CharacterEllipsis;
            heading.Margin = new Thickness(0, 0, 0, 4);
            // Meta, genre and credits stay on one line with an ellipsis, while the plot below may
            // wrap.
            foreach (TextBlock line in new[] { meta, genre, credits })
            {
                line.TextWrapping = TextWrapping.NoWrap;
                line.TextTrimming = TextTrimming.CharacterEllipsis;
                line.Margin = new Thickness(0, 0, 0, 3);
            }
            plot.Margin = new Thickness(0, 0, 0, 3);
            plot.TextWrapping = TextWrapping.Wrap;
            plot.TextTrimming = TextTrimming.CharacterEllipsis;
            plot.LineHeight = 21;
            AutomationProperties.SetName(plot, "Movie synopsis");
            Grid media = new() { Background = Brushes.Black };
            media.ClipToBounds = true;
            Row(body, media, 1);
            AutomationProperties.SetName(media, "Movie backdrop and actions");
            Rows(media, Star(1), GridLength.Auto);
            media.Children.Add(backdrop);
            // The overlay is not hit-testable, so clicks pass through to the cover and buttons. At
            // angle 0 the gradient runs left to right, from alpha 175 down to alpha 45.
            media.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    Color.FromArgb(175, 0, 0, 0), Color.FromArgb(45, 0, 0, 0), 0)
            });
            cover.HorizontalAlignment = HorizontalAlignment.Left;
            cover.VerticalAlignment = VerticalAlignment.Top;
            cover.Margin = new Thickness(18, 12, 0, 8);
            media.Children.Add(cover);
            var icons = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(12, 6, 12, 6) };
            // `ToArray` takes a snapshot because the loop removes buttons from the same `Children`
            // collection it reads.
            foreach (var b in actions.Children.OfType<Button>().ToArray())
            {
                actions.Children.Remove(b);
                b.MinHeight = 44; b.FontSize = 16; b.Margin = new Thickness(5, 2, 5, 2);
                icons.Children.Add(b);
            }
            var rail = new Border { Background = Brush("#E6000000"),
                VerticalAlignment = VerticalAlignment.Bottom, Child = icons };
            Grid.SetRow(rail, 1);
            media.Children.Add(rail);
            // The backdrop width follows the header height: with `info` at 168 px, the width is
            // (168 − 18) / 1.5 = 100. A height of 1 or less means layout has not run yet, so
            // nothing changes; the `Max` keeps the width at least 1/1.5.
            void Fit() { if (info.ActualHeight > 1) backdrop.Width = Math.Max(1, info.ActualHeight - 18) / 1.5; }
            // Re-run on each body resize so the backdrop keeps tracking the header height.
            body.SizeChanged += (_, _) => Fit();
            Fit();
            return Fit;
        }

        internal static string ManagedReportId(string account)
        {
            // A missing account or any exception while reading bindings gives "", which callers
            // treat as "no managed report yet".
            try { return ReadBindings().Managed.GetValueOrDefault(account) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Adds a status line, a send button and a status-check button. Both handlers share `busy`,
        /// `hasOpenReport` and `generation`: each click increments `generation`, and an async
        /// result is applied only while its captured `request` still equals it.
        /// </summary>
        private void PanelReportTools(Panel parent, Tile tile, string account, string owner,
            string remote, string kind, CheckBox[] fields, TextBox notes, CancellationToken life)
        {
            var status = Text("", 14, "#E1C6CC");
            parent.Children.Add(status);
            var send = CatalogButton(L("Send report to provider", "ارسال گزارش به ارائه‌دهنده"));
            parent.Children.Add(send);
            // Each checkbox's `Tag` is cast to int and indexes this array, so tags must lie in
            // 0–5. Two checked boxes with the same tag would give duplicate keys in the send body.
            string[] reasons = { "NOT_WORKING", "NO_AUDIO_VIDEO", "AV_NOT_SYNC",
                "WRONG_STREAM", "STREAM_FREEZING", "NO_EPG" };
            bool busy = false, hasOpenReport = false;
            int generation = 0;
            // A report counts as ready when one is already open, or when at least one box is
            // checked and the notes contain every checked box's reason code verbatim (ordinal).
            // Only the button's accessible name changes; the button itself stays enabled.
            void Sync()
            {
                bool any = fields.Any(box => box.IsChecked == true);
                bool ready = hasOpenReport || any && fields
                    .Where(box => box.IsChecked == true)
                    .All(box => notes.Text.IndexOf(reasons[(int)box.Tag],
                        StringComparison.Ordinal) >= 0);
                AutomationProperties.SetName(send, PanelLabel(ready || busy
                    ? "Send report" : "Describe problem to enable"));
            }
            foreach (CheckBox box in fields)
            {
                box.Checked += (_, _) => Sync();
                box.Unchecked += (_, _) => Sync();
            }
            // Run once so the button's name is correct before any box changes.
            Sync();
            var again = CatalogButton(L("Check report status", "بررسی وضعیت گزارش"));
            parent.Children.Add(again);
            // The device MAC is read once per page, upper-cased, and sent with each report.
            string mac = DeviceMac().ToUpperInvariant();
            send.Click += async (_, _) =>
            {
                if (busy) return;
                // Maps each checked reason code to the box's "myk" property when that is a string,
                // otherwise to "NO".
                var body = fields.Where(box => box.IsChecked == true)
                    .ToDictionary(box => reasons[(int)box.Tag],
                        box => Prop(box, "myk") as string ?? "NO", StringComparer.Ordinal);
                status.Text = "";
                // Same rule as `Sync`, checked again at click time with an ordinal `Contains`. It
                // is bypassed when a report is already open.
                if (!hasOpenReport && (body.Count == 0 || fields.Any(box =>
                    box.IsChecked == true && !notes.Text.Contains(reasons[(int)box.Tag]))))
                { status.Text = L("Select a problem and describe it.", "یک مشکل را انتخاب و توضیح دهید."); return; }
                // The flag and generation are claimed before the sign-in check, which then undoes
                // `busy` itself because it returns outside the try/finally.
                busy = true; int request = ++generation; Sync();
                if (!PanelSignedIn())
                {
                    status.Text = L("Reports require PIN Link.",
                        "ارسال گزارش نیاز به ورود با PIN Link دارد.");
                    busy = false;
                    Sync();
                    return;
                }
                status.Text = L("Sending…", "در حال ارسال…");
                try
                {
                    // No managed id means a new report goes to the create URL; an existing id
                    // selects the update URL and is passed through so the panel updates that
                    // report.
                    string id = ManagedReportId(account);
                    string url = string.IsNullOrEmpty(id) ? AppConfig.PlayReportUrl
                        : AppConfig.PlayReportUpdateUrl;
                    // The save runs on the thread pool and returns the report id used by the later
                    // poll. "relay" is passed only when a relay core exists.
                    id = await Task.Run(() => Report.Save(tile, account, body, owner,
                        remote, kind, url, notes.Text.Trim(), mac, id,
                        RelayHost.Core == null ? null : "relay"), life);
                    // The cancellation check runs again after the await, because the token may be
                    // cancelled while the save finishes.
                    life.ThrowIfCancellationRequested();
                    // A superseded request leaves the status alone. The finally still runs, but
                    // does not clear `busy`, which now belongs to the newer request.
                    if (request != generation)
                        return;
                    status.Text = L("Sent to panel.", "به پنل ارسال شد.");
                    foreach (CheckBox box in fields)
                        box.IsChecked = false;
                    notes.Text = "";
                    hasOpenReport = true;
                    bool checkedAgain = false;
                    // A one-shot follow-up check 15 seconds after sending; cancelling `life` stops
                    // the timer.
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                    life.Register(timer.Stop);
                    timer.Tick += async (_, _) =>
                    {
                        // `checkedAgain` limits the poll to one check; a newer click also ends it.
                        if (checkedAgain || request != generation)
                        {
                            timer.Stop();
                            return;
                        }
                        checkedAgain = true;
                        // A poll that fails stops the timer and leaves `hasOpenReport` and the
                        // status as they were.
                        bool open;
                        // A failed poll leaves the status the screen showed, as a failed check does.
                        try { open = await Task.Run(() => Report.Check(account, id, RelayHost.Core == null ? null : "relay"), life); }
                        catch (Exception) { timer.Stop(); return; }
                        // The open flag is cleared only for the still-current request, so a stale
                        // poll cannot undo a newer click's state.
                        if (!open && request == generation)
                            hasOpenReport = false;
                        if (request == generation)
                        {
                            status.Text = hasOpenReport
                                ? L("Sent to panel; awaiting review.",
                                    "به پنل ارسال شد؛ در انتظار بررسی.")
                                : L("Sent to panel.", "به پنل ارسال شد.");
                            timer.Stop();
                        }
                        Sync();
                    };
                    timer.Start();
                }
                catch (OperationCanceledException) { }
                catch (HttpRequestException ex)
                {
                    status.Text = PanelErr(ex, "Can't reach the panel. Is its address set on this screen?");
                }
                catch (Exception ex) { status.Text = PanelErr(ex, "Could not send"); }
                finally { if (request == generation) busy = false; Sync(); }
            };
            // This check uses `Report.Identifier(account, tile)` rather than the id returned by a
            // save, so it also works when nothing was sent on this page.
            again.Click += async (_, _) =>
            {
                if (busy) return;
                busy = true; int request = ++generation; Sync();
                status.Text = L("Checking…", "در حال بررسی…");
                // Cancellation is swallowed only when `life` itself is cancelled; any other
                // `OperationCanceledException` falls to the general catch and shows a message.
                try
                {
                    hasOpenReport = await Task.Run(() => Report.Check(account,
                        Report.Identifier(account, tile), RelayHost.Core == null ? null : "relay"), life);
                    // If the page's lifetime is cancelled, the handler stops here without touching
                    // the dead page's controls.
                    life.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException) when (life.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // An unreachable or refusing panel ends in a message, as a failed send does.
                    if (request != generation) return;
                    busy = false;
                    status.Text = PanelErr(ex, L("Could not confirm the report status.", "تأیید وضعیت گزارش ممکن نشد."));
                    Sync();
                    return;
                }
                // A newer click owns the state now, so this result is discarded and `busy` left to
                // it.
                if (request != generation)
                    return;
                busy = false;
                status.Text = hasOpenReport
                    ? L("Waiting for panel review.", "در انتظار بررسی پنل.")
                    : L("No open report.", "گزارش باز وجود ندارد.");
                Sync();
            };
        }

        /// <summary>
        /// A self-check that runs only when GALRETO_SKIN_SMOKE is "1". It saves the PIN salt, hash
        /// and folder grants and restores them in the finally, so the real settings come back even
        /// when a step throws.
        /// </summary>
        private void CheckParentScreen()
        {
            if (Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") != "1") return;
            string oldSalt = options.PinSalt, oldHash = options.PinHash;
            var oldFolders = folderGrants.ToArray();
            int wins = Application.Current.Windows.Count;
            proofPinError = null;
            string folder = ParentalPolicy.Folder("demo", "movies", "Controlled");
            try
            {
                // The row is laid out at 225×54 so the check reads real layout values for a mixed
                // Persian and Latin name.
                var row = ParentalPlaylistRow("فهرست فیلم‌های خانوادگی • Family", () => { });
                row.Measure(new Size(225, 54));
                row.Arrange(new Rect(0, 0, 225, 54));
                row.UpdateLayout();
                var text = Logical(row).OfType<TextBlock>().Single(x => x.Text.StartsWith("فهرست"));
                if (text.FlowDirection != FlowDirection.RightToLeft
                    || text.TextTrimming != TextTrimming.CharacterEllipsis
                    || text.TextWrapping != TextWrapping.NoWrap)
                    throw new Exception(
                        "Parental playlist rows must retain their leading text across LTR and RTL names.");

                // The PIN is typed in Persian digits, and the saved options must then accept ASCII
                // "4219", so digit entry has to be normalized before the PIN is stored.
                AnswerPin(wins, true, "۴۲۱۹", false);
                if (!PinEntry(true) || !Options.Read().CheckPin("4219") || proofPinError != null)
                    throw new Exception("Unable to confirm and save the new parental PIN.", proofPinError);
                // Locking the folder only after the PIN exists matches `Needed`, which ignores
                // locks while no PIN is set.
                options.LockedFolders.Add(folder);

                // Three checks follow: cancelling the prompt must not grant, the right PIN must
                // grant this exact folder, and navigating home must clear the grant again.
                AnswerPin(wins, false, "", true);
                if (FolderAccess("demo", "movies", "Controlled"))
                    throw new Exception("Cancel unlocked a folder.");
                AnswerPin(wins, false, "4219", false);
                if (!FolderAccess("demo", "movies", "Controlled")
                    || ParentRules().Required("demo", "movies", "Controlled", false) != null)
                    throw new Exception("Valid PIN failed to open the intended folder.");
                ParentPageTransition(new Place("home"));
                if (ParentRules().Required("demo", "movies", "Controlled", false) == null)
                    throw new Exception("Return to Home did not relock the folder.");
            }
            finally
            {
                // Any prompt still waiting is cancelled before the settings are restored and
                // saved.
                cancelPin?.Invoke();
                options.PinSalt = oldSalt; options.PinHash = oldHash;
                options.LockedFolders.Remove(folder);
                folderGrants.Clear(); foreach (string grant in oldFolders) folderGrants.Add(grant);
                options.Save();
            }
        }

        /// <summary>
        /// A new snapshot is built on every call, so it always reflects the current locks and
        /// grants; the first argument says whether a PIN exists.
        /// </summary>
        private ParentalSnapshot ParentRules() =>
            new ParentalSnapshot(options.PinHash.Length != 0, options.LockedFolders, folderGrants);

        private static string ParentKind(object item) =>
            item is ProtectedRecent r ? r.Kind : Txt(item, "MediaKind");

        /// <summary>
        /// A null key means nothing locks this folder. Otherwise the PIN is asked once and the
        /// folder key is granted until `ParentPageTransition` clears grants.
        /// </summary>
        private bool FolderAccess(string account, string kind, string group)
        {
            string required = ParentRules().Required(account, kind, group);
            if (required == null) return true;
            if (!AskPin()) return false;
            folderGrants.Add(required);
            return true;
        }

        private static string ParentGroup(object item) =>
            item is ProtectedRecent r ? r.Group : LiveMap.GroupOf(item, Txt(item, "Group"));

        /// <summary>
        /// Yields each lock key still blocking the item: its folder under the effective group, its
        /// folder under the raw group when that differs, and for live items any locked channel key
        /// not yet granted. With no PIN set, nothing is yielded.
        /// </summary>
        private IEnumerable<string> Needed(string account, object item, string group)
        {
            if (options.PinHash.Length == 0) yield break;
            string kind = ParentKind(item);
            var rules = ParentRules();
            string raw = ParentGroup(item);
            // Because `&&` binds tighter than `||`, the raw group is used when the given group is
            // blank, or when it is a default label and the raw group is empty. For example, group
            // "" with raw "News" gives `g` = "News".
            string g = string.IsNullOrWhiteSpace(group) || LiveMap.DefaultLabel(group) && raw == ""
                ? raw : group;
            string folder = rules.Required(account, kind, g, true);
            if (folder != null) yield return folder;
            // The second folder check runs only for a real raw group that differs from `g`
            // ignoring case, so the same folder is not reported twice.
            if (raw != "" && !ParentalPolicy.Missing(raw)
                && !string.Equals(raw, g, StringComparison.OrdinalIgnoreCase))
            {
                string other = rules.Required(account, kind, raw);
                if (other != null) yield return other;
            }
            // For live items, three candidate keys are tried: the channel lock key, account plus
            // the trimmed upper-cased name (" bbc " under "a1" gives "a1|BBC"), and account plus
            // the numeric remote id.
            if (ParentalPolicy.Section(kind) == "live")
            {
                string id = ChannelLockKey(account, item);
                string remote = item is ProtectedRecent rr ? rr.RemoteId
                    : LiveReturn.NumericId(Txt(item, "Url"));
                foreach (string key in new[]
                {
                    id,
                    account + "|" + Txt(item, "Name").Trim().ToUpperInvariant(),
                    remote == "" ? "" : account + "|" + remote
                })
                    if (options.LockedChannels.Contains(key) && !channelGrants.Contains(key))
                        yield return "channel:" + key;
            }
        }

        /// <summary>
        /// Decides visibility without prompting: hidden profiles never show, and a playlist lock
        /// counts only while a PIN exists and the playlist is not unlocked; no key from `Needed`
        /// may remain.
        /// </summary>
        private bool ContentVisible(string account, object item, string group) =>
            !options.HiddenProfiles.Contains(account) &&
            (!options.Locked.Contains(account) || unlocked.Contains(account) ||
             options.PinHash == "") && !Needed(account, item, group).Any();

        /// <summary>
        /// Prompting counterpart of `ContentVisible`: restricted, hidden or inaccessible playlists
        /// are refused outright, and one PIN entry grants every distinct outstanding key together.
        /// </summary>
        private bool ContentAccess(string account, object item, string group)
        {
            if (KnownRestricted(account))
            { Message(L("Playlist access has expired or is restricted.", "دسترسی به پلی‌لیست منقضی یا محدود شده است.")); return false; }
            if (options.HiddenProfiles.Contains(account) || !Access(account)) return false;
            var needed = Needed(account, item, group).Distinct().ToList();
            if (needed.Count == 0) return true;
            if (!AskPin()) return false;
            GrantParentKeys(needed);
            return true;
        }

        /// <summary>
        /// Keys yielded with the "channel:" prefix go to channel grants with the 8 prefix
        /// characters removed; all others are folder keys.
        /// </summary>
        private void GrantParentKeys(IEnumerable<string> keys)
        {
            foreach (string k in keys)
                if (k.StartsWith("channel:", StringComparison.Ordinal))
                    channelGrants.Add(k.Substring(8));
                else folderGrants.Add(k);
        }

        /// <summary>
        /// Leaving for any page except channel-locks ends admin mode. Home and settings clear every
        /// grant and unlock. Entering a different playlist keeps only that playlist's unlock and
        /// drops folder and channel grants, while revisiting the same playlist keeps them.
        /// </summary>
        private void ParentPageTransition(Place p)
        {
            if (p.Page != "channel-locks") parentAdmin = false;
            if (p.Page == "home" || p.Page == "settings")
            {
                folderGrants.Clear(); channelGrants.Clear(); unlocked.Clear(); parentVisit = "";
            }
            else if (p.Page == "playlist" && parentVisit != p.Id)
            {
                folderGrants.Clear(); channelGrants.Clear();
                unlocked.RemoveWhere(id => id != p.Id);
            }
            if (p.Page == "playlist") parentVisit = p.Id;
        }

        /// <summary>
        /// Without a PIN, only Set PIN and a hint are shown. With a PIN, the menu offers Change,
        /// Manage and Clear.
        /// </summary>
        private void ParentMenu(Panel target)
        {
            bool has = options.PinHash != "";
            target.Children.Add(Text(has ? L("Parental PIN enabled", "رمز والدین فعال است")
                : L("Parental PIN not set", "رمز والدین تنظیم نشده است"),
                19, "#FFFFFF", true));
            var rail = new WrapPanel { Margin = new Thickness(0, 7, 0, 5) };
            target.Children.Add(rail);
            var parent = new ParentRail { skin = this, rail = rail, has = has };
            void Option(string label, Action act)
            {
                var b = Settings(label, act, focus => { });
                AutomationProperties.SetName(b, label);
                rail.Children.Add(b);
            }
            Option(has ? L("Change PIN", "تغییر رمز") : L("Set PIN", "تنظیم رمز"),
                parent.SetPin);
            if (!has)
            {
                Hint(target, L("Set a four-digit PIN, then select what to lock.",
                    "ابتدا یک رمز چهاررقمی بسازید، سپس مواردی را که باید قفل شوند انتخاب کنید."));
                return;
            }
            Option(L("Manage", "مدیریت"), parent.EditLocks);
            // Clearing lifts every lock, so it takes the PIN as changing it does.
            Option(L("Clear PIN", "حذف رمز"), () => { if (AskPin()) parent.ClearPin(); });
            Hint(target, L("Manage locks by playlist and folder. Favorite folders have their own controls under Favorite.",
                "قفل‌ها را برای هر پلی‌لیست و پوشه جدا انتخاب کنید. قفل پوشه‌های علاقه‌مندی در بخش Favorite است."));
        }

        /// <summary>
        /// For each folder whose remote id is already known under a different name, the stored name
        /// is updated and the new name locked. The old name stays locked if any other id in the
        /// same account and section scope still maps to it (case-insensitive). Options are saved
        /// once, and only when something changed.
        /// </summary>
        private void BindParentNames(string account, string section,
            IEnumerable<ProviderFolder> cats)
        {
            bool changed = false;
            foreach (ProviderFolder c in cats)
            {
                string remote = ParentalPolicy.Remote(account, section, c.Id), old;
                if (options.ParentFolderIds.TryGetValue(remote, out old) && old != c.Name)
                {
                    options.ParentFolderIds[remote] = c.Name;
                    options.LockedFolders.Add(ParentalPolicy.Folder(account, section, c.Name));
                    changed = true;
                    if (!options.ParentFolderIds.Any(x => x.Key.StartsWith(
                        ParentalPolicy.Scope(account, section), StringComparison.Ordinal)
                        && x.Value.Equals(old, StringComparison.OrdinalIgnoreCase)))
                        options.LockedFolders.Remove(ParentalPolicy.Folder(account, section, old));
                }
            }
            if (changed) options.Save();
        }

        /// <summary>
        /// Folders are fetched only when a directory exists, a PIN is set and some stored folder id
        /// falls in this account and section's scope.
        /// </summary>
        private async Task SyncParentNames(string id, string section,
            SectionDirectory directory, CancellationToken ct)
        {
            if (directory == null || options.PinHash == "" ||
                !options.ParentFolderIds.Keys.Any(k => k.StartsWith(
                    ParentalPolicy.Scope(id, section), StringComparison.Ordinal)))
                return;
            var cats = await directory.Folders(section, false, ct);
            // Checked after the await so a cancelled page does not write options.
            ct.ThrowIfCancellationRequested();
            BindParentNames(id, section, cats);
        }

        /// <summary>
        /// The name's direction sets the alignment, and the no-wrap ellipsis keeps the leading text
        /// of left-to-right and right-to-left names visible; the chevron sits in its own auto-width
        /// column.
        /// </summary>
        private Button ParentalPlaylistRow(string name, Action open)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(1) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = Caption(name, 17, "#FAF6F7", true);
            label.FlowDirection = NameDirection(name);
            label.TextAlignment = label.FlowDirection == FlowDirection.RightToLeft
                ? TextAlignment.Right : TextAlignment.Left;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.TextWrapping = TextWrapping.NoWrap;
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
            var mark = Caption("›", 20, "#D9CDD5");
            mark.Margin = new Thickness(8, 0, 4, 0);
            Grid.SetColumn(mark, 1);
            content.Children.Add(mark);
            var row = new Button { Content = content, Style = (Style)home.FindResource("SettingsOption"),
                MinHeight = 52, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(row, name);
            row.Click += (_, _) => open();
            return row;
        }

        /// <summary>
        /// Shows one of three views: a hint unless admin mode and a PIN are both on, a list of
        /// playlists when no id is given, or the lock editor for one playlist.
        /// </summary>
        private Grid ChannelLocks(Place p, CancellationToken ct)
        {
            var page = Page(L("PARENTAL CONTROL", "کنترل والدین"),
                p.Id == "" ? L("Select playlist", "انتخاب پلی‌لیست") : NameOf(p.Id),
                out var area);
            if (!parentAdmin || options.PinHash == "")
            { Hint(ListIn(area), L("Open Manage in Parental Control to edit locks.",
                "برای ویرایش قفل‌ها از بخش کنترل والدین وارد مدیریت شوید.")); return page; }
            if (p.Id == "")
            {
                var list = ListIn(area);
                // Only profiles for which `GroupsFlag` passes with these four section names are
                // listed.
                object[] allowed = Profiles(false, false).Where(
                    a => GroupsFlag(a, "Live", "Movies", "Series", "Catchup")).ToArray();
                foreach (object a in allowed)
                {
                    string id = Txt(a, "Id");
                    list.Children.Add(ParentalPlaylistRow(Txt(a, "Name"),
                        () => Enter(new Place("channel-locks", id, "live"))));
                }
                list.Loaded += (_, _) => Rings(list, true);
                if (allowed.Length == 0)
                    Hint(list, L("No visible playlists.", "پلی‌لیستی برای نمایش وجود ندارد."));
                return page;
            }
            if (!FavoriteSourceAllowed(p.Id))
            { Hint(ListIn(area), L("This playlist is hidden, expired or no longer available.",
                "این پلی‌لیست مخفی، منقضی یا دیگر در دسترس نیست.")); return page; }
            // Any tab other than movies or series falls back to live.
            string section = p.Tab is "movies" or "series" ? p.Tab : "live";
            var top = new StackPanel(); Rows(area, GridLength.Auto, GridLength.Auto, GridLength.Auto, Star(1)); area.Children.Add(top);
            // The toggle adds or removes the playlist in `options.Locked`, saves, then rebuilds
            // the page on the same section.
            Toggle(top, L("Lock this entire playlist", "قفل کل پلی‌لیست"),
                options.Locked.Contains(p.Id), value =>
            {
                if (value) options.Locked.Add(p.Id); else options.Locked.Remove(p.Id);
                options.Save(); Replace(new Place("channel-locks", p.Id, section));
            });
            // Four columns hold the Back button plus the three section tabs.
            var tabs = new UniformGrid { Rows = 1, Columns = 4, MaxWidth = 600,
                HorizontalAlignment = HorizontalAlignment.Left };
            Row(area, tabs, 1);
            var back = CatalogButton(L("Back", "بازگشت"), GoBack);
            tabs.Children.Add(back);
            tabs.Loaded += (_, _) => Rings(tabs, true);
            foreach (var (id, label) in new[] { ("live", L("Live TV", "زنده")),
                ("movies", L("Movies", "فیلم")), ("series", L("Series", "سریال")) })
            {
                var tab = Choice(label, () => Replace(new Place("channel-locks", p.Id, id)), null);
                // The "active" tag marks the section currently shown.
                tab.Tag = id == section ? "active" : null;
                tab.MinWidth = 88;
                tab.Margin = new Thickness(1);
                tabs.Children.Add(tab);
            }
            var rows = new StackPanel(); Row(area, rows, 2);
            // The folder rows are FolderLocks' (Skin.ReportStatusAndParentalLocks.cs): it reads the section's folders and
            // keys each lock by folder name, the key the parental check reads.
            new FolderLocks { skin = this, p = p, back = back, section = section, ct = ct, rows = rows, area = area }.Loader();
            return page;
        }

        /// <summary>
        /// No PIN set means access is granted without a prompt.
        /// </summary>
        private bool AskPin() => options.PinHash == "" || PinEntry(false);
    }
}
