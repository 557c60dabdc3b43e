using System.Net;
using System.Text;
using PrilaTra.Core;

namespace PrilaTra.Tests.Catalog;

public class PlainCatalogTests
{
    const string Template = "http://arch.test/a?from={utc}&dur={duration:60}";
    const string Live = "http://prov.test/live/u/p/11.ts";
    /// <summary>
    /// Alpha is live with a catch-up template and a relative logo. The episode takes its folder
    /// from #EXTGRP and its logo from cover, because tvg-logo is empty.
    /// </summary>
    static readonly string Playlist = $"""
        #EXTM3U
        #EXTINF:-1 tvg-id="a" catchup="default" catchup-source="{Template}" catchup-days="2" logo="img/a.png" group-title="News",Alpha
        {Live}
        #EXTINF:-1 tvg-series-id="555" tvg-logo="" cover="http://img.test/c.jpg",Show S01E02
        #EXTGRP:Drama
        http://prov.test/series/u/p/901.mkv
        """;

    /// <summary>
    /// When no tag is saved, tag! passes null through the non-nullable parameter.
    /// </summary>
    static Task<PlainCatalog.Download> Fetch(string url, bool protectedRoute = false, string? tag = null) =>
        PlainCatalog.Fetch(typeof(PlaylistService), url, CancellationToken.None, protectedRoute, tag!);

    static async Task<List<Channel>> Parse(string text) =>
        (await PlainCatalog.Parse(typeof(PlaylistService), text, CancellationToken.None)).Cast<Channel>().ToList();

    [Fact]
    public async Task Fetches_a_playlist_and_adds_catch_up_templates_series_parents_and_artwork()
    {
        using var server = new Loopback(Playlist);
        var download = await Fetch(server.Root + "pl/list.m3u");
        var rows = download.Rows.Cast<Channel>().ToList();

        Assert.Equal(["Alpha", "Show S01E02"], rows.Select(r => r.Name));
        Assert.Equal(new M3uArchive(Template, 2), M3uArchive.For(rows[0]));
        // A relative logo resolves against the playlist's folder: Root + "pl/list.m3u" gives Root
        // + "pl/img/a.png".
        Assert.Equal(server.Root + "pl/img/a.png", rows[0].Logo);
        Assert.Equal(("555", "Drama", "http://img.test/c.jpg", MediaKind.Series), (rows[1].SeriesId, rows[1].Group, rows[1].Logo, rows[1].MediaKind));
        // The server sends no ETag, so none is kept.
        Assert.Null(download.EntityTag);
    }

    const string Source = $"catchup-source=\"{Template}\"";

    /// <summary>
    /// A second live row with other days, or with no template, leaves neither row with one. A movie
    /// row never takes it, yet doesn't block the live row.
    /// </summary>
    [Theory]
    [InlineData(Source + " catchup-days=2", Source + " catchup-days=2", 2)]
    [InlineData(Source + " catchup-days=2", Source + " catchup-days=3", 0)]
    [InlineData(Source + " catchup-days=2", "", 0)]
    [InlineData(Source + " catchup-days=4000", "", 0)]
    [InlineData("tvg-type=movie " + Source + " catchup-days=2", Source + " catchup-days=2", 1)]
    public async Task A_template_attaches_only_to_live_rows_that_agree_on_it(string first, string second, int attached)
    {
        var rows = await Parse($"#EXTM3U\n#EXTINF:-1 {first},One\n{Live}\n#EXTINF:-1 {second},Two\n{Live}\n");
        Assert.Equal(attached, rows.Count(r => M3uArchive.For(r) != null));
    }

    /// <summary>
    /// A row without a declaration shares the other's parent. Repeating the attribute, disagreeing,
    /// or typing either row as a movie clears it for both. Text inside another attribute's quotes
    /// is not read, and single quotes are accepted.
    /// </summary>
    [Theory]
    [InlineData("tvg-series-id=\"7\"", "", "7")]
    [InlineData("tvg-series-id=\"7\" tvg-series-id=8", "", "")]
    [InlineData("tvg-name=\"x tvg-series-id=9 y\" tvg-series-id='7'", "", "7")]
    [InlineData("tvg-series-id=\"7\"", "tvg-series-id=\"8\"", "")]
    [InlineData("tvg-series-id=\"7\" tvg-type=movie", "tvg-type=movie", "")]
    public async Task A_declared_series_parent_is_taken_only_when_it_is_unambiguous(string first, string second, string parent)
    {
        var rows = await Parse($"#EXTM3U\n#EXTINF:-1 {first},Show S01E01\nhttp://h/s/1.mkv\n#EXTINF:-1 {second},Show S01E02\nhttp://h/s/1.mkv\n");
        Assert.Equal([parent, parent], rows.Select(r => r.SeriesId));
    }

