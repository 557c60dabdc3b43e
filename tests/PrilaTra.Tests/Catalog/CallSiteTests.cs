namespace PrilaTra.Tests.Catalog;

public class CallSiteTests
{
    [Fact]
    public async Task A_channel_replay_table_is_read_from_the_provider_by_stream_id()
    {
        // The programme stopped an hour ago. That puts it among ended programmes inside the
        // two-day window passed to Read below.
        var end = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds();
        using var server = new Loopback($$"""{"epg_listings":[{"title":"Match","start_timestamp":"{{end - 3600}}","stop_timestamp":"{{end}}"}]}""");
        using var root = new TempFolder();
        var login = new LiveLogin(new Uri(server.Root), "u", "p");
        var directory = SectionDirectory.Direct(root.Path, "account", login, null, _ => Task.CompletedTask, CancellationToken.None);

        var slot = Assert.Single(ReplaySlot.Read(await directory.ReplayTable("12", CancellationToken.None), DateTimeOffset.UtcNow, 2));

        Assert.Equal("Match", slot.Title);
        // The provider is asked exactly once, with the login and the stream id carried in the
        // query string.
        Assert.Equal(["/player_api.php?username=u&password=p&action=get_simple_data_table&stream_id=12"], server.Requests);
    }
}
