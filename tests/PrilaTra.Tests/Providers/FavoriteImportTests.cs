namespace PrilaTra.Tests.Providers;

public class FavoriteImportTests
{
    [Fact]
    public void A_claimed_slot_decodes_to_the_old_folder_that_claimed_it_first()
    {
        var shelf = new FavoriteShelf();
        for (var i = 1; i <= 16; i++) shelf.LegacySlot("Live", "old-" + i, "Folder " + i, false, false);
        shelf.LegacySlot("Live", "late", "Late", false, false);
        shelf.LegacySlot("Series", "old-3", "Shows", false, false);

        Assert.Equal("old-3", shelf.LegacyId("Live", 3));
        Assert.Equal("old-16", shelf.LegacyId("Live", 16));
        Assert.Equal("old-3", shelf.LegacyId("Series", 1));
        Assert.Null(shelf.LegacyId("Series", 2));
        Assert.Null(shelf.LegacyId("Movie", 1));
    }
}
