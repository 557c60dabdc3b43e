using System.Text;

namespace PrilaTra.Tests.Catalog;

public class StatusAndReplayTests
{
    static PlaylistStatusRoute Route(string m3u, string server = "", string user = "", string pass = "") =>
        PlaylistStatusRoute.Resolve("acc", null, null, () => LiveLogin.From(m3u, server, user, pass));

    [Fact]
    public async Task An_xtream_account_status_and_expiry_are_read_from_its_player_api()
    {
        using var server = new Loopback("""{"user_info":{"auth":1,"status":"Active","exp_date":"4102444800"}}""");
        using var root = new TempFolder();
        // The login in the playlist address is reused still percent-encoded in the player_api
        // request.
        var route = Route(server.Root + "get.php?username=u%20s&password=p%26w&type=m3u_plus");
        var status = await new PlaylistStatusCache(null, () => root.Path).Check(route, CancellationToken.None);

        Assert.Equal(new PlaylistStatus("Active", DateTimeOffset.Parse("2100-01-01T00:00:00Z")), status);
        // Display gives a colour, an expiry line and a label.
        Assert.Equal(("#3EE57B", "Expires: 2100-01-01", "Active"), status.Display(DateTimeOffset.UtcNow));
        Assert.Equal("/player_api.php?username=u%20s&password=p%26w", server.Requests.Single());
    }

