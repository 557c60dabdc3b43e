/*
 * Runs the folder list on the left of a catalog page and the content pane beside it. It handles
 * keyboard moves between folders and into the content, and builds the folder entries with pinned
 * and PIN labels. It also shows the locked, error and message states, and starts reloads, folder
 * reads and sync commits. The shared init flag is raised around each change the code makes to the
 * list's selection or items, and OnFolderKey ignores keys while it is set. Refresh hands its
 * snapshot to CatalogReload, and StillCurrent sends the user home once the page's profile is no
 * longer selected or allowed.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinKey = System.Windows.Input.Key;
using WinKeyboard = System.Windows.Input.Keyboard;
using WinMouse = System.Windows.Input.Mouse;
using WinModifier = System.Windows.Input.ModifierKeys;
using WinMouseButton = System.Windows.Input.MouseButton;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using WinClipboard = System.Windows.Clipboard;
using WinPath = System.Windows.Shapes.Path;
using MediaBrush = System.Windows.Media.Brush;
namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class CatalogPage
    {
        internal void OnFolderKey(object sender, WinKeyEventArgs e)
        {
            // Keys are ignored while the list is empty or while init marks a selection change
            // already in progress. This also covers the Focus call further down.
            if (left.Items.Count == 0 | init)
                return;
            if ((wall | live) && (e.Key == WinKey.Up || e.Key == WinKey.Down))
            {
                // In wall or live mode, Up and Down move the selection by one, and the target
                // index is passed through CatalogQuery.Wrap with the item count.
                int index = CatalogQuery.Wrap(left.SelectedIndex + (e.Key == WinKey.Down ? 1 : -1), left.Items.Count);
                init = true;
                try
                {
                    left.SelectedIndex = index;
                    left.ScrollIntoView(left.Items[index]);
                    // UpdateLayout lets the list generate the container for the item just scrolled
                    // into view. Without it, ContainerFromIndex can return null under
                    // virtualization and focus would stay put.
                    left.UpdateLayout();
                    if (left.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                        item.Focus();
                }
                finally
                {
                    init = false;
                }
                // Moving the selection drops any request, recorded while content was loading, to
                // enter a folder's content.
                enterLiveGroup = enterPosterGroup = null;
                e.Handled = true;
                return;
            }
            if ((e.Key != WinKey.Enter && e.Key != WinKey.Right) || left.SelectedItem is not FolderChoice choice)
                return;
            // Enter and Right are marked handled even when repeating, so a held key never falls
            // through, but only the first press acts.
            e.Handled = true;
            if (e.IsRepeat)
                return;
            // Right on a folder other than the open group puts the highlight back on the open
            // group and then moves into its content. Enter, or Right on the open group, goes
            // through pickFolder, and a false result stops here.
            if (e.Key == WinKey.Right && choice.Key != pos.Group)
            {
                FolderChoice current = left.Items.OfType<FolderChoice>().FirstOrDefault(f => f.Key == pos.Group);
                if (current == null)
                    return;
                init = true;
                left.SelectedItem = current;
                left.ScrollIntoView(current);
                init = false;
            }
            else if (!pickFolder(choice))
                return;
            // While content is loading, live and wall pages remember the group so focus can move
            // in later. Once loaded, focus goes to the first channel or else the first card
            // button.
            if (loading)
            {
                if (live)
                {
                    enterLiveGroup = pos.Group;
                    return;
                }
                if (wall)
                {
                    enterPosterGroup = pos.Group;
                    return;
                }
            }
            else
            {
                if (channels != null)
                {
                    channels.FocusAt(0);
                    return;
                }
                cards.Children.OfType<Button>().FirstOrDefault()?.Focus();
            }
        }

        internal void OnPageKey(object sender, WinKeyEventArgs e)
        {
            // Ctrl+F is checked before the text-control guard, so it opens search even while
            // typing. The exact modifier match means Ctrl+Shift+F does not count.
            if (e.Key == WinKey.F && WinKeyboard.Modifiers == WinModifier.Control)
            {
                if (!e.IsRepeat)
                    showSearch();
                e.Handled = true;
                return;
            }
            if (WinKeyboard.FocusedElement is TextBox or ComboBox)
                return;
            if (e.Key == WinKey.PageDown || e.Key == WinKey.PageUp)
            {
                if (live)
                {
                    e.Handled = true;
                    return;
                }
                // The page is clamped to the valid range. For example, PageUp on page 0 gives
                // Clamp(-1, 0, n-1) = 0.
                showPage(Math.Clamp(pos.Page + (e.Key == WinKey.PageDown ? 1 : -1), 0, pageCount() - 1), false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns false only when the page's token is cancelled. Skipped and throttled refreshes
        /// still return true.
        /// </summary>
        internal bool Refresh()
        {
            CatalogReload reload = new CatalogReload();
            reload.catalog = this;
            if (ct.IsCancellationRequested)
                return false;
            if (opening | loading)
                return true;
            // Remembers the focused tile's item when focus is inside the cards or channels. This
            // runs before the throttle check, so restoreFocus is set even when no reload follows.
            if (WinKeyboard.FocusedElement is Button { Tag: Tile tile }
                && (cards.IsKeyboardFocusWithin || (channels?.IsKeyboardFocusWithin ?? false)))
            {
                pos.FocusItem = tile.Item;
                restoreFocus = true;
            }
            string key = p.Id + "|" + kind;
            // Reloads are throttled per profile and kind to one per 30 seconds of TickCount64
            // milliseconds. For example, a stamp at 100000 and a call at 120000 give 20000 <
            // 30000, so the call is skipped.
            if (owner.heavyRefresh.TryGetValue(key, out long last) && Environment.TickCount64 - last < 30000L)
                return true;
            // The stamp is written before the reload runs, so a failed reload still blocks another
            // for 30 seconds.
            owner.heavyRefresh[key] = Environment.TickCount64;
            owner.index = null;
            folderRead?.Cancel();
            // Snapshots the open group, the left list's scroll offset, the content offset
            // (channels when present, else listScroll) and folder focus for the reload to restore.
            reload.before = pos.Group;
            reload.leftViewer = WalkVisual(left).OfType<CatalogScrollViewer>().FirstOrDefault();
            reload.leftOffset = reload.leftViewer?.VerticalOffset;
            reload.listOffset = (channels?.Scroll ?? listScroll)?.VerticalOffset;
            reload.folderFocused = left.IsKeyboardFocusWithin;
            reload.Run();
            return true;
        }

        internal bool StillCurrent()
        {
            // Throws when cancelled, so async callers stop at this point. A route change alone
            // goes home and keeps the trail. Any other failed condition also resets the trail to
            // home.
            ct.ThrowIfCancellationRequested();
            if (p.Id == owner.Selected
                && owner.SyncIdentity(p.Id) == identity
                && owner.Account(p.Id) != null
                && !owner.options.HiddenProfiles.Contains(p.Id)
                && !owner.KnownRestricted(p.Id)
                && (!owner.options.Locked.Contains(p.Id) || owner.unlocked.Contains(p.Id) || owner.options.PinHash == ""))
            {
                if (owner.StatusRoute(p.Id).Route == route)
                    return true;
                owner.ShowHome();
                return false;
            }
            owner.trail.Set(new Place("home", "", ""));
            owner.ShowHome();
            return false;
        }

        internal void OnAccountSynced(string id)
        {
            // Syncs for other profiles or stale pages are ignored. Otherwise the commit is marked
            // pending and runs now, unless a publish is running or the live pane is suspended.
            // CommitIfPending picks it up later.
            if (ct.IsCancellationRequested || id != p.Id || owner.Selected != id)
                return;
            commitPending = true;
            if (!publishing && livePane?.Suspended != true)
                _ = CommitSync();
        }

        internal void CommitIfPending()
        {
            if (commitPending && !publishing)
                _ = CommitSync();
        }

        /// <summary>
        /// Auto-pick applies only to live pages the user has not picked on yet, with no query and
        /// no return target on either the page or the owner.
        /// </summary>
        internal bool AutoPickFolder() =>
            live && !pos.Picked && pos.Query.Length == 0 && returning == null && owner.returningPreview == null;

        internal string[] LivePinKeys(string name) =>
            (livePinIds.GetValueOrDefault(name) ?? new[] { "name:" + name.ToUpperInvariant() })
                .Select(id => PlayerPrefs.Key(p.Id, "live-folder\n" + id))
                .ToArray();

        internal bool IsPinned(string name) =>
            live && owner.options.PinnedLiveFolders.Count != 0
                && LivePinKeys(name).Any(key => owner.options.PinnedLiveFolders.Contains(key));

        internal FolderChoice FolderEntry(string name, ParentalSnapshot privacy)
        {
            // The choice's Key stays the raw name, while the label gains a PIN suffix or a pinned
            // prefix.
            string label = privacy.Required(p.Id, kind, name, false) == null ? name : name + "   ·   PIN";
            return new FolderChoice(name, IsPinned(name) ? owner.L("Pinned · ", "سنجاق\u200Cشده · ") + label : label);
        }

        internal bool ShowLockedFolder()
        {
            // Applies only when a specific group is open and it needs a PIN. A true result tells
            // the caller the content pane now shows the unlock prompt.
            if (pos.Group == "" || owner.ParentRules().Required(p.Id, kind, pos.Group, false) == null)
                return false;
            info?.Show(null, null, false);
            art?.Cancel();
            cards.Children.Clear();
            channels?.Show(null);
            empty.Children.Clear();
            found = new List<Tile>();
            loading = false;
            status.Text = wall ? "" : owner.L("Locked folder", "پوشهٔ قفل\u200Cشده");
            if (wall)
                empty.Children.Add(Skin.Text(owner.L("Locked folder", "پوشهٔ قفل\u200Cشده"), 15d, "#F3EDEE", false));
            empty.Children.Add(owner.CatalogButton(owner.L("Unlock folder", "باز کردن پوشه"), UnlockFolder));
            return true;
        }

        internal void UnlockFolder()
        {
            if (!owner.FolderAccess(p.Id, kind, pos.Group))
                return;
            // After access is granted, a provider directory means the titles are read again.
            // Otherwise the playlist is indexed again.
            if (directory != null)
            {
                _ = ReadFolderTitles(false);
                return;
            }
            _ = IndexPlaylist(false);
        }

        internal void ShowFolders(IEnumerable<string> names)
        {
            init = true;
            // Case-insensitive dedupe keeps the first spelling. Replays share the live folder
            // order.
            List<string> distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            IEnumerable<string> ordered = owner.FolderOrder(p.Id, kind == "replays" ? "live" : kind, distinct);
            if (live)
            {
                liveFolderNames = distinct;
                livePinIds.Clear();
                if (directory != null)
                {
                    // Every provider folder with the same name, ignoring case, contributes its id,
                    // so a pin matches any of them.
                    foreach (IGrouping<string, ProviderFolder> group in directory.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                        livePinIds[group.Key] = group.Select(f => "id:" + f.Id).Distinct().ToArray();
                }
                if (owner.options.PinnedLiveFolders.Count != 0)
                    ordered = ordered.OrderByDescending(name => IsPinned(name));
            }
            ParentalSnapshot privacy = owner.ParentRules();
            List<FolderChoice> choices = new[] { new FolderChoice("", "All folders") }
                .Concat(ordered.Select(g => FolderEntry(g, privacy)))
                .ToList();
            if (AutoPickFolder() && choices.Count > 1)
                pos.Group = choices.Skip(1).FirstOrDefault(x => privacy.Required(p.Id, kind, x.Key, false) == null)?.Key ?? "";
            if (live)
                pos.Picked = true;
            int index = choices.FindIndex(g => g.Key.Equals(pos.Group, StringComparison.OrdinalIgnoreCase));
            // A remembered group missing from the new list falls back to "All folders" at index 0.
            if (index < 0)
            {
                index = 0;
                pos.Group = "";
            }
            left.ItemsSource = choices;
            left.SelectedIndex = index;
            left.ScrollIntoView(choices[index]);
            init = false;
            updateFilterCounter();
        }

        internal void ShowFolderError(Exception ex, Action retry, bool keepFolders = false)
        {
            if (ct.IsCancellationRequested)
                return;
            // A hard refusal clears the folder list and the directory unless keepFolders is set.
            if (!keepFolders && SectionDirectory.HardRefusal(ex))
            {
                init = true;
                left.ItemsSource = null;
                directory = null;
                init = false;
                updateFilterCounter();
            }
            info?.Show(null, null, false);
            cards.Children.Clear();
            channels?.Show(null);
            empty.Children.Clear();
            // Clearing found and loaded and disabling the cards leaves no stale results clickable
            // behind the error.
            found = null;
            loaded = null;
            loading = false;
            cards.IsEnabled = false;
            string reason = SectionDirectory.Summary(ex);
            status.Text = wall ? "" : "Folder request failed · " + reason;
            empty.Children.Add(Skin.Text("Could not load the provider folder: " + reason, 15d, "#F3EDEE", false));
            RelayCore relay = RelayHost.Core;
            // When the relay is not connected, the error text is replaced by a connect prompt. The
            // Retry button is still added after it.
            if (relay != null && !relay.Connected)
            {
                status.Text = wall ? "" : "VPN: " + relay.Status + " · saved catalog unavailable";
                empty.Children.Clear();
                empty.Children.Add(Skin.Text("The protected connection is not ready. Connect to load this folder.", 15d, "#F3EDEE", false));
                empty.Children.Add(owner.CatalogButton("Open GALRETO VPN", () => owner.Enter(new Place("settings", "", "vpn"))));
            }
            empty.Children.Add(owner.CatalogButton("Retry folder", retry));
            owner.FolderTrace(kind, "failed-" + reason, 0);
        }

        internal void ShowMessage(string message)
        {
            // Wall pages show the message in the empty pane and clear the cards. Other pages only
            // change the status line.
            if (wall)
            {
                status.Text = "";
                cards.Children.Clear();
                empty.Children.Clear();
                empty.Children.Add(Skin.Text(message, 15d, "#F3EDEE", false));
                return;
            }
            status.Text = message;
        }

        internal void ForceFolderRead()
        {
            // forceRead is set before the read starts so that read sees it.
            forceRead = true;
            _ = ReadFolderTitles(false);
        }

        internal void RefreshSections() => _ = ReadFolders(true, false);

        internal void RefreshCatalog() => _ = LoadCatalog(true, false);

        internal void LeaveCatalog()
        {
            // Clearing owner.index before going home leaves it empty for the next catalog.
            owner.index = null;
            owner.ShowHome();
        }

        internal void FillFolders()
        {
            // Live pages go through ShowFolders for dedupe, pins and auto-pick. Other pages list
            // loaded.Groups as FolderOrder returns them, with no dedupe or pin ordering.
            if (live)
            {
                ShowFolders(loaded.Groups);
                return;
            }
            init = true;
            List<FolderChoice> choices = new List<FolderChoice> { new FolderChoice("", ep ? "All seasons" : "All folders") };
            ParentalSnapshot privacy = owner.ParentRules();
            choices.AddRange(owner.FolderOrder(p.Id, kind == "replays" ? "live" : kind, loaded.Groups).Select(g => FolderEntry(g, privacy)));
            // Typing in the list matches the displayed Label, prefixes included, rather than the
            // raw key.
            TextSearch.SetTextPath(left, "Label");
            left.ItemsSource = choices;
            int index = choices.FindIndex(g => g.Key.Equals(pos.Group, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                pos.Group = "";
                index = 0;
            }
            left.SelectedIndex = index;
            left.ScrollIntoView(choices[index]);
            init = false;
            updateFilterCounter();
        }
    }
}
