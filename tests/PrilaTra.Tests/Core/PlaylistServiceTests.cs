using PrilaTra.Core;

namespace PrilaTra.Tests.Core;

public class PlaylistServiceTests
{
    /// <summary>
    /// The rows cover a live entry with catchup attributes and a comma inside a quoted group-title,
    /// a movie, an episode-style title, an rtmp entry and one with a positive duration.
    /// </summary>
    const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-id="news.1" tvg-logo="http://img/n.png" group-title="News, World" catchup="xc" catchup-days="3",World News
        http://provider.test/live/u/p/1234.ts
        #EXTINF:-1 group-title="Movies",Some Film
        http://provider.test/stream/77
        #EXTINF:-1 group-title="Drama",Show S02E05
        http://provider.test/stream/78
        #EXTINF:-1,Local file
        rtmp://provider.test/skip
        #EXTINF:5400,Long Feature
        http://provider.test/stream/79
        """;

    [Fact]
    public async Task Loads_an_m3u_playlist_over_http_and_sorts_live_movies_and_series()
    {
        using var server = new Loopback(Playlist);
        var rows = await new PlaylistService().LoadM3uAsync(server.Root + "list.m3u", CancellationToken.None);

        // The rtmp entry yields no row. The four http entries come back in file order.
        Assert.Equal(["World News", "Some Film", "Show S02E05", "Long Feature"], rows.Select(r => r.Name));
        Assert.Equal([MediaKind.Live, MediaKind.Movie, MediaKind.Series, MediaKind.Movie], rows.Select(r => r.MediaKind));
        var live = rows[0];
        Assert.Equal(("News, World", "news.1", "http://img/n.png"), (live.Group, live.EpgId, live.Logo));
        // catchup="xc" maps to XtreamTimeshift. The archive stream id is the last segment of the
        // /live/ address without its extension, so 1234.ts gives "1234".
        Assert.Equal((CatchupMode.XtreamTimeshift, 3, "1234"), (live.CatchupMode, live.ArchiveDays, live.ArchiveStreamId));
        Assert.Equal((2, 5), (rows[2].SeasonNumber, rows[2].EpisodeNumber));
        // The row id is 16 characters long and is a prefix of the full identity from
        // ItemIdentity.For.
        Assert.Equal(16, live.Id.Length);
        Assert.StartsWith(live.Id, ItemIdentity.For(live));
    }

    [Fact]
    public async Task A_live_address_stays_live_even_with_an_episode_title()
    {
        // A /live/ address keeps a row live despite an SxxEyy title. Only an explicit tvg-type
        // changes the kind.
        var rows = await Parse("#EXTM3U\n#EXTINF:-1,Match S01E01\nhttp://h/live/a/b/1.ts\n#EXTINF:-1 tvg-type=\"movie\",Match\nhttp://h/live/a/b/2.ts\n");
        Assert.Equal([MediaKind.Live, MediaKind.Movie], rows.Select(r => r.MediaKind));
    }

    /// <summary>
    /// The cases are a missing #EXTM3U header, two #EXTINF lines in a row, an address with no
    /// #EXTINF before it, and an #EXTINF with no address after it. Any one of them rejects the
    /// whole file rather than one row.
    /// </summary>
    [Theory]
    [InlineData("#EXTINF:-1,No header\nhttp://h/1\n")]
    [InlineData("#EXTM3U\n#EXTINF:-1,First\n#EXTINF:-1,Second\nhttp://h/2\n")]
    [InlineData("#EXTM3U\nhttp://h/orphan\n")]
    [InlineData("#EXTM3U\n#EXTINF:-1,Dangling\n")]
    public async Task Broken_playlists_are_refused_as_a_whole(string text)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Parse(text));
    }

    [Fact]
    public async Task A_failing_or_non_http_playlist_address_is_refused()
    {
        using var server = new Loopback(_ => (404, "gone"));
        // A 404 surfaces as HttpRequestException. A non-http scheme and an address carrying user
        // info are refused as InvalidDataException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new PlaylistService().LoadM3uAsync(server.Root, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => new PlaylistService().LoadM3uAsync("ftp://h/list.m3u", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => new PlaylistService().LoadM3uAsync("http://user:pw@127.0.0.1:1/", CancellationToken.None));
    }

    [Fact]
    public async Task Xtream_series_episodes_are_read_deduplicated_and_ordered()
    {
        // Season 2 is listed before season 1, episode 11 appears twice, "x9" is not numeric and
        // "bad ext" contains a space.
        const string reply = """
            {"info":{"name":"Show","cover":"http://img/c.png","plot":"About"},
             "episodes":{"2":[{"id":"21","episode_num":"1","container_extension":"mkv"}],
                         "1":[{"id":"12","episode_num":"2","title":"Second"},{"id":"11","episode_num":"1","container_extension":"bad ext"},
                              {"id":"11","episode_num":"1","container_extension":"bad ext"},{"id":"x9","episode_num":"3"}]}}
            """;
        using var server = new Loopback(reply);
        var account = new AccountSettings { ServerUrl = server.Root.TrimEnd('/'), Username = "u s", Password = "p" };
        var rows = await new PlaylistService().FetchSeriesEpisodesAsync(account, "42", CancellationToken.None);

        // Seasons are ordered by number and the repeated episode yields one row. The row for x9 is
        // dropped. Untitled episodes are named from the series as "Show Sxx Eyy".
        Assert.Equal(["Show S01 E01", "Second", "Show S02 E01"], rows.Select(r => r.Name));
        // The username is percent-encoded in the path, and an unusable extension falls back to
        // mp4.
        Assert.Equal(server.Root + "series/u%20s/p/11.mp4", rows[0].Url);
        Assert.EndsWith("/21.mkv", rows[2].Url);
        Assert.All(rows, r => Assert.Equal(("42", MediaKind.Series, "http://img/c.png", "About"), (r.SeriesId, r.MediaKind, r.Logo, r.Description)));
        Assert.Contains("action=get_series_info&series_id=42", server.Requests.Single());
        // A series id containing a slash is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PlaylistService().FetchSeriesEpisodesAsync(account, "4/2", CancellationToken.None));
    }

    static Task<List<Channel>> Parse(string text) =>
        PlaylistService.ParseCatalogAsync(new StringReader(text), null!, null!, CancellationToken.None);
}
