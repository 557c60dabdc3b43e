/*
 * Exercises the match and box-office feeds through FeedStore.Fetch, Metadata.FetchHttp,
 * Metadata.Route and MatchGuide against a local Loopback server that replays fixed JSON. Fetch is
 * handed a delegate that calls FetchHttp, saves what it gets under a temporary folder, and serves
 * later calls from that copy, which the tests confirm by counting server requests. Other checks
 * cover how raw JSON becomes Listing rows, the refusal of oversized or wrongly shaped replies, and
 * the Monday-to-Sunday week each route asks for.
 */
namespace PrilaTra.Tests.Search;

/// <summary>The match guide and box-office charts: fetched listings, their saved copies and the week they cover.</summary>
public class CatalogFeedTests
{
    /// <summary>
    /// Four fixtures on one UTC day: a finished PL match with a score and an https crest, an
    /// in-play PL match with null scores and an http crest, a DED match, and a PL entry with a
    /// blank home team and no status, which is expected to be dropped since the saved batch holds
    /// three rows.
    /// </summary>
    const string Matches = """
        {"matches":[
         {"utcDate":"2025-03-08T10:30:00Z","status":"FINISHED","homeTeam":{"name":"Arsenal"},"awayTeam":{"name":"Chelsea"},
          "score":{"fullTime":{"home":2,"away":1}},"area":{"name":"England"},
          "competition":{"code":"PL","name":"Premier League","emblem":"https://crests.example/pl.png"}},
         {"utcDate":"2025-03-08T10:00:00Z","status":"IN_PLAY","homeTeam":{"name":"Everton"},"awayTeam":{"name":"Fulham"},
          "score":{"fullTime":{"home":null,"away":null}},"competition":{"code":"PL","name":"Premier League","emblem":"http://crests.example/pl.png"}},
         {"utcDate":"2025-03-08T10:15:00Z","status":"TIMED","homeTeam":{"name":"Ajax"},"awayTeam":{"name":"PSV"},"competition":{"code":"DED"}},
         {"utcDate":"2025-03-08T10:45:00Z","homeTeam":{"name":""},"awayTeam":{"name":"Nobody"},"competition":{"code":"PL"}}
        ]}
        """;

    /// <summary>
    /// Converts a UTC instant to the machine's zone before formatting, so the expectations hold in
    /// any time zone; at UTC+1, 10:00Z formats as "11:00".
    /// </summary>
    static string Local(string utc, string format) =>
        DateTimeOffset.Parse(utc, System.Globalization.CultureInfo.InvariantCulture).ToLocalTime().ToString(format);

    [Fact]
    public async Task The_match_guide_lists_a_days_fixtures_per_competition_and_keeps_the_week_for_the_day()
    {
        using var server = new Loopback(Matches);
        using var folder = new TempFolder();
        using var http = new HttpClient();
        // Each call reaches the loopback server, so server.Requests counts real fetches.
        Task<List<Listing>> Get(CancellationToken t) => Metadata.FetchHttp(http, new Uri(server.Root + "football"), "matchday", "this", t);

        var batch = await FeedStore.Fetch(folder.Path, "matchday", "this", DateTime.Today, false, Get, CancellationToken.None);
        // The guide selects by local day, so the day is taken from the local date of the 10:00Z
        // kickoff.
        var day = DateTime.Parse(Local("2025-03-08T10:00:00Z", "yyyy-MM-dd"), System.Globalization.CultureInfo.InvariantCulture);
        var rows = MatchGuide.Select(batch.Rows, "PL", day).ToList();
        // Rows come in kickoff order, so Everton at 10:00 precedes Arsenal at 10:30 even though
        // the feed lists Arsenal first; a finished match shows its score and an in-play one shows
        // "vs".
        Assert.Equal(["Everton   vs   Fulham", "Arsenal   2 : 1   Chelsea"], rows.Select(r => r.Title));
        // The detail is the local kickoff time followed by the status with its underscore turned
        // into a space.
        Assert.Equal(Local("2025-03-08T10:00:00Z", "HH:mm") + "   IN PLAY", rows[0].Detail);
        // Only an https crest is kept.
        Assert.Equal(["", "https://crests.example/pl.png"], rows.Select(r => r.Crest));
        // Country comes from area.name, which only the Arsenal fixture carries.
        Assert.Equal("England", rows[1].Country);

        // The week's copy is saved under its Monday and serves the rest of the day.
        Assert.True(File.Exists(Path.Combine(folder.Path, "galreto-feeds", $"matches-v2-{MatchGuide.Monday(DateTime.Today):yyyyMMdd}.json")));
        // A second unforced fetch on the same day reads the saved copy instead of the server.
        Assert.True((await FeedStore.Fetch(folder.Path, "matchday", "this", DateTime.Today, false, Get, CancellationToken.None)).FromCache);
        Assert.Single(server.Requests);
        // A forced refresh that fails falls back to the saved copy, marked offline.
        var offline = await FeedStore.Fetch(folder.Path, "matchday", "this", DateTime.Today, true,
            _ => Task.FromException<List<Listing>>(new HttpRequestException()), CancellationToken.None);
        // The delegate throws, yet the three saved rows are still returned.
        Assert.True(offline.Offline);
        Assert.Equal(3, offline.Rows.Count);
    }

