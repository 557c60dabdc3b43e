namespace PrilaTra.Tests.Catalog;

public class ExportSectionCacheTests
{
    [Fact]
    public void A_cached_folder_list_is_rebuilt_once_the_hidden_folders_change()
    {
        var rows = new List<object>();
        var cache = new ExportSectionCache();
        var shown = new ExportSection(Index.Build(rows, "live", CancellationToken.None, (_, _) => true), "Playlist", true);
        cache.Save(rows, null, "home", "live", [], shown);

        // Settings › Category hid "News": the list built before is not shown again; the one built
        // with the hidden set is, whatever the case of the names.
        Assert.Null(cache.Read(rows, null, "home", "live", ["News"]));
        cache.Save(rows, null, "home", "live", ["News"], shown);
        Assert.Same(shown, cache.Read(rows, null, "home", "live", ["NEWS"]));
    }
}
