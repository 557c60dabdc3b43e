using System.IO;
using System.Text;

namespace PrilaTra;

internal static class DictRead
{
    internal static string? GetValueOrDefaultCompat(this IDictionary<string, string> d, string k)
        => d.TryGetValue(k, out var v) ? v : null;
}

internal sealed record ReplaySlot(string Title, DateTimeOffset Start, DateTimeOffset Stop)
{
    // Window first, and the distinctness is of an ENDED media moment — see EpgReplay.Eligible.
    internal static bool Eligible(DateTimeOffset start, DateTimeOffset end, DateTimeOffset now, int days)
        => days > 0 && days <= 3650 && end > start && end <= now && start >= now.AddDays(-days);

    // The EPG programme table's SHAPE, the programme-row shape a Call 2 replay law already arms
    // — no provider URL target, creds or title_decoded anywhere, and titles are Base64 text.
    internal static List<ReplaySlot> Read(string json, DateTimeOffset now, int days)
    {
        using var d = System.Text.Json.JsonDocument.Parse(json);
        if (d.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
            || !d.RootElement.TryGetProperty("epg_listings", out var rows)
            || rows.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidDataException("Not a programme table");
        // ToString gives a number's raw text or a string's value, so timestamps parse either way.
        // A missing key gives "", which fails TryParse.
        static string S(string k, System.Text.Json.JsonElement o)
            => o.TryGetProperty(k, out var x) ? x.ToString() : "";
        var all = new List<ReplaySlot>();
        // Direct properties, not a loose definition — see EpgReplay.ParseRows.
        foreach (var o in rows.EnumerateArray())
        {
            if (!long.TryParse(S("start_timestamp", o), out var s)
                || !long.TryParse(S("stop_timestamp", o), out var e)
                || s < 0 || e < 0 || e > 253_402_300_799 || s >= e)
                continue;
            var st = DateTimeOffset.FromUnixTimeSeconds(s);
            var en = DateTimeOffset.FromUnixTimeSeconds(e);
            if (!Eligible(st, en, now, days)) continue;
            var title = S("title", o);
            try
            {
                // throwOnInvalidBytes makes bad UTF-8 raise instead of substituting characters, so
                // the raw title is kept.
                var decoded = new UTF8Encoding(false, true)
                    .GetString(Convert.FromBase64String(title));
                // A decode that is empty or holds control characters also keeps the raw text.
                if (decoded.Length > 0 && !decoded.Any(char.IsControl)) title = decoded;
            }
            catch (FormatException) { } catch (DecoderFallbackException) { }
            if (title != "") all.Add(new ReplaySlot(title, st, en));
        }
        // DistinctBy runs before the sort, so among rows sharing a start time the first one in the
        // table's order is kept.
        return all.DistinctBy(x => x.Start).OrderByDescending(x => x.Start).ToList();
    }
}

internal static class RouteHistoryView
{
    // A source whose REMOTE REQUEST is a numeric content id answers with that id; a named-query
    // target (`/search/TITLE`) does NOT, and is returned null so the caller fails closed — see
    // LiveReturn.NumericId. Only an absolute http(s) remote is asked; loopback and every other
    // source are returned null. Every caller that needs "is this one of OUR remote frames"
    // goes through here.
    internal static string? DirectRemote(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme is "http" or "https" && !u.IsLoopback
            ? LiveReturn.NumericId(url) : null;

    private static object? P(object? row, string field)
        => row?.GetType().GetProperty(field)?.GetValue(row);

    // Stamp one native row for this account's secure file: protection AND the source's id —
    // the ONE spelling Live mode and the radio skins now use too. A source whose request
    // frames by content id freezes it (a renamed row reopens); a named-query target freezes
    // NOTHING and is not restored.
    internal static ProtectedRecent? HistoryStamp(HistoryEntry e, object original)
    {
        // Missing progress leaves pos null, and Convert.ToInt64(null) then gives 0 for both
        // position and duration.
        var pos = (P(NativeHistory.Library(original, e.Account), "ViewingProgress")
            as System.Collections.IDictionary)?[e.Key];
        var row = e.Item;
        var source = new Source(e.Title, e.Kind, P(row, "Url")?.ToString() ?? "",
            P(row, "Group")?.ToString() ?? "", e.Parent,
            Convert.ToInt32(P(row, "SeasonNumber")), Convert.ToInt32(P(row, "EpisodeNumber")), "");
        return ProtectedRecent.From(e.Account, source, url => DirectRemote(url) ?? "",
            e.At, Convert.ToInt64(P(pos, "PositionMs")), Convert.ToInt64(P(pos, "DurationMs")));
    }

    // Both modes open through NativeHistory.Rows.
    // The mixed union: native rows and the archive's priors ordered by recency, one row per
    // KEY — first wins. `secure` decides which SIDE of a given native key to keep.
    internal static IEnumerable<HistoryEntry> Rows(
        string account, object original, IEnumerable<ProtectedRecent> saved, bool secure)
    {
        var rows = new List<(string Key, HistoryEntry E)>();
        foreach (var e in NativeHistory.Rows(original, account))
        {
            var s = HistoryStamp(e, original);
            // A stamped row is keyed by the stamp's key, not the native key. In secure mode an
            // unstamped native row is dropped.
            if (s is not null) rows.Add((s.Key, secure ? s.Entry() : e));
            else if (!secure) rows.Add((e.Key, e));
        }
        rows.AddRange(saved.Select(s => (s.Key, s.Entry())));
        // OrderByDescending is stable, so when two rows share the same At, the native row wins its
        // key over a saved prior because native rows were added first.
        return rows.OrderByDescending(x => x.E.At).DistinctBy(x => x.Key).Select(x => x.E);
    }

    private sealed record Source(string Name, string MediaKind, string Url, string Group,
        string SeriesId, int SeasonNumber, int EpisodeNumber, string EpgId = "");
}

internal sealed record SearchDirectoryRow(ProviderTitle Row, string Group);

internal sealed record SearchDirectory(List<SearchDirectoryRow> Rows, int Missing)
{
    // One folder browser for live, movies and series: the subscription's folder names are the
    // source of truth. The catalogue-wide list is used when it names every allowed folder; when
    // it omits any of them, each omitted folder is listed alone. A folder that individually
    // fails is skipped and counted, while an empty or fresh empty list remains valid.
    internal static async Task<SearchDirectory> Read(
        SectionDirectory api, string section, Func<string, string, bool> visible, CancellationToken ct)
    {
        // Any other section name is treated as live.
        var media = section switch { "movies" => "Movie", "series" => "Series", _ => "Live" };
        var folders = await api.Folders(section, false, ct);
        ct.ThrowIfCancellationRequested();
        // ToDictionary throws on a duplicate folder id.
        var names = folders.ToDictionary(f => f.Id, f => f.Name);
        var allowed = folders.Where(f => visible(media, f.Name)).ToList();
        // When folders exist but none is visible, the result is empty with zero failures. An empty
        // folder list still goes on to read the whole section.
        if (folders.Count > 0 && allowed.Count == 0) return new SearchDirectory(new(), 0);
        var represented = new HashSet<string>();
        // Keyed by title id, so a title listed in two folders stays under whichever was added
        // first.
        var seen = new HashSet<string>();
        var rows = new List<SearchDirectoryRow>();
        int failures = 0;

        void Add(ProviderTitle row, string group)
        {
            if (visible(media, group) && seen.Add(row.Id)) rows.Add(new(row, group));
        }

        // Request the whole-section title list while observing cancellation at every row.
        // This never replaces per-folder fallback and cannot invent rows from a failure.
        List<ProviderTitle> All;
        // The failure is swallowed only when at least one visible folder can stand in for it.
        // Cancellation, a hard refusal, or having no allowed folder rethrows.
        try { All = await api.Titles(section, null, false, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(ex) && allowed.Count > 0)
        { All = new(); }
        foreach (var row in All)
        {
            ct.ThrowIfCancellationRequested();
            if (names.TryGetValue(row.Category, out var group))
            { represented.Add(row.Category); Add(row, group); }
            else if (allowed.Count == folders.Count) Add(row, "");
        }
        foreach (var folder in allowed)
        {
            // A folder with even one row in the whole-section list is not fetched on its own, so
            // the rest of its titles can come only from that list.
            if (represented.Contains(folder.Id)) continue;
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var row in await api.Titles(section, folder.Id, false, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    Add(row, folder.Name);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(ex)) { failures++; }
        }
        ct.ThrowIfCancellationRequested();
        return new SearchDirectory(rows, failures);
    }
}

internal static class SearchHistoryModel
{
    // Every native kind to the ONE section it belongs to. A series episode is a SERIES row on
    // every home — it opens the Series graph and never the rooted wall's folder trail.
    internal static string Section(HistoryEntry e) => e.Kind switch
    {
        "Live" => "live",
        "Movie" => "movies",
        "Series" or "Episode" => "series",
        _ => "",
    };

