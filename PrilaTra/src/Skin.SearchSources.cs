using System.Collections;

namespace PrilaTra;

/// <summary>
/// The three places ReadSearchInventory (Skin.PlaylistHubSearchAndBackup.cs) builds a section's search slice from when the
/// playlist file has no export: the provider's folder browser, or the saved rows.
/// </summary>
internal sealed partial class Skin
{
    /// <summary>
    /// Reads the section's visible folders and titles from the provider. The login travels with
    /// the rows, since BrowseSectionAssets runs off the UI thread and turns them into rows under it.
    /// </summary>
    async Task<(List<SearchDirectoryRow> Rows, int Missing, LiveLogin Login)> BrowseSectionDirectory(
        (SectionDirectory, LiveLogin) provider, string id, string section, Func<string, string, bool> visible, CancellationToken ct)
    {
        var read = await SearchDirectory.Read(provider.Item1, section, visible, ct);
        return (read.Rows, read.Missing, provider.Item2);
    }

    /// <summary>
    /// Indexes provider titles as the native rows the playlist parser would have made. A title the
    /// playlist also lists keeps the playlist row's id, address and details, so a hit plays and
    /// saves the same item the catalog shows; behind a protected route only addresses under its
    /// origin are taken over.
    /// </summary>
    Index BrowseSectionAssets(string id, string section, (List<SearchDirectoryRow> Rows, int Missing, LiveLogin Login) read,
        Type native, IEnumerable? original, CancellationToken ct = default)
    {
        var media = section switch { "movies" => "Movie", "series" => "Series", _ => "Live" };
        var links = Originals(original, media, ct);
        var origin = RelayHost.Gateway?.Origin;
        var rows = new List<object>(read.Rows.Count);
        foreach (var (title, group) in read.Rows)
        {
            ct.ThrowIfCancellationRequested();
            var row = SectionDirectory.Native(native, title, section, group, read.Login);
            rows.Add(links?.Preserve(row, title.Id, origin) ?? row);
        }
        // The rows already passed the visibility filter when the folders were read.
        return Index.Build(rows, section, ct, (_, _) => true);
    }

    /// <summary>
    /// Indexes the saved rows of one section. They are already native rows, so nothing is generated
    /// or linked, and the visibility filter drops hidden or locked folders.
    /// </summary>
    static Index SectionIndex(IEnumerable rows, string id, Func<string, string, bool> visible, string section, Type native, IEnumerable? original)
        => Index.Build(rows, section, CancellationToken.None, visible);

    /// <summary>
    /// Replays are the live channels that carry an archive, in their live folders and order.
    /// </summary>
    static Index ReplayBrowseIndex(Index live)
    {
        var replay = new Index();
        replay.Rows.AddRange(live.Rows.Where(tile => M3uArchive.Supported(tile.Item)));
        replay.Groups.AddRange(live.Groups.Where(group => replay.Rows.Any(tile => tile.Group.Equals(group, StringComparison.OrdinalIgnoreCase))));
        return replay;
    }

    static bool IndexEmpty(Index catalog) => catalog.Rows.Count == 0;
}
