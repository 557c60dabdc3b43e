using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using PrilaTra.Desktop;

namespace PrilaTra.Tests.Desktop;

/// <summary>Live timeshift over a loopback source: what the player can go back to, and where a reader starts.</summary>
public class TimeshiftTests
{
    /// <summary>
    /// /live/1.ts sends 100 numbered transport packets, 1.3 s later 100 more, then holds the
    /// connection open as a live source does; /live/2.ts answers with a playlist instead.
    /// </summary>
    sealed class Source : IDisposable
    {
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource stop = new();
        public string Root { get; }

        public Source()
        {
            listener.Start();
            Root = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(stop.Token); } catch { return; }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        async Task Serve(TcpClient client)
        {
            using var _ = client;
            try
            {
                var net = client.GetStream();
                var path = new StreamReader(net, Encoding.ASCII, false, 1024, true).ReadLine()?.Split(' ')[1];
                async Task Send(string text) => await net.WriteAsync(Encoding.ASCII.GetBytes(text), stop.Token);
                // No length: the body runs until the connection closes, as a live stream's does.
                if (path == "/live/2.ts")
                {
                    await Send("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n#EXTM3U\n#EXTINF:-1,Channel\nhttp://127.0.0.1:1/a.ts\n");
                    return;
                }
                await Send("HTTP/1.1 200 OK\r\nContent-Type: video/mp2t\r\nConnection: close\r\n\r\n");
                await net.WriteAsync(Packets(0, 100), stop.Token);
                await Task.Delay(1300, stop.Token);
                await net.WriteAsync(Packets(100, 100), stop.Token);
                await Task.Delay(Timeout.Infinite, stop.Token);
            }
            catch (Exception) { }
        }

        static byte[] Packets(int first, int count)
        {
            var data = new byte[count * 188];
            for (int i = 0; i < count; i++) { data[i * 188] = 0x47; BitConverter.TryWriteBytes(data.AsSpan(i * 188 + 4), first + i); }
            return data;
        }

        public void Dispose() { stop.Cancel(); listener.Stop(); }
    }

    static (int Read, byte Sync, int Packet) First(LiveTimeshift.Reader reader)
    {
        var buffer = Marshal.AllocHGlobal(188);
        try
        {
            int read = reader.Read(buffer, 188);
            var bytes = new byte[188]; Marshal.Copy(buffer, bytes, 0, 188);
            return (read, bytes[0], BitConverter.ToInt32(bytes, 4));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    static void Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !condition(); Thread.Sleep(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
    }

    [Fact]
    public void The_window_spans_what_arrived_and_cursors_start_on_packets_inside_it()
    {
        Assert.True(LiveTimeshift.Supports(new Uri("http://provider.example/live/u/p/1.ts")));
        Assert.False(LiveTimeshift.Supports(new Uri("http://provider.example/live/u/p/1.m3u8")));

        using var source = new Source();
        using var shift = new LiveTimeshift(new Uri(source.Root + "live/1.ts"), 30);
        // Seeking needs more than a second in hand, which the second burst brings.
        Until(() => shift.Window.End - shift.Window.Start > 1000);
        var window = shift.Window;

        // Far behind is clamped to the oldest data: the very first packet.
        using var oldest = shift.Cursor(60_000, 500);
        Assert.Equal(window.Start, oldest.StartMs);
        Assert.Equal((188, (byte)0x47, 0), First(oldest));

        // At live, a reader still starts the cache behind the edge, on a packet of the newer burst.
        using var live = shift.Cursor(0, 500);
        Assert.Equal(window.End - 500, live.StartMs);
        Assert.Equal(500, live.TargetLatencyMs);
        var (read, sync, packet) = First(live);
        Assert.Equal((188, (byte)0x47), (read, sync));
        Assert.InRange(packet, 1, 199);

        // A reader waiting at the edge ends when interrupted, so the engine can stop.
        var drain = Task.Run(() =>
        {
            var buffer = Marshal.AllocHGlobal(4096);
            try { while (live.Read(buffer, 4096) > 0) { } } finally { Marshal.FreeHGlobal(buffer); }
        });
        Thread.Sleep(300);
        Assert.False(drain.IsCompleted);
        live.Interrupt();
        Assert.True(drain.Wait(5000));

        // A playlist behind a stream address is not a transport stream: the window asks for direct play.
        using var playlist = new LiveTimeshift(new Uri(source.Root + "live/2.ts"), 30);
        Until(() => playlist.Unsupported);
        Assert.False(shift.Unsupported);
    }
}