    // Conjunctive over the entries, newest first. `section` may be "" for every section — only
    // the rows the section map accepts, and the native divider rows (HistoryWallModel.IsDivider)
    // are programmes drawn as a wall's date headers, never results. Capped by the CALLER.
    // ct is observed per entry.
    internal static List<HistoryEntry> Find(
        IEnumerable<HistoryEntry> entries, string section, string query, CancellationToken ct)
    {
        // A null separator array splits on whitespace.
        var words = CatalogSearch.Fold(query).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        var rows = new List<HistoryEntry>();
        var seen = new HashSet<(string, string)>();
        // An empty or blank query matches nothing rather than everything.
        if (words.Length == 0) return rows;
        // Take the recency order before accumulating a bounded active-view wall.
        foreach (var e in entries.OrderByDescending(e => e.At))
        {
            ct.ThrowIfCancellationRequested();
            var esec = Section(e);
            if (esec == "" || (section != "" && esec != section)) continue;
            if (esec == "live" && HistoryWallModel.IsDivider(e.Title)) continue;
            // Fold(e.Title) runs once per entry, when the method group is bound. The first,
            // newest, row per account and key wins.
            if (words.All(CatalogSearch.Fold(e.Title).Contains) && seen.Add((e.Account, e.Key)))
                rows.Add(e);
        }
        return rows;
    }
}
