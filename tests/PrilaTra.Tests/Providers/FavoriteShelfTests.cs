/*
 * Exercises FavoriteShelf, which keeps saved favourites once per kind and key in folders numbered
 * 1 to 16 per kind. Identity builds the key; Put, Find, Remove and In manage the rows; Destination
 * chooses a folder for a new favourite. LegacySlot and Import bring older folders and ids in once
 * each. It also checks LiveReturn.NumericId, which reads stream ids from addresses, and
 * LiveMap.GroupOf, which only keeps a default folder name that a row declared.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Providers;

public class FavoriteShelfTests
{
    /// <summary>
    /// Every row here is a Live favourite in group "News", so only key, title and slot vary.
    /// </summary>
    static SavedFavorite Row(string key, string title = "T") => new("Live", key, title, "News");

    [Theory]
    [InlineData("Live", "http://a/live/u/p/12.ts", "A", "http://b:8080/x/live/v/q/12.m3u8", "B", false, true)]
    [InlineData("Live", "http://a/live/u/p/12.ts", "A", "http://b/live/v/q/12.ts", "A", true, false)]
    [InlineData("Movie", "http://a/movie/u/p/12.mp4", "A", "http://a/live/u/p/12.mp4", "A", false, false)]
    [InlineData("Series", "series:42", "Show S01E01", "series:42", "Other", false, true)]
    [InlineData("Episode", "http://a/s/1.mp4", "Show S01E02", "http://a/s/2.mp4", "show 3x04", false, true)]
    [InlineData("Live", "rtmp://a/x", "Radio One", "rtmp://b/y", " radio one ", false, true)]
    [InlineData("Live", "http://a/stream?c=1", "A", "http://a/stream?c=2", "A", false, false)]
    public void Two_rows_share_a_favourite_key_only_when_they_are_the_same_title(string kind, string urlA, string titleA, string urlB, string titleB, bool plain, bool same)
    {
        // Groups differ only in case and padding throughout. Without plain, live rows sharing
        // numeric id 12 match across hosts, extensions and titles. With plain, the same id and
        // title on another host do not. A movie never matches a live path. A series keys by its
        // id, episodes by their show name, rtmp rows by trimmed case-blind titles, and addresses
        // differing only in query stay apart.
        Assert.Equal(same, FavoriteShelf.Identity(kind, urlA, "", titleA, "Group", plain) == FavoriteShelf.Identity(kind, urlB, "", titleB, "group ", plain));
    }

    [Fact]
    public void A_favourite_is_kept_once_per_key_newest_first_and_moves_between_folders()
    {
        var shelf = new FavoriteShelf();
        shelf.Put(Row("a"), 1);
        shelf.Put(Row("b"), 1);
        // Putting "a" again replaces its row, with the new title and slot 3, and moves it to the
        // front.
        shelf.Put(Row("a", "renamed"), 3);

        Assert.Equal(["a", "b"], shelf.Items.Select(r => r.Key));
        Assert.Equal(("renamed", 3), (shelf.Find("Live", "a")!.Title, shelf.Find("Live", "a")!.Slot));
        Assert.Equal(["b"], shelf.In("Live", 1).Select(r => r.Key));
        Assert.Null(shelf.Find("Movie", "a"));
        shelf.Remove("Live", "a");
        Assert.Equal(["b"], shelf.Items.Select(r => r.Key));
        // Slot 17 is outside 1 to 16.
        Assert.Throws<ArgumentOutOfRangeException>(() => shelf.Put(Row("c"), 17));
    }

    [Fact]
    public void A_new_favourite_goes_to_the_first_visible_unlocked_folder_and_a_hidden_one_stays_put()
    {
        var shelf = new FavoriteShelf();
        shelf.Folder("Live", 1).Hidden = true;
        Func<FavoriteSlot, bool> locked = f => f.Slot == 2;
        // Slot 1 is hidden and slot 2 is locked, so with no choice the first visible unlocked
        // folder is 3. An explicit 2 is still accepted, but an explicit hidden 1 gives null.
        Assert.Equal(3, shelf.Destination(Row("new"), null, locked)!.Slot);
        Assert.Equal(2, shelf.Destination(Row("new"), 2, locked)!.Slot);
        Assert.Null(shelf.Destination(Row("new"), 1, locked));

        shelf.Put(Row("kept"), 5);
        // A favourite already on the shelf stays in its slot 5. Once 5 is hidden, asking for 4
        // gives null rather than moving it.
        Assert.Equal(5, shelf.Destination(Row("kept"), null, locked)!.Slot);
        shelf.Folder("Live", 5).Hidden = true;
        Assert.Null(shelf.Destination(Row("kept"), 4, locked));

        foreach (var folder in shelf.Folders("Live")) folder.Hidden = true;
        // With every Live folder hidden, there is nowhere to place a new favourite.
        Assert.Null(shelf.Destination(Row("new"), null, locked));
    }

    [Fact]
    public void Legacy_folders_claim_slots_once_and_legacy_ids_import_once()
    {
        var shelf = new FavoriteShelf();
        // An empty legacy id gets slot 1 without claiming it, since "old-a" below receives slot 1
        // too.
        Assert.Equal(1, shelf.LegacySlot("Live", "", "Ignored", false, false));
        Assert.Equal(1, shelf.LegacySlot("Live", "old-a", " Sports ", true, false));
        Assert.Equal(1, shelf.LegacySlot("Movie", "old-a", "Films", false, false));
        // The same legacy id keeps its slot and name on later calls, and the Movie kind has a
        // separate slot 1.
        Assert.Equal(1, shelf.LegacySlot("Live", "old-a", "Renamed", false, false));
        for (var i = 2; i <= 16; i++) Assert.Equal(i, shelf.LegacySlot("Live", "old-" + i, "Folder " + i, false, false));
        // With all sixteen claimed, a seventeenth id gets slot 16. The test expects folder 16 to
        // keep its name but take the hidden flag.
        Assert.Equal(16, shelf.LegacySlot("Live", "old-17", "Late", true, false));
        Assert.Equal(("Sports", true), (shelf.Folder("Live", 1).Name, shelf.Folder("Live", 1).Hidden));
        Assert.Equal(("Folder 16", true), (shelf.Folder("Live", 16).Name, shelf.Folder("Live", 16).Hidden));

        shelf.Import("legacy-1", Row("x"), 4);
        shelf.Remove("Live", "x");
        // A legacy id imports once, so re-importing after removal does nothing. A second id does
        // not move "y" out of slot 2.
        shelf.Import("legacy-1", Row("x"), 4);
        shelf.Put(Row("y"), 2);
        shelf.Import("legacy-2", Row("y"), 4);
        Assert.Equal([("y", 2)], shelf.Items.Select(r => (r.Key, r.Slot)));
    }

    [Theory]
    [InlineData("Live:1", true)]
    [InlineData("Series:16", true)]
    [InlineData("Movie:0", false)]
    [InlineData("Live:17", false)]
    [InlineData("live:1", false)]
    [InlineData("Live", false)]
    [InlineData(null, false)]
    public void Only_a_known_kind_and_slot_one_to_sixteen_name_a_folder(string? token, bool valid)
    {
        // Kinds are case-sensitive and slots run from 1 to 16; Token rebuilds exactly the valid
        // strings.
        Assert.Equal(valid, FavoriteShelf.Parse(token, out var kind, out var slot));
        if (valid) Assert.Equal(token, FavoriteShelf.Token(kind, slot));
    }

    [Theory]
    [InlineData("http://h/live/u/p/1234.ts", "1234")]
    [InlineData("http://h/play/55.m3u8?stream_id=77&id=88", "77")]
    [InlineData("http://h/play/55?id=&vod_id=9", "9")]
    [InlineData("http://h/play/55?stream_id=x1", "55")]
    [InlineData("http://h/live/u/p/12345678901234567890.ts", "")]
    [InlineData("http://h/live/u/p/news.ts", "")]
    [InlineData("12.ts", "")]
    public void The_numeric_id_of_an_address_comes_from_its_query_then_its_last_segment(string address, string id)
    {
        // stream_id wins over id, an empty id passes on to vod_id, and a non-numeric stream_id
        // falls back to the last segment. A 20-digit id, a word, or a relative path give "".
        Assert.Equal(id, LiveReturn.NumericId(address));
    }

    [Fact]
    public void A_default_folder_counts_only_on_rows_that_declared_it()
    {
        var title = new ProviderTitle("1", "0", "Chan", "ts", "", 0, "", 0, 0);
        var login = new LiveLogin(new Uri("http://h/"), "u", "p");
        var declared = SectionDirectory.Native(typeof(Channel), title, "live", "Uncategorized", login);
        var guessed = new Channel { Group = "Uncategorized" };

        Assert.Equal("Uncategorized", LiveMap.GroupOf(declared, "Uncategorized"));
        // A blank name gives "" even for a declaring row.
        Assert.Equal("", LiveMap.GroupOf(guessed, "uncategorized"));
        Assert.Equal("News", LiveMap.GroupOf(guessed, "News"));
        Assert.Equal("", LiveMap.GroupOf(declared, "  "));
    }
}
