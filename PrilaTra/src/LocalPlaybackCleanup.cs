/*
 * Clears each account's recent list and viewing progress and resets its playlist update time, then
 * deletes the named cache directories under a root folder; the favorites flag adds favorite ids,
 * folders and their directories to both steps.
 */
using System.IO;
using System.Linq;
using PrilaTra.Core;

namespace PrilaTra;

internal static class LocalPlaybackCleanup
{
    private static readonly string[] caches={"catalog","guide","galreto-feeds","galreto-live-folders","galreto-sections-v1","galreto-refresh","galreto-playlists","galreto-history","galreto-protected-history","galreto-history-art"};
    internal static void ClearState(AppState state,bool favorites)
    {
        foreach(var library in state.AccountLibraries.Values)
        {
            library.Recent.Clear();library.ViewingProgress.Clear();
            if(favorites){library.FavoriteIds.Clear();library.FavoriteFolders.Clear();}
        }
        foreach(var account in state.Accounts)account.LastPlaylistUpdatedUtc=null;
    }
    internal static void ClearFiles(string root,bool favorites)
    {
        foreach(var name in favorites?caches.Concat(["galreto-favorites","galreto-favorite-shelves"]):caches)
        {
            var dir=Path.Combine(root,name);
            // Deletes recursively and skips directories that do not exist; errors from Delete are
            // thrown on.
            if(Directory.Exists(dir))Directory.Delete(dir,true);
        }
    }
}
