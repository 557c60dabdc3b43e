/*
 * Checks the reset run for the install and uninstall markers. Clearing state drops history,
 * progress and the playlist update time, and clearing files deletes the cache and history folders.
 * With the favorites flag set, favorites and their folders are removed as well.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class LocalPlaybackCleanupTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_install_marker_clears_history_and_caches_and_the_uninstall_marker_favorites_too(bool favorites)
    {
        using var temp = new TempFolder();
        foreach (var dir in new[] { "catalog", "guide", "galreto-history", "galreto-protected-history", "galreto-favorites", "galreto-favorite-shelves", "recordings" })
            temp.File(dir + "/x.bin", "x");
        temp.File("galreto-settings.json", "{}");
        var state = new AppState();
        state.Accounts.Add(new AccountProfile { Id = "a", LastPlaylistUpdatedUtc = DateTime.UtcNow });
        var library = state.Library("a");
        ViewingHistory.RecordPosition(library, new Channel { Name = "Dune", Url = "http://provider.example/1.mkv", MediaKind = MediaKind.Movie }, 5000, 10000, DateTime.UtcNow);
        library.FavoriteIds.Add("x"); library.FavoriteFolders.Add(new FavoriteFolder { Name = "Mine" });

        // DesktopBootstrap.Prepare's order: the state, then the folders.
        LocalPlaybackCleanup.ClearState(state, favorites);
        LocalPlaybackCleanup.ClearFiles(temp.Path, favorites);
        Assert.Empty(library.Recent);
        Assert.Empty(library.ViewingProgress);
        Assert.Null(state.Accounts[0].LastPlaylistUpdatedUtc);
        Assert.Equal(favorites ? (0, 0) : (1, 1), (library.FavoriteIds.Count, library.FavoriteFolders.Count));
        // The settings file and recordings survive either way. Names are sorted before comparing,
        // so the order in which folders are listed does not matter.
        string[] kept = favorites ? ["galreto-settings.json", "recordings"] : ["galreto-favorite-shelves", "galreto-favorites", "galreto-settings.json", "recordings"];
        Assert.Equal(kept, Directory.GetFileSystemEntries(temp.Path).Select(Path.GetFileName).Order());
    }
}
