/*
 * Tests RelayCore against a loopback server answering by path. ConnectShared reads the VPN
 * entitlement and opens a relay session with the entitlement's token. It then fetches each visible
 * playlist through the relay and reports Connected. Read returns a readout that RouteView turns
 * into a badge, and Stop closes the session.
 */
using System.Net;

namespace PrilaTra.Tests.Relay;

public class RelayCoreTests
{
    /// <summary>
    /// A locally administered MAC used as the device identity.
    /// </summary>
    const string Mac = "00:1A:79:00:00:01";
    static readonly IReadOnlyList<RelayAccount> Accounts = [new("a1", "List one", "http://provider.example/list.m3u")];

    /// <summary>The relay's answers by path; anything else is 404.</summary>
    static Func<HttpListenerRequest, (int Status, string Body)> Relay(string entitlement) => r => r.Url!.AbsolutePath switch
    {
        "/v1/vpn/entitlement" => (200, entitlement),
        "/v1/vpn/locations" => (200, """{"locations":[{"id":"de","name":"Germany"},{"id":"auto"},{"id":"nl","online":false}]}"""),
        "/v1/session/open" => (200, """{"id":"s1","heartbeat_interval":30,"telemetry":true,"expires_at":"2030-01-01T00:00:00Z"}"""),
        "/v1/manual/session" => (200, """{"id":"m1"}"""),
        "/v1/m3u/m1/list" => (200, "#EXTM3U\n#EXTINF:-1,One\nhttp://provider.example/1.ts\n"),
        "/v1/session/close" => (200, ""),
        _ => (404, ""),
    };

    /// <summary>
    /// Active relay entitlement with token t1, selected location "de" and node Frankfurt. relayBase
    /// lets a test swap https for http.
    /// </summary>
    static string Entitlement(string relayBase) => $$"""
        {"vpn":{"active":true,"transport":"relay","selected_location_id":"de",
         "locations":[{"id":"de","name":"Germany"},{"id":"nl","name":"Netherlands"}],
         "relay":{"protocol_version":"2","token":"t1","base_url":"{{relayBase}}","node_id":"n1","node_name":"Frankfurt"} } }
        """;

    [Fact]
    public async Task Connecting_opens_a_session_compares_the_visible_playlists_and_shows_connected()
    {
        using var server = new Loopback(Relay(Entitlement("https://relay.test")));
        var root = new Uri(server.Root);
        var core = new RelayCore(server.Https(), Mac, () => Accounts, root);

        // "auto" resolves to the entitlement's selected "de". Accepted 1 is the single account's
        // playlist read successfully through the relay.
        await core.ConnectShared("auto");

        Assert.True(core.Connected);
        Assert.Equal("CONNECTED", core.Status);
        Assert.False(core.InactiveSubscription);
        var state = core.Read();
        Assert.Equal("CONNECTED", RouteView.From(state, core.InactiveSubscription).Badge);
        Assert.Equal("Frankfurt", state.Node);
        Assert.Equal("de", state.Location);
        Assert.Equal(1, state.Accepted);
        Assert.Contains(state.Reports, x => x.StartsWith("Server: Frankfurt: OK", StringComparison.Ordinal));
        Assert.Contains(state.Reports, x => x.StartsWith("Frankfurt · List one: OK", StringComparison.Ordinal));
        // The expiry comes from the session open's expires_at.
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), core.Metrics.Expiry);
        // Discovered locations come from the entitlement's list, not the locations endpoint.
        Assert.Equal(["de", "nl"], core.DiscoveredLocations.Select(x => x.Id));
        lock (server.Requests)
            Assert.Contains(server.Requests, x => x.StartsWith("/v1/session/open?", StringComparison.Ordinal) && x.Contains("zt=t1"));

        await core.Stop();
        Assert.False(core.Connected);
        // Stopping clears the expiry and shows PAUSED rather than a failure.
        Assert.Equal("PAUSED", core.Status);
        Assert.Null(core.Metrics.Expiry);
    }

    [Fact]
    public async Task An_inactive_subscription_is_refused_and_reported()
    {
        using var server = new Loopback(Relay("""{"vpn":{"active":false}}"""));
        var core = new RelayCore(RelayCore.Client(), Mac, () => Accounts, new Uri(server.Root));

        await core.ConnectShared("auto");

        Assert.True(core.InactiveSubscription);
        Assert.False(core.Connected);
        Assert.Equal("CONNECTION FAILED", core.Status);
        Assert.Equal("INACTIVE", RouteView.From(core.Read(), core.InactiveSubscription).Badge);
        // An inactive entitlement stops before any session request.
        lock (server.Requests) Assert.DoesNotContain(server.Requests, x => x.StartsWith("/v1/session/", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_relay_without_https_is_refused_and_locations_still_parse()
    {
        using var server = new Loopback(Relay(Entitlement("http://relay.test")));
        var core = new RelayCore(RelayCore.Client(), Mac, () => Accounts, new Uri(server.Root));

        await core.ConnectShared("auto");

        // An http base_url is refused before a session opens. The subscription itself is active,
        // so the failure is not reported as inactive.
        Assert.False(core.Connected);
        Assert.False(core.InactiveSubscription);
        Assert.Equal("CONNECTION FAILED", core.Status);
        lock (server.Requests) Assert.DoesNotContain(server.Requests, x => x.StartsWith("/v1/session/", StringComparison.Ordinal));
        // The locations endpoint keeps only "de"; the nameless "auto" and the offline "nl" are
        // dropped.
        Assert.Equal([("de", "Germany")], await core.Locations(CancellationToken.None));
    }

    [Fact]
    public async Task Discovery_waits_for_idle_playback_and_then_refreshes_the_locations()
    {
        using var server = new Loopback(Relay(Entitlement("http://relay.test")));
        var core = new RelayCore(RelayCore.Client(), Mac, () => Accounts, new Uri(server.Root));

        // While playback is busy, the refresh returns false without sending any request.
        Assert.False(await core.RefreshDiscoveryIfIdle(CancellationToken.None, () => true));
        lock (server.Requests) Assert.Empty(server.Requests);

        Assert.True(await core.RefreshDiscoveryIfIdle(CancellationToken.None, () => false));
        Assert.Equal([("de", "Germany")], core.DiscoveredLocations);
    }
}
