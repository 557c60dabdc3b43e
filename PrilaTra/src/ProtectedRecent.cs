/*
 * Turns playback items into cleaned recent-history rows, pairs saved rows with catalog items, and
 * keeps a newest-first list per account. From builds a row: a caller filter vets the item's URL,
 * then the text is cleaned and a stable Identity is derived. Match runs From again over a catalog,
 * and Merge folds a new row into the stored list.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace PrilaTra;

internal sealed record ProtectedRecent(
    string Account, string Kind, string RemoteId, string Identity, string Name, string Group,
    string SeriesId, int SeasonNumber, int EpisodeNumber, DateTime PlayedAtUtc, long PositionMs, long DurationMs)
{
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, so a raw EPG id or title never appears in Identity.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Merge and Match treat rows with equal Key as one title; Account is not part of the Key.
    /// </summary>
    internal string Key => Kind + "|" + Identity;
    /// <summary>
    /// Set once a catalog pass has matched this row to a title. It is not serialized, so a row read
    /// back from disk starts unresolved.
    /// </summary>
    internal bool Resolved { get; set; }
    /// <summary>
    /// Progress is position over duration clamped to 0..1, e.g. 30000 of 120000 ms gives 0.25; Live
    /// rows and zero durations give null.
    /// </summary>
    internal HistoryEntry Entry() => new(
        Account, Key, RemoteId is "" ? Identity : RemoteId, SeriesId, Name, Kind, PlayedAtUtc,
        Kind is not "Live" && DurationMs > 0 ? Math.Clamp((double)PositionMs / DurationMs, 0, 1) : null, this);
    private static string Text(object o, string n) => Index.Get(o, n)?.ToString() ?? "";
    /// <summary>
    /// Text holding a URL scheme or control characters is dropped entirely; otherwise it is cut to
    /// limit characters and then trimmed.
    /// </summary>
    private static string Display(string s, int limit) =>
        s.Contains("://", StringComparison.OrdinalIgnoreCase) || s.Any(char.IsControl)
            ? "" : s[..Math.Min(s.Length, limit)].Trim();
    internal static ProtectedRecent? From(
        string account, object channel, Func<string, string?> permittedRemote,
        DateTime time = default, long position = 0, long duration = 0)
    {
        var kind = Text(channel, "MediaKind");
        var url = Text(channel, "Url");
        var remote = permittedRemote(url);
        // A null result from the filter rejects the item; an empty string means it is allowed but
        // has no numeric id.
        if (remote is null || kind is not ("Live" or "Movie" or "Series" or "Episode")) return null;
        var name = Display(Text(channel, "Name"), 240);
        var group = Display(Text(channel, "Group"), 200);
        var series = Text(channel, "SeriesId");
        if (name == "") return null;
        // Ids must be plain ASCII digits, or they are blanked; an empty id passes unchanged.
        if (series.Length > 30 || !series.All(char.IsAsciiDigit)) series = "";
        if (remote.Length > 24 || !remote.All(char.IsAsciiDigit)) remote = "";
        var season = Convert.ToInt32(Index.Get(channel, "SeasonNumber"));
        var ep = Convert.ToInt32(Index.Get(channel, "EpisodeNumber"));
        var epg = Text(channel, "EpgId").Trim().ToUpperInvariant();
        // Identity prefers the remote id, then a hashed EPG id for Live, then a hash of the
        // uppercased name and group with series, season and episode.
        var identity = remote != ""
            ? "remote:" + remote
            : kind == "Live" && epg != ""
                ? "epg:" + Hash(epg)
                : "name:" + Hash(String.Join("\n",
                    name.ToUpperInvariant(), group.ToUpperInvariant(), series, season, ep));
        // Live rows never carry position or duration; negative values are raised to 0.
        return new(account, kind, remote, identity, name, group,
            series, season, ep, time, kind == "Live" ? 0 : Math.Max(position, 0),
            kind == "Live" ? 0 : Math.Max(duration, 0));
    }
    /// <summary>
    /// Maps saved Key to catalog item in tiers: 3 needs the same Key and name; 2 needs the same
    /// kind, name, group, season and episode when the item has a real group; 1, only with complete,
    /// needs the same title when either group is unfiled. A key is dropped if two items with
    /// different Urls tie at its best tier.
    /// </summary>
    internal static Dictionary<string, object> Match(
        IEnumerable source, IReadOnlyCollection<ProtectedRecent> rows, string account, Func<string, string?> permittedRemote,
        Func<string, string, bool> visible, CancellationToken ct, bool complete = false)
    {
        var wanted = rows.Where(e => e.Account == account).ToList();
        var search = wanted.ToLookup(e => e.Key);
        string Label(ProtectedRecent r) => String.Join("\n", r.Kind, r.Name.Trim().ToUpperInvariant(),
            r.Group.Trim().ToUpperInvariant(), r.SeasonNumber, r.EpisodeNumber);
        string Title(ProtectedRecent r) => String.Join("\n", r.Kind, r.Name.Trim().ToUpperInvariant(),
            r.SeasonNumber, r.EpisodeNumber);
        bool Unfiled(string group) => String.IsNullOrWhiteSpace(group) ||
            group.Equals("Uncategorized", StringComparison.OrdinalIgnoreCase);
        // Remote ids, series ids and EPG identities may be missing on either side, but they must
        // agree when both sides have them.
        bool Compatible(ProtectedRecent saved, ProtectedRecent current) =>
            (saved.RemoteId is "" || current.RemoteId is "" || saved.RemoteId == current.RemoteId) &&
            (saved.SeriesId is "" || current.SeriesId is "" || saved.SeriesId == current.SeriesId) &&
            (!saved.Identity.StartsWith("epg:") || !current.Identity.StartsWith("epg:") ||
                saved.Identity == current.Identity);
        var byStrong = wanted.ToLookup(e => Label(e));
        var byTitle = wanted.ToLookup(e => Title(e));
        var found = new Dictionary<string, object>();
        var rank = new Dictionary<string, int>();
        var ambiguous = new HashSet<string>();
        // rank defaults to 0, so the first hit is stored. A higher tier replaces it and clears
        // ambiguity, a lower tier is ignored, and a tie with a different Url marks the key
        // ambiguous.
        void Try(ProtectedRecent request, object item, int quality)
        {
            if (rank.GetValueOrDefault(request.Key) is { } p && quality > p) { found[request.Key] = item;
                rank[request.Key] = quality; ambiguous.Remove(request.Key); return; }
            if (quality == rank.GetValueOrDefault(request.Key) &&
                Text(found[request.Key], "Url") != Text(item, "Url")) ambiguous.Add(request.Key);
        }
        var n = 0;
        foreach (var item in source)
        {
            // Cancellation is checked on every 128th item.
            if ((n++ & 127) == 0) ct.ThrowIfCancellationRequested();
            var current = From(account, item, permittedRemote, default, 0, 0);
            if (current is null || !visible(current.Kind, current.Group)) continue;
            foreach (var saved in search[current.Key])
                if (saved.Name.Equals(current.Name, StringComparison.OrdinalIgnoreCase))
                    Try(saved, item, 3);
            if (complete)
                foreach (var saved in byTitle[Title(current)])
                    if ((Unfiled(saved.Group) || Unfiled(current.Group)) && Compatible(saved, current))
                        Try(saved, item, 1);
            if (!Unfiled(current.Group))
                foreach (var saved in byStrong[Label(current)])
                    if (Compatible(saved, current)) Try(saved, item, 2);
        }
        foreach (var k in ambiguous) found.Remove(k);
        return found;
    }
    /// <summary>
    /// Returns null unless value is a loopback URL with origin's scheme and authority, with no user
    /// info, query or fragment. Its path must be kind/account/ticket/file, or ticket/m/id/x/file
    /// where the id's owner is the account. A file stem of 1 to 20 digits is returned, e.g.
    /// /movie/a/t/123.mkv gives 123; any other stem gives an empty string.
    /// </summary>
    internal static string? PermittedRemote(
        string value, string origin, string ticket, string account, Func<string, string> mediaOwner)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !Uri.TryCreate(origin, UriKind.Absolute, out var vol) ||
            !uri.IsLoopback || uri.Scheme != vol.Scheme || uri.Authority != vol.Authority ||
            uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") return null;
        var r = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var play = r.Length == 4 && r[0] is "live" or "movie" or "series" && r[1] == account && r[2] == ticket;
        var media = r.Length == 5 && r[0] == ticket && r[1] == "m" && mediaOwner(r[2]) == account;
        if (!play && !media) return null;
        var p = r[^1].Split('.', 2)[0]; return p.Length is > 0 and <= 20 && p.All(char.IsAsciiDigit) ? p : "";
    }
    /// <summary>
    /// Only rows of the update's account are kept. Its older row with the same Key is replaced, and
    /// the list is sorted newest first and capped at 100.
    /// </summary>
    internal static List<ProtectedRecent> Merge(IEnumerable<ProtectedRecent> previous, ProtectedRecent update) =>
        previous.Where(x => x.Account == update.Account && x.Key != update.Key)
            .Append(update).OrderByDescending(e => e.PlayedAtUtc).Take(100).ToList();
}