    [Fact]
    public async Task A_box_office_chart_publishes_movies_and_shows_only_with_safe_artwork()
    {
        // The person entry is expected to be skipped, leaving one movie and one show.
        using var server = new Loopback("""
            {"results":[
             {"media_type":"movie","title":"Dune","release_date":"2024-02-27","vote_average":8.46,"id":693134,
              "overview":"Spice","poster_path":"/dune.jpg","backdrop_path":"/a/b.jpg"},
             {"media_type":"person","name":"Someone","id":5},
             {"media_type":"tv","name":"Shogun","first_air_date":"2024-02-27","vote_average":0,"poster_path":"shogun.jpg"}
            ]}
            """);
        using var folder = new TempFolder();
        using var http = new HttpClient();
        Task<List<Listing>> Get(CancellationToken t) => Metadata.FetchHttp(http, new Uri(server.Root + "tmdb"), "boxoffice", "trending", t);

        var rows = (await FeedStore.Fetch(folder.Path, "boxoffice", "trending", DateTime.Today, false, Get, CancellationToken.None)).Rows;
        // The year is cut from release_date, 8.46 is rounded to 8.5, and the relative poster path
        // becomes a full w500 image URL.
        Assert.Equal(new Listing("Dune", "2024  ·  ★ 8.5", "Spice", "https://image.tmdb.org/t/p/w500/dune.jpg", "", "", "movie", 693134), rows[0]);
        // A zero vote average shows no star, a poster path without a leading slash yields no
        // image, and a missing id becomes 0.
        Assert.Equal(new Listing("Shogun", "2024", "", "", "", "", "tv", 0), rows[1]);
        Assert.Equal(2, rows.Count);
        // A chart stays fresh for 30 minutes.
        Assert.True((await FeedStore.Fetch(folder.Path, "boxoffice", "trending", DateTime.Today, false, Get, CancellationToken.None)).FromCache);
    }

    [Fact]
    public async Task Oversized_or_shapeless_replies_and_unknown_charts_are_refused()
    {
        using var http = new HttpClient();
        // A reply of just over 2 MiB must be refused with InvalidDataException.
        using (var big = new Loopback("{\"matches\":[\"" + new string('x', 2 * 1024 * 1024) + "\"]}"))
            await Assert.ThrowsAsync<InvalidDataException>(() => Metadata.FetchHttp(http, new Uri(big.Root), "matchday", "this", CancellationToken.None));
        // "results" is an object here, not an array.
        using (var odd = new Loopback("""{"results":{}}"""))
            await Assert.ThrowsAsync<InvalidDataException>(() => Metadata.FetchHttp(http, new Uri(odd.Root), "boxoffice", "top", CancellationToken.None));
        // The unknown chart must fail with ArgumentException before the delegate runs; calling it
        // would throw a different exception and fail the assert.
        await Assert.ThrowsAsync<ArgumentException>(() => FeedStore.Fetch(Path.GetTempPath(), "boxoffice", "nonsense", DateTime.Today, false,
            _ => throw new InvalidOperationException("no fetch for an unknown chart"), CancellationToken.None));
    }

    /// <summary>
    /// 2025-03-05 is a Wednesday, so "last" is the week of 24 February; a Sunday still belongs to
    /// the week that began on the Monday before it; an unknown box-office tab routes to the
    /// URL-encoded popular-movies path.
    /// </summary>
    [Theory]
    [InlineData("matchday", "last", "2025-03-05", "football?dateFrom=2025-02-24&dateTo=2025-03-02")]
    [InlineData("matchday", "this", "2025-03-09", "football?dateFrom=2025-03-03&dateTo=2025-03-09")]
    [InlineData("matchday", "next", "2025-03-03", "football?dateFrom=2025-03-10&dateTo=2025-03-16")]
    [InlineData("boxoffice", "nonsense", "2025-03-03", "tmdb?path=%2Fmovie%2Fpopular%3Flanguage%3Den-US%26page%3D1")]
    public void Listings_are_asked_for_the_requested_monday_to_sunday_week(string page, string tab, string day, string query) =>
        Assert.EndsWith("/v1/metadata/" + query, Metadata.Route(page, tab, DateTime.Parse(day, System.Globalization.CultureInfo.InvariantCulture)).AbsoluteUri);
}
