using PrilaTra.Core;
using PrilaTra.Desktop;

namespace PrilaTra.Tests.Desktop;

/// <summary>The programme guide as the player reads it: XMLTV over the network, a channel's mapping and offset.</summary>
public class EpgGuideTests
{
    const string Xmltv = """
        <tv>
          <programme channel="one.uk" start="20260101120000 +0100" stop="20260101130000 +0100"><title>Noon news</title></programme>
          <programme channel="one.uk" start="20260101130000 +0100" stop="20260101130000 +0100"><title>Empty slot</title></programme>
          <programme channel="two.uk" start="20260101110000" stop="20260101120000"><title>Morning film</title></programme>
          <programme start="20260101110000" stop="20260101120000"><title>No channel</title></programme>
        </tv>
        """;

    [Fact]
    public async Task A_channel_reads_its_own_or_mapped_programmes_shifted_by_the_offset()
    {
        using var server = new Loopback(Xmltv);
        var guide = await EpgGuide.Load(server.Root + "xmltv.php", CancellationToken.None);
        var channel = new Channel { Name = "One", EpgId = "one.uk" };
        var from = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

        // The zone is honoured, and a programme whose stop is not after its start is dropped.
        var own = guide.GetProgrammes(channel, from, from.AddHours(4), null, 0);
        Assert.Equal("Noon news", Assert.Single(own).Title);
        Assert.Equal(new DateTimeOffset(2026, 1, 1, 11, 0, 0, TimeSpan.Zero), own[0].Start);

        // A mapping overrides the channel's id; a time without a zone is UTC; the offset shifts the window test.
        var mapped = guide.GetProgrammes(channel, from, from.AddHours(2).AddMinutes(30), "two.uk", 60);
        Assert.Equal(new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero), Assert.Single(mapped).Start);
        Assert.Empty(guide.GetProgrammes(channel, from, from.AddHours(1).AddMinutes(30), "two.uk", 60));

        await Assert.ThrowsAsync<InvalidDataException>(() => EpgGuide.Load("ftp://guide.example/x", CancellationToken.None));
    }
}