    /// <summary>
    /// Seconds come as a number, as a string, or as milliseconds: 1700000000000 ms equals
    /// 1700000000 s. The state is normalised to title case. An exp_date of "0" or null falls back
    /// to expiration, read day first (03/04/2025 is 3 April), or to expires. Anything unreadable is
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData("""{"user_info":{"status":"Active","exp_date":1700000000}}""", "Active", "2023-11-14T22:13:20")]
    [InlineData("""{"user_info":{"status":"active","exp_date":"1700000000000"}}""", "Active", "2023-11-14T22:13:20")]
    [InlineData("""{"user_info":{"status":"Expired","exp_date":"0","expiration":"03/04/2025"}}""", "Expired", "2025-04-03T00:00:00")]
    [InlineData("""{"user_info":{"status":"Banned","exp_date":null,"expires":"2025-03-04 10:00:00"}}""", "Banned", "2025-03-04T10:00:00")]
    [InlineData("""{"user_info":{"status":"Trial","exp_date":"soon"}}""", "Unknown", null)]
    [InlineData("""{"user_info":"none"}""", "Unknown", null)]
    [InlineData("""{"user_info":""", "Unknown", null)]
    public void Status_and_expiry_are_read_from_every_form_panels_send(string json, string state, string? expiry)
    {
        var status = PlaylistStatus.Parse(json);
        Assert.Equal((state, expiry), (status.State, status.Expiry?.UtcDateTime.ToString("s")));
    }

    [Fact]
    public async Task A_failed_lookup_never_unblocks_an_account_known_to_be_expired()
    {
        var expired = true;
        // The provider first reports Expired, then fails every lookup with a 500.
        using var server = new Loopback(_ => expired ? (200, """{"user_info":{"status":"Expired"}}""") : (500, ""));
        using var root = new TempFolder();
        var route = Route("", server.Root.TrimEnd('/'), "u", "p");
        Assert.Equal("Expired", (await new PlaylistStatusCache(null, () => root.Path).Check(route, CancellationToken.None)).State);

        // A later session reads the saved evidence when the provider fails.
        expired = false;
        var later = new PlaylistStatusCache(null, () => root.Path);
        // A forced check reports the failure as Unknown. An unforced one falls back to the saved
        // Expired.
        Assert.Equal("Unknown", (await later.Check(route, CancellationToken.None, force: true)).State);
        Assert.Equal("Expired", (await later.Check(route, CancellationToken.None)).State);
        // Saved evidence belongs to its route, so a different account finds none.
        Assert.Equal(PlaylistStatus.Unavailable, await later.Check(Route("http://h/other.php?username=u&password=p"), CancellationToken.None));
    }

    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2024-01-10T12:00:00Z");
    static long At(string time) => DateTimeOffset.Parse(time).ToUnixTimeSeconds();
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Catch_up_rows_keep_ended_programmes_of_the_window_newest_first()
    {
        var json = $$"""
            {"epg_listings":[
              {"title":"{{B64("Morning news")}}","start_timestamp":"{{At("2024-01-10T08:00:00Z")}}","stop_timestamp":{{At("2024-01-10T09:00:00Z")}}},
              {"title":"Plain text","start_timestamp":"{{At("2024-01-09T08:00:00Z")}}","stop_timestamp":"{{At("2024-01-09T09:00:00Z")}}"},
              {"title":"{{B64("bell\u0007")}}","start_timestamp":"{{At("2024-01-10T10:00:00Z")}}","stop_timestamp":"{{At("2024-01-10T11:00:00Z")}}"},
              {"title":"{{B64("Twin")}}","start_timestamp":"{{At("2024-01-10T10:00:00Z")}}","stop_timestamp":"{{At("2024-01-10T10:30:00Z")}}"},
              {"title":"{{B64("On air")}}","start_timestamp":"{{At("2024-01-10T11:30:00Z")}}","stop_timestamp":"{{At("2024-01-10T12:30:00Z")}}"},
              {"title":"{{B64("Too old")}}","start_timestamp":"{{At("2024-01-07T08:00:00Z")}}","stop_timestamp":"{{At("2024-01-07T09:00:00Z")}}"},
              {"title":"","start_timestamp":"{{At("2024-01-10T07:00:00Z")}}","stop_timestamp":"{{At("2024-01-10T07:30:00Z")}}"},
              {"title":"{{B64("Backwards")}}","start_timestamp":"{{At("2024-01-10T07:00:00Z")}}","stop_timestamp":"{{At("2024-01-10T06:00:00Z")}}"}
            ]}
            """;
        // Window of two days back from 12:00. The 7 January programme is too old, "On air" has not
        // ended, and a programme with an empty title or a stop before its start is dropped. Text
        // that decodes to a control character stays in its Base64 form, and text that is not
        // Base64 is kept as is. Of the two programmes starting at 10:00, only the one stopping at
        // 11:00 is kept. Order is newest first.
        var slots = ReplaySlot.Read(json, Now, 2);

        Assert.Equal([B64("bell\u0007"), "Morning news", "Plain text"], slots.Select(s => s.Title));
        Assert.Equal(DateTimeOffset.Parse("2024-01-10T11:00:00Z"), slots[0].Stop);
        // epg_listings must be an array.
        Assert.Throws<InvalidDataException>(() => ReplaySlot.Read("""{"epg_listings":{}}""", Now, 2));
    }

    /// <summary>
    /// Start 10:00Z is 1704880800, and 90 minutes later is 1704886200. The offset is 7200 s, two
    /// hours before Now. A template beginning with "?" is appended to the live address. A bare
    /// timeshift path gains minutes/start/stream id .ts. A non-HTTP template yields no address.
    /// </summary>
    [Theory]
    [InlineData("http://a/{utc}/{duration:60}/x", "http://a/1704880800/90/x")]
    [InlineData("http://a/${start:Y-m-d:H-M}?end={utcend}&off={offset}", "http://a/2024-01-10:10-00?end=1704886200&off=7200")]
    [InlineData("?from={start}", "http://prov.test/live/u/p/11.ts?from=1704880800")]
    [InlineData("http://a/timeshift/u/p/", "http://a/timeshift/u/p/90/2024-01-10:10-00/11.ts")]
    [InlineData("rtmp://a/{utc}", null)]
    public void A_catch_up_template_gives_the_address_of_an_ended_programme(string template, string? address)
    {
        var archive = new M3uArchive(template, 2);
        var start = DateTimeOffset.Parse("2024-01-10T10:00:00Z");
        Assert.Equal(address, archive.Address(start, start.AddMinutes(90), Now, "http://prov.test/live/u/p/11.ts"));
        // Three days back is outside the two-day window, so no address.
        Assert.Null(archive.Address(start.AddDays(-3), start.AddDays(-3).AddHours(1), Now, "http://prov.test/live/u/p/11.ts"));
    }
}
