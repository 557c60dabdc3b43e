/*
 * Builds the favorites screens and keeps each playlist's favorite shelf on disk. Sixteen shared
 * display folders per kind live in options.FavoriteFolders and are created on first lookup, while
 * each playlist's saved titles sit in an encrypted shelf file that Shelf loads, migrates and
 * caches in shelves by file path, and SaveShelf writes back. FavoriteHub leads to the folder
 * pages, FavoriteFolderPage gathers the titles of one folder across every profile, and
 * OpenFavoriteEntry plays or opens the chosen one. FavoriteEditor edits the shared folders and
 * hands per-playlist pages to LegacyFavoriteEditor. PIN locks are keys in options.LockedFav, and a
 * key unlocked during the session is kept in favoriteGrants.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Shapes;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using Path = System.IO.Path;
namespace PrilaTra;

internal sealed partial class Skin {
    // Favorite-specific shelf operations.
    private void ClearFavoriteDisplayFolder(string kind, int slot) {
        // Edit mode lets a hidden folder be cleared, and a locked one asks for the PIN once. The
        // method then works in two phases: it snapshots every profile shelf with matching titles,
        // and only after confirmation does it clear and save each shelf in turn.
        if (!FavoriteDisplayAccess(kind, slot, true)) return;
        // Each entry pairs a shelf with a copy of its whole item list taken before any change,
        // which is the rollback image used if a later save fails.
        var before = new List<(string Owner, FavoriteShelf Book, List<SavedFavorite> Items)>();
        var removed = 0;
        var privateRemaining = 0;
        var saved = false;
        try {
            foreach (var p in Profiles(false, true).ToArray()) {
                var owner = Txt(p, "Id");
                var shelf = Shelf(owner);
                var matches = shelf.In(kind, slot);
                // Profiles with nothing in this kind and slot get no snapshot, so their shelves
                // are never rewritten.
                if (matches.Count == 0) continue;
                var f = shelf.Folder(kind, slot);
                // Do not reveal or silently bypass a private playlist grouping
                // while clearing the public title grid. Its titles stay untouched.
                if (f.Hidden) {
                    // Titles in hidden folders only raise privateRemaining, which the confirmation
                    // text reports as left unchanged.
                    privateRemaining += matches.Count;
                    continue;
                }
                // A refused playlist or folder check returns before anything is removed, because
                // every removal happens after this loop.
                if (!Access(owner) || !FavoriteAccess(owner, f, true)) return;
                // Keys returned by Needed for every matching row are merged and de-duplicated, so
                // one PIN prompt covers all of this profile's grants.
                var grants = matches.SelectMany(row => Needed(owner, Stub(row), row.Group)).Distinct().ToArray();
                if (grants.Length > 0) {
                    if (!AskPin()) return;
                    GrantParentKeys(grants);
                }
                // ToList makes a new list, so the later Clear on the shelf does not change the
                // copy held for rollback.
                before.Add((owner, shelf, shelf.Items.ToList()));
                removed += matches.Count;
            }
            // For example, if every match sits in hidden folders, removed stays 0: the user sees
            // this note and no shelf is saved.
            if (removed == 0) {
                Message("This folder has no accessible saved titles to clear.");
                return;
            }
            // The prompt uses the shared display folder's name, not a per-playlist folder name.
            var name = FavoriteDisplayFolder(kind, slot).Name;
            var text = $"Remove {removed} saved titles from '{name}'? The folder name and settings will be kept." +
                (privateRemaining > 0 ? $" {privateRemaining} titles in hidden playlist folders will be left unchanged." : "");
            // No is the default button, and only an explicit Yes goes on to remove anything.
            if (MessageBox.Show(window, text, "Clear favorite folder",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            var committed = new List<(string Owner, FavoriteShelf Book, List<SavedFavorite> Items)>();
            try {
                foreach (var shelf in before) {
                    // The shelf is recorded before Clear, so a shelf whose own save throws is
                    // restored along with the ones already written.
                    committed.Add(shelf);
                    shelf.Book.Clear(kind, slot);
                    SaveShelf(shelf.Owner, shelf.Book);
                }
            } catch {
                // Reassigning Items from each snapshot undoes the in-memory clear. Each restored
                // shelf is saved again, and a failed save marks the rollback incomplete but does
                // not stop the others.
                var restored = true;
                foreach (var original in committed) {
                    original.Book.Items = original.Items;
                    try {
                        SaveShelf(original.Owner, original.Book);
                    } catch {
                        restored = false;
                    }
                }
                // The user has already been told what happened, so the outer catch only logs and
                // shows no second message.
                saved = true;
                Message(restored
                    ? "The clear failed; original favorites were restored."
                    : "The clear could not finish or fully roll back. Do not close the app before exporting a backup. Details are in galreto-desktop.log.");
                // The rethrow reaches the outer catch, which logs the failure type.
                throw;
            }
            Hook.Log("FAVORITE_FOLDER_CLEAR kind=" + kind + " slot=" + slot + " count=" + removed);
            home.FooterNote("Favorite folder cleared");
            ShowHome();
        } catch (Exception error) {
            // Only the type name of the innermost exception is logged.
            Hook.Log("FAVORITE_FOLDER_CLEAR_FAILED " + error.GetBaseException().GetType().Name);
            if (!saved) Message("The folder operation could not finish. Review your saved favorites. Details are in galreto-desktop.log.");
        }
    }

    /// <summary>
    /// Builds the grid tile for one saved title. Art is used when present, and otherwise the Logo
    /// string from an object snapshot. Series cards also carry their Parent.
    /// </summary>
    private Tile FavoritePicture(string owner, SavedFavorite saved) {
        var media = Stub(saved);
        var logo = saved.Art;
        // For example, Art "" with Snapshot {"Logo":"x.png"} gives "x.png". A non-object snapshot
        // or a non-string Logo leaves the logo empty.
        if (logo == "" && saved.Snapshot is { ValueKind: JsonValueKind.Object } snapshot
            && snapshot.TryGetProperty("Logo", out var value) && value.ValueKind == JsonValueKind.String) {
            logo = value.GetString() ?? "";
        }
        // The chosen logo is written onto the stub item as well as into the tile.
        SetValue(media, "Logo", logo);
        return new(media, saved.Title, saved.Group, logo,
            saved.SeriesCard ? saved.Parent : "", saved.Title, 0, 0, saved.SeriesCard);
    }

    /// <summary>
    /// page.Tab holds the kind:slot token. A token that does not parse, or a hidden shared folder,
    /// gives an empty page, so the route cannot open a hidden folder. Otherwise it lays out a
    /// header with Add, a notice row and a results grid filled by Render.
    /// </summary>
    private Grid FavoriteFolderPage(Place page, CancellationToken ct) {
        var root = Page("FAVORITES", "", out var shell);
        if (!FavoriteShelf.Parse(page.Tab, out var kind, out var slot)) return root;
        var folder = FavoriteDisplayFolder(kind, slot);
        if (folder.Hidden) return root;
        Rows(shell, GridLength.Auto, GridLength.Auto, Star(1));
        var header = new DockPanel();
        Row(shell, header, 0);
        // Add opens the profile picker for this kind only; the slot is not passed on.
        var add = Choice("+ ADD", () => {
            Enter(new Place("favorite-add-profiles", "", kind));
        }, null);
        add.MinWidth = 110;
        AutomationProperties.SetName(add, "Add favorite");
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);
        header.Children.Add(Text(KindCaption(kind) + " / " + folder.Name, 22, "#FFFFFF", true));
        var notices = new StackPanel();
        Row(shell, notices, 1);
        var state = Text("Reading favorites…", 13, "#C8B8C0", false);
        notices.Children.Add(state);
        var entries = new List<FavoriteWallEntry>();
        // While one open is running, further activations are dropped. The flag is reset in the
        // finally block and again by Refresh.
        var opening = false;
        var grid = new ResultsGrid(this, "", 6, "Favorite posters", ct, item => {
            var entry = (FavoriteWallEntry)item;
            if (opening) return;
            opening = true;
            GuardTask(async () => {
                try { await OpenFavoriteEntry(entry, ct); }
                finally { opening = false; }
            });
        }, false) { UpFromFirst = () => Focus(add) };
        grid.UseFavoriteCards(kind == "Live");
        // The wall keeps its cursor and menus in FavoriteWall, the closure its locals describe.
        var wall = new FavoriteWall { owner = this, kind = kind, slot = slot, ct = ct, page = page, entries = entries, notices = notices, add = add, grid = grid, state = state, root = root };
        grid.MenuFor = wall.EntryMenu;
        grid.Highlight = wall.RememberCursor;
        Row(shell, grid, 2);

        // Rebuilds the rows from scratch for each profile. Titles that fail visibility or content
        // checks count as withheld. A failed folder check skips the title without counting it.
        // Titles on another playlist or domain add one note per profile.
        void Render() {
            if (ct.IsCancellationRequested) return;
            Remember(page);
            var rows = new List<FavoriteWallEntry>();
            var notes = new List<string>();
            var unreachable = new HashSet<string>(StringComparer.Ordinal);
            var available = 0; var hidden = 0;
            foreach (var profileValue in Profiles(false, true)) {
                var owner = Txt(profileValue, "Id");
                var profileName = NameOf(owner);
                // Favourites saved by an older version join the shelf before it is listed, as the
                // wall's closure FavoriteWall does.
                MergeLegacy(owner, OriginalRows(owner));
                var shelf = Shelf(owner);
                // A folder this playlist hides is skipped with no notice, as FavoriteWall does.
                if (shelf.Folder(kind, slot).Hidden) continue;
                foreach (var saved in shelf.In(kind, slot)) {
                    if (!FavoriteItemVisible(owner, saved, Stub(saved))) { hidden++; continue; }
                    var stub = Stub(saved);
                    if (!ContentAccess(owner, stub, saved.Group)) { hidden++; continue; }
                    // The check runs for each title against the shared folder, and a refusal drops
                    // the title without counting it as withheld.
                    if (!FavoriteAccess(owner, folder, false)) continue;
                    if (FavoriteUnreachable(owner, kind, stub, saved.Group)) {
                        // The ordinal set is keyed by profile name: three unreachable titles from
                        // one profile still produce a single note.
                        if (unreachable.Add(profileName)) notes.Add($"{profileName} titles are on a different playlist/domain. Switch playlists to open them.");
                        continue;
                    }
                    available++;
                    // The entry's folder is looked up on the owner's shelf using the saved title's
                    // own Slot.
                    rows.Add(new(owner, shelf.Folder(kind, saved.Slot), saved, FavoritePicture(owner, saved)));
                }
            }
            // Rows are ordered by title and then by owner name, ignoring case. For example,
            // "alpha" from B and "Alpha" from A tie on title, so A comes first.
            entries = wall.entries = rows.OrderBy(row => row.Saved.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => NameOf(row.Owner), StringComparer.CurrentCultureIgnoreCase).ToList();
            grid.SetItems(entries);
            // Back is shown only when the page carries nothing and at least one entry exists.
            back?.Visibility = page.Carry == "" && entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            home.FooterNote(available + " visible favorites" + (hidden > 0 ? ", " + hidden + " withheld" : ""));
            if (available == 0) state.Text = "This folder has no visible favorites. Use Add to choose a title.";
            else state.Text = string.Join(" ", notes.Distinct().DefaultIfEmpty(""));
        }
        // Resets the open guard and renders at once, then passes the notice area to the grid's
        // busy notice.
        void Refresh() {
            opening = false;
            Render();
            grid.SetBusyNotice(notices, state, "Matching titles…", null);
        }
        Refresh();
        return root;
    }

    /// <summary>
    /// Visibility and access are checked again because the entry may be stale. The method switches
    /// account when the owner is not selected, loads the folder rows, and checks again after the
    /// await, since the selection can change while it waits.
    /// </summary>
    private async Task OpenFavoriteEntry(FavoriteWallEntry entry, CancellationToken ct) {
        var owner = entry.Owner; var saved = entry.Saved; var folder = entry.Folder;
        ct.ThrowIfCancellationRequested();
        if (!FavoriteItemVisible(owner, saved, Stub(saved)) || !FavoriteAccess(owner, folder, false)) return;
        // Any result other than true, including null, counts as a failed switch.
        if (owner != Selected && Call(window, "SwitchAccount", owner) is not true) {
            Message("Playlist unavailable.");
            return;
        }
        var found = await FavoriteRows(owner, folder, ct, saved);
        ct.ThrowIfCancellationRequested();
        // Gives up without a message if the owner is no longer selected or the section or folder
        // is no longer allowed.
        if (owner != Selected || !FavoriteSectionAllowed(owner, folder.Kind) || !FavoriteAccess(owner, folder, false)) return;
        // Rows without media or with hidden titles are removed first, so the index below points
        // into the same list the tiles are built from.
        var rows = found.Where(x => x.Media != null && FavoriteItemVisible(owner, x.Saved, x.Media)).ToList();
        // A row must match both the saved key and the title, as compared by SameTitle.
        var index = rows.FindIndex(x => x.Row.Key == saved.Key && FavoriteShelf.SameTitle(saved.Title, x.Row.Title));
        if (index < 0) { Message("This saved title is unavailable in its playlist."); return; }
        // The null-forgiving on Media relies on the filter above.
        var tiles = rows.Select(x => new Tile(x.Media!, x.Saved.Title, x.Saved.Group, Txt(x.Media, "Logo"), "", x.Saved.Title)).ToList();
        var tile = tiles[index];
        if (!ContentAccess(owner, tile.Item, tile.Group)) return;
        // Favorite rows are the playback timeline, never the old category list.
        if (folder.Kind == "Live") { playOrder = tiles; playIndex = index; PlayTile(tile); }
        else await OpenSavedVod(owner, tile, tiles, ct);
    }

    /// <summary>
    /// Adds one settings row per kind, and each row opens that kind's list of 16 folders.
    /// </summary>
    private void FavoritePanel(Panel p) {
        Hint(p, "Manage the 16 favorite folders in each section. Saved items keep their original playlist ownership.");
        foreach (var kind in FavoriteShelf.Kinds) {
            // A per-iteration copy keeps each row's callback bound to its own kind.
            var captured = kind;
            SettingRow(p, KindCaption(captured), "›", () => { Enter(new Place("settings-favorites", "", captured)); return; });
        }
    }

    // Global shared folder management.
    private Grid FavoriteEditor(Place page) {
        // A non-empty Id selects the per-playlist editor.
        if (page.Id != "") return LegacyFavoriteEditor(page);
        var root = Page("SETTINGS / FAVORITES", FavoriteShelf.Kinds.Contains(page.Tab)
            ? KindCaption(page.Tab) : "Favorite folder", out var body);
        var p = ListIn(body);
        // The first level lists exactly the 16 contextual slots for Live TV,
        // Movies, or Series. Existing hidden slots remain visible here so they can
        // be restored; the left rail remains the section/hub selector.
        if (FavoriteShelf.Kinds.Contains(page.Tab)) {
            // Slots run from 1 to 16. FavoriteDisplayFolder adds any missing slot to
            // options.FavoriteFolders with a default name the first time it is listed.
            foreach (var captured in Enumerable.Range(1, 16)) {
                var f = FavoriteDisplayFolder(page.Tab, captured);
                var token = FavoriteShelf.Token(f.Kind, captured);
                // The trailing label stacks its markers, for example "Hidden · PIN · ›".
                SettingRow(p, f.Name, (f.Hidden ? "Hidden · " : "")
                    + (FavoriteDisplayLocked(f.Kind, captured) ? "PIN · " : "") + "›",
                    () => Enter(new Place("settings-favorites", "", token)));
            }
            return root;
        }
        if (!FavoriteShelf.Parse(page.Tab, out var kind, out var slot)) return root;
        // Edit mode lets a hidden folder be edited, and a locked one asks for the PIN.
        if (!FavoriteDisplayAccess(kind, slot, true)) return root;
        var folder = FavoriteDisplayFolder(kind, slot);
        Group(p, KindCaption(kind) + " / " + folder.Name);
        var title = Input(p, "Folder name", folder.Name);
        title.MaxLength = 32;
        SettingRow(p, "Rename", "›", () => {
            if (!FavoriteDisplayAccess(kind, slot, true)) return;
            // A blank or all-space name falls back to "New Folder " plus the slot, for example
            // "New Folder 3". Any other name is trimmed, and the input box limits it to 32
            // characters.
            folder.Name = title.Text.Trim().Length == 0 ? "New Folder " + slot : title.Text.Trim();
            Persist(); Back(); home.FooterNote("Favorite folder saved"); ShowHome();
        });
        // Clearing a global Live/Movies/Series folder must aggregate qualifying
        // rows from every playlist's legacy endpoint shelf, not only the selected one.
        SettingRow(p, "Clear folder", "›", () => ClearFavoriteDisplayFolder(kind, slot));
        SettingRow(p, folder.Hidden ? "Show folder" : "Hide folder", "›", () => {
            // The session grant is dropped before toggling, so a locked folder asks for its PIN
            // again on next access.
            if (favoriteGrants.Contains(GlobalFavoriteLockKey(kind, slot))) favoriteGrants.Remove(GlobalFavoriteLockKey(kind, slot));
            folder.Hidden = !folder.Hidden; Persist(); Back(); home.FooterNote("Favorite display changed"); ShowHome();
        });
        // The label follows FavoriteDisplayLocked, which stays false while no PIN hash exists,
        // even if the key is already in LockedFav.
        SettingRow(p, FavoriteDisplayLocked(kind, slot) ? "Remove folder lock" : "Lock folder with PIN", "›", () => {
            if (!FavoriteDisplayAccess(kind, slot, true)) return;
            var key = GlobalFavoriteLockKey(kind, slot);
            // With no PIN set, the user must first create one, and the lock is only added in that
            // callback. With a PIN, adding or removing the lock requires the existing PIN.
            _ = options.PinHash == ""
                ? PromptNewPin(pin => { options.LockedFav.Add(key); favoriteGrants.Add(key); })
                : Require(() => { if (options.LockedFav.Remove(key)) favoriteGrants.Remove(key); else { options.LockedFav.Add(key); favoriteGrants.Add(key); } }, "Favorite PIN");
        });
        // Only a visible folder offers Open. The route passes the kind:slot token with no playlist
        // id.
        if (!folder.Hidden) SettingRow(p, "Open folder", "›", () => Enter(new Place("favorite-folder", "", kind + ":" + slot)));
        // Existing playlist-owned restrictions are not mass-rewritten. Surface
        // them explicitly so users can inspect/rename without losing either
        // existing content or intentional playlist-specific visibility metadata.
        var listedLegacy = false;
        foreach (var profile in Profiles(false)) {
            var id = Txt(profile, "Id");
            // When a PIN exists, playlists locked and not yet unlocked in this session are left
            // out of the list.
            if (options.PinHash != "" && options.Locked.Contains(id) && !unlocked.Contains(id)) continue;
            // A failure reading one profile's shelf is logged and only that profile is skipped.
            // Profiles are listed only when their own folder is hidden or locked.
            try {
                var legacy = Shelf(id).Folder(kind, slot);
                if (!legacy.Hidden && !FolderLocked(id, legacy)) continue;
                // The heading is added once, just before the first listed profile.
                if (!listedLegacy) { Group(p, "Existing playlist restrictions"); listedLegacy = true; }
                SettingRow(p, NameOf(id), (legacy.Hidden ? "Hidden · " : "") +
                    (FolderLocked(id, legacy) ? "PIN · " : "") + "›", () => Enter(new Place("settings-favorites", id, kind + ":" + slot)));
            } catch (Exception error) { Hook.Log("FAVORITE_LEGACY_SETTINGS " + error.GetBaseException().GetType().Name); }
        }
        Hint(p, "Folder appearance is shared across playlists. Existing playlist and content PIN restrictions remain in force.");
        return root;
    }

    /// <summary>
    /// Per-playlist editor with three levels chosen by page.Tab: empty lists the kinds, a kind
    /// lists that shelf's folders, and a token shows one folder's actions. A locked playlist shows
    /// only Unlock, which re-enters the same page after Access succeeds.
    /// </summary>
    private Grid LegacyFavoriteEditor(Place page) {
        var root = Page(L("Settings  /  Favorites", "تنظیمات  /  علاقه‌مندی"), NameOf(page.Id), out var body);
        var p = ListIn(body);
        if (options.Locked.Contains(page.Id) && !unlocked.Contains(page.Id)) {
            p.Children.Add(Choice(L("Unlock playlist", "باز کردن پلی‌لیست"), () => { if (Access(page.Id)) Enter(page); }, null));
            return root;
        }
        if (page.Tab == "") {
            foreach (var k in FavoriteShelf.Kinds) {
                var kind = k;
                SettingRow(p, KindCaption(kind), "›", () => Enter(new Place("settings-favorites", page.Id, kind)));
            }
            return root;
        }
        try {
            // Legacy rows are merged before the shelf is read, so the folder lists include them.
            MergeLegacy(page.Id, OriginalRows(page.Id));
            var shelfForId = Shelf(page.Id);
            if (FavoriteShelf.Kinds.Contains(page.Tab)) {
                Group(p, KindCaption(page.Tab));
                foreach (var folder in shelfForId.Folders(page.Tab)) {
                    var token = FavoriteShelf.Token(folder.Kind, folder.Slot);
                    SettingRow(p, folder.Slot + ". " + folder.Name,
                        (folder.Hidden ? L("Hidden · ", "مخفی · ") : "") + (FolderLocked(page.Id, folder) ? "PIN  " : "") + "›",
                        () => Enter(new Place("settings-favorites", page.Id, token)));
                }
                return root;
            }
            if (!FavoriteShelf.Parse(page.Tab, out var kind, out var slot)) return root;
            var f = shelfForId.Folder(kind, slot);
            var lockKey = FolderPrivacyKey(page.Id, kind, slot);
            // A locked folder without a grant shows only an unlock row, and Require adds the grant
            // once the PIN is given.
            if (FolderLocked(page.Id, f) && !favoriteGrants.Contains(lockKey)) {
                SettingRow(p, L("Unlock folder", "باز کردن پوشه"), "›",
                    () => Require(() => favoriteGrants.Add(lockKey), "Favorite folder PIN"));
                return root;
            }
            Group(p, KindCaption(kind) + "   /   " + slot + ". " + f.Name);
            var title = Input(p, L("Folder name", "نام پوشه"), f.Name);
            title.MaxLength = 32;
            SettingRow(p, L("Rename", "تغییر نام"), "›", () => {
                if (FolderLocked(page.Id, f)) { Message("Unlock the folder before renaming it."); return; }
                f.Name = title.Text.Trim().Length == 0 ? L("New Folder ", "پوشه جدید ") + slot : title.Text.Trim();
                SaveShelf(page.Id, shelfForId); Back(); home.FooterNote(L("Favorite folder saved", "پوشه علاقه‌مندی ذخیره شد")); ShowHome();
            });
            SettingRow(p, f.Hidden ? L("Show folder", "نمایش پوشه") : L("Hide folder", "مخفی کردن پوشه"), "›", () => {
                // The shelf is fetched again when the row is clicked rather than reusing
                // shelfForId.
                var shelfForVisibility = Shelf(page.Id);
                // The lock is read as the page's other rows read it, from the set Clear PIN empties.
                if (FolderLocked(page.Id, f) && !favoriteGrants.Contains(lockKey)) { Message("Unlock the folder before changing its visibility."); return; }
                shelfForVisibility.Folder(kind, slot).Hidden = !shelfForVisibility.Folder(kind, slot).Hidden; SaveShelf(page.Id, shelfForVisibility); Back(); home.FooterNote(L("Favorite folder visibility changed", "نمایش پوشه علاقه‌مندی تغییر کرد")); ShowHome();
            });
            SettingRow(p, FolderLocked(page.Id, f) ? L("Remove folder lock", "حذف قفل پوشه") : L("Lock folder with PIN", "قفل پوشه با رمز"), "›", () =>
                Require(() => {
                    var shelfLock = Shelf(page.Id);
                    var locked = shelfLock.Folder(kind, slot);
                    // The lock is kept twice, on the folder and in the options set FolderLocked reads.
                    if (options.LockedFav.Remove(lockKey)) { locked.Locked = false; favoriteGrants.Remove(lockKey); }
                    else { locked.Locked = true; options.LockedFav.Add(lockKey); favoriteGrants.Add(lockKey); }
                    SaveShelf(page.Id, shelfLock); Back(); home.FooterNote(L("Favorite folder loss-protection changed", "حفاظت از نابودی پوشه تغییر کرد")); ShowHome();
                }, "Favorite folder PIN"));
	            SettingRow(p, L("Clear folder", "خالی کردن پوشه"), "›", () => {
	                if (FolderLocked(page.Id, f)) { Message("Unlock the folder before removing favorites."); return; }
	                // The count is read when the row is clicked, so the prompt reflects the shelf
	                // at that moment.
	                var count = Shelf(page.Id).In(kind, slot).Count;
	                if (MessageBox.Show(window, $"{L("Remove", "حذف")} {count} {L("titles from", "مورد از")} '{f.Name}'? {L("The folder name and settings will be kept.", "نام پوشه و تنظیمات حفظ می‌شود.")}",
	                        L("Clear favorite folder", "خالی کردن پوشه علاقه‌مندی"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
	                Shelf(page.Id).Clear(kind, slot);
	                SaveShelf(page.Id, Shelf(page.Id));
	                // For the selected playlist, that slot's Saved and Order lists in index are
	                // emptied too, and nothing happens when index is null.
	                if (page.Id == Selected) { index?.Slots[slot].Saved.Clear(); index?.Slots[slot].Order.Clear(); }
	                home.FooterNote(L("Favorite folder cleared", "پوشه علاقه‌مندی خالی شد")); ShowHome();
	            });
            if (!f.Hidden) SettingRow(p, L("Open folder", "باز کردن پوشه"), "›", () => Enter(new Place("favorite-folder", page.Id, page.Tab)));
        } catch (Exception error) {
            // Any exception thrown while building these rows is handed to FavoriteRouteError with
            // the list panel.
            FavoriteRouteError(p, error);
        }
        return root;
    }

    /// <summary>
    /// The "favorite-view:" prefix keeps shared display locks apart from the per-playlist keys in
    /// the same LockedFav set.
    /// </summary>
    private static string GlobalFavoriteLockKey(string kind, int slot) => "favorite-view:" + FavoriteShelf.Token(kind, slot);

    /// <summary>
    /// Accepts only a known kind and slots 1 to 16; slot 0 or 17 throws. A missing folder is
    /// created with the default name and stored in options at once.
    /// </summary>
    private FavoriteSlot FavoriteDisplayFolder(string kind, int slot) {
        if (!FavoriteShelf.Kinds.Contains(kind) || slot is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(slot));
        var token = FavoriteShelf.Token(kind, slot);
        if (!options.FavoriteFolders.TryGetValue(token, out var folder))
            options.FavoriteFolders[token] = folder = new FavoriteSlot(kind, slot) { Name = "New Folder " + slot };
        return folder;
    }
    /// <summary>
    /// A lock counts only while a PIN hash exists.
    /// </summary>
    private bool FavoriteDisplayLocked(string kind, int slot) => options.PinHash != ""
        && options.LockedFav.Contains(GlobalFavoriteLockKey(kind, slot));
    /// <summary>
    /// Outside edit mode a hidden folder is refused. An unlocked or already granted folder is
    /// allowed. Otherwise a correct PIN adds a grant that lasts for the session.
    /// </summary>
    private bool FavoriteDisplayAccess(string kind, int slot, bool edit = false) {
        if (!edit && FavoriteDisplayFolder(kind, slot).Hidden) return false;
        if (!FavoriteDisplayLocked(kind, slot)) return true;
        var key = GlobalFavoriteLockKey(kind, slot);
        if (favoriteGrants.Contains(key)) return true;
        if (!AskPin()) return false;
        favoriteGrants.Add(key);
        return true;
    }
    /// <summary>
    /// Three round buttons, one per kind. Index 0 to 2 reads FavoriteShelf.Kinds and hubPaths, and
    /// each button opens favorite-library for its kind.
    /// </summary>
    private Grid FavoriteHub() {
        var root = new Grid { Background = Brushes.Black };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var title = Caption("FAVORITES", 28, "#FFFFFF", true); title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 22, 0, 12); root.Children.Add(title);
        var stage = new Grid { Margin = new Thickness(24) }; Grid.SetRow(stage, 1); root.Children.Add(stage);
        var buttons = new Button[3];
        for (var index = 0; index < 3; index++) {
            // A per-iteration copy keeps each handler bound to its own column.
            var captured = index;
            stage.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var visual = new Grid();
            var ellipse = new Ellipse { Stroke = Brush("#7A2544"), StrokeThickness = 1.5,
                Fill = new RadialGradientBrush((Color)ColorConverter.ConvertFromString("#35101F"), Colors.Black) };
            visual.Children.Add(ellipse);
            var iconAndLabel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            iconAndLabel.Children.Add(new System.Windows.Shapes.Path { Stroke = Brushes.White, StrokeThickness = 2, Width = 46, Height = 34,
                Data = System.Windows.Media.Geometry.Parse(hubPaths[index]), Stretch = Stretch.Uniform });
            iconAndLabel.Children.Add(Caption(KindCaption(FavoriteShelf.Kinds[index]).ToUpperInvariant(), 16, "#FFFFFF", true));
            visual.Children.Add(iconAndLabel);
            var button = FeatureButton(KindCaption(FavoriteShelf.Kinds[index]), "RailCard",
                () => Enter(new Place("favorite-library", "", FavoriteShelf.Kinds[captured])), visual);
            button.HorizontalAlignment = HorizontalAlignment.Center; button.VerticalAlignment = VerticalAlignment.Center; button.Padding = new Thickness(4);
            SelectorSpotlight.SetRound(button, true);
            SelectorSpotlight.SetHaloExcluded(button, true);
            visual.Children.Add(new AccentOrbit(button, ellipse, (Color)ColorConverter.ConvertFromString("#A8204D")));
            Grid.SetColumn(button, index); stage.Children.Add(button); buttons[index] = button;
            // On focus, the element that actually took focus is scrolled into view, falling back
            // to the button.
            button.GotKeyboardFocus += (_, e) => (e.OriginalSource as FrameworkElement ?? buttons[captured]).BringIntoView();
        }
        // Keep the three sections within the remaining rail so the third row is
        // centred rather than touching the left overlay or bottom border.
        stage.SizeChanged += (_, __) => {
            // The stage is scaled to fit three 374×240 cards. For example, 1122×480 gives min(1,
            // 2) = 1, and 561×480 gives 0.5.
            const double width = 374, height = 240;
            var scale = Math.Min(stage.ActualWidth / (width * 3), stage.ActualHeight / height);
            stage.RenderTransformOrigin = new Point(.5, .5);
            stage.RenderTransform = new ScaleTransform(scale, scale);
        };
        // The first section gets focus once the hub loads.
        root.Loaded += (_, __) => Focus(buttons[0]);
        root.PreviewKeyDown += (_, k) => {
            // Left moves to the rail (the window's Back button) only outside the kind and folder
            // areas. Right moves into the content only from those areas. Both keys are marked
            // handled so default navigation does not also move focus.
            if (focus is not HomeContentFocus && focus?.Area is not ("FavoriteKinds" or "FavoriteFolders") && k.Key == Key.Left) { if (back?.Visibility == Visibility.Visible) back.Focus(); k.Handled = true; }
            else if (focus is not HomeContentFocus && focus?.Area is "FavoriteKinds" or "FavoriteFolders" && k.Key == Key.Right) { Focus(HomeContent()); k.Handled = true; }
        };
        return root;
    }

    /// <summary>
    /// Reads the account from RelayHost.OriginalState when that exists, otherwise from Account, and
    /// hashes its identity and credentials into the legacy scope.
    /// </summary>
    private string LegacyShelfScope(string id) {
        var profile = RelayHost.OriginalState == null ? Account(id) : Items(Prop(RelayHost.OriginalState, "Accounts")).FirstOrDefault(a => Txt(a, "Id") == id);
        return SettingsScope(id, Prop(profile, "Settings"));
    }
    private static string SettingsScope(string id, object? cfg) {
        var m3u = Txt(cfg, "M3uUrl");
        // The id, the M3U URL (or the server URL when the M3U URL is empty), the username and the
        // password are joined with newlines and hashed, so a change to any of them gives a new
        // scope.
        return FavoriteShelf.Hash(string.Join('\n', id, m3u == "" ? Txt(cfg, "ServerUrl") : m3u,
            Txt(cfg, "Username"), Txt(cfg, "Password")));
    }
    private LiveLogin? FavoriteLogin(string id) {
        var cfg = Prop(Account(id), "Settings");
        // Without a Core the login is built from saved settings. With a Core it comes from the
        // Gateway and is null when the Gateway is null.
        return RelayHost.Core == null
            ? LiveLogin.From(Txt(cfg, "M3uUrl"), Txt(cfg, "ServerUrl"), Txt(cfg, "Username"), Txt(cfg, "Password"))
            : RelayHost.Gateway?.SectionLogin(id);
    }
    private void RebindFavoriteEndpoint(string id, string oldScope) {
        var book = Shelf(id);
        // The shelf is saved only when Rebind reports a change.
        if (book.Rebind(oldScope, LegacyShelfScope(id))) SaveShelf(id, book);
    }
    /// <summary>
    /// Depends on the id alone, so it stays the same when credentials change, unlike
    /// LegacyShelfScope.
    /// </summary>
    private string ShelfScope(string id) => FavoriteShelf.Hash("windows-playlist:" + id);
    // Do not reveal the profile id in backup names; the hash is enough.
    private string ShelfFile(string id) => Path.Combine(RelayHost.SettingsRoot, "galreto-favorite-shelves", FavoriteShelf.Hash(id) + "-" + ShelfScope(id) + ".bin");
    /// <summary>
    /// Deletes every file named with Hash(id) followed by "-", which covers both current and legacy
    /// scope names. A missing folder means nothing to delete.
    /// </summary>
    private static void EraseShelves(string id) {
        var folder = Path.Combine(RelayHost.SettingsRoot, "galreto-favorite-shelves");
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, FavoriteShelf.Hash(id) + "-*.bin"))
            File.Delete(file);
    }

    /// <summary>
    /// Cached by file path. The current file is preferred, then the legacy scope file, and an empty
    /// shelf is used when neither exists. The shelf is cached before migration. If the migration
    /// save throws, SaveShelf drops the cache entry so the next call reads the disk again.
    /// </summary>
    private FavoriteShelf Shelf(string id) {
        var file = ShelfFile(id);
        if (shelves.TryGetValue(file, out var existing)) return existing;
        var legacy = Path.Combine(Path.GetDirectoryName(file)!, FavoriteShelf.Hash(id) + "-" + LegacyShelfScope(id) + ".bin");
        var source = File.Exists(file) ? file : legacy;
        if (File.Exists(source)) {
            // The limit is 64L × 1024 × 1024 = 67,108,864 bytes, and a larger file is refused
            // before it is read.
            if (new FileInfo(source).Length > 64L * 1024 * 1024)
                throw new InvalidDataException("Favorites exceed read limit.");
            existing = JsonSerializer.Deserialize<FavoriteShelf>(MarkCrypt("Unprotect", File.ReadAllBytes(source)))
                ?? throw new InvalidDataException("Unreadable favorite shelf.");
        } else existing = new FavoriteShelf();
        shelves[file] = existing;
        var migrated = false;
        // Items whose Snapshot deserializes as a native channel are rebuilt from Bookmark, and
        // their Snapshot is cleared.
        for (var slotIndex = 0; slotIndex < existing.Items.Count; slotIndex++) {
            var savedSetting = existing.Items[slotIndex];
            if (savedSetting.Snapshot is not { } snapshot) continue;
            if (JsonSerializer.Deserialize(snapshot, NativeChannel) is not { } native) continue;
            var bookmark = Bookmark(native, id, null);
            existing.Items[slotIndex] = savedSetting with { Key = bookmark.Key, PathHash = bookmark.PathHash,
                Guide = bookmark.Guide, EndpointProof = bookmark.EndpointProof, Snapshot = null };
            migrated = true;
        }
        // Locks stored under the old scope's keys are copied to the stable FolderPrivacyKey; the
        // old keys are left in place. Add returns true only for new keys, so options are persisted
        // only when something was actually added.
        if (source == legacy && File.Exists(legacy)) {
            // Preserve pre-shelf PIN locks. A legacy scope needs credentials to
            // recompute, so tie protection to this endpoint's stable folder slot
            // instead of to a hash of the current URL/user/pass.
            var oldScope = LegacyShelfScope(id);
            var moved = false;
            foreach (var folder in existing.Settings.Values) {
                var oldKey = FavKey(oldScope, FavoriteShelf.Token(folder.Kind, folder.Slot));
                if (options.LockedFav.Contains(oldKey)) moved |= options.LockedFav.Add(FolderPrivacyKey(id, folder.Kind, folder.Slot));
            }
            if (moved) Persist();
            migrated = true;
        }
        // Any migration writes under the current file name, so the next load reads that file
        // instead of the legacy one.
        if (migrated) SaveShelf(id, existing);
        return existing;
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then moves it over the target. On
    /// failure the cache entry is dropped and the error rethrown. The finally removes the temp file
    /// if it is still there.
    /// </summary>
    private void SaveShelf(string id, FavoriteShelf book) {
        var file = ShelfFile(id); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var encrypted = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(encrypted, MarkCrypt("Protect", JsonSerializer.SerializeToUtf8Bytes(book)));
            File.Move(encrypted, file, true);
        } catch { shelves.Remove(file); throw; } finally { File.Delete(encrypted); }
    }
    /// <summary>
    /// Built from ShelfScope, so a folder's lock key survives changes to the playlist's URL or
    /// credentials.
    /// </summary>
    private string FolderPrivacyKey(string id, string kind, int slot) => FavKey(ShelfScope(id), FavoriteShelf.Token(kind, slot));
}
