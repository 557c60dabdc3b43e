/*
 * Covers viewing history and resume points for one account. Native positions go into the account
 * library through RecordPosition, and protected plays become ProtectedRecent rows kept by Merge.
 * RouteHistoryView.Rows joins both kinds of row, and HistoryWallModel.Page splits them into pages
 * by kind. VodProgress.Position then picks a resume point by comparing the library mark with a
 * protected record, taking whichever is newer.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class PlaybackHistoryTests
{
    /// <summary>
    /// One fixed UTC instant, so every play time below is a minute offset from it and the rows sort
    /// by those offsets.
    /// </summary>
    static readonly DateTime T = new(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
    static Channel Movie => new() { Name = "Dune", Url = "http://provider.example/movie/u/p/77.mkv", MediaKind = MediaKind.Movie };

    [Fact]
    public void A_newer_protected_mark_replaces_the_native_row_on_the_wall_and_sets_the_resume_point()
    {
        var state = new AppState();
        state.Accounts.Add(new AccountProfile { Id = "a" });
        state.Select("a");
        // 30000 of 120000 ms, so the native row alone shows progress 0.25.
        ViewingHistory.RecordPosition(state.Library("a"), Movie, 30000, 120000, T);
        // As a tune writes it: the record of the playing row merged into the saved rows.
        var record = ProtectedRecent.From("a", Movie, RouteHistoryView.DirectRemote, T.AddMinutes(5), 90000, 120000)!;
        var saved = ProtectedRecent.Merge([], record);

        var native = Assert.Single(HistoryWallModel.Page(RouteHistoryView.Rows("a", state, [], false), 0));
        Assert.Equal(0.25, native.Progress);
        var wall = Assert.Single(HistoryWallModel.Page(RouteHistoryView.Rows("a", state, saved, false), 0));
        Assert.Equal((0.75, "77"), (wall.Progress, wall.Channel));
        Assert.Equal(90000, VodProgress.Position(state.Library("a"), Movie, record));
    }

    /// <summary>
    /// The lambda stands in for the remote-id lookup. The position passed is -5 and the duration
    /// 9000; the test below expects that position stored as 0.
    /// </summary>
    static ProtectedRecent? From(MediaKind kind, string name, string? remote, string epg = "") => ProtectedRecent.From("a",
        new Channel { MediaKind = kind, Name = name, Url = "http://127.0.0.1/x", Group = "News", EpgId = epg, SeriesId = "s1" }, _ => remote, T, -5, 9000);

    [Fact]
    public void A_played_row_takes_its_remote_id_else_its_guide_id_else_its_names_and_unsafe_rows_none()
    {
        var movie = From(MediaKind.Movie, "Dune", "123")!;
        Assert.Equal(("remote:123", 0L, 9000L, ""), (movie.Identity, movie.PositionMs, movie.DurationMs, movie.SeriesId));
        var live = From(MediaKind.Live, "BBC", "12a", " bbc1 ")!;
        // A live row keys by the hash of its guide id, trimmed and upper-cased from " bbc1 " to
        // "BBC1". It also drops its remote id and duration.
        Assert.Equal(("epg:" + ProtectedRecent.Hash("BBC1"), "", 0L), (live.Identity, live.RemoteId, live.DurationMs));
        // An empty remote id falls through to the names, even when a guide id is present. The
        // three null cases are a null remote id, a Vod row, and a title that is itself an address.
        Assert.StartsWith("name:", From(MediaKind.Movie, "Dune", "", "bbc1")!.Identity);
        Assert.Null(From(MediaKind.Movie, "Dune", null));
        Assert.Null(From(MediaKind.Vod, "Dune", "123"));
        Assert.Null(From(MediaKind.Movie, "http://provider.example/x", "123"));
    }

    [Fact]
    public void Merging_a_play_keeps_the_accounts_hundred_newest_rows_with_one_per_key()
    {
        // Each i gets its own key and a play time i minutes after T.
        ProtectedRecent Row(string account, int i) => new(account, "Movie", "", "remote:" + i, "Film", "", "", 0, 0, T.AddMinutes(i), 0, 0);
        var rows = Enumerable.Range(0, 120).Select(i => Row("a", i)).Append(Row("b", 200)).ToList();
        var update = rows[5] with { PositionMs = 1000, PlayedAtUtc = T.AddDays(1) };
        // Account "a" has 120 rows. Updating row 5 leaves 119 others plus the update, and 100 are
        // kept. That is the update followed by minutes 119 down to 21, so the single row for
        // account "b" is dropped.
        var merged = ProtectedRecent.Merge(rows, update);
        Assert.Equal(100, merged.Count);
        Assert.Equal(update, merged[0]);
        Assert.Equal(T.AddMinutes(21), merged[^1].PlayedAtUtc);
        Assert.All(merged, r => Assert.Equal("a", r.Account));
        Assert.Single(merged, r => r.Key == update.Key);
    }

    [Fact]
    public void The_wall_pages_twelve_movies_one_row_per_series_and_per_channel_and_no_divider()
    {
        HistoryEntry E(string kind, string key, string channel, string parent, string title, int minute) => new("a", key, channel, parent, title, kind, T.AddMinutes(minute), null, key);
        var rows = Enumerable.Range(0, 14).Select(i => E("Movie", "m" + i, "", "", "Film", i)).Concat([
            E("Episode", "e1", "1", "42", "S1E1", 20), E("Episode", "e2", "2", "42", "S1E2", 21), E("Series", "s", "", "", "Show", 19),
            E("Live", "l1", "7", "", "News", 30), E("Live", "l2", "7", "", "News HD", 29), E("Live", "l3", "8", "", "=== Sports ===", 31)]).ToList();
        // Fourteen movies play at minutes 0 to 13. The first page holds the twelve newest, m13
        // down to m2, and no episodes or live rows even though those are newer.
        Assert.Equal(Enumerable.Range(2, 12).Reverse().Select(i => "m" + i), HistoryWallModel.Page(rows, 0).Select(e => e.Key));
        // e1 and e2 share parent 42, so only the newer e2 is kept, followed by the series row.
        Assert.Equal(["e2", "s"], HistoryWallModel.Page(rows, 1).Select(e => e.Key));
        // l1 and l2 share channel 7, so the newer l1 is kept. l3 is the newest row, but its "===
        // Sports ===" title marks it as a divider, and it is left out.
        Assert.Equal(["l1"], HistoryWallModel.Page(rows, 2).Select(e => e.Key));
    }

    [Fact]
    public void Resume_takes_the_newer_mark_and_starts_over_when_watched_or_under_a_second()
    {
        var library = new AccountLibrary();
        Channel Episode(int n) => new() { Name = "S1E" + n, Url = $"http://provider.example/series/u/p/{n}.mkv", MediaKind = MediaKind.Episode, SeasonNumber = 1, EpisodeNumber = n };
        var (one, two, three) = (Episode(1), Episode(2), Episode(3));
        ViewingHistory.RecordPosition(library, one, 6000, 10000, T);
        ViewingHistory.RecordPosition(library, two, 9900, 10000, T);
        ProtectedRecent Mark(long position, int minutes) => new("a", "Episode", "", "name:x", "S1E1", "", "", 1, 1, T.AddMinutes(minutes), position, 10000);

        Assert.Equal(6000, VodProgress.Position(library, one, null));
        // The library holds 6000. A mark one minute after T wins with 8000, and a mark one minute
        // before T loses.
        Assert.Equal(8000, VodProgress.Position(library, one, Mark(8000, 1)));
        Assert.Equal(6000, VodProgress.Position(library, one, Mark(8000, -1)));
        // 9600 of 10000 counts as watched, and 900 ms is under a second, so both resume from 0.
        Assert.Equal(0, VodProgress.Position(library, one, Mark(9600, 1)));
        Assert.Equal(0, VodProgress.Position(library, one, Mark(900, 1)));
        Assert.True(VodProgress.Watched(library, two));
        Assert.Equal(0, VodProgress.Position(library, two, null));
        // From episode one, the test expects three rather than two, which counts as watched at
        // 9900 of 10000.
        Assert.Same(three, VodProgress.Next(library, one, [three, two, one]));
        VodProgress.StartOver(library, one);
        Assert.Equal(0, VodProgress.Position(library, one, null));
        // 75000 ms is 1 min 15 s. 3725000 ms is 1 h 2 min 5 s, and the hour appears only when
        // there is one.
        Assert.Equal(("01:15", "1:02:05"), (VodProgress.Clock(75000), VodProgress.Clock(3725000)));
    }
}
