/*
 * Builds the favorites pages of the skin: the category hub route, a playlist's folder list, a
 * folder's saved titles and the add page that lists source playlists. It also builds the menu and
 * picker that save, move or remove a favorite, and runs a scripted UI check that clicks through
 * that whole flow. Pages and the picker call MergeLegacy with OriginalRows, read the playlist's
 * FavoriteShelf through Shelf(id), and write changes back with SaveShelf. A catalog tile click
 * becomes a favorite add only when TryFavoriteSource finds the add page one step back on the
 * trail. The file ends with small static helpers for building grids, captions and styled buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
	/// <summary>
	/// Returns the add page showing only the hint and the placeholder line; the Load task is
	/// discarded rather than awaited, so the list fills in after the page is already displayed.
	/// </summary>
	private Grid FavoriteAddProfiles(Place page, CancellationToken ct)
	{
		Grid g = Page(L("ADD FAVORITE", "افزودن علاقه‌مندی"), KindCaption(page.Tab), out Grid frame);
		StackPanel list = ListIn(frame);
		Hint(list, L("Select a playlist, then a title and destination folder. Select a saved title again to remove it.", "پلی‌لیست و سپس عنوان را برای ذخیره انتخاب کنید. با «انتقال» پوشهٔ آن را تغییر دهید."));
		var checking = Text(L("Checking available playlists…", "در حال بررسی پلی‌لیست‌های مجاز…"), 15, "#F3EDEE", false);
		list.Children.Add(checking);
		// Each playlist allowed in this section is checked in FavoriteSources, the closure these
		// locals describe; it lists the available ones in place of the placeholder line.
		_ = new FavoriteSources { skin = this, page = page, ct = ct, list = list, checking = checking }.Load();
		return g;
	}

	/// <summary>
	/// Drives the live UI through add, re-add, move, remove and a two-playlist ownership case,
	/// throwing at the first step that lands on an unexpected page or state. At the end it removes
	/// everything it saved, switches back to the original account, deletes the playlist it created
	/// and backs out to Home.
	/// </summary>
	private async Task CheckFavoriteNavigation()
	{
		// Captured before any click so later checks can compare the selected account and the
		// playing tune with their starting values.
		string owner = Selected;
		var previousTune = activeTune;
		if (trail.Now.Page != "home" ||
			NameOf(Selected) != "GALRETO test") {
			// Only the authored sample profile may be used for this proof.
			throw new InvalidOperationException("Favorites fixture requires isolated sample and Home");
		}
		Click(home.QuickActions.Children.OfType<Button>().Single(b => Equals(b.Tag, "favorites")));
		if (trail.Now.Page != "collections" || Any("Add favorite") || Any(NameOf(owner)))
			throw new Exception("Favorites entry opened a source picker");
		favoriteFolderCursor["Movie"] = 1;
		Click(await Ask(KindCaption("Movie")));
		if (trail.Now.Page != "favorite-library" || Any(NameOf(owner))) {
			throw new Exception("Favorites category opened a source picker");
		}
		// Clears a copy left by an earlier run: it opens the row's folder, removes the title, then
		// goes Back, so the empty-folder check below starts with nothing saved.
		SavedFavorite reset = Shelf(owner).Items.FirstOrDefault(r=>r.Kind=="Movie" && r.Title=="Pattern Movie");
		if (reset != null) {
			Click(await Ask("New Folder " + reset.Slot));
			WriteFavouriteAction(await Ask("Pattern Movie"), "Remove from favorites");
			Click(home.FooterBack);
		}
		Click(await Ask("New Folder 1"));
		if (trail.Now.Page != "favorite-folder")
			throw new Exception("Folder selection must open an independent content wall");
		// Forces a layout pass so the content wall is built before its text blocks are searched.
		window.UpdateLayout();
		if (Any("Pattern Movie") || !Logical(home.Deck).OfType<TextBlock>().Any(t => t.Text.Contains("This folder has no visible favorites")))
			throw new Exception("Empty Favorites must show an explanation");
		ProofImage("favorite-empty");
		Click(await Ask("Add favorite"));
		Button ownerChoice = await Ask(NameOf(owner));
		// The owner is hidden after its button was fetched but before the click, so this tests
		// whether the click handler itself refuses a playlist hidden since display; the finally
		// restores the option and rebuilds the page even if the check throws.
		options.HiddenProfiles.Add(owner);
		try {
			Click(ownerChoice); window.UpdateLayout();
			if (trail.Now.Page != "favorite-add-profiles" || Any(NameOf(owner)))
				throw new Exception("Playlist hidden after display was selectable");
		} finally {
			options.HiddenProfiles.Remove(owner);
			ShowHome();
		}
		Click(await Ask(NameOf(owner)));
		if (trail.Now != new Place("catalog", owner, "movies"))
			throw new Exception("Add opened the wrong source");
		Click(home.FooterBack);
		if (trail.Now.Page != "favorite-add-profiles")
			throw new Exception("Back from catalog must return to Add");
		// Resets the stored cursor for this catalog place to the Movies group, first page, no
		// query and a default rule, so reopening the catalog starts from the top of Movies.
		CursorState addSource = Position(new Place("catalog", owner, "movies"));
		addSource.Group = "Movies";
		addSource.Picked = true;
		addSource.HalfRow = addSource.Page = 0;
		addSource.Query = "";
		addSource.Rule = new CatalogRule("", 0, false, false, false, "Default", 0);
		Click(await Ask(NameOf(owner)));
		Click(await Ask("Pattern Movie"));
		Button folderChoice = await Ask("New Folder 1");
		// Picking a title must only open the destination surface: sourceSurface is set while the
		// shelf still lacks the row, and saving waits for the folder click.
		if (sourceSurface == null || Shelf(owner).Items.Any(r => r.Kind == "Movie" && r.Title == "Pattern Movie"))
			throw new Exception("Destination selection must precede Add");
		Click(folderChoice);
		await Completion(() => Shelf(owner).Items.Any(r => r.Kind == "Movie" && r.Title == "Pattern Movie"),
			"Destination did not save the favorite");
		// Saving must leave the user on the catalog, outside the player, on Home, with activeTune
		// still the same object.
		if (trail.Now.Page != "catalog" || fromPlayer || !onHome || !ReferenceEquals(activeTune, previousTune))
			throw new Exception("Selecting Add content started playback or lost its origin");
		// A second invocation of the same row removes that exact account/content
		// identity from its current shelf and closes the browser without altering
		// playback.
		Click(await Ask("Pattern Movie"));
		await Completion(() => !Shelf(owner).Items.Any(r => r.Kind == "Movie" && r.Title == "Pattern Movie"),
			"Second OK did not remove the saved title");
		if (sourceSurface != null || trail.Now.Page != "catalog" || fromPlayer)
			throw new Exception("Removal left the Add browser");
		// Re-open and explicitly re-add the exact row before exercising Add Back;
		// the subsequent assertions act on this normal saved favorite.
		Click(await Ask("Pattern Movie"));
		Click(await Ask("New Folder 1"));
		await Completion(() => Shelf(owner).Items.Any(r => r.Kind == "Movie" && r.Title == "Pattern Movie"),
			"Explicit re-add failed");
		Click(home.FooterBack);
		if (trail.Now.Page != "favorite-add-profiles")
			throw new Exception("Add Back lost the source picker");
		Click(home.FooterBack);
		if (trail.Now.Page != "favorite-folder")
			throw new Exception("Add Back lost the originating folder wall");
		Button added = await Ask("Pattern Movie");
		// The Add button's lambda must have persisted the normal favorite before
		// this restart-equivalent reload.
		shelves.Remove(ShelfFile(owner));
		// Single() also throws if folder 1 holds zero or more than one row, so this asserts
		// exactly one saved title.
		if (Shelf(owner).In("Movie", 1).Single().Title != "Pattern Movie")
			throw new Exception("Favorite Add did not persist to the owner's shelf");
		var wall = Logical(home.Deck).OfType<ResultsGrid>().Single();
		// The wall's column count must equal FavoriteColumns for its current ActualWidth, and at
		// least one Image must be in its visual tree.
		if (wall.Columns != UiParityPolicy.FavoriteColumns(wall.ActualWidth) ||
			!WalkVisual(wall).OfType<Image>().Any())
			throw new Exception("Favorites must render picture cards, not text-only choices");
		ProofImage("favorite-after-add");
		// Moves the title through its context menu to folder 3, then reloads to confirm folder 1
		// is empty and folder 3 holds it.
		WriteFavouriteAction(added, "Move to folder…");
		Click(await Ask("New Folder 3"));
		shelves.Remove(ShelfFile(owner));
		if (Shelf(owner).In("Movie", 1).Any() ||
			Shelf(owner).In("Movie", 3).Single().Title != "Pattern Movie")
			throw new Exception("Favorite folder move was lost on disk reload");
		Click(home.FooterBack);
		if (trail.Now.Page != "favorite-library")
			throw new Exception("Folder Back lost the folder list");
		Click(await Ask("New Folder 3"));
		WriteFavouriteAction(await Ask("Pattern Movie"), "Remove from favorites");
		// Reload before exercising empty-folder persistence and Back rather than
		// inspecting the same live object in isolation.
		shelves.Remove(ShelfFile(owner));
		// After removal the empty folder must still show a visible Add favorite button.
		if (Shelf(owner).In("Movie", 3).Any() ||
			!(await Ask("Add favorite")).IsVisible)
			throw new Exception("Favorite removal did not persist");
		// Creates a second playlist by calling the session's Add, reading SelectedId, cloning the
		// owner's Settings and committing the renamed copy.
		var session = NewSession();
		Call(session, "Add");
		string sibling = Txt(session, "SelectedId");
		var cloned = Call(Prop(Account(owner), "Settings"), "Clone");
		Call(session, "EditSelected", "Second test playlist", cloned);
		Commit(session);
		var shared = new Channel { Name = "Shared ID Movie", Group = "Movies",
			MediaKind = Core.MediaKind.Movie, Url = pattern.Base + "/movie/7.mp4" };
		// The same channel is bookmarked under both playlists; the check requires Bookmark to
		// yield remote id 7 from this URL for each owner, so both shelves hold rows with identical
		// remote ids in folder 1.
		foreach (string playlist in new[] { owner, sibling }) {
			var saved = Bookmark(shared, playlist);
			if (saved.Remote != "7") throw new Exception("Favorite ownership fixture identity");
			FavoriteShelf book = Shelf(playlist); book.Put(saved, 1); SaveShelf(playlist, book);
		}
		Click(home.FooterBack);
		favoriteFolderCursor["Movie"] = 1;
		// Rebuilds the view so the folder wall shows the rows just written to disk.
		ShowHome();
		Click(await Ask("New Folder 1"));
		if (owner != Selected)
			throw new Exception("Browsing Favorites changed the selected account");
		// Picks the card labelled with the sibling playlist; opening it must land on that
		// playlist's movie detail and switch Selected to the sibling rather than resolving remote
		// id 7 to the owner.
		Click(await Ask(shared.Name, "Second test playlist"));
		await Ask("Play");
		if (trail.Now?.Page != "movie-detail" || trail.Now.Id != sibling ||
			Selected != sibling)
			throw new Exception("Remote ID 7 opened another playlist");
		Click(home.FooterBack);
		WriteFavouriteAction(await Ask(shared.Name, "Second test playlist"), "Remove from favorites");
		shelves.Remove(ShelfFile(sibling));
		shelves.Remove(ShelfFile(owner));
		// The same remote id 7 is saved under both playlists; removing it from the sibling must
		// leave the owner's copy. Each playlist has its own shelf, so a shelf's rows are its owner's.
		if (Shelf(sibling).Items.Any(r => r.Kind == "Movie" && r.Remote == "7") ||
			!Shelf(owner).Items.Any(r => r.Kind == "Movie" && r.Remote == "7"))
			throw new Exception("Removing remote ID 7 changed another owner's shelf");
		WriteFavouriteAction(await Ask(shared.Name, NameOf(owner)), "Remove from favorites");
		// SwitchAccount is called by name and must return true before the sibling playlist is
		// deleted.
		if (Call(window, "SwitchAccount", owner) is not true)
			throw new Exception("Could not restore fixture account");
		session = NewSession();
		Call(session, "Select", sibling);
		Call(session, "RemoveSelected");
		Commit(session);
		// Each Back must step up exactly one level: folder list, then category hub, then Home.
		Click(home.FooterBack);
		if (trail.Now.Page != "favorite-library")
			throw new Exception("Favorites Back lost the folder list");
		Click(home.FooterBack);
		if (trail.Now.Page != "collections")
			throw new Exception("Favorites Back lost the category hub");
		Click(home.FooterBack);
		if (trail.Now.Page != "home")
			throw new Exception("Favorites Back lost Home");
	}

	/// <summary>
	/// Logs only the base exception's type name, not its message, then shows a hint; both folder
	/// pages call this from their catch, so a read failure still yields a titled page.
	/// </summary>
	private void FavoriteRouteError(System.Windows.Controls.Panel p, Exception ex)
	{
		Hook.Log("FAVORITE_READ " + ex.GetBaseException().GetType().Name);
		Hint(p, L("Saved favorites could not be read.", "علاقه‌مندی‌های ذخیره‌شده خوانده نشد."));
	}

	/// <summary>
	/// The "recent" tab builds the recent wall with the current page request token; every other tab
	/// gets the favorites hub.
	/// </summary>
	private Grid Collections(Place pos) =>
		pos.Tab == "recent" ? RecentWall(pageRequest.Token) : FavoriteHub();

	/// <summary>
	/// page.Id is the playlist and page.Tab the content kind. A locked playlist that is not yet
	/// unlocked gets only an unlock choice, and a successful Access rebuilds the view through
	/// ShowHome.
	/// </summary>
	private Grid FavoriteFolders(Place page)
	{
		Grid g = Page(NameOf(page.Id) + "   /   " + KindCaption(page.Tab), L("Favorite folders", "پوشه\u200Cهای علاقه\u200Cمندی"), out Grid frame);
		StackPanel list = ListIn(frame);
		if (options.Locked.Contains(page.Id) && !unlocked.Contains(page.Id)) {
			list.Children.Add(Choice(L("Unlock playlist", "باز کردن پلی\u200Cلیست"), () =>
			{
				if (Access(page.Id)) ShowHome();
			}, null));
			return g;
		}
		try {
			MergeLegacy(page.Id, OriginalRows(page.Id));
			FavoriteShelf book = Shelf(page.Id);
			// The add entry appears only when at least one folder of this kind is visible; the add
			// page is entered with an empty id and the kind as its tab.
			if (book.Visible(page.Tab).Any())
				list.Children.Add(Choice(L("+ ADD", "+ افزودن"), () =>
				{
					Enter(new Place("favorite-add-profiles", "", page.Tab));
				}, null));
			foreach (FavoriteSlot folder in book.Visible(page.Tab)) {
				string token = FavoriteShelf.Token(folder.Kind, folder.Slot);
				list.Children.Add(Choice(folder.Slot + ". " + folder.Name, () =>
				{
					// The chosen folder travels in pendingFolder rather than in the route, so it
					// must be set before Browse is called with an empty tab.
					pendingFolder = token;
					Browse("favorites", page.Id, "");
				}, FolderLocked(page.Id, folder) ? "PIN" : null));
			}
			if (!book.Visible(page.Tab).Any())
				Hint(list, L("All folders are hidden. Change visibility in Settings › Favorite.", "تمام پوشه\u200Cها مخفی\u200Cاند. از تنظیمات علاقه\u200Cمندی نمایش را تغییر دهید."));
		} catch (Exception ex) {
			FavoriteRouteError(list, ex);
		}
		return g;
	}

	private Grid FavoriteItems(Place page, CancellationToken ct)
	{
		Grid g = Page(NameOf(page.Id) + "   /   " + L("Favorites", "علاقه\u200Cمندی\u200Cها"), L("Favorite folder", "پوشه علاقه\u200Cمندی"), out Grid frame);
		StackPanel list = ListIn(frame);
		// page.Tab carries both kind and slot; if Parse fails or the section is not allowed for
		// this playlist, the page stays empty under its title.
		if (!FavoriteShelf.Parse(page.Tab, out string kind, out int slot) || !FavoriteSectionAllowed(page.Id, kind))
			return g;
		try {
			MergeLegacy(page.Id, OriginalRows(page.Id));
			FavoriteShelf book = Shelf(page.Id);
			FavoriteSlot folder = book.Folder(kind, slot);
			if (folder.Hidden) return g;
			// Because && binds tighter than ||, the unlock choice appears when a PIN is set and
			// the playlist is locked and not unlocked, or when the folder is locked and its
			// privacy key has no grant.
			if (options.PinHash != "" && options.Locked.Contains(page.Id) && !unlocked.Contains(page.Id) ||
				FolderLocked(page.Id, folder) && !favoriteGrants.Contains(FolderPrivacyKey(page.Id, kind, slot))) {
				list.Children.Add(Choice(L("Unlock folder", "باز کردن پوشه"), () =>
				{
					if (FavoriteAccess(page.Id, folder, false)) ShowHome();
				}, null));
				return g;
			}
			Group(list, KindCaption(kind) + "   /   " + folder.Name);
			list.Children.Add(Choice(L("Add titles", "افزودن عنوان"), () =>
			{
				Enter(new Place("favorite-add-profiles", "", kind));
			}, L("Choose an available playlist.", "پلی\u200Cلیست مجاز را انتخاب کنید.")));
			// Each row is checked against a channel object built by Stub; the list is materialized
			// so its count can drive the empty-folder hint.
			List<SavedFavorite> rows = book.In(kind, slot).Where(row => FavoriteItemVisible(page.Id, row, Stub(row))).ToList();
			foreach (SavedFavorite row in rows)
				list.Children.Add(SavedFavoriteButton(page.Id, folder, row, list, ct));
			if (rows.Count == 0)
				Hint(list, L("No visible favorites in this folder.", "این پوشه علاقه\u200Cمندی قابل نمایش ندارد."));
		} catch (Exception ex) {
			FavoriteRouteError(list, ex);
		}
		return g;
	}

	/// <summary>
	/// Builds a NativeChannel instance from a saved row so checks that take a channel object can
	/// run without the original channel. Enum.Parse throws if Kind is not a MediaKind member name.
	/// For the Url, a series card with Parent 12 gives "series:12", a row with Remote 7 gives the
	/// fixed prefix plus 7, and any other row gets an empty string.
	/// </summary>
	private object Stub(SavedFavorite r)
	{
		object channel = Activator.CreateInstance(NativeChannel);
		SetValue(channel, "Name", r.Title);
		SetValue(channel, "Group", r.Group);
		SetValue(channel, "SeriesId", r.Parent);
		PropertyInfo kind = NativeChannel.GetProperty("MediaKind");
		kind.SetValue(channel, Enum.Parse(kind.PropertyType, r.Kind));
		SetValue(channel, "Url", r.Kind == "Series" && r.SeriesCard ? "series:" + r.Parent
			: r.Remote != "" ? "https://saved.invalid/" + r.Remote : "");
		return channel;
	}

	/// <summary>
	/// Returns false only when the current page is not a catalog or the entry before it is not the
	/// add page; once inside the add flow it returns true even when a check fails and nothing
	/// opens. All checks must hold: the catalog belongs to the selected owner, its tab and the
	/// tile's media kind match the add page's kind, the group and content are allowed, and
	/// favoriteAddSource matches the owner and its scope.
	/// </summary>
	private bool TryFavoriteSource(string owner, Tile tile)
	{
		Place add = trail.Items.Count >= 2 && trail.Now.Page == "catalog" ? trail.Items[^2] : null;
		if (add?.Page != "favorite-add-profiles") return false;
		if (trail.Now.Id != owner || Selected != owner || trail.Now.Tab != KindTab(add.Tab) ||
			FavoriteShelf.Type(Txt(tile.Item, "MediaKind")) != add.Tab ||
			!FavoriteGroupAllowed(owner, add.Tab, tile.Group) ||
			favoriteAddSource != (owner, LegacyShelfScope(owner)) ||
			!ContentAccess(owner, tile.Item, tile.Group))
			return true;
		Place page = trail.Now;
		CancellationToken ct = pageRequest.Token;
		// Each accepted tile gets a new generation number, passed with the page and token captured
		// at this moment.
		int generation = ++favoriteAddGeneration;
		OpenFavoriteDestination(add, owner, tile, page, ct, generation);
		return true;
	}

	/// <summary>
	/// Looks the channel up in the selected playlist's shelf by its mapped kind and BookmarkKey.
	/// </summary>
	private bool HasFavorite(object c) =>
		Shelf(Selected).Find(FavoriteShelf.Type(Txt(c, "MediaKind")), BookmarkKey(Selected, c)) != null;

	/// <summary>
	/// The first item's label depends on whether the row was saved when the menu was built. The
	/// Remove handler fetches the shelf and row again at click time and needs access to the row's
	/// current folder before removing, saving and calling changed.
	/// </summary>
	private ContextMenu BookmarkActions(string id, SavedFavorite row, Action changed)
	{
		ContextMenu menu = home.NewSelectorMenu();
		void Item(string header, Action fire)
		{
			MenuItem item = new() { Header = header };
			item.Click += (_, _) => fire();
			menu.Items.Add(item);
		}
		bool saved = Shelf(id).Find(row.Kind, row.Key) != null;
		Item(saved ? L("Move to folder…", "انتقال به پوشه…") : L("Add to favorites…", "افزودن به علاقه\u200Cمندی…"),
			() => OpenSavedPicker(id, row, changed));
		if (saved)
			Item(L("Remove from favorites", "حذف از علاقه\u200Cمندی\u200Cها"), () =>
			{
				FavoriteShelf book = Shelf(id);
				SavedFavorite current = book.Find(row.Kind, row.Key);
				if (current == null || !FavoriteAccess(id, book.Folder(current.Kind, current.Slot), false)) return;
				book.Remove(row.Kind, row.Key);
				SaveShelf(id, book);
				changed?.Invoke();
			});
		return menu;
	}

	/// <summary>
	/// The live view passes no callback, so it is not rebuilt after a change; other views rerender
	/// through ShowHome.
	/// </summary>
	private ContextMenu FavoriteActions(object c, string view) =>
		BookmarkActions(Selected, Bookmark(c), view == "live" ? null : new Action(ShowHome));

	private void OpenFavoritePicker(object c, Action changed = null)
	{
		if (ContentAccess(Selected, c, Txt(c, "Group")))
			OpenSavedPicker(Selected, Bookmark(c), changed);
	}

	private void OpenSavedPicker(string id, SavedFavorite row, Action changed = null)
	{
		// Group and content access are checked before anything is read; an already saved row in a
		// hidden folder only gets a message, and moving it needs access to its current folder.
		if (!FavoriteGroupAllowed(id, row.Kind, row.Group) || !ContentAccess(id, Stub(row), row.Group))
			return;
		MergeLegacy(id, OriginalRows(id));
		FavoriteShelf book = Shelf(id);
		SavedFavorite existing = book.Find(row.Kind, row.Key);
		if (existing != null) {
			FavoriteSlot current = book.Folder(row.Kind, existing.Slot);
			if (current.Hidden) {
				Message(L("This favorite belongs to a hidden folder. Show the folder in Settings to edit it.", "برای ویرایش این علاقه\u200Cمندی پوشهٔ مخفی را در تنظیمات نشان دهید."));
				return;
			}
			if (!FavoriteAccess(id, current, false)) return;
		}
		string title = existing == null
			? L("Add to favorites", "افزودن به علاقه\u200Cمندی\u200Cها")
			: L("Manage favorite", "مدیریت علاقه\u200Cمندی");
		System.Windows.Window dialog = null;
		StackPanel body;
		Action done;
		// On Home the picker opens in the in-page source surface; elsewhere it is a modal window
		// owned by the tools window when that is visible, otherwise by the main window. Both paths
		// set done to close whichever they opened.
		if (onHome) {
			Grid frame = BeginSourceSurface(title, KindCaption(row.Kind) + "   /   " + row.Title, out _);
			body = ListIn(frame);
			done = () => CloseSourceSurface();
		} else {
			dialog = new System.Windows.Window {
				Owner = toolsWindow is { IsVisible: true } ? toolsWindow : window,
				Title = title,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Width = 490, Height = 520,
				Background = Brush("#100D17"), Foreground = Brush("#FDF5F3")
			};
			home.StyleSelectorDialog(dialog);
			body = new StackPanel { Margin = new Thickness(16) };
			dialog.Content = Scroll(body);
			Group(body, title);
			Hint(body, row.Title);
			done = () => dialog.Close();
		}
		// Offers each visible folder whose display folder is not hidden, labelled with the display
		// name.
		foreach (FavoriteSlot folder in book.Visible(row.Kind).Where(f => !FavoriteDisplayFolder(f.Kind, f.Slot).Hidden)) {
			string name = FavoriteDisplayFolder(folder.Kind, folder.Slot).Name;
			body.Children.Add(Choice(name, () =>
			{
				// Checks are repeated at click time, including access to the folder that holds the
				// row now; the stored record (existing) is kept when moving, and a new row is used
				// only when nothing was saved.
				if (!FavoriteGroupAllowed(id, row.Kind, row.Group) || !FavoriteAccess(id, folder, false) ||
					!ContentAccess(id, Stub(row), row.Group)) return;
				SavedFavorite saved = book.Find(row.Kind, row.Key);
				if (saved != null && !FavoriteAccess(id, book.Folder(saved.Kind, saved.Slot), false)) return;
				book.Put(existing ?? row, folder.Slot);
				SaveShelf(id, book);
				done();
				changed?.Invoke();
			}, existing?.Slot == folder.Slot ? L("Current folder", "پوشه فعلی") : FolderLocked(id, folder) ? "PIN" : null));
		}
		// Remove is offered only for a saved row and re-reads it from the shelf so its current
		// group and folder are checked.
		if (existing != null)
			body.Children.Add(Choice(L("Remove from favorites", "حذف از علاقه\u200Cمندی\u200Cها"), () =>
			{
				SavedFavorite saved = book.Find(row.Kind, row.Key);
				if (saved == null || !FavoriteGroupAllowed(id, saved.Kind, saved.Group) ||
					!FavoriteAccess(id, book.Folder(saved.Kind, saved.Slot), false) ||
					!ContentAccess(id, Stub(saved), saved.Group)) return;
				book.Remove(row.Kind, row.Key);
				SaveShelf(id, book);
				done();
				changed?.Invoke();
			}, null));
		body.Children.Add(Choice(L("Cancel", "لغو"), done, null));
		// Focuses the first button once shown: the first folder choice, or Remove or Cancel when
		// no folder is listed.
		body.Loaded += (_, _) => body.Children.OfType<Button>().FirstOrDefault()?.Focus();
		// Blocks until done closes the window; on the surface path dialog is null and the method
		// returns at once.
		dialog?.ShowDialog();
	}

	/// <summary>
	/// Clips children to the grid's bounds so oversized content does not draw outside it.
	/// </summary>
	private static Grid Stage(string color)
	{
		Grid g = new() { Background = Brush(color) };
		g.ClipToBounds = true;
		return g;
	}

	/// <summary>
	/// Single-line Segoe UI text, vertically centred, trimmed with an ellipsis when it does not
	/// fit; bold maps to SemiBold.
	/// </summary>
	private static TextBlock Caption(string value, double size,
		string color = "#FFFFFF", bool bold = false) => new() {
			Text = value, FontSize = size, FontFamily = new FontFamily("Segoe UI"),
			Foreground = Brush(color), FontWeight = bold ? FontWeights.SemiBold :
				FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};

	/// <summary>
	/// The style is looked up by key in home's resources, and FindResource throws if it is missing.
	/// The automation name is always the plain name, even when custom content replaces the visible
	/// text.
	/// </summary>
	private Button FeatureButton(string name, string style, Action fire, object content = null)
	{
		Button b = new() {
			Content = content ?? name, Style = (Style)home.FindResource(style),
			Cursor = Cursors.Hand
		};
		AutomationProperties.SetName(b, name);
		b.Click += (_, _) => fire();
		return b;
	}

	private static void Row(Grid g, UIElement u, int row, int col = 0)
	{
		Grid.SetRow(u, row); Grid.SetColumn(u, col); g.Children.Add(u);
	}

	/// <summary>
	/// Rows are appended in argument order, so each size's position is the row index that Row uses.
	/// </summary>
	private static void Rows(Grid g, params GridLength[] sizes)
	{
		foreach (GridLength size in sizes) g.RowDefinitions.Add(new RowDefinition { Height = size });
	}

	/// <summary>
	/// A star length with weight n, default 1.
	/// </summary>
	private static GridLength Star(double n = 1) => new(n, GridUnitType.Star);
}
