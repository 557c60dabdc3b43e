using System.Net;

namespace PrilaTra.Tests.Diagnostics;

public class PlaylistDiagnosticsTests
{
    // 'G' is the TS sync byte 0x47 and every other character is one UTF-8 byte, so the body is
    // 200 packets of 188 bytes, each starting with a sync byte.
    static readonly string Ts = string.Concat(Enumerable.Repeat("G" + new string('x', 187), 200));

    static (int, string) Serve(HttpListenerRequest req, int liveStatus)
    {
        string root = req.Url!.GetLeftPart(UriPartial.Authority) + "/";
        return req.Url.AbsolutePath switch
        {
            "/list.m3u" => (200, $"#EXTM3U\n#EXTINF:-1,Live\n{root}live/1.ts\n#EXTINF:-1,Movie\n{root}movie/2.mp4\n"),
            "/live/1.ts" => (liveStatus, liveStatus == 200 ? Ts : ""),
            _ => (404, "")
        };
    }

    static async Task<PlaylistCheckResult> Check(Loopback server)
    {
        // Local sends without a proxy, so the requests stay on this machine.
        var target = new CheckTarget(new Uri(server.Root + "list.m3u"), false, false, "Direct", "test catalog", "loopback",
            new Uri(server.Root + "live/1.ts"), new Uri(server.Root + "movie/2.mp4"), PlaylistDiagnostics.Local, PlaylistDiagnostics.Local,
            _ => true, () => false, () => true);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        return await PlaylistDiagnostics.Run(target, _ => { }, cts.Token);
    }

    [Fact]
    public async Task A_live_transport_stream_is_received_with_a_rate()
    {
        using var server = new Loopback(req => Serve(req, 200));
        var r = await Check(server);
        Assert.Equal("Received", r.Cells[2].Value);
        Assert.Contains("MPEG-TS", r.Cells[2].Note);
        Assert.EndsWith(" Mbps", r.Cells[4].Value);
    }

    [Fact]
    public async Task A_refused_live_source_stops_further_media_requests()
    {
        using var server = new Loopback(req => Serve(req, 403));
        var r = await Check(server);
        Assert.Equal("HTTP 403", r.Cells[2].Value);
        Assert.Equal("Skipped", r.Cells[3].Value);
        Assert.Equal("Check source", r.Cells[5].Value);
        Assert.DoesNotContain(server.Requests, x => x.StartsWith("/movie/"));
    }
}
