namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Starts one maintenance pass from the timer or a manual request; Maintain itself refuses to
    /// overlap a running pass and logs its own failures.
    /// </summary>
    private void RunCatalogMaintenance() => _ = Maintain();

    /// <summary>
    /// The storage use on the Clear Cache tab (StorageRows, Skin.SourceCheck.cs): the selected playlist's
    /// stored copy per section, the cache folders under the data root, and the artwork in memory.
    /// </summary>
    private void StorageUse(System.Windows.Controls.Panel p)
    {
        var root = BoxSource.ResolveRoot();
        var url = Txt(Prop(Account(Selected), "Settings"), "M3uUrl");
        // An M3U playlist keeps all its sections in one stored copy (PlainSnapshot); other
        // playlists publish none to disk.
        var publication = url == "" ? new Dictionary<string, string>() : new[] { "live", "movies", "series" }
            .ToDictionary(kind => kind, _ => Path.Combine(root, "galreto-playlists", PlaylistKey(Selected, url) + ".bin"));
        var info = new StorageInfo { owner = this, root = root };
        foreach (var row in new StorageRows { publication = publication, ram = Home.CachedArtworkBytes, info = info }.Build()) Hint(p, row);
    }
}
