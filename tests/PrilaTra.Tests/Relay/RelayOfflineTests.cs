namespace PrilaTra.Tests.Relay;

/// <summary>
/// The VPN page's Connect with the relay service out of reach: the attempt ends in the page's
/// failure message and the direct route stays, never in an exception.
/// </summary>
public class RelayOfflineTests
{
    [Fact]
    public async Task An_unreachable_relay_service_ends_in_the_connection_failed_message()
    {
        // Nothing listens on port 1, so the entitlement request is refused at once.
        var core = new RelayCore(RelayCore.Client(), "00:1A:79:00:00:01", () => [], new Uri("http://127.0.0.1:1/"));

        await core.ConnectShared("auto");

        Assert.False(core.Connected);
        Assert.False(core.InactiveSubscription);
        Assert.Equal("CONNECTION FAILED", core.Status);
        var view = RouteView.From(core.Read(), core.InactiveSubscription, false);
        Assert.Equal("ERROR", view.Badge);
        Assert.StartsWith("The VPN check failed. Your direct connection remains in use", view.Message);
    }
}
