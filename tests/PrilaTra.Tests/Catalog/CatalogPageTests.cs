using PrilaTra.Core;

namespace PrilaTra.Tests.Catalog;

/// <summary>The rules the catalog page lists and pages its titles by.</summary>
public class CatalogPageTests
{
    [Theory]
    [InlineData(26, 5, 0, -1, 2, 0, 24)]   // the results shrank: the last page
    [InlineData(26, 2, 1, -1, 2, 0, 24)]   // a wall row past the end is dropped
    [InlineData(26, 1, 1, -1, 1, 1, 18)]   // the wall's half-page row is kept
    [InlineData(26, 0, 0, 20, 1, 0, 12)]   // the title to return to is on another page
    [InlineData(26, 0, 1, 8, 0, 1, 6)]     // ... or already in the window
    [InlineData(0, 3, 1, -1, 0, 0, 0)]
    public void A_page_window_stays_on_the_results_and_follows_the_title_to_return_to(int count, int page, int halfRow, int focus,
        int expectedPage, int expectedRow, int expectedStart)
    {
        Assert.Equal((expectedPage, expectedRow, expectedStart), CatalogQuery.Window(count, page, halfRow, focus));
    }

    [Fact]
    public void All_folders_leaves_out_folders_behind_the_pin_which_still_open_on_their_own()
    {
        Channel[] rows = [new() { MediaKind = MediaKind.Movie, Name = "Alpha", Group = "Open", Url = "http://h/movie/1.mp4" },
                          new() { MediaKind = MediaKind.Movie, Name = "Beta", Group = "Locked", Url = "http://h/movie/2.mp4" },
                          new() { MediaKind = MediaKind.Movie, Name = "Gamma", Group = "Open", Url = "http://h/movie/3.mp4" }];
        var index = Index.Build(rows, "movies", CancellationToken.None, (_, _) => true);
        Func<string, bool> open = group => group != "Locked";

        Assert.Equal(["Alpha", "Gamma"], index.FolderRows("", open).Select(t => t.Name));
        Assert.Equal(["Beta"], index.FolderRows("Locked", open).Select(t => t.Name));
    }
}