    [Fact]
    public async Task A_saved_entity_tag_lets_an_unchanged_playlist_be_skipped()
    {
        // Any validator is answered with 304, but the ETag echoes "v1" only when "v1" was the one
        // sent.
        using var server = new Loopback(req => req.Headers["If-None-Match"] is null ? (200, Playlist) : (304, ""));
        server.Headers = (req, res) => res.AddHeader("ETag", req.Headers["If-None-Match"] == "\"v1\"" ? "\"v1\"" : "\"v2\"");

        var same = await Fetch(server.Root, tag: "\"v1\"");
        // Null rows mean unchanged, and the sent tag is kept.
        Assert.Equal((null, "\"v1\""), (same.Rows, same.EntityTag));
        // A 304 naming another tag is read again in full, without the validator.
        var moved = await Fetch(server.Root, tag: "\"v0\"");
        Assert.Equal((2, "\"v2\""), (moved.Rows.Cast<object>().Count(), moved.EntityTag));
        // A protected route neither sends nor keeps a tag, and takes no templates.
        var guarded = await Fetch(server.Root, protectedRoute: true, tag: "\"v1\"");
        Assert.Equal((2, null), (guarded.Rows.Cast<object>().Count(), guarded.EntityTag));
        Assert.Null(M3uArchive.For(guarded.Rows.Cast<object>().First()));
    }

    [Fact]
    public async Task A_refused_or_non_http_playlist_fails_as_a_refusal_or_bad_data()
    {
        using var server = new Loopback(_ => (403, "no"));
        // A 403 surfaces as an HttpRequestException that HardRefusal treats as a refusal. A
        // non-HTTP scheme is bad data.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Fetch(server.Root));
        Assert.True(SectionDirectory.HardRefusal(refused));
        await Assert.ThrowsAsync<InvalidDataException>(() => Fetch("ftp://h/list.m3u"));
    }

    [Fact]
    public async Task A_parsed_playlist_survives_its_snapshot_with_templates_and_declared_default_folders()
    {
        // Film keeps its declared "Uncategorized" folder, while Beta, which declares none, gets
        // "".
        var rows = await Parse($"{Playlist}\n#EXTINF:-1 group-title=\"Uncategorized\",Film\nhttp://h/movie/1.mp4\n#EXTINF:-1,Beta\nhttp://h/live/2.ts\n");
        // The seal binds each part to its purpose, as the protected store does.
        byte[] Seal(byte[] data, string purpose) => [.. Encoding.UTF8.GetBytes(purpose), .. data];
        byte[] Unseal(byte[] data, string purpose) => data.AsSpan().StartsWith(Encoding.UTF8.GetBytes(purpose)) ? data[Encoding.UTF8.GetByteCount(purpose)..] : throw new InvalidDataException();
        using var file = new MemoryStream();
        PlainSnapshot.WriteContainer(file, rows, typeof(Channel), Seal, CancellationToken.None);

        var header = PlainSnapshot.ReadHeader(file, Unseal)!;
        var back = PlainSnapshot.ReadAll(file, header, typeof(Channel), Unseal, CancellationToken.None).Cast<Channel>().ToList();
        Assert.Equal(["Alpha", "Show S01E02", "Film", "Beta"], back.Select(r => r.Name));
        Assert.Equal(new M3uArchive(Template, 2), M3uArchive.For(back[0]));
        Assert.Equal(["News", "Drama", "Uncategorized", ""], back.Select(r => LiveMap.GroupOf(r, r.Group)));
        var movies = PlainSnapshot.ReadSection(file, "movies", null, typeof(Channel), Unseal, CancellationToken.None)!;
        Assert.Equal("Film", Assert.Single(movies.Rows.Cast<Channel>()).Name);
        // Passing the previous section back returns that same instance.
        Assert.Same(movies, PlainSnapshot.ReadSection(file, "movies", movies, typeof(Channel), Unseal, CancellationToken.None));
    }

    static readonly Func<string, string, bool> All = (_, _) => true;

