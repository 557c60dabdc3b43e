/*
 * Builds the favourites screens of the Skin window and routes navigation between them. There is a
 * hub of overlapping tiles, one per favourite kind, and a folder page for renaming, hiding,
 * locking and clearing a folder. Small helpers run an access check before calling Enter. Folder
 * state lives in a FavoriteShelf read with Shelf and written back with SaveShelf, while lock keys
 * go into options.LockedFav and are removed from favoriteGrants whenever a lock changes. Locking
 * needs a PIN, and when none is stored the page is first replaced by a PIN form. Legacy helpers
 * map old folder membership onto shelf slots, and FavoriteResolution carries the state of one pass
 * that collects catalog entries for a folder's kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra
{
    sealed partial class Skin
    {
        /// <summary>
        /// Returns false without building anything when the tab maps to a legacy slot and
        /// FavoriteGrant refuses it; the property pattern passes true only when window is set and
        /// loaded.
        /// </summary>
        bool FavoriteHub(string tab)
        {
            var legacy = LegacySlot(tab, out string kind, out int index);
            if (legacy != null && !FavoriteGrant("legacy|" + kind + "|" + LegacyCode(legacy), this is { window.IsLoaded: true })) return false;
            Panel page = ScrollPage();
            page.Children.Add(Text(L("Favourites", "علاقه‌مندی‌ها"), 50, "#F7F1F3", true));
            // active only decides stacking order; a kind missing from Kinds gives -1 and falls
            // back to the first tile.
            int active = FavoriteShelf.Kinds.ToList().IndexOf(kind);
            if (active < 0) active = 0;
            var stage = new Grid { Width = 760, Height = 260, Margin = new Thickness(0, 34, 0, 0) };
            var targets = new Button[FavoriteShelf.Kinds.Length];
            foreach (var (target, i) in FavoriteShelf.Kinds.Select((v, j) => (v, j)))
            {
                // The left margin 260 - i*75 + i*210 equals 260 + 135*i, so tiles start at 260,
                // 395 and 530 and each 210-wide tile overlaps the next by 75; the building behind
                // each button uses the same margin, skewed and dimmed.
                var building = new Border { Width = 210, Height = 210, CornerRadius = new CornerRadius(24), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FavoriteShelf.AccentColor(target))), Opacity = .42, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, RenderTransform = new SkewTransform(-16, 0), Margin = new Thickness(260 - i * 75 + i * 210, 0, 0, 0) };
                var button = new Button { Width = 210, Height = 210, Focusable = true, IsTabStop = true, Template = RoundedButtonTemplate(), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(260 - i * 75 + i * 210, 0, 0, 0) };
                var label = Text(KindCaption(target), 24, "#F7F1F3", true);
                label.HorizontalAlignment = HorizontalAlignment.Center; label.VerticalAlignment = VerticalAlignment.Center;
                button.Content = label;
                int captured = i;
                // Clicking records the tile as the remembered hub position and opens the library
                // for that kind; keyboard focus alone also updates the position so the arrow keys
                // continue from it.
                button.Click += (_, _) => { favoriteHubIndex = captured; Enter(new Place("favorite-library", "", FavoriteShelf.Kinds[captured])); };
                button.GotKeyboardFocus += (_, _) => favoriteHubIndex = captured;
                // Active tile on top, then the tile before it cyclically, then the rest: with
                // active 1, tile 1 gets 3, tile 0 gets 2 and tile 2 gets 1. The button copies its
                // building's z-index so each pair stacks together.
                Panel.SetZIndex(building, i == active ? 3 : i == (active + 2) % 3 ? 2 : 1);
                Panel.SetZIndex(button, Panel.GetZIndex(building));
                stage.Children.Add(building); stage.Children.Add(button); targets[i] = button;
            }
            void resize()
            {
                // Tile side is a third of the stage width less 24, limited by the height less 20,
                // then clamped to 80–210: a 760×260 stage gives min(229.3, 240) = 229.3, capped to
                // 210, and a 450-wide stage gives 126. Only the buttons are resized; the margins
                // stay fixed.
                double size = Math.Max(80, Math.Min(210, Math.Min(stage.ActualWidth / 3 - 24, stage.ActualHeight - 20)));
                foreach (var button in targets) button.Width = button.Height = size;
            }
            stage.SizeChanged += delegate { resize(); };
            // Focus returns to the remembered tile once the stage has loaded, clamped to 0–2 so a
            // stale index cannot run past targets.
            stage.Loaded += delegate { resize(); targets[Math.Clamp(favoriteHubIndex, 0, 2)].Focus(); };
            stage.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Left or Key.Right)
                {
                    // Left adds 2 and Right adds 1, modulo 3, so Left from tile 0 wraps to 2 and
                    // Right from tile 2 wraps to 0; Handled stops further routing of the key.
                    favoriteHubIndex = (favoriteHubIndex + (e.Key == Key.Left ? 2 : 1)) % 3;
                    targets[favoriteHubIndex].Focus(); e.Handled = true;
                }
            };
            page.Children.Add(stage);
            return true;
        }

        bool FavoriteFolder(Place page)
        {
            // Returns false when the tab is not a valid folder token or FavoriteGrant refuses the
            // folder key, before anything is read from the shelf.
            if (!FavoriteShelf.Parse(page.Tab, out string kind, out int index) || !FavoriteGrant("folder|" + kind + "|" + index, this is { window.IsLoaded: true })) return false;
            var book = Shelf(page.Id);
            FavoriteSlot folder = book.Folder(kind, index);
            var p = ScrollPage();
            // Spaces in the label become no-break spaces so the word and the number stay on one
            // line. The left-to-right and right-to-left marks that follow sit between the label
            // and the colon, and they affect how the mixed Persian and Latin heading is ordered.
            string folderText = (L("Folder", "پوشه") + " " + index).Replace(' ', '\u00a0');
            p.Children.Add(Text(folderText + "\u200e" + '\u200f' + ": " + folder.Name, 44, "#F7F1F3", true));
            var nameRow = new TextBox { Text = folder.Name, Foreground = Brushes.White, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#120F13")), CaretBrush = Brushes.White, MinHeight = 40, Padding = new Thickness(8, 5, 8, 5), IsUndoEnabled = false, BorderThickness = new Thickness(0) };
            p.Children.Add(new Border { Height = 44, CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, Child = nameRow });
            // fk is the per-account key for this folder, used both in options.LockedFav and in
            // favoriteGrants.
            string fk = FolderPrivacyKey(page.Id, kind, index);
            var name = new Button { Width = 160, Height = 50, Content = L("Save name", "ذخیره نام"), Template = RoundedButtonTemplate() };
            var hide = new Button { Width = 230, Height = 50, Content = "", Template = RoundedButtonTemplate() };
            var pin = new Button { Width = 230, Height = 50, Content = "", Template = RoundedButtonTemplate() };
            var clear = new Button { Width = 150, Height = 50, Content = L("Clear", "پاک کردن"), Template = RoundedButtonTemplate() };
            var back = new Button { Width = 160, Height = 50, Content = L("Back", "بازگشت"), Template = RoundedButtonTemplate() };
            p.Children.Add(Pad(new WrapPanel { Children = { name, hide, pin, clear, back } }));
            // The hide and lock captions reflect the folder state when the page is built; every
            // action below ends in ShowHome, so the page is not redrawn in place.
            void refresh()
            {
                hide.Content = folder.Hidden ? L("Show", "نمایش") : L("Hide", "مخفی");
                pin.Content = folder.Locked ? L("Unlock folder", "باز کردن قفل پوشه") : L("Lock folder", "قفل پوشه");
            }
            // Updates the persisted lock set, sets the folder flag and removes any grant stored
            // under fk, then calls Persist and SaveShelf before leaving the page.
            void changeFolderLock(bool locked)
            {
                if (locked) options.LockedFav.Add(fk); else options.LockedFav.Remove(fk);
                folder.Locked = locked; favoriteGrants.Remove(fk);
                Persist(); SaveShelf(page.Id, book); ShowHome();
            }
            void removeAll()
            {
                // Nothing is cleared unless the user answers Yes.
                if (MessageBox.Show(window, L("Remove all favorites from this folder?", "تمام علاقه\u200Cمندی\u200Cهای این پوشه حذف شوند؟"), folder.Name, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                book.Clear(kind, index); SaveShelf(page.Id, book); ShowHome();
            }
            name.Click += delegate
            {
                // The trimmed name must be 1–32 characters; a name of only spaces trims to empty
                // and is rejected with a message, leaving the folder unchanged.
                string value = nameRow.Text.Trim();
                if (value.Length is < 1 or > 32) Message(L("Use a folder name of 1–32 characters.", "نام پوشه باید ۱ تا ۳۲ نویسه باشد."));
                else
                {
                    folder.Name = value; SaveShelf(page.Id, book); ShowHome();
                }
            };
            hide.Click += delegate
            {
                folder.Hidden = !folder.Hidden; SaveShelf(page.Id, book); ShowHome();
            };
            pin.Click += delegate
            {
                // With no stored PIN, the page content is replaced by a PIN form whose save row
                // sets the PIN and locks the folder in one step; with a PIN, AskPin must succeed
                // before the lock is toggled.
                if (options.PinHash == "")
                {
                    p.Children.Clear();
                    var first = Secret(p, L("Create a four-digit PIN", "ایجاد رمز چهاررقمی"), "");
                    var second = Secret(p, L("Confirm PIN", "تکرار رمز"), "");
                    first.MaxLength = second.MaxLength = 4;
                    var err = Text("", 15, "#F3EDEE", false); p.Children.Add(err);
                    SettingRow(p, L("Save PIN and lock folder", "ذخیره رمز و قفل پوشه"), "›", () =>
                    {
                        // A failed check is raised as ArgumentException so it shares the catch
                        // with any ArgumentException thrown inside the block; the message goes to
                        // err instead of a dialog.
                        try { if (first.Password.Length != 4 || first.Password != second.Password) throw new ArgumentException(L("Enter the same four digits twice.", "رمز چهاررقمی را دو بار یکسان وارد کنید.")); options.SetPin(first.Password); changeFolderLock(true); }
                        catch (ArgumentException argument) { err.Text = argument.Message; }
                    });
                    first.Focus();
                }
                else if (AskPin()) changeFolderLock(!FolderLocked(page.Id, folder));
            };
            clear.Click += delegate { removeAll(); };
            // Back leaves the page only if FavoriteAccess allows this folder; otherwise the page
            // stays.
            back.Click += delegate { if (FavoriteAccess(page.Id, folder, true)) ShowHome(); };
            refresh();
            return true;
        }

        void LeaveFavoriteSettings(Place page)
        {
            if (Access(page.Id)) ShowHome();
        }

        void BrowseFavoriteFolder(Place page)
        {
            // Stores the folder token in pendingFolder before Browse, which itself receives no
            // folder argument.
            pendingFolder = page.Tab;
            Browse("favorites", page.Id, "");
        }

        /// <summary>
        /// The with-expression keeps the page's other values and swaps only Tab.
        /// </summary>
        void OpenFavoriteTab(Place page, string tab) => Enter(page with { Tab = tab });

        void OpenFavoriteFolder(Place page, FavoriteSlot folder, string token)
        {
            if (FavoriteAccess(page.Id, folder, true)) Enter(page with { Tab = token });
        }

        /// <summary>
        /// Follows the folder page's PIN flow, but keys the lock through GlobalFavoriteLockKey,
        /// uses English-only prompts, also rejects PINs that are not ASCII digits, and reports
        /// errors through Message.
        /// </summary>
        void LockDisplayFolder(StackPanel p, FavoriteSlot folder, string kind, int index)
        {
            if (options.PinHash != "")
            {
                if (AskPin()) ChangeDisplayFolderLock(folder, kind, index, !FavoriteDisplayLocked(kind, index));
                return;
            }
            p.Children.Clear();
            var first = Secret(p, "Create a four-digit PIN", "");
            var second = Secret(p, "Confirm PIN", "");
            first.MaxLength = second.MaxLength = 4;
            SettingRow(p, "Save PIN and lock folder", "›", () =>
            {
                if (first.Password.Length != 4 || first.Password != second.Password || !first.Password.All(char.IsAsciiDigit))
                {
                    Message("Enter the same four digits twice.");
                    return;
                }
                options.SetPin(first.Password);
                ChangeDisplayFolderLock(folder, kind, index, true);
            });
            first.Focus();
        }

        /// <summary>
        /// Makes the same three updates as the per-account lock, but inside ChangeSetting and with
        /// the key from GlobalFavoriteLockKey.
        /// </summary>
        void ChangeDisplayFolderLock(FavoriteSlot folder, string kind, int index, bool locked)
        {
            string key = GlobalFavoriteLockKey(kind, index);
            ChangeSetting(() =>
            {
                if (locked) options.LockedFav.Add(key); else options.LockedFav.Remove(key);
                folder.Locked = locked;
                favoriteGrants.Remove(key);
            });
        }

        void RenameDisplayFolder(FavoriteSlot folder, string value) => ChangeSetting(() => folder.Name = value);

        void ReturnToFavoriteFolder(string kind, int index)
        {
            // Records index as the kind's entry in favoriteFolderCursor, then enters the folder
            // page by its token.
            favoriteFolderCursor[kind] = index;
            Enter(new Place("favorite-folder", "", FavoriteShelf.Token(kind, index)));
        }

        void OpenDisplayFolder(Place page, FavoriteSlot folder, int slot, string token)
        {
            if (FavoriteDisplayAccess(folder.Kind, slot, true)) Enter(page with { Tab = token });
        }

        void OpenLegacyFolder(string id, FavoriteSlot legacy, string kind, int index)
        {
            // After the access check, the legacy folder opens in the settings-favorites place
            // under the token built from the new kind and index.
            if (FavoriteAccess(id, legacy, true)) Enter(new Place("settings-favorites", id, FavoriteShelf.Token(kind, index)));
        }

        static bool IsLegacyAccount(object value, string id) => Txt(value, "Id") == id;

        /// <summary>
        /// Among folders whose ChannelIds contain key (ignoring case), hidden folders rank first,
        /// then locked ones, otherwise input order, since LINQ ordering is stable. With A plain, B
        /// locked and C hidden, C wins, but a folder both hidden and locked beats C. When none
        /// match, Txt receives null.
        /// </summary>
        string LegacyFolderId(string id, object[] folders, string key) =>
            Txt(folders
                .Where(f => Items(Prop(f, "ChannelIds")).Any(v => string.Equals(v.ToString(), key, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(f => options.HiddenFav.Contains(FavKey(id, Txt(f, "Id"))))
                .ThenByDescending(f => options.LockedFav.Contains(FavKey(id, Txt(f, "Id"))))
                .FirstOrDefault(), "Id");

        bool ImportLegacyFavorite(string id, FavoriteShelf book, HashSet<string> pending, string key, object item)
        {
            // Remove doubles as a once-only check: a key absent from pending returns false and
            // nothing is imported.
            if (!pending.Remove(key)) return false;
            SavedFavorite saved = Bookmark(item, id, null, null, null);
            string legacyFolder = book.PendingLegacy[key];
            // The slot is looked up in OldFolders under kind|legacyFolder and defaults to slot 1
            // when that pair has no entry.
            int slot = book.OldFolders.GetValueOrDefault(saved.Kind + "|" + legacyFolder, 1);
            book.Import(key, saved, slot);
            book.PendingLegacy.Remove(key);
            return true;
        }

        /// <summary>
        /// Item3 must be non-null, and only Item2 and Item3 are passed to FavoriteItemVisible.
        /// </summary>
        bool FavoriteRowVisible(string owner, (SavedFavorite, SavedFavorite, object) row) =>
            row.Item3 != null && FavoriteItemVisible(owner, row.Item2, row.Item3);

        /// <summary>
        /// Compares only Item1: equal Key, and titles equal according to FavoriteShelf.SameTitle.
        /// </summary>
        static bool SameFavorite(SavedFavorite saved, (SavedFavorite, SavedFavorite, object) row) =>
            row.Item1.Key == saved.Key && FavoriteShelf.SameTitle(saved.Title, row.Item1.Title);

        /// <summary>
        /// Context of one resolution pass for a single folder: account, route and connection
        /// snapshot, cancellation, the titles and guides of interest, and the FavoriteCatalog that
        /// collects matches.
        /// </summary>
        sealed class FavoriteResolution
        {
            public Skin Owner;
            public string Id;
            public PlaylistStatusRoute Route;
            public string OriginalConnection;
            public RelayGateway Gateway;
            public CancellationToken Ct;
            public FavoriteSlot Folder;
            public bool Plain;
            public (SectionDirectory, LiveLogin)? Provider;
            public HashSet<string> Interest;
            public bool HasExport;
            public HashSet<string> WantedGuides;
            public Func<string, bool> Routed;
            public FavoriteCatalog Index;
            public IEnumerable Local;
            public (SectionDirectory, LiveLogin) Api;
            public bool ResolvedAll;
            public HashSet<string> ResolvedGroups;

            /// <summary>
            /// True only while the account still exists, is still selected and is not restricted,
            /// and while its status route and shelf scope still equal the stored Route and
            /// OriginalConnection; false marks the pass as stale.
            /// </summary>
            public bool Current() =>
                Owner.Account(Id) != null && Id == Owner.Selected && !Owner.KnownRestricted(Id)
                && Route.Matches(Owner.StatusRoute(Id)) && OriginalConnection == Owner.LegacyShelfScope(Id);

            public bool HasHistory(string url) => Gateway.HistoryRemote(Id, url) != null;

            /// <summary>
            /// Throws if cancelled, then returns without adding when the item's kind differs from
            /// the folder's, when it is not of interest (its trimmed title is not in Interest and,
            /// with HasExport, its guide is not in WantedGuides), or when it is not playable. Items
            /// that pass every check become catalog entries.
            /// </summary>
            public void Add(object item, bool published)
            {
                Ct.ThrowIfCancellationRequested();
                if (FavoriteShelf.Type(Txt(item, "MediaKind")) != Folder.Kind) return;
                LiveLogin login = Provider?.Item2;
                SavedFavorite saved = Owner.Bookmark(item, Id, Plain, login, OriginalConnection);
                if (!Interest.Contains(saved.Title.Trim()) && (!HasExport || !WantedGuides.Contains(saved.Guide))) return;
                string url = Txt(item, "Url");
                if (!FavoriteCatalog.PlayableRow(saved.Kind, saved.Remote, url, login, published, Routed)) return;
                Index.Add(new FavoriteCatalog.Entry(saved, url, item, published));
            }

            public void AddLocal()
            {
                // Local items are added with published equal to HasExport.
                foreach (object item in Local) Add(item, HasExport);
            }

            public bool Missing(SavedFavorite row) => Index.Match(row, Plain) == null;

            public bool InFolder(SavedFavorite row) => row.Kind == Folder.Kind;

            /// <summary>
            /// A provider folder is wanted when any needed row's Group equals its name, ignoring
            /// case.
            /// </summary>
            public static bool Wanted(ProviderFolder folder, List<SavedFavorite> needed) =>
                needed.Any(r => r.Group.Equals(folder.Name, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// Fetches titles for one group, or for all groups when groupId is null, and records
            /// which was resolved before filtering. Each title whose trimmed name is of interest is
            /// added as unpublished; its row name is groupName when non-empty, otherwise the name
            /// of the folder whose Id equals the title's Category, otherwise empty.
            /// </summary>
            public async Task Resolve(string kind, List<ProviderFolder> folders, Type native, string groupId, string groupName)
            {
                List<ProviderTitle> titles = await Api.Item1.Titles(kind, groupId, false, Ct);
                if (groupId == null) ResolvedAll = true;
                else ResolvedGroups.Add(groupName);
                foreach (ProviderTitle title in titles.Where(r => Interest.Contains(r.Name.Trim())))
                {
                    string row = groupName.Length > 0 ? groupName : folders.FirstOrDefault(f => f.Id == title.Category)?.Name ?? "";
                    Add(SectionDirectory.Native(native, title, kind, row, Api.Item2), false);
                }
            }
        }
    }
}
