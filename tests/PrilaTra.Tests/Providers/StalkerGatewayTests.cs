/*
 * Runs StalkerGateway against a loopback Stalker portal and checks that it serves that portal as
 * an Xtream-style catalog and stream redirector. Portal builds the fake portal: it logs each call
 * into a shared list as action, bearer and cookie, and lets a test override the reply for chosen
 * actions. The tests read through gateway.Read, through SectionDirectory, or with plain HTTP and
 * TCP clients aimed at gateway.Login.Server. They cover the handshake-then-profile login, a single
 * new handshake after a refused token, paging when a channel list falls short of its total,
 * numeric ids for movies and episodes, and which raw requests the gateway's listener answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;
using PrilaTra.Core;

namespace PrilaTra.Tests.Providers;

public class StalkerGatewayTests
{
    const string Mac = "00:1a:79:aa:bb:cc";
    /// <summary>
    /// Two channels; the second has no tv_genre_id or logo. The paging test reuses this array as a
    /// repeated page.
    /// </summary>
    const string Channels = """[{"id":"10","title":"World News","tv_genre_id":"3","logo":"http://img.local/10.png","cmd":"ffrt http://tv.local/ch/10"},{"id":"11","title":"Sport","cmd":"ffrt http://tv.local/ch/11"}]""";

    // A Stalker portal as the gateway reads it; each call is noted as "action bearer cookie".
    static Loopback Portal(List<string> seen, Func<string, string, string?>? other = null) => new(r =>
    {
        // The override gets the bearer joined to page p with "|", so a test can key on the token
        // ("Bearer T1") or the page ("|2").
        var q = HttpUtility.ParseQueryString(r.Url!.Query);
        var bearer = r.Headers["Authorization"] ?? "";
        lock (seen) seen.Add($"{q["action"]} {bearer} {r.Headers["Cookie"]}");
        // A null from the override falls back to the default replies below.
        var js = other?.Invoke(q["action"]!, bearer + "|" + q["p"]) ?? q["action"] switch
        {
            "handshake" => """{"token":"T1"}""",
            "get_profile" => """{"id":"7"}""",
            "get_genres" => """[{"id":"3","title":"News"}]""",
            "get_all_channels" => """{"total_items":2,"data":""" + Channels + "}",
            "create_link" => "{\"cmd\":\"ffrt http://tv.local/play?c=" + Uri.EscapeDataString(q["cmd"]!) + "\"}",
            _ => null
        };
        // Both "refused" and unknown actions give 500 with an empty body; any other reply is
        // wrapped in the {"js":...} envelope.
        return js is null or "refused" ? (500, "") : (200, "{\"js\":" + js + "}");
    });

    [Fact]
    public async Task A_portal_is_read_as_an_xtream_catalog_and_its_streams_redirect_to_portal_links()
    {
        var seen = new List<string>();
        using var portal = Portal(seen);
        using var root = new TempFolder();
        using var gateway = new StalkerGateway(portal.Root + "c/", Mac);
        // The directory reads its catalog through gateway.Read, so the folders and titles below
        // come from the portal's genre and channel actions.
        var directory = new SectionDirectory(root.Path, "stalker\nportal", gateway.Read);

        // A genre's id and title become the folder's id and name.
        Assert.Equal([new ProviderFolder("3", "News")], await directory.Folders("live", false, CancellationToken.None));
        var titles = await directory.Titles("live", CancellationToken.None);
        Assert.Equal(["World News", "Sport"], titles.Select(t => t.Name));
        // A channel sits in the genre the portal files it under, with its own logo.
        Assert.Equal(("3", "http://img.local/10.png"), (titles[0].Category, titles[0].Art));
        // The handshake carries no bearer yet, hence the double space, and its cookie holds the
        // MAC upper-cased and percent-escaped, plus language and timezone.
        Assert.Equal("handshake  mac=00%3A1A%3A79%3AAA%3ABB%3ACC; stb_lang=en; timezone=Europe/London", seen[0]);
        // The token from the handshake is sent as a bearer from the next call on.
        Assert.StartsWith("get_profile Bearer T1 ", seen[1]);
        // The gateway was given the address with a trailing c/ folder, yet every request goes to
        // /portal.php at the host root.
        Assert.All(portal.Requests, u => Assert.StartsWith("/portal.php?type=", u));

        // Native gives a Channel whose Url points at the gateway, not at the portal.
        var row = (Channel)SectionDirectory.Native(typeof(Channel), titles[0], "live", "News", gateway.Login);
        // Redirects are off, so the 302 itself can be inspected.
        using var player = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var reply = await player.GetAsync(row.Url);
        Assert.Equal(HttpStatusCode.Found, reply.StatusCode);
        // The target is create_link's cmd without its "ffrt " prefix; its query holds the
        // channel's own cmd, escaped.
        Assert.Equal("http://tv.local/play?c=ffrt%20http%3A%2F%2Ftv.local%2Fch%2F10", reply.Headers.Location!.AbsoluteUri);
        // Playing reused the catalog session's token: one handshake in the whole test.
        Assert.Single(seen, s => s.StartsWith("handshake"));
    }

    [Fact]
    public async Task A_refused_token_is_replaced_by_one_new_handshake_and_the_call_retried()
    {
        var seen = new List<string>();
        // Counts handshakes, so the first token is T1 and the second T2.
        var shakes = 0;
        using var portal = Portal(seen, (action, call) => action switch
        {
            "handshake" => $$"""{"token":"T{{++shakes}}"}""",
            "get_genres" when call.StartsWith("Bearer T1") => "refused",
            _ => null
        });
        using var gateway = new StalkerGateway(portal.Root, Mac);

        // The Xtream action get_live_categories is answered from get_genres, with title renamed to
        // name.
        Assert.Equal("""[{"id":"3","name":"News"}]""", await gateway.Read("get_live_categories", null!, CancellationToken.None));
        // Each entry is cut at " mac=" to drop the cookie. The refused call costs one new
        // handshake and profile and one retry, and no more.
        Assert.Equal(["handshake", "get_profile Bearer T1", "get_genres Bearer T1", "handshake", "get_profile Bearer T2", "get_genres Bearer T2"],
            seen.Select(s => s[..s.IndexOf(" mac=")].TrimEnd()));
    }

    [Fact]
    public async Task A_channel_list_short_of_its_total_is_read_again_page_by_page()
    {
        var seen = new List<string>();
        using var portal = Portal(seen, (action, call) => action switch
        {
            "get_all_channels" => """{"total_items":3,"data":""" + Channels + "}",
            // The portal ignores page 1 and repeats page 0, then sends the rest.
            "get_ordered_list" => """{"total_items":3,"data":""" + (call.EndsWith("|2") ? """[{"id":"12","title":"Kids","cmd":"c"}]""" : Channels) + "}",
            _ => null
        });
        using var gateway = new StalkerGateway(portal.Root, Mac);

        var text = await gateway.Read("get_live_streams", null!, CancellationToken.None);
        // Ids pass through StalkerPortal.Numeric; the repeated page adds no duplicates, leaving
        // 10, 11, 12 in order.
        Assert.Equal(new[] { "10", "11", "12" }.Select(id => StalkerPortal.Numeric("live", id)), JsonDocument.Parse(text).RootElement.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
        // Page 2 is still asked for after page 1 brought nothing new.
        Assert.Contains(portal.Requests, u => u.Contains("action=get_ordered_list&JsHttpRequest=1-xml&genre=*&p=2"));
    }

    [Fact]
    public async Task Movies_and_a_shows_episodes_are_listed_under_numeric_ids_and_play_through_vod_links()
    {
        // Episodes answer only when the show's own portal id is asked for; links only for vod.
        using var portal = new Loopback(r =>
        {
            var q = HttpUtility.ParseQueryString(r.Url!.Query);
            // Handshake and profile answer for any type; episodes only for movie_id "shows/9";
            // create_link only for type vod.
            var js = (q["type"], q["action"]) switch
            {
                (_, "handshake") => """{"token":"T1"}""",
                (_, "get_profile") => """{"id":"7"}""",
                ("movie", _) => """{"total_items":2,"data":[{"id":"501","title":"Film","screenshot_uri":"","rating_imdb":"7.1","cmd":"/media/501.mpg"},{"id":"502","title":"Other","screenshot_uri":"img/502.jpg","rating_imdb":{"kinopoisk":"6.5"},"cmd":"/media/502.mpg"}]}""",
                ("series", _) => """{"total_items":1,"data":[{"id":"shows/9","name":"Show","cover":"c/9.jpg"}]}""",
                ("episode", _) => q["movie_id"] != "shows/9" ? """{"total_items":0,"data":[]}""" : """{"total_items":1,"data":[{"id":"http://vod.local/ep?f=1","title":"Show S02E03","cmd":"/media/ep1.mpg"}]}""",
                ("vod", "create_link") => "{\"cmd\":\"ffrt http://vod.local/play?c=" + Uri.EscapeDataString(q["cmd"]!) + "\"}",
                _ => null
            };
            return js is null ? (500, "") : (200, "{\"js\":" + js + "}");
        });
        using var gateway = new StalkerGateway(portal.Root, Mac);
        using var player = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        async Task<string?> Play(string kind, string id)
        {
            // Builds an Xtream-style stream address on the gateway, kind/portal/password/id.mp4,
            // and returns the redirect target, or null without one.
            using var reply = await player.GetAsync(new Uri(gateway.Login.Server, $"{kind}/portal/{gateway.Login.Pass}/{id}.mp4"));
            return reply.Headers.Location?.AbsoluteUri;
        }

        var movies = JsonDocument.Parse(await gateway.Read("get_vod_streams", null!, CancellationToken.None)).RootElement;
        Assert.Equal(new[] { "501", "502" }.Select(id => StalkerPortal.Numeric("movie", id)), movies.EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        // An empty poster stays empty and a relative one is read from the portal's folder.
        Assert.Equal(["", portal.Root + "img/502.jpg"], movies.EnumerateArray().Select(m => m.GetProperty("stream_icon").GetString()));
        // A movie plays through the vod create_link with its cmd "/media/502.mpg", escaped into
        // the query.
        Assert.Equal("http://vod.local/play?c=%2Fmedia%2F502.mpg", await Play("movie", movies[1].GetProperty("id").GetString()!));

        var show = JsonDocument.Parse(await gateway.Read("get_series", null!, CancellationToken.None)).RootElement[0];
        // A relative cover resolves against the portal root, like the relative poster above.
        Assert.Equal(portal.Root + "c/9.jpg", show.GetProperty("cover").GetString());
        var info = JsonDocument.Parse(await gateway.Read("get_series_info", show.GetProperty("series_id").GetString()!, CancellationToken.None)).RootElement;
        // Episodes are grouped by season key "2", and episode_num 3 matches the "S02E03" in the
        // title.
        var episode = Assert.Single(info.GetProperty("episodes").GetProperty("2").EnumerateArray());
        Assert.Equal(("Show S02E03", 3), (episode.GetProperty("title").GetString(), episode.GetProperty("episode_num").GetInt32()));
        Assert.Equal("http://vod.local/play?c=%2Fmedia%2Fep1.mpg", await Play("series", episode.GetProperty("id").GetString()!));
    }

    /// <summary>
    /// A 200 needs GET or HEAD, the gateway's own Host and its secret; get_epg with all three comes
    /// back as 502.
    /// </summary>
    [Theory]
    [InlineData("GET /player_api.php?username=portal&password={secret}&action=get_live_categories", true, "HTTP/1.1 200 OK")]
    [InlineData("HEAD /player_api.php?username=portal&password={secret}&action=get_live_categories", true, "HTTP/1.1 200 OK")]
    [InlineData("GET /player_api.php?username=portal&password={secret}&action=get_live_categories", false, "")]
    [InlineData("GET /player_api.php?username=portal&password=guess&action=get_live_categories", true, "")]
    [InlineData("POST /player_api.php?username=portal&password={secret}&action=get_live_categories", true, "")]
    [InlineData("GET /live/portal/guess/10.ts", true, "")]
    [InlineData("GET /live/portal/{secret}/1e3.ts", true, "")]
    [InlineData("GET /player_api.php?username=portal&password={secret}&action=get_epg", true, "HTTP/1.1 502 Bad Gateway")]
    public async Task The_gateway_answers_only_its_own_host_and_secret(string request, bool ownHost, string status)
    {
        using var portal = Portal([]);
        using var gateway = new StalkerGateway(portal.Root, Mac);
        // The Host header is either the gateway's own authority or a foreign name.
        var host = ownHost ? gateway.Login.Server.Authority : "attacker.test";

        // Raw TCP lets the test choose the method and Host header freely.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, gateway.Login.Server.Port);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Replace("{secret}", gateway.Login.Pass) + $" HTTP/1.1\r\nHost: {host}\r\n\r\n"));
        var reply = await new StreamReader(stream).ReadToEndAsync();

        Assert.StartsWith(status, reply);
        // A HEAD reply ends after the headers; its Content-Length of 26 is the byte length of the
        // GET body [{"id":"3","name":"News"}].
        if (request.StartsWith("HEAD")) Assert.EndsWith("Content-Length: 26\r\n\r\n", reply);
        else if (status.Contains("200")) Assert.EndsWith("\r\n\r\n[{\"id\":\"3\",\"name\":\"News\"}]", reply);
    }
}
