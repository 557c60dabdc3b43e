/*
 * Covers Xtream-style logins and directories. LiveLogin.From reads a login from an export address
 * or from server and credentials. SectionDirectory.Direct queries player_api.php for folders and
 * titles, and SectionDirectory.Native turns a title into a playable Channel. LiveDirectory.Read
 * fetches JSON listings, which LiveMap.Parse uses to place relay channels into folders.
 */
using System.Net;
using System.Web;
using PrilaTra.Core;

namespace PrilaTra.Tests.Providers;

public class XtreamLoginTests
{
    [Fact]
    public async Task An_export_address_logs_in_to_the_player_api_and_reads_folders_and_streams()
    {
        // Categories answer get_live_categories and one stream answers every other action.
        // Category 5 appears twice, once as a string and once as a number.
        using var server = new Loopback(r => (200, HttpUtility.ParseQueryString(r.Url!.Query)["action"] switch
        {
            "get_live_categories" => """[{"category_id":"5","category_name":"News"},{"category_id":5,"category_name":"Again"}]""",
            _ => """[{"stream_id":12,"name":"BBC","category_id":"5","container_extension":"ts","tv_archive":"1","tv_archive_duration":"3"}]"""
        }));
        using var root = new TempFolder();
        // The credentials stay percent-encoded from the export into every API path and the stream
        // address.
        var login = LiveLogin.From(server.Root + "get.php?username=a%20b&password=p%26q&type=m3u_plus&output=ts", "", "", "")!;
        var directory = SectionDirectory.Direct(root.Path, "account", login, null, _ => Task.CompletedTask, CancellationToken.None);

        // The first row for id 5 wins and "Again" is dropped, whether the id is a string or a
        // number.
        Assert.Equal([new ProviderFolder("5", "News")], await directory.Folders("live", false, CancellationToken.None));
        var title = Assert.Single(await directory.Titles("live", "5", CancellationToken.None));
        Assert.Equal(["/player_api.php?username=a%20b&password=p%26q&action=get_live_categories",
            "/player_api.php?username=a%20b&password=p%26q&action=get_live_streams&category_id=5"], server.Requests);

        var row = (Channel)SectionDirectory.Native(typeof(Channel), title, "live", "News", login);
        // tv_archive "1" with duration "3" gives Xtream timeshift catch-up over 3 days.
        Assert.Equal((server.Root + "live/a%20b/p%26q/12.ts", CatchupMode.XtreamTimeshift, 3), (row.Url, row.CatchupMode, row.ArchiveDays));
    }

    [Theory]
    [InlineData("http://h:8080/sub/get.php?username=a%20b&password=p&type=m3u", "", "", "", "http://h:8080/sub/|a b|p")]
    [InlineData("http://h/list.php?username=u&password=p", "", "", "", null)]
    [InlineData("http://h/get.php?username=u", "", "", "", null)]
    [InlineData("", " h:8080 ", "u", "p", "http://h:8080/|u|p")]
    [InlineData("", "https://h/x//", "u", "p", "https://h/x/|u|p")]
    [InlineData("", "http://u:p@h", "u", "p", null)]
    [InlineData("", "ftp://h", "u", "p", null)]
    [InlineData("", "http://h/?a=1", "u", "p", null)]
    [InlineData("", "http://h", "u", "", null)]
    public void A_login_is_read_from_an_export_or_from_server_and_credentials(string m3u, string server, string user, string pass, string? expected)
    {
        var login = LiveLogin.From(m3u, server, user, pass);
        // An export must be get.php carrying both username and password. A bare server is trimmed,
        // given http and ends in one slash. A server with user info, a non-http scheme or a query
        // is refused, and so is an empty password.
        Assert.Equal(expected, login == null ? null : $"{login.Server.AbsoluteUri}|{login.User}|{login.Pass}");
    }

    [Theory]
    [InlineData("http://h/get.php?username=u&password=p&type=m3u_plus&output=ts", true)]
    [InlineData("http://h/get.php?username=u&password=p&TYPE=M3U&output=MPEGTS", true)]
    [InlineData("http://h/get.php?username=u&password=p&output=hls", false)]
    [InlineData("http://h/get.php?username=u&password=p&Username=v", false)]
    [InlineData("http://h/get.php?username=u&password=p&type", false)]
    [InlineData("http://h/get.php?username=u&password=p#x", false)]
    [InlineData("http://h/player.php?username=u&password=p", false)]
    public void Only_an_export_the_server_itself_makes_counts_as_standard(string url, bool standard)
    {
        // Only get.php qualifies, with type m3u or m3u_plus and output ts or mpegts, in any case.
        // Any other output, a second username in other case, a valueless type or a fragment is
        // refused.
        Assert.Equal(standard, LiveLogin.StandardExport(url));
    }

    [Fact]
    public async Task A_relay_live_directory_places_channels_by_stream_id_then_by_name()
    {
        const string categories = """[{"category_id":"1","category_name":"News"},{"category_id":2,"category_name":"Sport"}]""";
        const string streams = """
            [{"stream_id":10,"name":"BBC One","category_id":"1"},{"stream_id":11,"name":"Shared","category_id":"1"},
             {"stream_id":11,"name":"Shared","category_id":2},{"stream_id":12,"name":"Lost","category_id":"9"}]
            """;
        using var server = new Loopback(r => (200, r.Url!.Query.Contains("categories") ? categories : streams));
        var map = LiveMap.Parse(await LiveDirectory.Read(new Uri(server.Root + "api?action=get_live_categories"), CancellationToken.None),
            await LiveDirectory.Read(new Uri(server.Root + "api?action=get_live_streams"), CancellationToken.None));

        // The stream id from the address decides first.
        Assert.Equal("News", map.Resolve("http://h/live/u/p/10.ts", "other"));
        // An unknown id 99 falls back to the trimmed, case-blind name.
        Assert.Equal("News", map.Resolve("http://h/play?stream_id=99", " bbc one "));
        // Id 11 sits in two folders, so no folder is given. Category 9 is not listed either, so
        // "Lost" also gets none.
        Assert.Null(map.Resolve("http://h/live/u/p/11.ts", "Shared"));
        Assert.Null(map.Resolve("http://h/live/u/p/12.ts", "Lost"));
    }

    [Theory]
    [InlineData(302, 10)]
    [InlineData(404, 10)]
    [InlineData(200, 25_165_825)]
    public async Task A_live_directory_that_moved_failed_or_is_too_large_is_refused(int status, int size)
    {
        using var server = new Loopback(_ => (status, new string('x', size)));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => LiveDirectory.Read(new Uri(server.Root), CancellationToken.None));
        // A redirect is not followed. 302 and 404 raise HttpRequestException, while 25,165,825
        // bytes, one over 24 MiB, raises IOException.
        Assert.IsType(status == 200 ? typeof(IOException) : typeof(HttpRequestException), error);
    }
}