    [Fact]
    public async Task Series_rows_are_indexed_into_show_tiles_with_their_episodes()
    {
        var rows = await Parse("""
            #EXTM3U
            #EXTINF:-1 group-title="Drama",Dark S01 E02
            http://h/series/u/p/1.mkv
            #EXTINF:-1 group-title="Drama" tvg-logo="http://img/d.jpg",Dark - 1x03
            http://h/series/u/p/2.mkv
            #EXTINF:-1 group-title="Crime" series-id="77",Other S01E01
            http://h/series/u/p/3.mkv
            #EXTINF:-1 group-title="Crime" series-id="77",Other Name S01E02
            http://h/series/u/p/4.mkv
            #EXTINF:-1 group-title="Hidden",Secret S01E01
            http://h/series/u/p/5.mkv
            #EXTINF:-1 group-title="Movies",Film
            http://h/movie/u/p/6.mp4
            """);
        // "Hidden" is filtered out and the movie row stays out of "series". A show without an id
        // is keyed "name:" + folder + U+001E + name, otherwise "id:" + id. Both "S01 E02" and
        // "1x03" yield season and episode. The tile logo comes from the episode that has one.
        var index = Index.Build(rows, "series", CancellationToken.None, (_, group) => group != "Hidden");

        Assert.Equal(["Drama", "Crime"], index.Groups);
        Assert.Equal([("Dark", "name:Drama\u001EDark", "http://img/d.jpg"), ("Other", "id:77", "")], index.Rows.Select(t => (t.Show, t.SeriesKey, t.Logo)));
        Assert.Equal([(1, 2), (1, 3)], index.Shows["name:Drama\u001EDark"].Select(t => (t.Season, t.Episode)));
        Assert.Equal(2, index.Shows["id:77"].Count);
        // "Other Name" joins id 77 under the first name seen. Folder lookup ignores case.
        Assert.Equal("Other", Assert.Single(index.FolderRows("crime")).Show);
    }

    [Fact]
    public async Task Rows_without_a_folder_take_the_provider_folders_in_the_provider_order()
    {
        var rows = await Parse("#EXTM3U\n#EXTINF:-1 group-title=\"Kids\",Cartoon\nhttp://h/movie/u/p/7.mp4\n#EXTINF:-1,Film\nhttp://h/movie/u/p/6.mp4\n");
        using var root = new TempFolder();
        // Film is listed in provider folders 2 and 1 through category_ids, and Cartoon in 3.
        var api = new SectionDirectory(root.Path, "account", (action, _, _) => Task.FromResult(action == "get_vod_categories"
            ? """[{"category_id":"1","category_name":"Action"},{"category_id":"2","category_name":"Comedy"},{"category_id":"3","category_name":"Kids"}]"""
            : """[{"stream_id":"6","name":"Film","category_ids":[2,1]},{"stream_id":"7","name":"Cartoon","category_id":"3"}]"""));
        var section = await PlainCatalog.IndexFor(rows, "movies", api, All, false, CancellationToken.None, null!);

        Assert.Equal("Playlist · Provider", section.Note);
        // Folders follow the provider order, not playlist order.
        Assert.Equal(["Action", "Comedy", "Kids"], section.Index.Groups);
        // Film appears once per provider folder, while the all-folders view lists each title once.
        Assert.Equal(["Cartoon", "Film", "Film"], section.Index.Rows.Select(t => t.Name));
        Assert.Equal(["Cartoon", "Film"], section.Index.FolderRows("").Select(t => t.Name));
        Assert.Equal("Film", Assert.Single(section.Index.FolderRows("comedy")).Name);
    }

    [Fact]
    public async Task A_failing_provider_leaves_the_playlist_index_but_a_refusal_is_raised()
    {
        var rows = await Parse("#EXTM3U\n#EXTINF:-1,Film\nhttp://h/movie/u/p/6.mp4\n");
        using var root = new TempFolder();
        SectionDirectory Failing(HttpStatusCode code) => new(root.Path, code.ToString(), (_, _, _) => throw new HttpRequestException("no", null, code));

        // A 502 keeps the playlist index and reports the status in the note, but a 403 propagates.
        var section = await PlainCatalog.IndexFor(rows, "movies", Failing(HttpStatusCode.BadGateway), All, false, CancellationToken.None, null!);
        Assert.Equal(("Playlist · folder data unavailable: HTTP 502", "Film"), (section.Note, Assert.Single(section.Index.Rows).Name));
        await Assert.ThrowsAsync<HttpRequestException>(() => PlainCatalog.IndexFor(rows, "movies", Failing(HttpStatusCode.Forbidden), All, false, CancellationToken.None, null!));
    }

