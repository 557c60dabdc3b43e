/*
 * Nested helpers of Skin that each carry the state one asynchronous favorites action needs:
 * opening a saved favorite inside its playlist, listing the playlists a favorite can be added
 * from, toggling a tile in or out of the favorites shelf, probing the visual tree and shelf for
 * expected results, and adding context-menu items. The async handlers recheck selection, access
 * and scope after each await, because the user may switch account or page while waiting. They
 * ignore cancellation only when their own token was cancelled, and report other errors only while
 * that token is still live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using PrilaTra.Core;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
private sealed partial class SavedFavoriteOpen
{
public Skin skin;

public string owner;

public SavedFavorite saved;

public FavoriteSlot folder;

public System.Threading.CancellationToken ct;

public Panel list;

internal bool RowVisible((SavedFavorite, SavedFavorite, object) x) => skin.FavoriteRowVisible(owner, x);

/// <summary>
/// async void, so every failure must be caught inside. Visibility and folder access are checked
/// before any account switch, and a switch result that is not a true bool stops with a message.
/// </summary>
internal async void Open()
{
try
{
ct.ThrowIfCancellationRequested();
if (!skin.FavoriteItemVisible(owner, saved, skin.Stub(saved)) || !skin.FavoriteAccess(owner, folder))
{
return;
}
if (owner != skin.Selected)
{
object switched = Skin.Call(skin.window, "SwitchAccount", owner);
if (!(switched is bool) || !(bool)switched)
{
skin.Message(skin.L("Playlist unavailable.","پلی‌لیست در دسترس نیست."));
return;
}
}
// The fetch can take a while, so the selected account, section permission and folder access are
// all checked again afterwards.
List<(SavedFavorite, SavedFavorite, object)> result = await skin.FavoriteRows(owner, folder, ct, saved);
ct.ThrowIfCancellationRequested();
if (owner != skin.Selected || !skin.FavoriteSectionAllowed(owner, folder.Kind) || !skin.FavoriteAccess(owner, folder))
{
return;
}
// The saved entry is located in the filtered list, and the tiles are built from that same list, so
// the index addresses the matching tile; with three visible rows and the saved one third, index is
// 2 and tiles[2] opens.
List<(SavedFavorite, SavedFavorite, object)> rows = result.Where(RowVisible).ToList();
int index = rows.FindIndex((x) => {
return x.Item1.Key == saved.Key && FavoriteShelf.SameTitle(saved.Title, x.Item1.Title);
} );
if (index < 0)
{
skin.Message(skin.L("This saved title is unavailable in its playlist.","این عنوان در پلی‌لیست خودش در دسترس نیست."));
return;
}
List<Tile> tiles = rows.Select((x) => {
return new Tile(x.Item3, x.Item2.Title, x.Item2.Group, Skin.Txt(x.Item3, "Logo"), "", x.Item2.Title, 0, 0, false);
} ).ToList();
Tile tile = tiles[index];
if (!skin.ContentAccess(owner, tile.Item, tile.Group))
{
return;
}
// Live items record the whole tile list and position in playOrder and playIndex before playing;
// other kinds go through OpenSavedVod with the same list.
if (folder.Kind == "Live")
{
skin.playOrder = tiles;
skin.playIndex = index;
skin.PlayTile(tile);
}
else
{
await skin.OpenSavedVod(owner, tile, tiles, ct);
}
}
catch (OperationCanceledException) when (ct.IsCancellationRequested)
{
}
catch (Exception error)
{
if (!ct.IsCancellationRequested)
{
skin.FavoriteRouteError(list, error);
}
}
}

}

private sealed class FavoriteSources
{
public Skin skin;

public Place page;

public System.Threading.CancellationToken ct;

public StackPanel list;

public TextBlock checking;

internal bool SectionAllowed(object p)
{
return this.skin.FavoriteSectionAllowed(Skin.Txt(p,"Id"),this.page.Tab);
}

internal async Task<(object, FavoriteAvailability)> CheckSource(object p)
{
return (p, await this.skin.CheckFavoriteSource(Skin.Txt(p,"Id"),this.page.Tab,false,this.ct));
}

/// <summary>
/// Checks every allowed profile concurrently; WhenAll keeps the results in profile order, so the
/// buttons follow that order once the checking placeholder is removed.
/// </summary>
internal async Task Load()
{
try
{
(object, FavoriteAvailability)[] results = await System.Threading.Tasks.Task.WhenAll(this.skin.Profiles(false,false).Where(this.SectionAllowed).ToArray().Select(this.CheckSource));
this.ct.ThrowIfCancellationRequested();
this.list.Children.Remove(this.checking);
int num = 0;
foreach((object, FavoriteAvailability) item in results)
{
string id = Skin.Txt(item.Item1,"Id");
// Blocked sources are skipped, and the section is tested again because permissions may have
// changed during the checks.
if (item.Item2 != FavoriteAvailability.Blocked && this.skin.FavoriteSectionAllowed(id,this.page.Tab))
{
// The scope captured here lets a later click detect that the shelf scope changed since the list
// was drawn, in which case it returns home.
string scope = this.skin.LegacyShelfScope(id);
Button button = null;
// The button is declared before the handler so the handler can disable it, which blocks repeated
// clicks while a check runs; finally re-enables it unless the page was cancelled.
button = this.skin.Choice(this.skin.NameOf(id),async delegate
{
if (button.IsEnabled && !ct.IsCancellationRequested)
{
button.IsEnabled=false;
try
{
if (!this.skin.FavoriteSectionAllowed(id,this.page.Tab) || scope != this.skin.LegacyShelfScope(id))
{
skin.ShowHome();
}
else if (this.skin.Access(id))
{
FavoriteAvailability availability = await this.skin.CheckFavoriteSource(id,this.page.Tab,true,ct);
ct.ThrowIfCancellationRequested();
if (availability == FavoriteAvailability.Blocked || scope != this.skin.LegacyShelfScope(id))
{
skin.ShowHome();
}
else if (availability == FavoriteAvailability.Pending)
{
this.skin.Message(this.skin.FavoriteSourceLabel(availability));
}
else
{
// Stores the chosen owner and scope; FavoriteToggle compares against this pair to confirm its add
// page is still the current one.
this.skin.favoriteAddSource=(id,scope);
this.skin.Browse(Skin.KindTab(this.page.Tab),id);
}
}
}
catch (OperationCanceledException) when (ct.IsCancellationRequested)
{
}
catch (Exception error)
{
if (!ct.IsCancellationRequested)
{
this.skin.FavoriteRouteError(this.list,error);
}
}
finally
{
if (!ct.IsCancellationRequested)
{
button.IsEnabled=true;
}
}
}
}, this.skin.FavoriteSourceLabel(item.Item2) + ((this.skin.options.PinHash != "" && this.skin.options.Locked.Contains(id)) ? " · PIN" : ""));
this.list.Children.Add(button);
num++;
}
}

// num counts the buttons actually added, so zero shows the empty hint instead of a blank list.
if (num == 0)
	{
		Skin.Hint(this.list,this.skin.L("No visible playlist is available for this section.","پلی‌لیست قابل نمایش برای این بخش موجود نیست."));
	}
}
catch (OperationCanceledException)when (this.ct.IsCancellationRequested)
{
}
catch (Exception error)
{
if (!this.ct.IsCancellationRequested)
{
// The placeholder is removed here too, since the failure may have come before the normal removal.
this.list.Children.Remove(this.checking);
this.skin.FavoriteRouteError(this.list,error);
}
}
}

}

private sealed class FavoriteProbe
{
public Skin skin;

public string owner;

public Channel shared;

/// <summary>
/// Polls every 30 ms for up to 30 seconds; when the timeout cancels the delay it throws an
/// OperationCanceledException. A match must be visible, enabled and carry the automation name, and
/// with ownerLabel its tag must link a wall entry whose owner display name equals ownerLabel.
/// </summary>
internal async Task<Button> FindButton(string name,string ownerLabel = null)
{
using CancellationTokenSource cts =new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30.0));
Func<Button,bool> matches = null;
matches = (Button b) => {
if (b.IsVisible && b.IsEnabled && AutomationProperties.GetName(b) == name)
{
if (ownerLabel == null)
{
return true;
}
if (b.Tag is SearchListItem { Link: FavoriteWallEntry link })
{
return this.skin.NameOf(link.Owner) == ownerLabel;
}
}
return false;
};
while (true)
{
// Forces layout first so buttons added since the last poll are in the walked tree.
this.skin.window.UpdateLayout();
Button b2 = Skin.WalkVisual(this.skin.home).OfType<Button>().FirstOrDefault(matches);
if (b2 != null)
{
return b2;
}
await System.Threading.Tasks.Task.Delay(30,cts.Token);
}
}

internal bool ButtonVisible(string name)
{
// Searches only the deck and does not require the button to be enabled.
return Skin.WalkVisual(this.skin.home.Deck).OfType<Button>().Any((Button b) => {
return b.IsVisible && AutomationProperties.GetName(b) == name;
} );
}

/// <summary>
/// True only when no source surface is open and the owner's shelf holds a Movie titled "Pattern
/// Movie".
/// </summary>
internal bool PatternMovieAdded()
{
if (this.skin.sourceSurface == null)
{
return this.skin.Shelf(this.owner).Items.Any((SavedFavorite r) => {
return r.Kind == "Movie" && r.Title == "Pattern Movie";
} );
}
return false;
}

internal bool PatternMovieGone()
{
return !this.skin.Shelf(this.owner).Items.Any((SavedFavorite r) => {
return r.Kind == "Movie" && r.Title == "Pattern Movie";
} );
}

internal bool PatternMovieRestored()
{
if (this.skin.sourceSurface == null)
{
return this.skin.Shelf(this.owner).Items.Any((SavedFavorite r) => {
return r.Kind == "Movie" && r.Title == "Pattern Movie";
} );
}
return false;
}

internal bool SharedTitle(SavedFavorite r)
{
// Matches by title alone against the shared channel's name.
return r.Title == this.shared.Name;
}

internal bool SharedTitleRemains(SavedFavorite r)
{
return r.Title == this.shared.Name;
}

}

private sealed class FavoriteToggle
{
public Skin skin;

public string owner;

public Place add;

public System.Threading.CancellationToken ct;

public int generation;

public Place page;

public Tile tile;

internal async Task Toggle()
{
try
{
FavoriteAvailability availability = await this.skin.CheckFavoriteSource(this.owner,this.add.Tab,true,this.ct);
this.ct.ThrowIfCancellationRequested();
// Abandons silently if a newer add generation started, the page changed, another account is
// selected, or the recorded add source no longer matches this owner and current scope.
if (this.generation != this.skin.favoriteAddGeneration || this.page != this.skin.trail.Now || !(this.owner == this.skin.Selected) || !this.skin.favoriteAddSource.HasValue || this.skin.favoriteAddSource.GetValueOrDefault().Item1 != this.owner || this.skin.favoriteAddSource.GetValueOrDefault().Item2 != this.skin.LegacyShelfScope(this.owner))
{
return;
}
if (availability == FavoriteAvailability.Blocked)
{
this.skin.Message(this.skin.L("This playlist is no longer available.","این پلی‌لیست دیگر در دسترس نیست."));
}
else if (availability == FavoriteAvailability.Pending)
{
this.skin.Message(this.skin.FavoriteSourceLabel(availability));
}
else if (this.skin.FavoriteGroupAllowed(this.owner,this.add.Tab,this.tile.Group) && this.skin.ContentAccess(this.owner,this.tile.Item,this.tile.Group))
{
FavoriteShelf favoriteShelf = this.skin.Shelf(this.owner);
SavedFavorite savedFavorite = this.skin.Bookmark(this.tile.Item,this.owner);
// Bookmark builds a record for the tile, and its kind and key identify any existing entry, so an
// existing match makes this a removal.
SavedFavorite savedFavorite2 = favoriteShelf.Find(savedFavorite.Kind,savedFavorite.Key);
if (savedFavorite2 != null)
{
// Removal requires access to the folder the existing entry sits in.
if (!this.skin.FavoriteAccess(this.owner,favoriteShelf.Folder(savedFavorite.Kind,savedFavorite2.Slot)))
{
return;
}
favoriteShelf.Remove(savedFavorite.Kind,savedFavorite.Key);
this.skin.SaveShelf(this.owner,favoriteShelf);
Hook.Log("FAVORITE_TOGGLE removed");
this.skin.home.FooterNote("Removed from favorites");
}
else
{
// A new favorite goes through the picker, and the footer note is shown only through its callback.
this.skin.OpenSavedPicker(this.owner,savedFavorite,delegate
{
skin.home.FooterNote("Added to favorites");
});
}
}
}
catch (OperationCanceledException)when (this.ct.IsCancellationRequested)
{
}
catch (Exception error)
{
if (!this.ct.IsCancellationRequested)
{
// Only the base exception's type name is logged.
Hook.Log("FAVORITE_SAVE " + error.GetBaseException().GetType().Name);
this.skin.Message(this.skin.L("Could not save this favorite.","ذخیرهٔ این علاقه‌مندی ممکن نشد."));
}
}
}

internal void NoteAdded()
{
this.skin.home.FooterNote("Added to favorites");
}

}

private sealed partial class FavoriteMenu
{
public Skin skin;

public ContextMenu menu;

public string id;

public SavedFavorite row;

public Action changed;

internal void AddItem(string label,Action run)
{
// Each item gets its own guard holding this menu and the action, and the item's Click event is
// routed through that guard.
FavoriteGuard click = new FavoriteGuard();
click.favorite = this;
click.run = run;
MenuItem item = new MenuItem
{
Header = label
};
item.Click+=click.Click;
menu.Items.Add(item);
}

}

}
}
