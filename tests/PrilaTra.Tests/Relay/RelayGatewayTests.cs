/*
 * Tests RelayGateway, a local HTTP endpoint built over a connected RelayCore and the visible
 * accounts. It rewrites relay playlists so the player sees only gateway addresses. It forwards
 * stream requests to the relay node with the session tokens and refuses requests it cannot tie to
 * an account. ReplaceAccounts revokes an edited account's links. RelayHost.Identity and
 * RelayAttemptReport.Capture are checked too.
 */
using System.Net;

namespace PrilaTra.Tests.Relay;

public class RelayGatewayTests
{
    // An M3U account whose address carries the provider login, which the player must never see.
    static readonly RelayAccount Account = new("a1", "List one", "http://provider.example/get.php?username=alice&password=secret&type=m3u_plus");

    // The relay's playlist: a row on the relay node, one the node answers with a redirect, and one
    // straight at the provider with the login in its path.
    const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-id="one" tvg-logo="http://provider.example/logo.png" group-title="News",One
        https://relay.test/v1/m3u/m1/stream?kind=live&id=101&ext=ts&zt=t1&zs=s1
        #EXTINF:-1 group-title="News",Moved
        https://relay.test/v1/m3u/m1/stream?kind=live&id=102&ext=ts
        #EXTINF:-1 group-title="News",Direct
        http://provider.example/live/alice/secret/103.ts
        """;

    /// <summary>The relay service and its node, both answered by one loopback listener.</summary>
    static (int, string) Relay(HttpListenerRequest r) => r.Url!.AbsolutePath switch
    {
        "/v1/vpn/entitlement" => (200, """{"vpn":{"active":true,"transport":"relay","relay":{"protocol_version":"2","token":"t1","base_url":"https://relay.test","node_name":"Frankfurt"}}}"""),
        "/v1/session/open" => (200, """{"id":"s1"}"""),
        "/v1/manual/session" => (200, """{"id":"m1"}"""),
        "/v1/m3u/m1/list" => (200, Playlist),
        "/v1/m3u/m1/stream" => r.QueryString["id"] == "101" ? (200, "G transport bytes") : (302, ""),
        _ => (404, ""),
    };

    /// <summary>Connects the relay core and opens the gateway over it, as RelayHost.ActivateProtected does.</summary>
    static async Task<(RelayCore Core, RelayGateway Gateway)> Open(Loopback server, Func<IReadOnlyList<RelayAccount>>? visible = null)
    {
        // By default the only visible account is the one whose address carries the provider login.
        visible ??= () => [Account];
        var core = new RelayCore(server.Https(), "02:00:00:00:00:01", visible);
        await core.ConnectShared("auto");
        Assert.True(core.Connected);
        // The gateway is built only after the core reports Connected, from the same visible
        // accounts.
        return (core, new RelayGateway(core, visible()));
    }

    [Fact]
    public async Task A_playlist_fetched_through_the_gateway_keeps_every_address_on_the_gateway()
    {
        using var server = new Loopback(Relay);
        var (core, gateway) = await Open(server);
        using var _ = gateway;
        using var web = new HttpClient();

        var list = await web.GetStringAsync(gateway.ImportUrl(Account));

        var lines = list.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("#EXTM3U", lines[0]);
        // The logo pointing at the provider host is blanked; the other attributes are kept.
        Assert.Contains("#EXTINF:-1 tvg-id=\"one\" tvg-logo=\"\" group-title=\"News\",One", lines);
        var rows = lines.Where(l => !l.StartsWith('#')).ToArray();
        // The relay rows One and Moved are rewritten. Direct points at the provider with the login
        // in its path, so it is dropped and logged as unmapped.
        Assert.Equal(2, rows.Length);
        // Each row sits under the gateway origin, then that account's password, then "/m/".
        Assert.All(rows, r => Assert.StartsWith(gateway.Origin + "/" + gateway.PasswordFor("a1") + "/m/", r));
        foreach (var secret in new[] { "alice", "secret", "provider.example", "relay.test", "zt=" }) Assert.DoesNotContain(secret, list);
        Assert.Contains("Catalog contained unmapped stream addresses", core.ConsoleText);
        Assert.Null(gateway.PlaybackBlock("a1", rows[0]));
        // A gateway row plays, while the raw provider address is blocked as unprotected.
        Assert.Equal("unprotected-address", gateway.PlaybackBlock("a1", "http://provider.example/live/alice/secret/103.ts"));

        Assert.Equal("G transport bytes", await web.GetStringAsync(rows[0]));
        // Upstream, the gateway adds client=windows and then the zt and zs tokens carried by the
        // original row.
        lock (server.Requests) Assert.Contains("/v1/m3u/m1/stream?kind=live&id=101&ext=ts&client=windows&zt=t1&zs=s1", server.Requests);
        // A provider redirect would hand the player a provider address: it becomes a 502.
        Assert.Equal(HttpStatusCode.BadGateway, (await web.GetAsync(rows[1])).StatusCode);
        await core.Stop();
    }

    [Theory]
    // An encrypted segment starts with a random byte, which can be '[' or '<'.
    [InlineData("[\u0001\u0002 segment", HttpStatusCode.OK)]
    [InlineData("<html>sign in</html>", HttpStatusCode.ServiceUnavailable)]
    public async Task A_stream_passes_as_bytes_unless_it_reads_as_a_text_document(string body, HttpStatusCode status)
    {
        // Only the stream path is overridden; every other path still comes from Relay.
        using var server = new Loopback(r => r.Url!.AbsolutePath == "/v1/m3u/m1/stream" ? (200, body) : Relay(r));
        var (core, gateway) = await Open(server);
        using var _ = gateway;
        using var web = new HttpClient();
        // The first line starting with the gateway origin is the rewritten One row.
        var row = (await web.GetStringAsync(gateway.ImportUrl(Account))).Split('\n').First(l => l.StartsWith(gateway.Origin));

        var reply = await web.GetAsync(row);

        // A body starting with '[' passes unchanged, while the HTML document is answered with 503.
        Assert.Equal(status, reply.StatusCode);
        if (status == HttpStatusCode.OK) Assert.Equal(body, await reply.Content.ReadAsStringAsync());
        await core.Stop();
    }

    [Theory]
    [InlineData("password")]
    [InlineData("host")]
    [InlineData("account")]
    public async Task A_request_the_gateway_cannot_tie_to_an_account_is_refused_without_going_upstream(string fault)
    {
        using var server = new Loopback(Relay);
        var (core, gateway) = await Open(server);
        using var _ = gateway;
        using var web = new HttpClient();
        // There are three faults. The first is the get.php form with a wrong password. The second
        // is an unknown account key using the gateway password. The third is a valid import
        // address sent with a foreign Host header.
        var address = fault switch
        {
            "password" => gateway.Origin + "/get.php?username=a1&password=wrong&type=m3u_plus&output=mpegts",
            // Unknown keys share the gateway's ticket as their password.
            "account" => gateway.Origin + "/" + gateway.Password + "/nobody/list.m3u",
            _ => gateway.ImportUrl(Account),
        };
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // The connection still goes to the origin; only the Host header names localhost.
        if (fault == "host") request.Headers.Host = "localhost:" + new Uri(gateway.Origin).Port;

        var reply = await web.SendAsync(request);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, reply.StatusCode);
        // The only list request is the one the connection check made.
        lock (server.Requests) Assert.Single(server.Requests, x => x.StartsWith("/v1/m3u/m1/list", StringComparison.Ordinal));
        await core.Stop();
    }

    [Fact]
    public async Task Editing_a_playlist_revokes_its_gateway_links_and_keeps_the_others()
    {
        using var server = new Loopback(Relay);
        RelayAccount other = new("b1", "List two", "http://provider.example/two.m3u"), edited = Account with { Url = "http://provider.example/new.m3u" };
        IReadOnlyList<RelayAccount> rows = [Account, other];
        var (core, gateway) = await Open(server, () => rows);
        using var _ = gateway;
        using var web = new HttpClient();
        async Task<string> FirstRow(string list) => (await web.GetStringAsync(list)).Split('\n')[2].Trim();
        // Both links are read before the accounts change.
        var (oldRow, otherRow, oldList) = (await FirstRow(gateway.Playlist(Account)), await FirstRow(gateway.Playlist(other)), gateway.Playlist(Account));

        // As RelayHost's provider update does: the visible rows change, then the gateway's.
        rows = [edited, other];
        gateway.ReplaceAccounts(rows);

        // The old row and the old list of the edited account now answer 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await web.GetAsync(oldRow)).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await web.GetAsync(oldList)).StatusCode);
        Assert.Equal("G transport bytes", await web.GetStringAsync(otherRow));
        // The account other keeps streaming, and the edited account's new rows still sit under the
        // same password.
        Assert.StartsWith(gateway.Origin + "/" + gateway.PasswordFor("a1") + "/m/", await FirstRow(gateway.Playlist(edited)));
        await core.Stop();
    }

    [Fact]
    public void The_device_identity_is_a_stable_local_address_and_a_damaged_one_is_refused()
    {
        using var folder = new TempFolder();

        // Returns an upper-case hex MAC kept in galreto-relay-device.txt inside the folder, so the
        // second call returns the same value.
        var mac = RelayHost.Identity(folder.Path);

        Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mac);
        // Locally administered (bit 1 set), unicast (bit 0 clear).
        Assert.Equal(2, Convert.ToByte(mac[..2], 16) & 3);
        Assert.Equal(mac, RelayHost.Identity(folder.Path));
        folder.File("galreto-relay-device.txt", "02:00:00");
        // A file holding only three octets raises IOException instead of being replaced.
        Assert.Throws<IOException>(() => RelayHost.Identity(folder.Path));
    }

    /// <summary>The VPN panel shows a stored attempt when no core is left, with protected mode off.</summary>
    [Theory]
    [InlineData("CONNECTED", true, false, "PAUSED", "OFF")]
    [InlineData("CONNECTION FAILED", false, true, "CONNECTION FAILED", "INACTIVE")]
    public void A_stored_attempt_keeps_its_outcome_but_never_shows_a_live_route(string phase, bool connected, bool inactive, string stored, string badge)
    {
        // A readout with Frankfurt, location de, a connection time when connected, speed 12.5 and
        // the speed test running.
        var readout = new RelayCore.Readout(phase, "Frankfurt", "de", 40, connected ? DateTimeOffset.UtcNow : null, 1, 12.5, ["Server: Frankfurt: OK"], SpeedRunning: true);

        var report = RelayAttemptReport.Capture(readout, inactive, "log");

        // A stored CONNECTED becomes PAUSED and not connected, and the speed is cleared. A failure
        // keeps its phase, and the reports are kept unchanged.
        Assert.Equal((stored, false, null, false), (report.Readout.Phase, report.Readout.Connected, report.Readout.Speed, report.Readout.SpeedRunning));
        Assert.Equal(readout.Reports, report.Readout.Reports);
        // With protected mode off, the badge is OFF, or INACTIVE when the subscription was
        // inactive.
        Assert.Equal(badge, RouteView.From(report.Readout, report.Inactive, protectedMode: false).Badge);
    }
}