    [Fact]
    public async Task Series_episodes_without_a_folder_join_the_one_provider_show_of_their_name()
    {
        // "dark  S01E02" joins Dark despite case and the doubled space. Twin matches two provider
        // shows, so it stays keyed by name with no folder.
        var rows = await Parse("#EXTM3U\n#EXTINF:-1,Dark S01E01\nhttp://h/series/1.mkv\n#EXTINF:-1,dark  S01E02\nhttp://h/series/2.mkv\n#EXTINF:-1,Twin S01E01\nhttp://h/series/3.mkv\n");
        using var root = new TempFolder();
        var api = new SectionDirectory(root.Path, "account", (action, _, _) => Task.FromResult(action == "get_series_categories"
            ? """[{"category_id":"1","category_name":"Thriller"}]"""
            : """[{"series_id":"9","name":"Dark","category_id":"1"},{"series_id":"5","name":"Twin","category_id":"1"},{"series_id":"6","name":"Twin","category_id":"1"}]"""));
        var index = (await PlainCatalog.IndexFor(rows, "series", api, All, false, CancellationToken.None, null!)).Index;

        Assert.Equal([("Dark", "id:9", "Thriller"), ("Twin", "name:\u001ETwin", "")], index.Rows.Select(t => (t.Show, t.SeriesKey, t.Group)));
        Assert.Equal(2, index.Shows["id:9"].Count);
    }

    [Fact]
    public void Results_are_paged_twelve_a_page_with_a_wrapping_strip()
    {
        // Twelve to a page, and zero items still make one page: 13 items give 2.
        Assert.Equal([1, 1, 2], new[] { 0, 12, 13 }.Select(n => CatalogQuery.Pages(n)));
        // Wrap(-1, 3) is 2 and Wrap(3, 3) is 0.
        Assert.Equal([2, 0], new[] { -1, 3 }.Select(n => CatalogQuery.Wrap(n, 3)));
        Assert.Equal([0, 1, 2], CatalogQuery.Strip(1, 3));
        // With six pages the strip around page 0 wraps back to 4 and 5. With three it is just the
        // pages in order.
        Assert.Equal([4, 5, 0, 1], CatalogQuery.Strip(0, 6));
    }

    /// <summary>
    /// Genres are separated by U+001F, match any one of them, and ignore case. Year 2001 leaves
    /// Alpha, and threshold 7 keeps ratings of at least 7 (9, 8, 7.5). Unrated titles sort after
    /// rated ones, and undated ones after dated ones. "N/A" matches no genre.
    /// </summary>
    [Theory]
    [InlineData("", 0, false, false, 0, "Default", "Provider", "Alpha,Beta,Gamma,Delta,Epsilon")]
    [InlineData("comedy\u001fDRAMA", 0, false, false, 0, "Default", "Rating", "Beta,Alpha,Delta")]
    [InlineData("", 2001, false, false, 0, "Default", "Provider", "Alpha")]
    [InlineData("", 0, true, true, 0, "Default", "Provider", "Gamma")]
    [InlineData("", 0, false, false, 7, "Z–A", "Provider", "Gamma,Beta,Alpha")]
    [InlineData("", 0, false, false, 0, "Rating", "Provider", "Beta,Gamma,Alpha,Epsilon,Delta")]
    [InlineData("", 0, false, false, 0, "Default", "Newest", "Delta,Beta,Alpha,Gamma,Epsilon")]
    [InlineData("", 0, false, false, 0, "Oldest", "Provider", "Beta,Delta,Alpha,Gamma,Epsilon")]
    public async Task Folder_titles_are_filtered_by_their_facts_and_sorted(string genre, int year, bool logo, bool catchup, int threshold, string sort, string order, string expected)
    {
        var rows = await Parse("""
            #EXTM3U
            #EXTINF:-1 genre="Drama, Comedy" rating="7.5" year="2001",Alpha
            http://h/movie/1.mp4
            #EXTINF:-1 genre="Drama" rating="9",Beta
            http://h/movie/2.mp4
            #EXTINF:-1 genre="Horror" rating="8" tvg-logo="http://i/g.jpg" catchup-days="2",Gamma
            http://h/movie/3.mp4
            #EXTINF:-1 genre="Comedy",Delta
            http://h/movie/4.mp4
            #EXTINF:-1 genre="N/A" rating="6",Epsilon
            http://h/movie/5.mp4
            """);
        // Only Beta (100) and Delta (200) carry an added time, so Newest gives Delta, Beta and
        // Oldest gives Beta, Delta, each followed by the undated titles in provider order.
        rows[1].AddedAt = DateTimeOffset.FromUnixTimeSeconds(100);
        rows[3].AddedAt = DateTimeOffset.FromUnixTimeSeconds(200);
        var tiles = Index.Build(rows, "movies", CancellationToken.None, All).FolderRows("");
        var rule = new CatalogRule(genre, year, logo, catchup, true, sort, threshold);

        Assert.Equal(expected, string.Join(",", CatalogQuery.Apply(tiles, "", rule, order, "movies", false, CancellationToken.None).Select(t => t.Name)));
    }
}
