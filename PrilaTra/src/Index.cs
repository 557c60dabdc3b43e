using System.Collections;
using System.Text.RegularExpressions;

namespace PrilaTra;

/// <summary>
/// The browsable catalog of one section, built from playlist rows: tiles per folder, the folder
/// names, and for series the episodes behind each show tile. Rows are read by property name,
/// because they are the host's native channel objects.
/// </summary>
internal sealed class Index
{
    // The same episode marks the playlist parser reads seasons from: S01E02, S1 E2 or 1x02.
    static readonly Regex EpisodeMark = new(@"(?i)\bS\d{1,3}\s*E\d{1,4}\b|\b\d{1,3}x\d{1,4}\b", RegexOptions.Compiled);

    /// <summary>
    /// Every tile in playlist order. A row listed in several folders has one tile per folder, and
    /// a series has one show tile per folder it appears in.
    /// </summary>
    internal List<Tile> Rows { get; } = [];
    /// <summary>Folder names in first-seen order; rows without a folder are only under All.</summary>
    internal List<string> Groups { get; private set; } = [];
    /// <summary>Episode tiles by series key, one per playlist row.</summary>
    internal Dictionary<string, List<Tile>> Shows { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Favourite slots 1 to 16 (0 unused) that "Clear folder" (Skin.FavoriteFoldersAndShelves.cs) resets when it clears the
    /// selected playlist's folder; nothing else fills or reads them.
    /// </summary>
    internal (List<SavedFavorite> Saved, List<string> Order)[] Slots { get; } = [.. Enumerable.Range(0, 17).Select(_ => (new List<SavedFavorite>(), new List<string>()))];

    internal static object? Get(object? source, string key) => source?.GetType().GetProperty(key)?.GetValue(source);

    static string Text(object row, string key) => Get(row, key)?.ToString() ?? "";

    /// <summary>
    /// The show an episode belongs to: the name up to its first episode mark, without the
    /// separators before it. "Dark S01 E02" and "Dark - 1x02" both give "Dark"; a name without a
    /// mark, or one that starts with it, is kept whole.
    /// </summary>
    internal static string AlbumName(string name)
    {
        var mark = EpisodeMark.Match(name);
        var show = mark.Success ? name[..mark.Index].TrimEnd(' ', '\t', '-', '–', '—', '|', ':', '.', ',', '_', '(', '[') : "";
        return show.Trim() is { Length: > 0 } trimmed ? trimmed : name.Trim();
    }

    /// <summary>
    /// Folders the user has arranged come first, in the saved order; folders the saved order does
    /// not name (new ones) follow in their own order. Saved names of folders that no longer exist
    /// are skipped.
    /// </summary>
    internal static IEnumerable<string> InOrder(IReadOnlyList<string> groups, IReadOnlyList<string> remembered)
    {
        var present = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups) present.TryAdd(group, group);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in remembered)
            if (present.TryGetValue(name, out var group) && taken.Add(group)) yield return group;
        foreach (var group in groups)
            if (taken.Add(group)) yield return group;
    }

    /// <summary>
    /// Orders the folders as the provider lists them; folders the provider does not name keep
    /// their playlist order after those.
    /// </summary>
    internal void PreferFolders(IEnumerable<string> folders)
    {
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in folders) rank.TryAdd(name, rank.Count);
        // OrderBy is stable, so unranked folders and ties keep their current order.
        Groups = [.. Groups.OrderBy(g => rank.TryGetValue(g, out var at) ? at : int.MaxValue)];
    }

    /// <summary>
    /// The tiles of one folder, compared without case. The empty name is All folders, where a
    /// row or show filed under several folders appears once, and only from the folders open
    /// allows (all when null): a folder behind the PIN is shown on its own, never under All.
    /// </summary>
    internal IReadOnlyList<Tile> FolderRows(string group, Func<string, bool>? open = null)
    {
        if (group != "") return Rows.Where(t => t.Group.Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
        var shows = new HashSet<string>(StringComparer.Ordinal);
        var items = new HashSet<object>(ReferenceEqualityComparer.Instance);
        return Rows.Where(t => (open == null || open(t.Group)) && (t.SeriesKey != "" ? shows.Add(t.SeriesKey) : items.Add(t.Item))).ToList();
    }

    /// <summary>
    /// Indexes the rows of one section ("live", "replays", "movies" or "series"; any other name
    /// keeps every kind). visible(kind, folder) drops hidden or locked folders. join supplies
    /// provider facts: the folders of a row whose own folder is missing, and the provider id and
    /// name of a series; an ambiguous join counts as none.
    /// </summary>
    /// <remarks>
    /// Series rows are grouped into shows by key: "id:" and the provider series id when one is
    /// known, otherwise "name:" + folder + U+001E + show name, the same keys episode targets use.
    /// A "series:" row is a show whose episodes are not in the playlist; it becomes a placeholder.
    /// </remarks>
    internal static Index Build(IEnumerable rows, string section, CancellationToken ct, Func<string, string, bool> visible,
        IProgress<int>? progress = null, Func<object, FolderJoin?>? join = null)
    {
        string? media = section switch { "live" or "replays" => "Live", "movies" => "Movie", "series" => "Series", _ => null };
        var index = new Index();
        var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Where each show tile sits in Rows, so a later episode with artwork can lend it its logo.
        var showAt = new Dictionary<(string Key, string Group), int>();
        var scanned = 0;
        foreach (object row in rows)
        {
            if ((scanned++ & 255) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report(scanned - 1); }
            var kind = Text(row, "MediaKind");
            if (media != null && kind != media) continue;
            if (section == "replays" && !M3uArchive.Supported(row)) continue;
            var name = Text(row, "Name");
            var url = Text(row, "Url");
            var logo = Text(row, "Logo");
            var facts = join?.Invoke(row) is { Ambiguous: false } found ? found : null;
            // A row keeps a folder it declared itself; only a missing or guessed folder is taken
            // from the provider.
            var declared = LiveMap.GroupOf(row, Text(row, "Group"));
            string[] folders = declared != "" ? [declared]
                : facts is { Folders.Length: > 0 } ? facts.Folders
                : [Text(row, "Group").Trim()];
            folders = [.. folders.Where(g => visible(kind, g)).Distinct(StringComparer.OrdinalIgnoreCase)];
            if (folders.Length == 0) continue;
            foreach (var g in folders)
                if (g != "" && groups.TryAdd(g, g)) index.Groups.Add(g);
            if (kind != "Series")
            {
                foreach (var g in folders) index.Rows.Add(new Tile(row, name, g, logo, "", name));
                continue;
            }
            var showName = facts?.Show is { Length: > 0 } provided ? provided.Trim() : AlbumName(name);
            if (url.StartsWith("series:", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var g in folders)
                    index.Rows.Add(new Tile(row, name, g, logo, "id:" + url[7..], showName, 0, 0, true));
                continue;
            }
            var parent = facts?.Id is { Length: > 0 } id ? id : PlainCatalog.NativeParent(row, url);
            var key = parent != "" ? "id:" + parent : "name:" + folders[0] + "\u001E" + showName;
            if (!index.Shows.TryGetValue(key, out var episodes)) index.Shows[key] = episodes = [];
            episodes.Add(new Tile(row, name, folders[0], logo, key, showName,
                Convert.ToInt32(Get(row, "SeasonNumber") ?? 0), Convert.ToInt32(Get(row, "EpisodeNumber") ?? 0)));
            foreach (var g in folders)
            {
                if (!showAt.TryGetValue((key, g), out var at))
                {
                    showAt[(key, g)] = index.Rows.Count;
                    index.Rows.Add(new Tile(row, name, g, logo, key, showName));
                }
                else if (index.Rows[at].Logo == "" && logo != "")
                    index.Rows[at] = index.Rows[at] with { Logo = logo };
            }
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report(scanned);
        return index;
    }
}
